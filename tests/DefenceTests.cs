using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Party;
using Jalnolor.Villagers;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // Defending the Kolony as a player meets it: the player's own blow at a villager does no harm,
    // and a blow at one of the colony's pieces rings the colony's alarm.
    public class DefenceTests
    {
        private static Villager[] People(ZDO hearth) =>
            Villager.Instances.Where(v => v != null && ColonyMembership.GetColony(v.GetComponent<ZNetView>().GetZDO()) == hearth.m_uid).ToArray();

        private static HitData Blow(float damage, Character attacker)
        {
            var hit = new HitData();
            hit.m_damage.m_blunt = damage;
            if (attacker != null) hit.SetAttacker(attacker);
            return hit;
        }

        [Fact]
        public void APlayersBlowAtAVillagerDoesNoHarmAndABlowAtAColonyPieceRingsTheAlarm()
        {
            Game.Ensure();
            const float x = 35000f, z = 0f;
            var was = Game.Player.transform.position;
            var key = ModConfig.ColonyScreenHotkey.Value;
            GameHost.Goto(Game.Player, x, z);
            try
            {
                var hearth = Game.Found(x, z);
                var colony = Colony.Instances.Single(c => c != null && Utils.DistanceXZ(c.transform.position, new Vector3(x, 0f, z)) < 1f);
                Assert.NotNull(colony);

                // No coins: nobody is hired.
                Press(key);
                Press(KeyCode.Alpha2);
                Press(KeyCode.N, KeyCode.LeftControl);
                Assert.Empty(People(hearth));

                // Two villagers hired.
                Assert.True(GameHost.Give(Game.Player, "Coins", 100));
                Press(KeyCode.N, KeyCode.LeftControl);
                Press(KeyCode.N, KeyCode.LeftControl);
                Press(key);
                var people = People(hearth);
                Assert.Equal(2, people.Length);
                var struck = people[0].GetComponent<Character>();
                float max = struck.GetMaxHealth();

                // The player's blow, however hard, does no harm and rings nothing.
                struck.Damage(Blow(max * 2f, Game.Player));
                PlayerLoop.Frame();
                Assert.False(struck.IsDead());
                Assert.Equal(max, struck.GetHealth());
                Assert.False(ColonyAlarm.Rang(colony.Id, 10f));

                // A blow with no attacker still wounds.
                struck.Damage(Blow(max / 2f, null));
                Assert.True(struck.GetHealth() < max);

                // A blow at the colony's chest with no one behind it rings nothing; the player's does.
                Assert.True(GameHost.Place(Game.Player, "piece_chest_wood", x + 4f, z));
                var chest = Game.Near("piece_chest_wood", x + 4f, z).GetComponent<WearNTear>();
                chest.Damage(Blow(5f, null));
                Assert.False(ColonyAlarm.Rang(colony.Id, 10f));
                chest.Damage(Blow(5f, Game.Player));
                Assert.True(ColonyAlarm.Rang(colony.Id, 10f));
                Assert.Equal(Game.Player, ColonyAlarm.Attacker(colony.Id));
            }
            finally
            {
                Game.Clear(x, z, 100f, was);
            }
        }
    }
}
