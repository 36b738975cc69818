namespace Jalnolor.Villagers.Life
{
    /// <summary>
    /// Server-configurable life. The PRESET supplies the base;
    /// individual knobs override when the admin picks a specific value rather
    /// than Preset. Every value bounded.
    /// </summary>
    internal static class LifeTuningRules
    {
        /// Light  : a schedule with two hours out, a feast every seven days,
        ///          mourning, rare chat and emotes.
        /// Workers: a schedule with no time out, no feasts, no mourning, silent.
        /// Full   : three hours out, a feast every five days, longer mourning,
        ///          normal chat and emotes.
        internal static LifeTuning Of(LifePreset preset)
        {
            switch (preset)
            {
                case LifePreset.Workers:
                    return new LifeTuning
                    {
                        Schedule = true, RecreationHours = 0f, SleepWithoutBed = true,
                        FeastEveryDays = 0f, Mourning = false, MourningSeconds = 45f,
                        Talk = LifeLevel.Off, Emotes = LifeLevel.Off,
                        MoodAffectsSpeed = true,
                    };
                case LifePreset.Full:
                    return new LifeTuning
                    {
                        Schedule = true, RecreationHours = 3f, SleepWithoutBed = true,
                        FeastEveryDays = 5f, Mourning = true, MourningSeconds = 75f,
                        Talk = LifeLevel.Normal, Emotes = LifeLevel.Normal,
                        MoodAffectsSpeed = true,
                    };
                default: // Light
                    return new LifeTuning
                    {
                        Schedule = true, RecreationHours = 2f, SleepWithoutBed = true,
                        FeastEveryDays = 7f, Mourning = true, MourningSeconds = 45f,
                        Talk = LifeLevel.Rare, Emotes = LifeLevel.Rare,
                        MoodAffectsSpeed = true,
                    };
            }
        }

        /// Combine: preset seeds, then explicit per-knob overrides apply.
        internal static LifeTuning Resolve(LifePreset preset, LifeSwitch schedule,
            RecreationLength recreation, LifeSwitch sleepWithoutBed, FeastCadence feasts,
            LifeSwitch mourning, float mourningSeconds, LifeLevel talk,
            LifeLevel emotes, LifeSwitch moodSpeed)
        {
            LifeTuning t = Of(preset);
            // Each knob only applies when not Auto, so a preset's choice survives an untouched
            // setting.
            if (schedule != LifeSwitch.Auto) t.Schedule = schedule == LifeSwitch.On;
            if (recreation != RecreationLength.Auto)
                t.RecreationHours = (float)recreation - 1;
            if (sleepWithoutBed != LifeSwitch.Auto)
                t.SleepWithoutBed = sleepWithoutBed == LifeSwitch.On;
            if (feasts != FeastCadence.Auto) t.FeastEveryDays = Days(feasts);
            if (mourning != LifeSwitch.Auto) t.Mourning = mourning == LifeSwitch.On;
            // A non-positive seconds value means keep the preset's mourning length.
            if (mourningSeconds > 0f) t.MourningSeconds = mourningSeconds;
            if (talk != LifeLevel.Auto) t.Talk = talk;
            if (emotes != LifeLevel.Auto) t.Emotes = emotes;
            if (moodSpeed != LifeSwitch.Auto) t.MoodAffectsSpeed = moodSpeed == LifeSwitch.On;
            return t;
        }

        private static float Days(FeastCadence cadence)
        {
            switch (cadence)
            {
                case FeastCadence.EveryTenDays: return 10f;
                case FeastCadence.EverySevenDays: return 7f;
                case FeastCadence.EveryFiveDays: return 5f;
                case FeastCadence.EveryThreeDays: return 3f;
                // Any other cadence, including none, gives 0, which in presets means no feasts.
                default: return 0f;
            }
        }

        /// Gap multipliers: Normal keeps the pre-Level-5 pace; Rare stretches
        /// every interval by 3; Off is infinite -- no line, no emote, ever.
        internal static float Gap(LifeLevel level)
        {
            switch (level)
            {
                // Dividing elapsed time by infinity never reaches the rest, so Off silences
                // through the timer alone.
                case LifeLevel.Off: return float.PositiveInfinity;
                case LifeLevel.Rare: return 3f;
                default: return 1f;
            }
        }
    }
}
