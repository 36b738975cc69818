using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Gui;
using Jalnolor.Villagers;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // Moving the hearth as a player does it: Home → "Move here" where they stand, pressed twice.
    // The Kolony goes with its hearth and so do its villagers' homes; a move into another
    // hearth's reach is refused.
    public class MoveHearthTests
    {
        private static string Screen() => string.Join("\n", GameHost.Screen());

        private static void Until(System.Func<bool> done)
        {
            for (int frame = 0; frame < 1500 && !done(); frame++) PlayerLoop.Frame();
            Assert.True(done());
        }

        // Opens Home standing there and presses "Move here" twice (it arms, then moves).
        private static void MoveHere(KeyCode key, float x)
        {
            GameHost.Goto(Game.Player, x, 0f);
            Press(key);
            Press(KeyCode.Alpha1);
            Click("Move here");
            Click("Sure? Move it");
        }

        [Fact]
        public void MoveHereTakesTheHearthTheKolonyAndItsVillagersHomesButNotIntoAnothersReach()
        {
            Game.Ensure();
            const float x = 21000f;
            var was = Game.Player.transform.position;
            var key = ModConfig.ColonyScreenHotkey.Value;
            try
            {
                GameHost.Goto(Game.Player, x, 0f);
                var hearth = Game.Found(x, 0f);
                Assert.True(Kolony.Sorted(hearth));
                string name = new ColonyState(hearth).Name;
                Assert.True(GameHost.Place(Game.Player, "Jalnolor_ColonyHearth", x + 60f, 0f));
                var based = Game.Near("Jalnolor_ColonyHearth", x + 60f, 0f).GetComponent<ZNetView>().GetZDO();
                Until(() => Kolony.Sorted(based));

                // Two villagers hired at the hearth have their homes by it.
                Game.Hire(2, open: true);
                var homes = Villager.Instances.Where(v => v != null && Utils.DistanceXZ(v.transform.position, new Vector3(x, 0f, 0f)) < 20f)
                    .Select(v => v.GetComponent<ZNetView>().GetZDO()).ToArray();
                Assert.Equal(2, homes.Length);
                Assert.All(homes, v => Assert.True(Utils.DistanceXZ(new VillagerState(v).Home, new Vector3(x, 0f, 0f)) < 5f));

                // Where the hearth stands the move is not offered.
                Press(KeyCode.Alpha1);
                Assert.DoesNotContain("Move here", Screen());
                Press(key);

                // Inside the base's reach the move is refused and the hearth stays.
                MoveHere(key, x + 25f);
                Assert.Contains("That is inside " + name + "'s reach.", Screen());
                Assert.Equal(x, hearth.GetPosition().x);
                Press(key);

                // Twenty metres the other way it moves, with the Kolony and both homes.
                MoveHere(key, x - 20f);
                Assert.Contains(name + "'s hearth now stands here.", Screen());
                PlayerLoop.Seconds(2f);
                Assert.DoesNotContain("Move here", Screen());
                Press(key);
                Assert.Equal(new Vector3(x - 20f, 0f, 0f), hearth.GetPosition());
                Assert.Single(GameHost.Objects("Jalnolor_ColonyHearth"), o => Utils.DistanceXZ(o.transform.position, new Vector3(x - 20f, 0f, 0f)) < 1f);
                Assert.Equal(name, new ColonyState(hearth).Name);
                Assert.All(homes, v =>
                {
                    Assert.Equal(hearth.m_uid, ColonyMembership.GetColony(v));
                    Assert.Equal(Kolony.Beside(hearth), new VillagerState(v).Home);
                });
            }
            finally
            {
                Game.Clear(x + 20f, 0f, 90f, was, close: true);
            }
        }
    }
}
