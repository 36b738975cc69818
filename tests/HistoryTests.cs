using System.IO;
using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Villagers;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // The Kolony's history as a player reads it: a hauler's day in the History section, and the
    // morning report in chat when the day turns.
    public class HistoryTests
    {
        [Fact]
        public void AHaulersDayIsInTheHistoryAndTheMorningReport()
        {
            Game.Ensure();
            const float x = 17000f, z = 0f;
            var was = Game.Player.transform.position;
            var printed = System.Console.Out;
            var key = ModConfig.ColonyScreenHotkey.Value;
            GameHost.Goto(Game.Player, x, z);
            try
            {
                var hearth = Game.Found(x, z);
                string kolony = new ColonyState(hearth).Name;

                // A registered chest.
                var chest = Content.Spawn("piece_chest_wood", new Vector3(x + 6f, 0f, z)).GetComponent<Container>();
                GameHost.Look(Game.Player, x + 6f, z);
                Press(ModConfig.StructureScreenHotkey.Value, KeyCode.LeftControl);

                // The mistake: hiring with no coins is refused; with coins a villager comes, given Haul.
                Press(KeyCode.Alpha2);
                Press(KeyCode.N, KeyCode.LeftControl);
                Assert.StartsWith("A new villager costs 50 coins", Report.Last);
                Assert.DoesNotContain(Villager.Instances, v => Utils.DistanceXZ(v.transform.position, new Vector3(x, 0f, z)) < 20f);
                Assert.True(GameHost.Give(Game.Player, "Coins", 50));
                Press(KeyCode.N, KeyCode.LeftControl);
                var villager = Villager.Instances.Single(v => Utils.DistanceXZ(v.transform.position, new Vector3(x, 0f, z)) < 20f);
                string name = villager.DisplayName();
                Assign(name, "Haul");
                Press(key);

                // Wood and stone lying about, carried in within a day.
                for (int i = 0; i < 3; i++) Content.Spawn("Wood", new Vector3(x + 10f, 0f, z + 4f));
                for (int i = 0; i < 2; i++) Content.Spawn("Stone", new Vector3(x + 10f, 0f, z - 4f));
                for (int i = 0; i < 150 && (Game.Held(chest, "$item_wood") < 3 || Game.Held(chest, "$item_stone") < 2); i++)
                    PlayerLoop.Seconds(10f);
                Assert.Equal(3, Game.Held(chest, "$item_wood"));
                Assert.Equal(2, Game.Held(chest, "$item_stone"));

                // When the day turns, yesterday's work is told in chat.
                int day = EnvMan.instance.GetDay();
                var said = new StringWriter();
                System.Console.SetOut(said);
                for (int i = 0; i < 140 && !said.ToString().Contains("Good morning. Yesterday at " + kolony + ":"); i++)
                    PlayerLoop.Seconds(10f);
                System.Console.SetOut(printed);
                Assert.Contains("[TopLeft] Good morning. Yesterday at " + kolony + ":", said.ToString());
                var chat = string.Join("\n", said.ToString().Split('\n').Where(l => l.StartsWith("[TopLeft]")));
                Assert.True(chat.Contains("jobs done"), day + "/" + EnvMan.instance.GetDay() + "\n" + chat);
                Assert.Contains("[TopLeft] Hardest worker: " + name + " (", said.ToString());

                // The History section lists that day with its jobs; the day shows what was put away and who worked.
                Press(key);
                Press(KeyCode.Alpha7);
                var days = GameHost.Screen();
                int at = days.IndexOf("Day " + day + " - yesterday");
                Assert.True(at >= 0, string.Join("\n", days));
                Assert.EndsWith(" jobs", days[at + 1]);
                Click("Day " + day + " - yesterday");
                var screen = GameHost.Screen();
                Assert.Contains("Put away", screen);
                Assert.Contains("$item_wood", screen);
                Assert.Contains("$item_stone", screen);
                Assert.Contains("Work done", screen);
                Assert.Contains(name, screen);
                Assert.Contains(screen, l => l.StartsWith("Haul x"));
                Press(key);
            }
            finally
            {
                System.Console.SetOut(printed);
                Game.Clear(x, z, 50f, was);
            }
        }

        // Two books of one day merged: a person one item short of the cap meets the other copy's
        // "(other)", and every count still adds up.
        [Fact]
        public void MergingTwoBooksKeepsEveryCount()
        {
            var ours = new System.Collections.Generic.List<ChronicleDay> { new ChronicleDay { Day = 3 } };
            var theirs = new System.Collections.Generic.List<ChronicleDay> { new ChronicleDay { Day = 3 } };
            for (int i = 0; i < 7; i++) Chronicle.Add(ours[0], ChronicleSection.Stored, "bera", "Bera", "item" + i, 1);
            for (int i = 0; i < 10; i++) Chronicle.Add(theirs[0], ChronicleSection.Stored, "bera", "Bera", "item" + i, 1);
            Chronicle.Merge(ours, theirs);
            Assert.Equal(17, ours[0].People["bera"].Tallies[ChronicleSection.Stored].Values.Sum());
            Assert.Equal(17, ours[0].Tallies[ChronicleSection.Stored].Values.Sum());
        }
    }
}
