using HarmonyLib;
using Jalnolor.Core;
using Jalnolor.Colonies;
using Jalnolor.Party;
using Jalnolor.Villagers;

namespace Jalnolor.Patches
{
    /// <summary>
    /// Stops blows between players and our villagers unless the two are at
    /// war, and raises colony alarms for blows that land.
    /// </summary>
    /// <remarks>
    /// Both the local damage call and its network delivery are judged.
    /// </remarks>
    internal static class FriendlyFirePatch
    {
        /// <summary>
        /// Whether a blow between these two is cancelled: a player and one of
        /// ours that are not enemies.
        /// </summary>
        private static bool Cancelled(Character attacker, Character victim)
        {
            if (attacker == null || victim == null) return false;
            // Only a player and one of ours form a pair. Blows between two villagers or two
            // players are never cancelled here.
            bool set = (attacker.IsPlayer() && victim.TryGetComponent(out Villager _))
                    || (victim.IsPlayer() && attacker.TryGetComponent(out Villager _));
            // A pair at war is never cancelled.
            return set && !global::Jalnolor.Party.SeaWar.Enemies(attacker, victim);
        }

        /// <summary>
        /// The judgement as a delegate for <see cref="Guarded"/>; a throw in it
        /// permits the blow.
        /// </summary>
        private static readonly System.Func<Character, HitData, bool> JudgeHit = Judge;

        /// <summary>
        /// A throw anywhere in the judgement permits the blow.
        /// </summary>
        private static bool Handle(Character victim, HitData hit) =>
            Guarded.Decide("Character.Damage", JudgeHit, victim, hit);

        private static bool Judge(Character victim, HitData hit)
        {
            // A blow with missing data passes through unchanged.
            if (victim == null || hit == null) return true;
            Character attacker = hit.GetAttacker();
            // A cancelled blow is neither witnessed nor alarmed.
            if (Cancelled(attacker, victim)) return false;
            // Both calls run only for blows that will land. A null attacker reaches here, and
            // RingTheBell ignores it.
            CombatWitness.Saw(attacker, victim);
            RingTheBell(attacker, victim);
            return true;
        }

        /// <summary>
        /// Raises the alarm of a struck villager's colony, or of every colony
        /// whose hearth a struck player stands at.
        /// </summary>
        private static void RingTheBell(Character attacker, Character victim)
        {
            if (attacker == null || victim == null) return;
            // A struck villager raises only its own colony, and never the hearth search below.
            if (victim.TryGetComponent(out Villager worker) && worker.TryGetComponent(out ZNetView view) && view.IsValid())
            {
                global::Jalnolor.Colonies.Colony colony = global::Jalnolor.Colonies.Colony.FindFor(view.GetZDO());
                if (colony != null) ColonyAlarm.Raise(colony.Id, attacker);
                return;
            }
            if (victim is not Player) return;
            // A player standing at several hearths raises every one of those colonies.
            foreach (global::Jalnolor.Colonies.Colony engaged in global::Jalnolor.Colonies.Colony.Instances)
            {
                if (engaged == null) continue;
                if (!engaged.AtHearth(victim.transform.position)) continue;
                ColonyAlarm.Raise(engaged.Id, attacker);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class OnDamage
        {
            private static bool Prefix(Character __instance, HitData hit)
            {
                bool permit = Handle(__instance, hit);
                // Skill credit is given only on the local damage call, and only for a permitted
                // blow. Network delivery credits nothing.
                if (permit) VillagerSkills.Struck(hit);
                return permit;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class OnDelivery
        {
            /// <summary>
            /// Delivery is judged again, so a blow cancelled on one side is also cancelled where it
            /// arrives.
            /// </summary>
            private static bool Prefix(Character __instance, HitData hit) => Handle(__instance, hit);
        }
    }
}
