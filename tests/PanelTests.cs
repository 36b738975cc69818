/*
 * Walks the Kolony panel as a player does, by its hotkey: with no Kolony it shows a start card
 * that Escape closes; once a placed hearth is sorted, it opens on what needs the player, digits
 * switch sections, and after coins are given, section two is opened and Ctrl+N pressed, the census
 * command counts one on the roster.
 */
using System.IO;
using System.Linq;
using Jalnolor.Colonies;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    public class PanelTests
    {
        private static string Screen() => string.Join("\n", GameHost.Screen());

        /// <summary>
        /// System.Console.Out is swapped for a StringWriter only while the command runs and is
        /// restored in finally, even if the command throws; global::Console is the Console type in
        /// the global namespace, whose instance runs the line, not System.Console.
        /// </summary>
        private static string Typed(string line)
        {
            var was = System.Console.Out;
            var said = new StringWriter();
            System.Console.SetOut(said);
            try { global::Console.instance.TryRunCommand(line); }
            finally { System.Console.SetOut(was); }
            return said.ToString();
        }

        [Fact]
        public void ThePanelHotkeyOpensTheStartCardOrTheKolonyPanelAndItsSectionsAndCensusAnswer()
        {
            Game.Ensure();
            var was = Game.Player.transform.position;
            var key = ModConfig.ColonyScreenHotkey.Value;
            GameHost.Goto(Game.Player, 4000f, 0f);
            GameObject hearth = null;
            try
            {
                // The world's Kolonies are known some seconds after it loads.
                PlayerLoop.Seconds(12f);
                // The start card shows because the player, moved to x 4000, belongs to no Kolony
                // yet.
                Press(key);
                Assert.Contains("You belong to no Kolony", Screen());
                Press(KeyCode.Escape);
                Assert.DoesNotContain("You belong to no Kolony", Screen());

                // The hearth is found again within 1 m of where it was placed, and up to 1500
                // frames run until Kolony.Sorted takes it up, before the panel is asked for it.
                Assert.True(GameHost.Place(Game.Player, "Jalnolor_ColonyHearth", 4000f, 0f));
                hearth = GameHost.Objects("Jalnolor_ColonyHearth").First(o => Utils.DistanceXZ(o.transform.position, new Vector3(4000f, 0f, 0f)) < 1f);
                var zdo = hearth.GetComponent<ZNetView>().GetZDO();
                for (int frame = 0; frame < 1500 && !Kolony.Sorted(zdo); frame++) PlayerLoop.Frame();

                Press(key);
                Assert.Contains("What needs you, worst first.", Screen());
                // A digit goes to its section: the settings list the groups of ModConfig, a locked
                // section says so.
                Press(KeyCode.Alpha9);
                Assert.Contains("About Jalnolor", Screen());
                Assert.Contains("Villagers", Screen());
                Press(KeyCode.Alpha6);
                Assert.Contains("Work in progress", Screen());
                Press(key);
                Assert.DoesNotContain("What needs you", Screen());

                // The census counts the Kolony's roster and the villagers that live.
                Assert.True(GameHost.Give(Game.Player, "Coins", 60));
                Press(key);
                Press(KeyCode.Alpha2);
                Press(KeyCode.N, KeyCode.LeftControl);
                Press(key);
                var census = Typed("jalnolor_census");
                Assert.Contains(": 1 on the roster", census);
            }
            finally
            {
                // Clears 50 m around x 4000 and puts the player back at was, even when an assert
                // failed.
                Game.Clear(4000f, 0f, 50f, was);
            }
        }
    }
}
