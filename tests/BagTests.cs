using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Villagers;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // A villager's bag and skills as a player works them on the card: items given and taken back, a trophy studied.
    public class BagTests
    {
        [Fact]
        public void ItemsGoIntoAVillagersBagAndBackAndATrophyTeachesThem()
        {
            Game.Ensure();
            const float x = 15000f, z = 0f;
            var was = Game.Player.transform.position;
            var key = ModConfig.ColonyScreenHotkey.Value;
            var pack = Game.Player.GetInventory();
            GameHost.Goto(Game.Player, x, z);
            try
            {
                Game.Found(x, z);

                // Hired with the player's last coins; their card's bag is open.
                pack.RemoveAll();
                var villager = Game.Hire(x, z, open: true);
                var zdo = villager.GetComponent<ZNetView>().GetZDO();
                Click(villager.DisplayName());
                Click("Bag");
                Assert.Contains("Carrying nothing.", GameHost.Screen());

                // The mistake: with empty hands there is nothing to give.
                Assert.Empty(pack.GetAllItems());
                Assert.False(GameHost.Click("Give…"));

                // Wood and stone given, each a whole stack, once the card has seen the pack.
                Assert.True(GameHost.Give(Game.Player, "Wood", 20));
                Assert.True(GameHost.Give(Game.Player, "Stone", 10));
                Assert.True(GameHost.Give(Game.Player, "TrophyBoar", 2));
                PlayerLoop.Seconds(2f);
                Click("Give…");
                Click("$item_wood");
                Click("Give…");
                Click("$item_stone");
                Assert.Equal(20, Game.Held(VillagerInventory.Stored(zdo), "$item_wood"));
                Assert.Equal(10, Game.Held(VillagerInventory.Stored(zdo), "$item_stone"));
                Assert.Equal(0, Game.Held(pack, "$item_wood"));
                Assert.Equal(0, Game.Held(pack, "$item_stone"));
                Assert.Contains("2 of 24 slots", GameHost.Screen());

                // The wood, the bag's first row, taken back.
                Click("Take");
                Assert.Equal(0, Game.Held(VillagerInventory.Stored(zdo), "$item_wood"));
                Assert.Equal(10, Game.Held(VillagerInventory.Stored(zdo), "$item_stone"));
                Assert.Equal(20, Game.Held(pack, "$item_wood"));
                Assert.Contains("1 of 24 slots", GameHost.Screen());

                // Both boar trophies studied for Woodcutting, the first skill: tier one's ten each.
                Click("Skills");
                Click("Teach…");
                Click("$item_trophy_boar");
                Assert.Equal(0, Game.Held(pack, "$item_trophy_boar"));
                Assert.Equal(20d, VillagerSkills.Of(zdo)[Skill.Woodcutting]);
                Assert.Equal(20d, SkillRules.Decode(zdo.GetString(VillagerSkills.SkillsKey, string.Empty))[Skill.Woodcutting]);
                Assert.Contains(GameHost.Screen(), l => l.Contains("studied $item_trophy_boar and learned 20 Woodcutting"));
                Press(key);
            }
            finally
            {
                Game.Sweep(x, z, 50f);
                pack.RemoveAll();
                Game.Player.transform.position = was;
                PlayerLoop.Frame();
            }
        }
    }
}
