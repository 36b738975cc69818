using System;
using System.Collections.Generic;

namespace Jalnolor.Villagers.Life
{
    /// <summary>Pure shape of a villager's day — how early the evening starts, when they turn in and
    ///  wake. Reads the villager's traits, so an early riser and a night owl are
    ///  different people in their rhythm and not only in how fast they work.</summary>
    internal static class RoutineRules
    {
        internal static void Window(IList<Trait> traits, out float evening, out float sleep, out float wake)
        {
            // Defaults as fractions of the day; with no traits evening starts at 0.72, sleep at
            // 0.86, waking at 0.23.
            evening = 0.72f; sleep = 0.86f; wake = 0.23f;
            if (traits == null) return;
            if (traits.Contains(Trait.EarlyRiser)) { evening -= 0.03f; sleep -= 0.04f; wake -= 0.04f; }
            if (traits.Contains(Trait.NightOwl))   { evening += 0.03f; sleep += 0.06f; wake += 0.06f; }
            if (traits.Contains(Trait.HardWorker))   evening += 0.05f;      // wraps up later than most
            // Keeps at least 0.02 of the day between evening and sleep, e.g. a hard-working early
            // riser gets evening 0.74 against sleep 0.82, which stays; only a large evening push
            // is clamped.
            if (evening > sleep - 0.02f) evening = sleep - 0.02f;           // a day is never all evening
        }

        internal static DayPhase Phase(float dayFraction, IList<Trait> traits)
        {
            Window(traits, out float evening, out float sleep, out float wake);
            // Only the fractional part counts, so day 3.5 and day 0.5 give the same phase;
            // negative inputs also land in 0 to 1.
            float t = dayFraction - (float)Math.Floor(dayFraction);
            // Sleep wraps past midnight: with sleep below 1 it runs from sleep to the end of the
            // day and from 0 to wake; a sleep of 1 or more is read on the next day's clock, e.g.
            // 1.02 sleeps from 0.02 until wake.
            bool isSleep = sleep < 1f ? t >= sleep || t < wake : t >= sleep - 1f && t < wake;
            if (isSleep) return DayPhase.Sleep;
            return t >= evening ? DayPhase.Recreation : DayPhase.Work;
        }

        /// <summary>Whether this routine applies to a villager <em>right now</em> at all — off in the
        ///  evening, and asleep in a bed at night. The single rule every routine gate shares.</summary>
        internal static bool Takes(DayPhase phase, bool nightWork, bool fighting, bool inParty, bool hasBed, bool sleepAtNight)
        {
            // Work phase, fights and parties always belong to other logic, whatever the other
            // flags say.
            if (phase == DayPhase.Work || fighting || inParty) return false;            // day work is the jobs'
            if (phase == DayPhase.Sleep) return sleepAtNight && hasBed && !nightWork;   // asleep only in a bed
            return !nightWork;                                                          // the evening is free unless working nights
        }
    }
}
