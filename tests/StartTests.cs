/*
 * Checks through BepInEx's Chainloader that the plugin loaded under its Guid and Version, that
 * Harmony patched ZNet.OnDestroy, and, by reflection over ModConfig's static non-public properties
 * of a ConfigEntryBase type, that the settings are bound and at their defaults.
 */
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jalnolor.Core;
using Xunit;

namespace Jalnolor.Tests
{
    public class StartTests
    {
        [Fact]
        public void ThePlugInLoadsThroughItsStartWithItsSettingsAtTheirDefaults()
        {
            Game.Ensure();

            Assert.True(Chainloader.PluginInfos.ContainsKey(ModInfo.Guid));
            Assert.Equal(ModInfo.Version, Chainloader.PluginInfos[ModInfo.Guid].Metadata.Version.ToString());
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(ZNet) && m.Name == "OnDestroy");

            // Every setting is bound, and holds the default it was bound with.
            var entries = typeof(ModConfig).GetProperties(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                .Where(p => typeof(BepInEx.Configuration.ConfigEntryBase).IsAssignableFrom(p.PropertyType))
                .Select(p => (BepInEx.Configuration.ConfigEntryBase)p.GetValue(null)).ToList();
            // More than 100 bound entries, each equal to its default; the TrophyXpTier entries
            // after the first likewise. The structure hotkey is not synced, while ColonyRadius is.
            Assert.True(entries.Count > 100);
            Assert.All(entries, e => Assert.Equal(e.DefaultValue, e.BoxedValue));
            Assert.All(ModConfig.TrophyXpTier.Skip(1), e => Assert.Equal(e.DefaultValue, e.BoxedValue));
            Assert.False(ModConfig.IsSynced(ModConfig.StructureScreenHotkey));
            Assert.True(ModConfig.IsSynced(ModConfig.ColonyRadius));
        }
    }
}
