using Jalnolor.Colonies;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Villagers.Life
{
    /// <summary>
    /// One tuning struct from the admin's knobs. LifePreset seeds it; the
    /// individual switches and durations only override where LifeSwitch or
    /// the duration range was set explicitly (0 means preset chooses).
    /// </summary>
    internal static class LifeSettings
    {
        internal static LifeTuning Current
        {
            get
            {
                // Before config is bound the Light preset is used, so nothing reads an unbound
                // entry.
                if (ModConfig.LifePreset == null) return LifeTuningRules.Of(LifePreset.Light);
                return LifeTuningRules.Resolve(
                    ModConfig.LifePreset.Value,
                    ModConfig.VillagerSchedule.Value,
                    ModConfig.RecreationTime.Value,
                    ModConfig.SleepWithoutBed.Value,
                    ModConfig.Feasts.Value,
                    ModConfig.Mourning.Value,
                    ModConfig.MourningSeconds.Value,
                    ModConfig.SmallTalk.Value,
                    ModConfig.Emotes.Value,
                    ModConfig.MoodAffectsSpeed.Value);
            }
        }

        /// Where in the day they are now. Work when the schedule is off or
        /// there is no environment yet -- the pre-Level-5 behaviour exactly.
        internal static DayPhase Phase(System.Collections.Generic.IList<Trait> traits)
        {
            LifeTuning t = Current;
            // Without an environment there is no day fraction to place the villager, so they keep
            // working.
            if (!t.Schedule || EnvMan.instance == null) return DayPhase.Work;
            return ScheduleRules.Phase(EnvMan.instance.GetDayFraction(),
                traits, t.RecreationHours);
        }

        internal static DayPhase Phase(VillagerState state)
        {
            return Phase(VillagerLife.Traits(state));
        }

        internal static string Until(System.Collections.Generic.IList<Trait> traits, DayPhase phase)
        {
            // Read Current once per call site; each access rebuilds the tuning from config.
            return ScheduleRules.Clock(ScheduleRules.Ends(phase, traits,
                Current.RecreationHours));
        }

        /// The villager's day in words -- what /kolony and the card show;
        /// empty when the schedule is off.
        internal static string Day(System.Collections.Generic.IList<Trait> traits)
        {
            // Current is resolved twice here; both reads see the same config unless it changes
            // between them.
            return Current.Schedule
                ? ScheduleRules.Describe(traits, Current.RecreationHours) : string.Empty;
        }
    }
}
