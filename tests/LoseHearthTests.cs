using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Villagers;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // Losing a hearth as a player does it: taking the piece down while looking at it. A lost base
    // hands its people to the base that stands; the last one ends the Kolony, stamps the cooldown
    // and leaves its villagers to the reaper.
    public class LoseHearthTests
    {
        private static Villager[] Near(float x) =>
            Villager.Instances.Where(v => v != null && Utils.DistanceXZ(v.transform.position, new Vector3(x, 0f, 0f)) < 50f).ToArray();

        private static void Remove(float x)
        {
            GameHost.Goto(Game.Player, x, 4f);
            GameHost.Look(Game.Player, x, 0f);
            Assert.True(Game.Player.RemovePiece());
            PlayerLoop.Frame();
            PlayerLoop.Frame();
        }

        [Fact]
        public void ALostBaseRehomesItsPeopleAndTheLastHearthReapsThemAndStampsTheCooldown()
        {
            Game.Ensure();
            const float x = 11000f;
            var was = Game.Player.transform.position;
            try
            {
                // A capital, then a second hearth that joins it as a base.
                GameHost.Goto(Game.Player, x, 0f);
                var capital = Game.Found(x, 0f);
                Assert.True(GameHost.Place(Game.Player, "Jalnolor_ColonyHearth", x + 30f, 0f));
                var outpost = Game.Near("Jalnolor_ColonyHearth", x + 30f, 0f).GetComponent<ZNetView>().GetZDO();
                for (int frame = 0; frame < 1500 && !Kolony.Sorted(outpost); frame++) PlayerLoop.Frame();
                Assert.Contains("is a new base of", MessageHud.instance.Last);

                // Two villagers hired at the base.
                GameHost.Goto(Game.Player, x + 30f, 0f);
                Game.Hire(2, open: true, close: true);
                var people = Near(x);
                Assert.Equal(2, people.Length);
                Assert.All(people, v => Assert.Equal(outpost.m_uid, ColonyMembership.GetColony(v.GetComponent<ZNetView>().GetZDO())));

                // The base is taken down: its people now live at the capital, and nothing is charged.
                Remove(x + 30f);
                Assert.Contains("2 of its people are moving to", MessageHud.instance.Last);
                Assert.All(people, v => Assert.Equal(capital.m_uid, ColonyMembership.GetColony(v.GetComponent<ZNetView>().GetZDO())));
                Assert.False(ColonyCooldown.Active());

                // The last hearth is taken down: the cooldown is stamped, and the orphans are reaped
                // within a few of the reaper's passes.
                Remove(x);
                Assert.True(ColonyCooldown.Active());
                for (int i = 0; i < 12 && Near(x).Length > 0; i++) PlayerLoop.Seconds(5f);
                Assert.Empty(Near(x));

                // Founding again at once is refused, with the wait.
                Assert.False(GameHost.Place(Game.Player, "Jalnolor_ColonyHearth", x, 0f));
                Assert.StartsWith("A Kolony was lost recently - another can be founded in", MessageHud.instance.Last);
                Assert.DoesNotContain(GameHost.Objects("Jalnolor_ColonyHearth"), o => Utils.DistanceXZ(o.transform.position, new Vector3(x, 0f, 0f)) < 50f);
            }
            finally
            {
                ColonyCooldown.ClearForTest();
                Game.Clear(x, 0f, 50f, was);
            }
        }
    }
}
