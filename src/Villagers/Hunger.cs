namespace Jalnolor.Villagers
{
    // What hunger decides, with nothing in it that needs the engine.
    internal static class Hunger
    {
        // The most of a tick's elapsed time charged at once.
        internal const float MaxStepSeconds = 60f;

        // Below this much elapsed time nothing is charged.
        internal const float MinStepSeconds = 30f;

        // How much of a tick's elapsed time the deficit is charged for, and whether
        // anything is charged at all.
        internal static float Step(double secondsSince)
        {
            // Examples: 20 s charges 0, 45 s charges 45, and 90 s charges 60.
            if (secondsSince < MinStepSeconds) return 0f;
            return secondsSince > MaxStepSeconds ? MaxStepSeconds : (float)secondsSince;
        }

        // What a stored level says now: what `stored` drained to over `seconds`, held
        // at its floor.
        internal static float Left(float stored, float seconds, float floor)
        {
            if (seconds <= 0f) return Sink(stored, floor);
            // The level drains one unit per second. Stored 10 over 25 s reads -15 with a floor of
            // -20, and -10 with a floor of -10.
            return Sink(stored - seconds, floor);
        }

        // A stored level once something has been eaten onto it, never above `cap`;
        // a worth of nothing adds nothing.
        internal static float Ate(float stored, float worth, float cap)
        {
            // A worth of zero or less still pulls an over-cap level down to the cap.
            if (worth <= 0f) return stored > cap ? cap : stored;
            float was = stored + worth;
            return was > cap ? cap : was;
        }

        internal static bool Wants(float left, float hungryBelow) => left < hungryBelow;

        internal static bool IsStarving(float left) => left <= 0f;

        // How far past empty a deficit has run, in the level's own units - zero while
        // there is still something in the tank.
        internal static float StarvingFor(float left) => left < 0f ? -left : 0f;

        // Whether a starving villager has run past her grace. The grace is never read
        // below one real second.
        internal static bool Starved(float left, float grace)
        {
            // A grace of zero or less is read as one second.
            float floor = grace > 0f ? grace : 1f;
            return StarvingFor(left) >= floor;
        }

        // A non-negative floor leaves the value untouched; a negative one is the
        // lowest a deficit reads.
        private static float Sink(float value, float floor)
        {
            // With a non-negative floor there is no clamp, and a deficit keeps growing without
            // bound.
            if (floor >= 0f) return value;
            return value < floor ? floor : value;
        }
    }
}
