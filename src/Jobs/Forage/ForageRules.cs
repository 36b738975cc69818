namespace Jalnolor.Jobs.Forage
{
    /// <summary>The lifetime rules of a claimed berry bush.</summary>
    internal static class ForageRules
    {
        /// <summary>How far from a pick a fresh berry may land and still be scooped up.</summary>
        internal const float ScoopMeters = 2.5f;

        /// <summary>How long after a pick attempt the handful is still claimable.</summary>
        internal const float ScoopSeconds = 6f;

        /// <summary>Whether this fresh yield counts as this worker's berries.</summary>
        internal static bool Scoops(float dropToBushMeters, float secondsSincePick, bool isItsYield) =>
            isItsYield && dropToBushMeters <= ScoopMeters && secondsSincePick >= 0f && secondsSincePick <= ScoopSeconds;

        /// <summary>
        /// Whether the last pick is too old to scoop for.
        /// </summary>
        internal static bool Forget(float secondsSincePick) => secondsSincePick > ScoopSeconds;
    }
}
