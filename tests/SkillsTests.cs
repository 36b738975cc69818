using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // Skills as a player sees them grow: a hired villager who chops gains Woodcutting, shown on its card.
    public class SkillsTests
    {
        // The XP the card's Skills view shows for Woodcutting, as "into / needed xp".
        private static string Woodcutting()
        {
            List<string> screen = GameHost.Screen().ToList();
            int at = screen.IndexOf("Woodcutting");
            Assert.True(at >= 0, "no Woodcutting row");
            return screen[at + 2];
        }

        [Fact]
        public void AVillagerWhoChopsGainsWoodcuttingShownOnItsCard()
        {
            Game.Ensure();
            const float x = 48000f, z = 0f;
            var was = Game.Player.transform.position;
            var key = ModConfig.ColonyScreenHotkey.Value;
            GameHost.Goto(Game.Player, x, z);
            try
            {
                Game.Found(x, z);

                // A registered chest and two trees.
                Content.Spawn("piece_chest_wood", new Vector3(x + 6f, 0f, z));
                Content.Spawn("Beech1", new Vector3(x + 12f, 0f, z + 6f));
                Content.Spawn("Beech1", new Vector3(x + 12f, 0f, z - 6f));
                GameHost.Look(Game.Player, x + 6f, z);
                Press(ModConfig.StructureScreenHotkey.Value, KeyCode.LeftControl);

                // Hired and given Gather; the mistake: no axe yet, so the card says so and nothing is learned.
                var villager = Game.Hire(x, z);
                Assign(villager.DisplayName(), "Gather");
                Press(KeyCode.Alpha2);
                Click(villager.DisplayName());
                for (int i = 0; i < 240 && !GameHost.Screen().Any(l => l.Contains("$item_wood needs an axe")); i++) PlayerLoop.Seconds(5f);
                Assert.Contains(GameHost.Screen(), l => l.Contains("$item_wood needs an axe"));
                Click("Skills");
                Assert.Equal("0 / 10 xp", Woodcutting());

                // The axe, handed over on the card: the trees fall and Woodcutting grows.
                Assert.True(GameHost.Give(Game.Player, "AxeStone", 1));
                Click("Bag");
                Click("Give…");
                Click("$item_axe_stone");
                Click("Skills");
                for (int i = 0; i < 120 && (Game.Near("Beech1", x + 12f, z + 6f) != null || Game.Near("Beech1", x + 12f, z - 6f) != null); i++)
                    PlayerLoop.Seconds(10f);
                Assert.Null(Game.Near("Beech1", x + 12f, z + 6f));
                Assert.Null(Game.Near("Beech1", x + 12f, z - 6f));
                Assert.NotEqual("0 / 10 xp", Woodcutting());
                Assert.EndsWith(" / 10 xp", Woodcutting());
                Press(key);
            }
            finally
            {
                Game.Clear(x, z, 50f, was);
            }
        }
    }
}
