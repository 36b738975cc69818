namespace Jalnolor.Villagers.Navigation
{
    /// <summary>When a cached probe of the ground around a walker is worth casting again.</summary>
    internal static class ProbeRules
    {
        /// <summary>A probe older than this is cast again.</summary>
        internal const float FreshSeconds = 1f;

        /// <summary>A walker that has moved farther than this since the probe is cast for again.</summary>
        internal const float MovedMeters = 1.5f;

        /// <summary>
        /// Never probed (a negative time), stale, or moved: for example a probe at 10.0 is cast
        /// again at 11.0, or at once after a 2 m step.
        /// </summary>
        internal static bool Reprobe(float probedAt, float now, float movedSqr)
            => probedAt < 0f || now - probedAt >= FreshSeconds || movedSqr >= MovedMeters * MovedMeters;
    }
}
