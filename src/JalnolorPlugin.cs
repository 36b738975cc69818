using BepInEx;
using HarmonyLib;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Net;
using Jalnolor.Npc;

namespace Jalnolor
{
    // The start: BepInEx finds this class, adds it to a GameObject and wakes it once the game has
    // loaded. Settings first, then the patches, then every part that registers itself.
    [BepInPlugin(ModInfo.Guid, ModInfo.Name, ModInfo.Version)]
    public sealed class JalnolorPlugin : BaseUnityPlugin
    {
        private Harmony _harmony;

        private void Awake()
        {
            ModConfig.Bind(Config);
            Log.Info($"{ModInfo.Name} {ModInfo.Version} ({Edition.Name}) loading");

            _harmony = new Harmony(ModInfo.Guid);
            _harmony.PatchAll(typeof(JalnolorPlugin).Assembly);

            // The RPCs and console commands, then the drivers on this persistent object.
            JotunnSendLimits.Apply();
            HerdCommands.Register();
            PlaceEffects.Register();
            Speech.Register();
            Debug.NpcProbeCommands.Register();
            NpcColonySeeder.Register(gameObject);
            MapOverlay.Register(gameObject);
        }

        // What has to be forgotten is forgotten when the world is left, as the game tears down
        // its network.
        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        private static class LeaveWorld
        {
            private static void Postfix() => WorldScoped.ResetAll();
        }
    }
}
