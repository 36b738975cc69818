using System.IO;
using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // Housekeeping, as a player meets it: a registered structure taken down leaves its Kolony's
    // registry. Works at its own x and takes down what it made.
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
                PlayerLoop.Seconds(12f);
                Assert.True(GameHost.Place(Game.Player, "Jalnolor_ColonyHearth", x, 0f));
                var hearth = GameHost.Objects("Jalnolor_ColonyHearth")
                    .First(o => Utils.DistanceXZ(o.transform.position, new Vector3(x, 0f, 0f)) < 1f).GetComponent<ZNetView>().GetZDO();
                for (int frame = 0; frame < 1500 && !Kolony.Sorted(hearth); frame++) PlayerLoop.Frame();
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
                if (KolonyApp.IsOpen) KolonyApp.Close();
                foreach (var thing in GameHost.Objects())
                    if (thing != Game.Player.gameObject && Utils.DistanceXZ(thing.transform.position, new Vector3(x, 0f, 0f)) < 50f)
                        ZNetScene.instance.Destroy(thing);
                Game.Player.transform.position = was;
                PlayerLoop.Frame();
            }
        }
    }
}
