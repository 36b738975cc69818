using System.IO;
using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Npc;
using Jalnolor.Ui.Kit;
using UnityEngine;
using Xunit;

namespace Jalnolor.Tests
{
    // The NPC lords' politics and the developer's commands, typed into the console as a player with
    // the cheats on types them. Each test works at its own x and takes down what it made.
    public class CommandTests
    {
        private const float X = 19000f;

        private static string Screen() => string.Join("\n", GameHost.Screen());

        // What the console printed for these lines, and while the world then ran these seconds, with
        // the cheats on as these commands ask.
        private static string Cheating(float seconds, params string[] lines)
        {
            var was = System.Console.Out;
            var said = new StringWriter();
            System.Console.SetOut(said);
            try
            {
                global::Console.instance.TryRunCommand("devcommands");
                foreach (var line in lines) global::Console.instance.TryRunCommand(line);
                global::Console.instance.TryRunCommand("devcommands");
                if (seconds > 0f) PlayerLoop.Seconds(seconds);
            }
            finally { System.Console.SetOut(was); }
            return said.ToString();
        }

        private static string Cheating(params string[] lines) => Cheating(0f, lines);

        // Every object within reach of these points, and the locations reserved there.
        private static void TakeDown(Vector3 was, params Vector3[] places)
        {
            foreach (var place in places.Where(p => p != default))
            {
                Game.Sweep(place.x, place.z, 60f);
                ZoneSystem.instance.m_locationInstances.Remove(ZoneSystem.GetZone(place));
            }
            Game.Player.transform.position = was;
            PlayerLoop.Frame();
        }

        // ---- 32: NPC politics ----

        [Fact]
        public void TheDispositionOfAVillageReachedFromTheConsoleIsReportedSetAndListedAmongTheRelations()
        {
            Game.Ensure();
            var was = Game.Player.transform.position;
            Vector3 first = default, second = default;
            try
            {
                GameHost.Goto(Game.Player, X, 0f);
                GameHost.Look(Game.Player, X, 10f);
                Assert.Contains("no colonies loaded", Cheating("jalnolor_relations"));

                // The player goes to a village (none stands, so one is reserved ahead and builds as
                // they arrive), then reserves another farther on and walks there.
                var said = Cheating(20f, "jalnolor_gotovillage");
                Assert.Contains("no village existed, so one was reserved ahead of you", said);
                Assert.True(ZoneSystem.instance.FindClosestLocation("Jalnolor_Village", Game.Player.transform.position, out var near));
                first = near.m_position;
                var village = Colony.Instances.Single(c => c != null && c.State.IsNpc && Utils.DistanceXZ(c.transform.position, first) < 30f);
                var name = village.State.Name;

                said = Cheating("jalnolor_disposition", "jalnolor_disposition angry", "jalnolor_disposition hostile", "jalnolor_disposition");
                Assert.Contains(name + " is Friendly", said);
                Assert.Contains("say one of: friendly, wary, hostile", said);
                Assert.Contains(name + " is now Hostile", said);
                Assert.Contains(name + " is Hostile", said);
                Assert.Equal(NpcDisposition.Hostile, village.State.Disposition);

                Assert.Contains("a village is reserved at", Cheating("jalnolor_village 200"));
                Assert.True(ZoneSystem.instance.FindClosestLocation("Jalnolor_Village", Game.Player.transform.position + Game.Player.transform.forward * 200f, out var far));
                second = far.m_position;
                GameHost.Goto(Game.Player, second.x, second.z - 20f);
                PlayerLoop.Seconds(20f);
                var other = Colony.Instances.Single(c => c != null && c.State.IsNpc && Utils.DistanceXZ(c.transform.position, second) < 30f);

                // Each village's standing toward the player, and toward the other.
                var relations = Cheating("jalnolor_relations");
                Assert.Contains(name + ": Neutral toward you (0)", relations);
                Assert.Contains(other.State.Name + ": Neutral toward you (0)", relations);
                int standing = Relations.StandingOf(village.State, Relations.IdOf(other));
                Assert.Contains($"  -> {other.State.Name}: {RelationRules.Band(standing)} ({standing:+0;-0;0})", relations);
            }
            finally { TakeDown(was, first, second); }
        }

        // ---- 39: the developer's commands ----

        [Fact]
        public void TheDevCommandsAnswerFromTheStart()
        {
            Game.Ensure();
            var was = Game.Player.transform.position;
            var ahead = new Vector3(X + 500f, 0f, 400f);
            try
            {
                GameHost.Goto(Game.Player, X + 500f, 0f);
                GameHost.Look(Game.Player, X + 500f, 10f);

                // The timing meter patches the busy methods, runs and reports the top of them.
                var said = Cheating(3f, "jalnolor_cpu 2");
                Assert.Contains("timing 31 method(s) for 2 s", said);
                Assert.Contains("ms/s", said);
                Assert.Contains("ColonyBroadcast.Update", said);

                said = Cheating("jalnolor_fight_status", "jalnolor_fight_probe");
                Assert.Contains("nothing is being probed", said);
                Assert.Contains("no villager to probe - stand near one or look at one", said);

                // The probe location is reserved 400 m ahead, once: the zone holds it after.
                said = Cheating("jalnolor_npcprobe_status", "jalnolor_npcprobe_reserve", "jalnolor_npcprobe_reserve",
                    "jalnolor_npcprobe_status", "jalnolor_npcprobe_plant",
                    "jalnolor_npcprobe_drop", "jalnolor_npcprobe_drop", "jalnolor_npcprobe_dropcheck");
                Assert.Contains($"reserved at ({ahead.x:F0}, {ahead.z:F0})", said);
                Assert.Contains("that zone is already generated and holds a location - walk on or aim farther", said);
                Assert.Contains($"probe at ({ahead.x:F0}, {ahead.z:F0}) - reserved, not yet built", said);
                Assert.Contains("no plant within 20 m - stand nearer a crop or sapling", said);
                Assert.Contains($"2 wood record(s) within 8 m of ({ahead.x:F0}, {ahead.z:F0})", said);

                // The gallery opens on the screen; the harness walks it and writes its report.
                Cheating("jalnolor_gallery");
                PlayerLoop.Frame();
                Assert.Contains("Widget gallery", Screen());
                Assert.True(GameHost.Click("Close"));
                PlayerLoop.Frame();
                Assert.DoesNotContain("Widget gallery", Screen());
                said = Cheating(30f, "jalnolor_uitest gallery");
                Assert.Contains("harness done: 26 states, all checks passed", said);
                Assert.DoesNotContain("Widget gallery", Screen());
            }
            finally
            {
                // The harness leaves the gallery where it walked last; it opens on its first section again.
                var gallery = GalleryApp.Current;
                if (gallery != null)
                {
                    gallery.SwitchTo("controls");
                    gallery.Back();
                    gallery.Close();
                }
                TakeDown(was, ahead);
            }
        }
    }
}
