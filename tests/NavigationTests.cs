using System.Linq;
using Jalnolor.Colonies;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // Navigation as a player meets it: a hauler's way from the wood to the chest runs round a wall
    // in its way and through a door in another, which it opens. Works at its own x (the door in the
    // middle of its 64 m navmesh tile) and takes down what it made.
    public class NavigationTests
    {
        private static int Wood(float x, float z) =>
            GameHost.Objects("piece_chest_wood").Where(o => Utils.DistanceXZ(o.transform.position, new Vector3(x, 0f, z)) < 1f)
                .SelectMany(o => o.GetComponent<Container>().GetInventory().GetAllItems())
                .Where(i => i.m_shared.m_name == "$item_wood").Sum(i => i.m_stack);

        // Where a step from a to b crosses the line z = line, or NaN when it does not.
        private static float Crossing(Vector3 a, Vector3 b, float line) =>
            (a.z - line) * (b.z - line) < 0f ? a.x + (b.x - a.x) * (line - a.z) / (b.z - a.z) : float.NaN;

        // Inside a wall from one end to the other, less half a metre at each end: there is no body in
        // the stand-in to push a villager off a corner it turns round.
        private static bool Within(float along, float from, float to) => along > from + 0.5f && along < to - 0.5f;

        [Fact]
        public void AHaulerGoesRoundAWallAndThroughTheDoorItOpens()
        {
            Game.Ensure();
            const float x = 54016f, z = 0f;
            var was = Game.Player.transform.position;
            var key = ModConfig.ColonyScreenHotkey.Value;
            GameHost.Goto(Game.Player, x, z);
            try
            {
                PlayerLoop.Seconds(12f);
                // Built first: a wall at z + 6 from x - 10 to x + 10 with a door at x .. x + 2, and a
                // shorter wall at z - 2 from x - 3 to x + 5.
                foreach (float at in new[] { -9f, -7f, -5f, -3f, -1f, 3f, 5f, 7f, 9f })
                    Assert.True(GameHost.Place(Game.Player, "wood_wall", x + at, z + 6f));
                Assert.True(GameHost.Place(Game.Player, "wood_door", x + 1f, z + 6f));
                foreach (float at in new[] { -2f, 0f, 2f, 4f })
                    Assert.True(GameHost.Place(Game.Player, "wood_wall", x + at, z - 2f));
                var door = GameHost.Objects("wood_door").Single(o => Utils.DistanceXZ(o.transform.position, new Vector3(x + 1f, 0f, z + 6f)) < 1f)
                    .GetComponent<ZNetView>().GetZDO();

                Assert.True(GameHost.Place(Game.Player, "Jalnolor_ColonyHearth", x, z));
                var hearth = GameHost.Objects("Jalnolor_ColonyHearth")
                    .First(o => Utils.DistanceXZ(o.transform.position, new Vector3(x, 0f, z)) < 1f).GetComponent<ZNetView>().GetZDO();
                for (int frame = 0; frame < 1500 && !Kolony.Sorted(hearth); frame++) PlayerLoop.Frame();

                // A hauler, a registered chest behind the door, and wood beyond the shorter wall.
                var hired = Game.Hire(x, z, open: true);
                var villager = hired.GetComponent<ZNetView>().GetZDO();
                Assign(hired.DisplayName(), "Haul");
                Press(key);
                Content.Spawn("piece_chest_wood", new Vector3(x + 1f, 0f, z + 10f));
                GameHost.Look(Game.Player, x + 1f, z + 10f);
                Press(ModConfig.StructureScreenHotkey.Value, KeyCode.LeftControl);
                if (Jalnolor.Gui.KolonyApp.IsOpen) Press(key);
                for (int i = 0; i < 3; i++) Content.Spawn("Wood", new Vector3(x + 1f, 0f, z - 7f));

                // Followed frame by frame until the wood is in the chest: it never passes through a
                // wall, it goes through the door, and the door is seen open.
                var step = villager.GetPosition();
                bool opened = false, through = false;
                for (int i = 0; i < 60000 && (i % 50 != 0 || Wood(x + 1f, z + 10f) < 3); i++)
                {
                    PlayerLoop.Frame();
                    var now = villager.GetPosition();
                    float door6 = Crossing(step, now, z + 6f), wall2 = Crossing(step, now, z - 2f);
                    Assert.False(Within(door6 - x, -10f, 0f) || Within(door6 - x, 2f, 10f), $"through the wall at ({door6:0.0}, {z + 6f})");
                    Assert.False(Within(wall2 - x, -3f, 5f), $"through the wall at ({wall2:0.0}, {z - 2f})");
                    through |= door6 - x >= -0.5f && door6 - x <= 2.5f;
                    opened |= door.GetInt(ZDOVars.s_state) != 0;
                    step = now;
                }
                Assert.Equal(3, Wood(x + 1f, z + 10f));
                Assert.True(through);
                Assert.True(opened);
            }
            finally
            {
                Game.Clear(x, z, 50f, was, close: true);
            }
        }
    }
}
