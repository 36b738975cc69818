using System.Linq;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // Gather as a player runs it: a hired villager chops, mines and forages, and the yield ends in a chest.
    public class GatherTests
    {
        [Fact]
        public void AGathererChopsMinesAndForagesIntoTheRegisteredChest()
        {
            Game.Ensure();
            const float x = 7000f, z = 0f;
            var was = Game.Player.transform.position;
            var key = ModConfig.ColonyScreenHotkey.Value;
            GameHost.Goto(Game.Player, x, z);
            try
            {
                Game.Found(x, z);

                // A registered chest, a tree, a rock and a bush.
                var chest = Content.Spawn("piece_chest_wood", new Vector3(x + 6f, 0f, z)).GetComponent<Container>();
                Content.Spawn("Beech1", new Vector3(x + 12f, 0f, z + 6f));
                Content.Spawn("rock4_coast", new Vector3(x + 12f, 0f, z - 6f));
                Content.Spawn("RaspberryBush", new Vector3(x + 8f, 0f, z + 10f));
                GameHost.Look(Game.Player, x + 6f, z);
                Press(ModConfig.StructureScreenHotkey.Value, KeyCode.LeftControl);

                // Hired, given Gather (and Haul, which files what it carries), raspberries added to the lines.
                var villager = Game.Hire(x, z);
                Assign(villager.DisplayName(), "Gather", "Haul");
                Press(KeyCode.Alpha3);
                Click("Gather");
                Click("Change items ›");
                Click("$item_raspberries");

                // The mistake: no axe, no pickaxe. Once at work (a night owl sleeps until evening) the card
                // says what is missing, and the tree and the rock stand.
                Press(KeyCode.Alpha2);
                Click(villager.DisplayName());
                for (int i = 0; i < 240 && !GameHost.Screen().Any(l => l.Contains("$item_wood needs an axe")); i++) PlayerLoop.Seconds(5f);
                Assert.Contains(GameHost.Screen(), l => l.Contains("$item_wood needs an axe"));
                Assert.NotNull(Game.Near("Beech1", x + 12f, z + 6f));
                Assert.NotNull(Game.Near("rock4_coast", x + 12f, z - 6f));

                // The tools, handed over on the villager's card.
                Assert.True(GameHost.Give(Game.Player, "AxeStone", 1));
                Assert.True(GameHost.Give(Game.Player, "PickaxeAntler", 1));
                Click("Bag");
                Click("Give…");
                Click("$item_axe_stone");
                Click("Give…");
                Click("$item_pickaxe_antler");
                Press(key);

                // Within a day the yield is in the chest.
                for (int i = 0; i < 120 && (Game.Held(chest, "$item_wood") == 0 || Game.Held(chest, "$item_stone") == 0
                    || Game.Held(chest, "$item_raspberries") == 0); i++) PlayerLoop.Seconds(10f);
                Assert.Null(Game.Near("Beech1", x + 12f, z + 6f));
                Assert.Null(Game.Near("rock4_coast", x + 12f, z - 6f));
                Assert.InRange(Game.Held(chest, "$item_wood"), 2, 3);
                Assert.InRange(Game.Held(chest, "$item_stone"), 2, 4);
                Assert.True(Game.Held(chest, "$item_raspberries") >= 1);
            }
            finally
            {
                Game.Clear(x, z, 50f, was);
            }
        }
    }
}
