namespace Jalnolor.Villagers
{
    /// <summary>
    /// How fast a villager rests, with nothing in it that needs the engine.
    /// </summary>
    internal static class RestRules
    {
        /// <summary>Energy a full night's rest brings back: empty to full.</summary>
        internal const float NightSeconds = 600f;

        /// <summary>Energy an awake day spends: full to empty.</summary>
        internal const float DaySeconds = 1200f;

        /// <summary>
        /// How many times faster a bed of this comfort rests than the bare ground. Comfort 1, the
        /// least the game counts, rests at the plain rate; each level above it adds a tenth, so
        /// comfort 6 rests 1.5x as fast.
        /// </summary>
        internal static float ComfortFactor(int level)
            => level <= 1 ? 1f : 1f + (level - 1) * 0.1f;

        /// <summary>Energy a second of rest brings back at that comfort.</summary>
        internal static float RecoverRate(int comfort)
            => Energy.Full / NightSeconds * ComfortFactor(comfort);

        /// <summary>Energy a second awake costs.</summary>
        internal static float SpendRate => Energy.Full / DaySeconds;
    }
}
