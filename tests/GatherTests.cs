using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Villagers;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // Gather as a player runs it: a hired villager chops, mines and forages, and the yield ends in a chest.
    public class GatherTests
    {
        private static GameObject Near(string prefab, float x, float z) =>
            GameHost.Objects(prefab).FirstOrDefault(o => Utils.DistanceXZ(o.transform.position, new Vector3(x, 0f, z)) < 1f);

        private static int Held(Container chest, string token) =>
            chest.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == token).Sum(i => i.m_stack);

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
                PlayerLoop.Seconds(12f);
                Assert.True(GameHost.Place(Game.Player, "Jalnolor_ColonyHearth", x, z));
                var hearth = Near("Jalnolor_ColonyHearth", x, z).GetComponent<ZNetView>().GetZDO();
                for (int frame = 0; frame < 1500 && !Kolony.Sorted(hearth); frame++) PlayerLoop.Frame();

                // A registered chest, a tree, a rock and a bush.
                var chest = Content.Spawn("piece_chest_wood", new Vector3(x + 6f, 0f, z)).GetComponent<Container>();
                Content.Spawn("Beech1", new Vector3(x + 12f, 0f, z + 6f));
                Content.Spawn("rock4_coast", new Vector3(x + 12f, 0f, z - 6f));
                Content.Spawn("RaspberryBush", new Vector3(x + 8f, 0f, z + 10f));
                GameHost.Look(Game.Player, x + 6f, z);
                Press(ModConfig.StructureScreenHotkey.Value, KeyCode.LeftControl);

                // Hired, given Gather (and Haul, which files what it carries), raspberries added to the lines.
                Assert.True(GameHost.Give(Game.Player, "Coins", 50));
                Press(KeyCode.Alpha2);
                Press(KeyCode.N, KeyCode.LeftControl);
                var villager = Villager.Instances.Single(v => Utils.DistanceXZ(v.transform.position, new Vector3(x, 0f, z)) < 20f);
                Click(villager.DisplayName());
                Click("Work");
                Click("+ Add job");
                Click("Gather");
                Click("Haul");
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
                Assert.NotNull(Near("Beech1", x + 12f, z + 6f));
                Assert.NotNull(Near("rock4_coast", x + 12f, z - 6f));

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
                for (int i = 0; i < 120 && (Held(chest, "$item_wood") == 0 || Held(chest, "$item_stone") == 0
                    || Held(chest, "$item_raspberries") == 0); i++) PlayerLoop.Seconds(10f);
                Assert.Null(Near("Beech1", x + 12f, z + 6f));
                Assert.Null(Near("rock4_coast", x + 12f, z - 6f));
                Assert.InRange(Held(chest, "$item_wood"), 2, 3);
                Assert.InRange(Held(chest, "$item_stone"), 2, 4);
                Assert.True(Held(chest, "$item_raspberries") >= 1);
            }
            finally
            {
                foreach (var thing in GameHost.Objects())
                    if (thing != Game.Player.gameObject && Utils.DistanceXZ(thing.transform.position, new Vector3(x, 0f, z)) < 50f)
                        ZNetScene.instance.Destroy(thing);
                Game.Player.transform.position = was;
                PlayerLoop.Frame();
            }
        }
    }
}
