/*
 * Decides what a villager does outside work: Tick runs a feast or free-time leisure, and Bedtime
 * reports whether it should be asleep. Both bail out for a missing villager or colony, a villager
 * in a party, or one minding food. Both take the current phase from the villager's traits through
 * LifeSettings.
 */
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs.Cook;
using UnityEngine;

namespace Jalnolor.Villagers.Life
{
    internal static class Routine
    {
        /// <summary>
        /// Returns true only when it took over the villager this frame, with doing set to a status
        /// text. On false, doing is empty, except possibly after a failed Feast.Holds.
        /// </summary>
        internal static bool Tick(Villager villager, Colony colony, VillagerState state,
            global::Jalnolor.Villagers.Navigation.VillagerWalk walk, VillagerAnimation animation, MonsterAI ai, float deltaTime, out string doing)
        {
            doing = string.Empty;
            if (villager == null || colony == null || state.InAParty || CookJob.MindingFood(villager)) return false;

            // A feast is checked first, only when the Life feature gate is on, and takes priority
            // over the schedule.
            if (FeatureGates.Life && Feast.Holds(villager, colony, walk, animation, deltaTime, out doing)) return true;

            var traits = VillagerLife.Traits(state);
            DayPhase now = LifeSettings.Phase(traits);
            if (!ScheduleRules.Takes(now, false, state.InAParty) || now != DayPhase.Recreation) return false;

            // When Leisure finds nothing to do, the villager is stopped and left standing still,
            // but still reports free time.
            if (!Leisure.Tick(villager, colony, walk, animation, ai, deltaTime, out string activity))
            {
                VillagerMovement.Stop(ai);
                activity = string.Empty;
                villager.StandingStillOnPurpose();
            }
            string until = LifeSettings.Until(traits, now);
            doing = string.IsNullOrEmpty(activity) ? "free time until " + until : activity + " - free time until " + until;
            return true;
        }

        /// <summary>
        /// True only in the Sleep phase, and only with a bed or with the SleepWithoutBed setting
        /// on. until then holds the end of that phase.
        /// </summary>
        internal static bool Bedtime(Villager villager, Colony colony, VillagerState state, out string until)
        {
            until = string.Empty;
            if (villager == null || colony == null || state.InAParty || EnvMan.instance == null) return false;
            if (CookJob.MindingFood(villager)) return false;
            var traits = VillagerLife.Traits(state);
            DayPhase now = LifeSettings.Phase(traits);
            if (now != DayPhase.Sleep) return false;
            if (global::Jalnolor.Colonies.SettlementIndex.BedOf(colony, villager.Id) == null && !LifeSettings.Current.SleepWithoutBed) return false;

            until = LifeSettings.Until(traits, now);
            return true;
        }
    }
}
