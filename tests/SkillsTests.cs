using System.Collections.Generic;
using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Villagers;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // Skills as a player sees them grow: a hired villager who chops gains Woodcutting, shown on its card.
    public class SkillsTests
    {
        private static GameObject Near(string prefab, float x, float z) =>
            GameHost.Objects(prefab).FirstOrDefault(o => Utils.DistanceXZ(o.transform.position, new Vector3(x, 0f, z)) < 1f);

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
                PlayerLoop.Seconds(12f);
                Assert.True(GameHost.Place(Game.Player, "Jalnolor_ColonyHearth", x, z));
                var hearth = Near("Jalnolor_ColonyHearth", x, z).GetComponent<ZNetView>().GetZDO();
                for (int frame = 0; frame < 1500 && !Kolony.Sorted(hearth); frame++) PlayerLoop.Frame();

                // A registered chest and two trees.
                Content.Spawn("piece_chest_wood", new Vector3(x + 6f, 0f, z));
                Content.Spawn("Beech1", new Vector3(x + 12f, 0f, z + 6f));
                Content.Spawn("Beech1", new Vector3(x + 12f, 0f, z - 6f));
                GameHost.Look(Game.Player, x + 6f, z);
                Press(ModConfig.StructureScreenHotkey.Value, KeyCode.LeftControl);

                // Hired and given Gather; the mistake: no axe yet, so the card says so and nothing is learned.
                Assert.True(GameHost.Give(Game.Player, "Coins", 50));
                Press(KeyCode.Alpha2);
                Press(KeyCode.N, KeyCode.LeftControl);
                var villager = Villager.Instances.Single(v => Utils.DistanceXZ(v.transform.position, new Vector3(x, 0f, z)) < 20f);
                Click(villager.DisplayName());
                Click("Work");
                Click("+ Add job");
                Click("Gather");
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
                for (int i = 0; i < 120 && (Near("Beech1", x + 12f, z + 6f) != null || Near("Beech1", x + 12f, z - 6f) != null); i++)
                    PlayerLoop.Seconds(10f);
                Assert.Null(Near("Beech1", x + 12f, z + 6f));
                Assert.Null(Near("Beech1", x + 12f, z - 6f));
                Assert.NotEqual("0 / 10 xp", Woodcutting());
                Assert.EndsWith(" / 10 xp", Woodcutting());
                Press(key);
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
