/*
 * Limits for walking straight toward a nearby target on the same floor instead of following a
 * path. It also checks that the ground heights sampled along the line never step too far up or
 * down.
 */
using System;

namespace Jalnolor.Villagers.Navigation
{
    internal static class DirectRules
    {
        internal const float MostMeters = 7f;

        internal const float LeastMeters = 1f;

        internal const float SameFloorMeters = 1.2f;

        internal const float RecheckSeconds = 0.6f;

        internal const float SampleMeters = 0.5f;

        internal const float MaxStepUp = 0.4f;

        internal const float MaxStepDown = 0.5f;

        internal const float DropStallSeconds = 0.75f;

        internal const float HoldSeconds = 3f;

        /// <summary>
        /// Needs a flat distance of 1 to 7 m, a rise under 1.2 m, a stall under 0.75 s and at least
        /// 3 s since the last drop. None of the listed blocking states may be active.
        /// </summary>
        internal static bool Eligible(bool enabled, float flat, float rise, bool travelling, bool aboard, bool swimming, bool asideOrDoor, float stalled, float sinceDropped) =>
            enabled
            && !travelling
            && !aboard
            && !swimming
            && !asideOrDoor
            && flat >= LeastMeters && flat <= MostMeters
            && Math.Abs(rise) < SameFloorMeters
            && stalled < DropStallSeconds
            && sinceDropped >= HoldSeconds;

        internal static bool StepOk(float from, float to) => to - from <= MaxStepUp && from - to <= MaxStepDown;

        /// <summary>
        /// Compares each height with the one before it, starting from startY. count must not exceed
        /// ys.Length, and a count of 0 gives true. Example: 10.0, 10.3, 9.9 passes; 10.0 then 10.5
        /// fails, since the 0.5 m rise is over 0.4 m.
        /// </summary>
        internal static bool Continuous(float startY, float[] ys, int count)
        {
            float previous = startY;
            for (int i = 0; i < count; i++)
            {
                if (!StepOk(previous, ys[i])) return false;
                previous = ys[i];
            }
            return true;
        }

        /// <summary>
        /// Stalling for 0.75 s or more ends direct walking.
        /// </summary>
        internal static bool Drops(float stalled) => stalled >= DropStallSeconds;
    }
}
