using System.Linq;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // Daily needs as a player sees them: a hired villager eats from the registered chest, sleeps in its bed, sits on a bench.
    public class NeedsTests
    {
        [Fact]
        public void AHiredVillagerEatsFromTheChestSleepsInItsBedAndSitsOnABench()
        {
            Game.Ensure();
            const float x = 47000f, z = 0f;
            var was = Game.Player.transform.position;
            var key = ModConfig.ColonyScreenHotkey.Value;
            var hungry = ModConfig.HungryBelowSeconds.Value;
            var free = ModConfig.RecreationTime.Value;
            GameHost.Goto(Game.Player, x, z);
            try
            {
                Game.Found(x, z);

                // A chest stocked with raspberries, carrots and wood, and a bed, both registered.
                var chest = Content.Spawn("piece_chest_wood", new Vector3(x + 6f, 0f, z)).GetComponent<Container>();
                chest.GetInventory().AddItem("Raspberry", 20, 1, 0, 0L, string.Empty);
                chest.GetInventory().AddItem("Carrot", 3, 1, 0, 0L, string.Empty);
                chest.GetInventory().AddItem("Wood", 10, 1, 0, 0L, string.Empty);
                GameHost.Look(Game.Player, x + 6f, z);
                Press(ModConfig.StructureScreenHotkey.Value, KeyCode.LeftControl);
                var bed = Content.Spawn("bed", new Vector3(x - 6f, 0f, z));
                GameHost.Look(Game.Player, x - 6f, z);
                Press(ModConfig.StructureScreenHotkey.Value, KeyCode.LeftControl);

                // Hired; on its card it is given the bed.
                var villager = Game.Hire(x, z);
                Click(villager.DisplayName());
                Click("Change ›");
                Click("$piece_bed");
                Assert.Contains("$piece_bed", GameHost.Screen());

                // As the world may set it: hungry at under 3500 s of food, four hours' free time. It eats the
                // carrots first, then the raspberries, never the wood.
                ModConfig.HungryBelowSeconds.Value = 3500f;
                ModConfig.RecreationTime.Value = Villagers.Life.RecreationLength.FourHours;
                bool Says(string start) => GameHost.Screen().Any(l => l.StartsWith(start));

                // Once its free time begins, a chair is built by the hearth, away from it: it walks there and sits.
                // A free time already under way may end before the next draw, so it is waited out first. The
                // bench is one share of each draw, so one free time after another is waited through.
                bool Free() => GameHost.Screen().Any(l => l.Contains("free time until"));
                for (int i = 0; i < 400 && Free(); i++) PlayerLoop.Seconds(5f);
                for (int i = 0; i < 400 && !Free(); i++) PlayerLoop.Seconds(5f);
                var spot = new Vector3(x, 0f, Utils.DistanceXZ(villager.transform.position, new Vector3(x, 0f, z + 5f)) > 3f ? z + 5f : z - 5f);
                Content.Spawn("piece_chair", spot);
                bool sat = false;
                for (int day = 0; day < 8 && !sat; day++)
                {
                    for (int i = 0; i < 400 && !Free(); i++) PlayerLoop.Seconds(5f);
                    for (int i = 0; i < 150 && !sat && Free(); i++)
                    {
                        PlayerLoop.Seconds(2f);
                        sat = Says("sitting on a bench - free time until") && Utils.DistanceXZ(villager.transform.position, spot) < 1f;
                    }
                }
                Assert.True(sat, "never sat on the chair in free time");

                // At night it sleeps in its bed, as its card says.
                bool slept = false;
                for (int i = 0; i < 400 && !(slept && Game.Held(chest, "$item_raspberries") < 20); i++)
                {
                    PlayerLoop.Seconds(5f);
                    slept |= Says("asleep until") && GameHost.Screen().Any(l => l.EndsWith(", resting"))
                        && Utils.DistanceXZ(villager.transform.position, bed.transform.position) < 1f;
                }
                Assert.True(slept, "never slept in the bed");
                Assert.Equal(0, Game.Held(chest, "$item_carrot"));
                Assert.True(Game.Held(chest, "$item_raspberries") < 20);
                Assert.Equal(10, Game.Held(chest, "$item_wood"));
                Press(key);
            }
            finally
            {
                ModConfig.HungryBelowSeconds.Value = hungry;
                ModConfig.RecreationTime.Value = free;
                Game.Clear(x, z, 50f, was);
            }
        }
    }
}
