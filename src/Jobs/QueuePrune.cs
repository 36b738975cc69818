namespace Jalnolor.Jobs
{
    /// <summary>Pure helpers for queue hygiene; Unity/time stay with the caller.</summary>
    internal static class QueuePrune
    {
        /// <summary>Grace before a set reference drops as missing.</summary>
        internal const float GraceSeconds = 30f;

        /// <summary>True when the tracked miss has run past the grace; a negative mark means no miss is tracked.</summary>
        internal static bool Due(float missingSince, float now)
            => missingSince >= 0f && now - missingSince >= GraceSeconds;

        /// <summary>False when the built-in catalogue is empty - drops then would strip every set.</summary>
        internal static bool Readable(int jobCount) => jobCount > 0;
    }
}
