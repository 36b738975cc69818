using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Party.Voyages;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // The marks the plug-in draws over the large map, as a player sees them: a Kolony's hearth ring,
    // and a lane marked from a ship's helm, show on the map while it is open, and nothing shows once
    // it is closed. Works at its own x and takes down what it made.
    public class MapTests
    {
        private static string Said => MessageHud.instance.Last;

        // The overlay's shapes shown on the large map now.
        private static int Shapes()
        {
            var overlay = Minimap.instance.m_pinRootLarge.Find("JalnolorOverlay");
            return overlay == null || !overlay.gameObject.activeInHierarchy ? 0
                : overlay.GetComponentsInChildren<Image>().Count(i => i.gameObject.activeInHierarchy);
        }

        [Fact]
        public void TheHearthRingAndALaneMarkedFromTheHelmShowOnTheLargeMapWhileItIsOpen()
        {
            Game.Ensure();
            const float x = 56000f;
            var was = Game.Player.transform.position;
            var mark = ModConfig.LaneMarkHotkey.Value;
            try
            {
                GameHost.Goto(Game.Player, x, 0f);
                var hearth = Game.Found(x, 0f);
                var kolony = new ColonyState(hearth);

                // The large map open shows the Kolony's hearth ring.
                Press(KeyCode.M);
                int ring = Shapes();
                Assert.True(ring > 0);
                Press(KeyCode.M);

                // At a boat's helm. Ending a lane before one is begun ends nothing.
                var ship = Content.Spawn("Karve", new Vector3(x + 20f, 0f, 0f));
                GameHost.Look(Game.Player, x + 20f, 0f);
                Assert.True(GameHost.Use(Game.Player));
                PlayerLoop.Frame();
                Press(mark, KeyCode.LeftControl);
                Assert.Equal("You are not drawing a lane.", Said);

                // Two marks, sixty metres apart: one lane.
                Press(mark);
                ship.transform.position = new Vector3(x + 80f, 0f, 0f);
                Press(mark);
                Assert.Equal("Lane 1: mark 2, 60 m.", Said);
                Assert.Equal(2, Lanes.Of(kolony).Single().Points.Count);

                // The map closed shows nothing of it; opened, the ring and the lane's line and its
                // two ends; closed again, nothing.
                Assert.Equal(0, Shapes());
                Press(KeyCode.M);
                Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
                Assert.Equal(ring + 3, Shapes());
                Press(KeyCode.M);
                Assert.Equal(0, Shapes());
            }
            finally
            {
                if (Minimap.instance.m_mode == Minimap.MapMode.Large) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
                Game.Player.StopDoodadControl();
                Game.Clear(x, 0f, 100f, was);
            }
        }
    }
}
