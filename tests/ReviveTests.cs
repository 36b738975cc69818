using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Party;
using Jalnolor.Villagers;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // A villager's wounds, fall and revival as a player sees them: a wound mends, a fatal blow leaves
    // a body, and after the revive time the villager is back on their feet at the hearth.
    public class ReviveTests
    {
        private static Villager[] People(ZDO hearth) =>
            Villager.Instances.Where(v => v != null && ColonyMembership.GetColony(v.GetComponent<ZNetView>().GetZDO()) == hearth.m_uid).ToArray();

        private static HitData Blow(float damage)
        {
            var hit = new HitData();
            hit.m_damage.m_blunt = damage;
            return hit;
        }

        [Fact]
        public void AWoundMendsAFallenVillagerLiesAndIsBackOnTheirFeetAfterTheReviveTime()
        {
            Game.Ensure();
            const float x = 29000f, z = 0f;
            var was = Game.Player.transform.position;
            GameHost.Goto(Game.Player, x, z);
            try
            {
                var hearth = Game.Found(x, z);

                // Two villagers hired.
                Game.Hire(2, open: true, close: true);
                var people = People(hearth);
                Assert.Equal(2, people.Length);
                var fallen = people[0].GetComponent<Character>();
                string name = people[0].DisplayName();

                // A blow that does not kill: the wound mends on its own.
                float max = fallen.GetMaxHealth();
                fallen.Damage(Blow(max / 2f));
                Assert.False(fallen.IsDead());
                Assert.True(fallen.GetHealth() < max);
                PlayerLoop.Seconds(20f);
                Assert.True(fallen.GetHealth() > max / 2f);

                // A fatal blow: the villager falls, its body lies, and the ledger waits on it. The
                // band closeness chosen for them is kept there too.
                new VillagerState(people[0].GetComponent<ZNetView>().GetZDO()).SetCloseness(Closeness.Spread);
                var at = fallen.transform.position;
                fallen.Damage(Blow(max * 2f));
                PlayerLoop.Frame();
                Assert.Single(People(hearth));
                Assert.Contains(GameHost.Objects(VillagerRagdoll.PrefabName), o => Utils.DistanceXZ(o.transform.position, at) < 1f);
                var colony = DeathLedger.HomeOf(hearth.m_uid);
                Assert.Contains(DeathLedger.Read(colony), r => r.Name == name && !r.Woken);
                PlayerLoop.Seconds(ModConfig.ReviveSeconds.Value / 2f);
                Assert.Single(People(hearth));

                // After the revive time the villager is back, and the body is gone.
                PlayerLoop.Seconds(ModConfig.ReviveSeconds.Value / 2f + 15f);
                Assert.Equal(2, People(hearth).Length);
                Assert.Contains(People(hearth), v => v.DisplayName() == name);
                var back = People(hearth).Single(v => v.DisplayName() == name);
                Assert.Equal(Closeness.Spread, new VillagerState(back.GetComponent<ZNetView>().GetZDO()).Closeness);
                Assert.Contains(DeathLedger.Read(colony), r => r.Name == name && r.Woken);
                Assert.DoesNotContain(GameHost.Objects(VillagerRagdoll.PrefabName), o => Utils.DistanceXZ(o.transform.position, at) < 1f);
            }
            finally
            {
                Game.Clear(x, z, 100f, was);
            }
        }
    }
}
