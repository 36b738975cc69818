using System.Linq;
using Jalnolor.Colonies;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // Item categories and chest filters as a player sets them: a category made on the Items screen, a chest told on its card
    // to hold only that category, and a hauler that files each thing into the chest that takes it.
    public class StockTests
    {
        private static void Type(string text)
        {
            Assert.True(GameHost.Type(text), "no field has the keyboard");
            PlayerLoop.Frame();
        }

        [Fact]
        public void AHaulerFilesACategorysItemsIntoTheChestThatHoldsOnlyIt()
        {
            Game.Ensure();
            const float x = 25000f, z = 0f;
            var was = Game.Player.transform.position;
            var key = ModConfig.ColonyScreenHotkey.Value;
            GameHost.Goto(Game.Player, x, z);
            try
            {
                Game.Found(x, z);

                // A hauler, hired and given Haul.
                var villager = Game.Hire(x, z, open: true);
                Assign(villager.DisplayName(), "Haul");

                // Items → Categories → + New: the category Yield. The mistake: the same name again, which makes nothing.
                Click("Items");
                Click("Categories");
                Click("+ New");
                Type("Yield");
                Press(KeyCode.Return);
                Click("+ New");
                Type("yield");
                Press(KeyCode.Return);
                Assert.Contains("There is already a category called yield.", GameHost.Screen());
                Assert.Single(ItemCategories.All(), c => c.Name.ToLowerInvariant() == "yield");

                // Stone and raspberries put in it.
                Click("Change ›");
                Press(KeyCode.F, KeyCode.LeftControl);
                Type("stone");
                PlayerLoop.Seconds(1f);
                Click("$item_stone");
                Press(KeyCode.F, KeyCode.LeftControl);
                Type("rasp");
                PlayerLoop.Seconds(1f);
                Click("$item_raspberries");
                Press(KeyCode.Escape);
                Press(key);

                // Two chests registered: one takes anything, the other is told on its card to hold only Yield.
                var anything = Content.Spawn("piece_chest_wood", new Vector3(x - 6f, 0f, z)).GetComponent<Container>();
                GameHost.Look(Game.Player, x - 6f, z);
                Press(ModConfig.StructureScreenHotkey.Value, KeyCode.LeftControl);
                Press(key);
                var only = Content.Spawn("piece_chest_wood", new Vector3(x + 6f, 0f, z)).GetComponent<Container>();
                GameHost.Look(Game.Player, x + 6f, z);
                Press(ModConfig.StructureScreenHotkey.Value, KeyCode.LeftControl);
                Click("Only these");
                Click("Change ›");
                Click("Yield");
                Press(key);

                // Wood, stone and raspberries lying about: within a day each is in the chest that takes it.
                Content.Spawn("Wood", new Vector3(x + 10f, 0f, z + 4f));
                Content.Spawn("Stone", new Vector3(x + 10f, 0f, z - 4f));
                Content.Spawn("Raspberry", new Vector3(x + 12f, 0f, z));
                for (int i = 0; i < 120 && (Game.Held(anything, "$item_wood") == 0 || Game.Held(only, "$item_stone") == 0
                    || Game.Held(only, "$item_raspberries") == 0); i++) PlayerLoop.Seconds(10f);
                Assert.Equal(1, Game.Held(anything, "$item_wood"));
                Assert.Equal(1, Game.Held(only, "$item_stone"));
                Assert.Equal(1, Game.Held(only, "$item_raspberries"));
                Assert.Equal(0, Game.Held(only, "$item_wood"));
                Assert.Equal(0, Game.Held(anything, "$item_stone") + Game.Held(anything, "$item_raspberries"));
            }
            finally
            {
                foreach (var category in ItemCategories.All().Where(c => c.Name == "Yield").ToList()) ItemCategories.Delete(category.Id);
                Game.Clear(x, z, 50f, was);
            }
        }
    }
}
