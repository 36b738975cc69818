using System.Linq;
using Jalnolor.Villagers;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // Keep-alive as a player meets it: a hired villager's ground stays loaded and its work goes on
    // while the player is far away; with the setting off the ground unloads as the game's does.
    // Works at its own x and takes down what it made.
    public class KeepAliveTests
    {
        // The chest as it stands now: an object unloaded and built again is a new one.
        private static int Wood(float x, float z) =>
            GameHost.Objects("piece_chest_wood").Where(o => Utils.DistanceXZ(o.transform.position, new Vector3(x, 0f, z)) < 1f)
                .SelectMany(o => o.GetComponent<Container>().GetInventory().GetAllItems())
                .Where(i => i.m_shared.m_name == "$item_wood").Sum(i => i.m_stack);

        [Fact]
        public void AHaulerFarFromThePlayerKeepsItsZoneAndHaulsAndWithKeepAliveOffTheZoneUnloads()
        {
            Game.Ensure();
            const float x = 53000f, z = 0f;
            var was = Game.Player.transform.position;
            var key = ModConfig.ColonyScreenHotkey.Value;
            ZDO villager = null;
            GameHost.Goto(Game.Player, x, z);
            try
            {
                Game.Found(x, z);

                // A villager hired for coins and given Haul, and a registered chest.
                var hired = Game.Hire(x, z, open: true);
                villager = hired.GetComponent<ZNetView>().GetZDO();
                Assign(hired.DisplayName(), "Haul");
                Press(key);
                Content.Spawn("piece_chest_wood", new Vector3(x + 6f, 0f, z));
                GameHost.Look(Game.Player, x + 6f, z);
                Press(ModConfig.StructureScreenHotkey.Value, KeyCode.LeftControl);
                if (Jalnolor.Gui.KolonyApp.IsOpen) Press(key);

                // The player walks a kilometre away: the villager's zone stays loaded, and the wood
                // left there is hauled into the chest.
                GameHost.Goto(Game.Player, x + 1000f, z);
                PlayerLoop.Seconds(10f);
                Assert.True(ZoneSystem.instance.IsZoneLoaded(villager.GetPosition()));
                // A tree counts as solid ground for the kept zone once its allowlist is built.
                Assert.True(Jalnolor.KeepAlive.LoadAllowlist.IsSolid("Beech1".GetStableHashCode()));
                for (int i = 0; i < 3; i++) Content.Spawn("Wood", new Vector3(x + 10f, 0f, z + 4f));
                for (int i = 0; i < 120 && Wood(x + 6f, z) < 3; i++) PlayerLoop.Seconds(10f);
                Assert.Equal(3, Wood(x + 6f, z));
                Assert.True(ZoneSystem.instance.IsZoneLoaded(villager.GetPosition()));
                Assert.Contains(Villager.Instances, v => v.GetComponent<ZNetView>().GetZDO() == villager);

                // Keep-alive off: the zone unloads, the villager with it.
                ModConfig.KeepAliveEnabled.Value = false;
                for (int i = 0; i < 30 && (ZoneSystem.instance.IsZoneLoaded(villager.GetPosition())
                    || Villager.Instances.Any(v => v != null && v.GetComponent<ZNetView>().GetZDO() == villager)); i++) PlayerLoop.Seconds(1f);
                Assert.False(ZoneSystem.instance.IsZoneLoaded(villager.GetPosition()));
                Assert.DoesNotContain(Villager.Instances, v => v != null && v.GetComponent<ZNetView>().GetZDO() == villager);
            }
            finally
            {
                ModConfig.KeepAliveEnabled.Value = true;
                if (Jalnolor.Gui.KolonyApp.IsOpen) Jalnolor.Gui.KolonyApp.Close();
                GameHost.Goto(Game.Player, x, z);
                PlayerLoop.Seconds(3f);
                Game.Clear(x, z, 50f, was);
            }
        }
    }
}
