/*
 * Turns a villager's traits and a recreation length into a 24-hour day split into work, free time
 * and sleep. Day computes wake and sleep hours and the free hours. Phase, Ends and Describe all
 * call Day first and then reason in wrapped hours. Phase takes a day fraction, so 0.75 is hour 18.
 * Free time is always the last hours before sleep.
 */
using System.Collections.Generic;

namespace Jalnolor.Villagers.Life
{
    internal static class ScheduleRules
    {
        /// <summary>
        /// Defaults are wake 6 and sleep 21. EarlyRiser beats NightOwl because of the else-if.
        /// NightOwl with DeepSleeper gives wake 18 and sleep 7, so 13 awake hours.
        /// </summary>
        internal static void Day(IList<Trait> traits, float recreationHours,
            out float wake, out float sleep, out float free)
        {
            wake = 6f;
            sleep = 21f;
            if (Has(traits, Trait.EarlyRiser)) { wake = 4f; sleep = 19f; }
            else if (Has(traits, Trait.NightOwl)) { wake = 18f; sleep = 8f; }

            if (Has(traits, Trait.LightSleeper)) sleep += 1f;
            if (Has(traits, Trait.DeepSleeper)) sleep -= 1f;
            sleep = Wrap(sleep);

            // A zero or negative recreation gives 0 free hours. Lazy adds an hour only if some
            // free time exists, and HardWorker then halves the result.
            free = recreationHours <= 0f ? 0f : recreationHours;
            if (free > 0f && Has(traits, Trait.Lazy)) free += 1f;
            if (Has(traits, Trait.HardWorker)) free *= 0.5f;

            float awake = Span(wake, sleep);
            // Free time is capped so at least two work hours remain. With 15 awake hours, a
            // request of 20 becomes 13.
            if (free > awake - 2f) free = System.Math.Max(0f, awake - 2f);
        }

        internal static DayPhase Phase(float dayFraction, IList<Trait> traits, float recreationHours)
        {
            Day(traits, recreationHours, out float wake, out float sleep, out float free);
            // Only the fractional part of the day counts, so 1.25 and 0.25 both give hour 6.
            float hour = Wrap((dayFraction - (float)System.Math.Floor(dayFraction)) * 24f);

            // Measuring hours since waking avoids trouble when the day wraps past midnight. With
            // defaults and 3 free hours, working is 15: hour 19 gives awake 13, which is
            // Recreation; hour 5 gives 23, which is Sleep.
            float awake = Span(wake, hour);
            float working = Span(wake, sleep);
            if (awake >= working) return DayPhase.Sleep;
            return awake >= working - free ? DayPhase.Recreation : DayPhase.Work;
        }

        /// <summary>
        /// Returns the hour the given phase ends. Any phase other than Sleep or Recreation counts
        /// as Work, which ends where free time starts.
        /// </summary>
        internal static float Ends(DayPhase phase, IList<Trait> traits, float recreationHours)
        {
            Day(traits, recreationHours, out float wake, out float sleep, out float free);
            switch (phase)
            {
                case DayPhase.Sleep: return wake;
                case DayPhase.Recreation: return sleep;
                default: return Wrap(sleep - free);
            }
        }

        internal static bool Takes(DayPhase phase, bool fighting, bool inParty)
        {
            return phase != DayPhase.Work && !fighting && !inParty;
        }

        /// <summary>
        /// With defaults and 3 free hours this gives "works 06:00-18:00, free 18:00-21:00, sleeps
        /// 21:00-06:00". The free part is left out when free is 0.
        /// </summary>
        internal static string Describe(IList<Trait> traits, float recreationHours)
        {
            Day(traits, recreationHours, out float wake, out float sleep, out float free);
            float restStart = Wrap(sleep - free);
            string run = "works " + Clock(wake) + "-" + Clock(restStart);
            string play = free > 0f ? ", free " + Clock(restStart) + "-" + Clock(sleep) : string.Empty;
            return run + play + ", sleeps " + Clock(sleep) + "-" + Clock(wake);
        }

        internal static string Clock(float hour)
        {
            hour = Wrap(hour);
            int whole = (int)hour;
            int minutes = (int)System.Math.Round((hour - whole) * 60f);
            // Rounding can reach 60 minutes, which carries into the hour: 7.999 gives 08:00, and
            // 23.999 gives 00:00.
            if (minutes == 60) { whole = (whole + 1) % 24; minutes = 0; }
            return string.Format("{0:00}:{1:00}", whole, minutes);
        }

        private static float Span(float from, float to)
        {
            return Wrap(to - from);
        }

        private static float Wrap(float hour)
        {
            // C# % keeps the sign of the dividend, so negatives need +24: -1 becomes 23, and 25
            // becomes 1.
            hour %= 24f;
            return hour < 0f ? hour + 24f : hour;
        }

        private static bool Has(IList<Trait> traits, Trait t)
        {
            return traits != null && traits.Contains(t);
        }
    }
}
