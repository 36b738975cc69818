/*
 * Decides whether a villager engages a creature. It weighs stance, hostility, distance to the
 * villager and to the party leader, and what has happened: hits, an approach, an attack on home,
 * an ongoing fight or a hunt. Reach, Widened and RingDistance give the distances involved, and
 * LeaderWounded judges a leader by health share.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;

namespace Jalnolor.Party
{
    internal static class TargetRules
    {
        internal const float AnswerMeters = 40f;

        internal const float SenseMeters = 30f;

        // the share of maximum health below which a leader counts as wounded
        internal const float WoundedShare = 0.35f;

        // a party member reaches at least as far as the answer distance
        internal static float Reach(float workRadius, bool party) =>
            party && workRadius < AnswerMeters ? AnswerMeters : workRadius;

        /// <summary>
        /// The larger of the ring and a ranged reach, so a bow never shrinks the distance.
        /// </summary>
        internal static float Widened(float ring, float rangedReach) =>
            rangedReach > ring ? rangedReach : ring;

        /// <summary>
        /// Zero max health never counts as wounded. Example: 30 of 100 is 0.3, below 0.35, so
        /// wounded.
        /// </summary>
        internal static bool LeaderWounded(float health, float maxHealth) =>
            maxHealth > 0f && health / maxHealth < WoundedShare;

        /// <summary>
        /// A party member measures from whichever is nearer, itself or the leader.
        /// </summary>
        internal static float RingDistance(float distToVillager, float distToLeader, bool party) =>
            party && distToLeader < distToVillager ? distToLeader : distToVillager;

        internal static TargetCall Judge(Stance stance, bool hostile, bool tamed, float distToVillager, float distToLeader,
            float workRadius, bool attackedMe, bool attackedLeader, bool leaderAttackedIt,
            bool approaching, bool homeAttacked, bool engaged, bool seeks,
            bool runs = false, bool hunting = false, bool party = false)
        {
            // Passive engages only when the villager itself was hit, whatever the creature.
            if (stance == Stance.Passive) return attackedMe ? TargetCall.Engage : TargetCall.Ignore;
            if (!hostile || tamed) return TargetCall.Ignore;
            float closest = Mathf.Min(distToVillager, distToLeader);
            bool wasHurt = attackedMe || attackedLeader || leaderAttackedIt;
            bool huntSense = party && hunting && !runs && closest <= SenseMeters;
            // Outside the work radius a target counts only if it hurt someone, holds a non-running
            // party member in a fight, or is sensed on a hunt, and even then only within Reach.
            // Example: a party member with work radius 20 who was hit engages at 35 m, since Reach
            // is 40, but ignores the creature at 45 m.
            if (closest > workRadius && !((wasHurt ||
                (engaged && party && !runs) ||
                huntSense) && closest <= Reach(workRadius, party))) return TargetCall.Ignore;
            bool hurt = attackedMe || attackedLeader || leaderAttackedIt || approaching || homeAttacked ||
                        engaged || huntSense;
            // a hunter mid-shot is only drawn by hits, not by someone merely approaching
            if (runs) hurt = attackedMe || attackedLeader || leaderAttackedIt || homeAttacked;
            switch (stance)
            {
                case Stance.Aggressive:
                    // Aggressive also engages a creature it seeks without provocation, unless it
                    // runs. Defensive, the remaining stance, engages only on hurt.
                    if (hurt || (seeks && !runs)) return TargetCall.Engage;
                    return TargetCall.Ignore;
            }
            return hurt ? TargetCall.Engage : TargetCall.Ignore;
        }
    }
}
