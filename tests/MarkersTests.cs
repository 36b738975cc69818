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
    // The marks over registered structures and the villagers' names, as a player shows and hides
    // them: Shift and the markers key.
    public class MarkersTests
    {
        private static int Marks(GameObject thing) =>
            thing.GetComponentsInChildren<Transform>().Count(t => t.name == RegisteredMarks.MarkName);

        // ---- 8: marks and names ----

        [Fact]
        public void ShiftAndTheMarkersKeyShowMarksOverRegisteredStructuresAndVillagersNamesAndHideThemAgain()
        {
            Game.Ensure();
            const float x = 13000f;
            var was = Game.Player.transform.position;
            var panel = ModConfig.ColonyScreenHotkey.Value;
            var markers = ModConfig.MarkersHotkey.Value;
            var hud = Object.FindObjectOfType<EnemyHud>();
            try
            {
                GameHost.Goto(Game.Player, x, 0f);
                var hearth = Game.Found(x, 0f);

                // Two villagers hired, two chests registered, a third chest left unregistered.
                Game.Hire(2, open: true, close: true);
                var villagers = Villager.Instances.Where(v => Utils.DistanceXZ(v.transform.position, new Vector3(x, 0f, 0f)) < 20f).ToList();
                Assert.Equal(2, villagers.Count);
                var chests = Enumerable.Range(0, 3).Select(i => Content.Spawn("piece_chest_wood", new Vector3(x + 6f, 0f, 4f * i))).ToList();
                for (int i = 0; i < 2; i++)
                {
                    GameHost.Look(Game.Player, x + 6f, 4f * i);
                    Press(ModConfig.StructureScreenHotkey.Value, KeyCode.LeftControl);
                    Press(panel);
                }
                Assert.Equal(2, new ColonyState(hearth).GetStructures().Count);

                // Off at first: no marks, no villager names. The key without Shift turns nothing on.
                Press(markers);
                PlayerLoop.Seconds(1f);
                Assert.All(chests, c => Assert.Equal(0, Marks(c)));
                Assert.DoesNotContain(hud.m_shown, c => villagers.Any(v => v.gameObject == c.gameObject));

                // Shift and the key: a mark over each registered chest, a name over each villager.
                Press(markers, KeyCode.LeftShift);
                Assert.Equal("Registered marks and villager names on.", Report.Last);
                PlayerLoop.Seconds(1f);
                Assert.Equal(1, Marks(chests[0]));
                Assert.Equal(1, Marks(chests[1]));
                Assert.Equal(0, Marks(chests[2]));
                Assert.All(villagers, v => Assert.Contains(hud.m_shown, c => c.gameObject == v.gameObject));

                // And again: they go.
                Press(markers, KeyCode.LeftShift);
                Assert.Equal("Registered marks and villager names off.", Report.Last);
                PlayerLoop.Seconds(1f);
                Assert.All(chests, c => Assert.Equal(0, Marks(c)));
                Assert.DoesNotContain(hud.m_shown, c => villagers.Any(v => v.gameObject == c.gameObject));
            }
            finally
            {
                if (RegisteredMarks.Showing) RegisteredMarks.Toggle();
                Game.Clear(x, 0f, 50f, was, close: true);
            }
        }
    }
}
