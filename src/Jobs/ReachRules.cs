namespace Jalnolor.Jobs
{
    /// <summary>
    /// The two limits on how close a job walks before it is happy where it stands
    /// (see <see cref="Reaching"/>) - pure, so the rule is read once here.
    /// </summary>
    internal static class ReachRules
    {
        /// <summary>How close is close enough: a walk that has settled within this many metres
        /// of its target runs the job as if beside the thing.</summary>
        internal const float CloseEnoughMeters = 6f;
        /// <summary>How long a walk must have got no closer before it stops - so a walk that
        /// finds its last metre is not cut short.</summary>
        internal const float SettledSeconds = 2f;

        /// <summary>Whether a walk stopping should be trusted as arrival anyway: it is as close
        /// as <see cref="CloseEnoughMeters"/> and has not closed that distance for
        /// <see cref="SettledSeconds"/> - settled for.</summary>
        internal static bool CloseEnough(float flatMeters, float stalledSeconds)
            => stalledSeconds >= SettledSeconds && flatMeters <= CloseEnoughMeters;
    }
}
