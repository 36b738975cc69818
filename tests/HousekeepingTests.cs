using System.IO;
using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Villagers;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // Housekeeping, as a player meets it: a registered structure taken down leaves its Kolony's
    // registry, and a stray copy of a villager is reaped. Each test works at its own x and takes
    // down what it made.
    public class HousekeepingTests
    {
        [Fact]
        public void ARegisteredChestTakenDownLeavesTheRegistryAndTheOtherStays()
        {
            Game.Ensure();
            const float x = 39000f;
            var was = Game.Player.transform.position;
            var key = ModConfig.StructureScreenHotkey.Value;
            try
            {
                GameHost.Goto(Game.Player, x, 0f);
                var hearth = Game.Found(x, 0f);
                var kolony = new ColonyState(hearth);

                // Two chests, each registered by looking at it.
                for (int i = 0; i < 2; i++)
                {
                    Content.Spawn("piece_chest_wood", new Vector3(x + 6f, 0f, 4f * i));
                    GameHost.Look(Game.Player, x + 6f, 4f * i);
                    Press(key, KeyCode.LeftControl);
                    if (KolonyApp.IsOpen) Press(ModConfig.ColonyScreenHotkey.Value);
                }
                Assert.Equal(2, kolony.GetStructures().Count);

                // Looking at empty ground, there is nothing to take down and nothing changes.
                GameHost.Look(Game.Player, x + 20f, 20f);
                Assert.False(Game.Player.RemovePiece());
                PlayerLoop.Seconds(6f);
                Assert.Equal(2, kolony.GetStructures().Count);

                // The first chest is taken down: the registry lets go of it, the second stays.
                var second = kolony.GetStructures().Single(r => Utils.DistanceXZ(Records.Zdo(r.Id).GetPosition(), new Vector3(x + 6f, 0f, 4f)) < 1f).Id;
                GameHost.Look(Game.Player, x + 6f, 0f);
                Assert.True(Game.Player.RemovePiece());
                PlayerLoop.Frame();
                PlayerLoop.Frame();
                Assert.Equal(second, kolony.GetStructures().Single().Id);
            }
            finally
            {
                Game.Clear(x, 0f, 50f, was, close: true);
            }
        }

        [Fact]
        public void AStrayCopyOfAHiredVillagerIsReapedAndTheVillagerAndAnUnclaimedOneStay()
        {
            Game.Ensure();
            const float x = 55000f;
            var was = Game.Player.transform.position;
            var key = ModConfig.ColonyScreenHotkey.Value;
            try
            {
                GameHost.Goto(Game.Player, x, 0f);
                var hearth = Game.Found(x, 0f);

                // One villager hired at the hearth.
                Assert.True(GameHost.Give(Game.Player, "Coins", 50));
                Press(key);
                Press(KeyCode.Alpha2);
                Press(KeyCode.N, KeyCode.LeftControl);
                Press(key);
                var hired = Villager.Instances.Single(v => Utils.DistanceXZ(v.transform.position, new Vector3(x, 0f, 0f)) < 50f);

                // A body claiming the Kolony whose roster does not know it, as a villager spawned
                // twice leaves one, and a body that claims no Kolony at all.
                var copy = Content.Spawn("Jalnolor_Villager", new Vector3(x + 4f, 0f, 4f));
                ColonyMembership.SetColony(copy.GetComponent<ZNetView>().GetZDO(), hearth.m_uid);
                var loose = Content.Spawn("Jalnolor_Villager", new Vector3(x - 4f, 0f, 4f));

                // The reaper gives the copy its grace, then takes it; the others stay.
                PlayerLoop.Seconds(20f);
                Assert.True(copy != null);
                for (int i = 0; i < 20 && copy != null; i++) PlayerLoop.Seconds(5f);
                Assert.True(copy == null);
                Assert.True(hired != null);
                Assert.True(loose != null);
            }
            finally
            {
                Game.Clear(x, 0f, 50f, was, close: true);
            }
        }
    }
}
