namespace Jalnolor.Jobs
{
    /// <summary>
    /// Whether a job's target is there for an actor to take, and how long a wait on
    /// it lasts.
    /// </summary>
    internal static class TargetPresence
    {
        /// <summary>How long a target is waited on.</summary>
        internal const float PatienceSeconds = 15f;

        /// <summary>The work's presence, from the record and the body themselves: no record
        /// is gone; a record with a body is seen; a record without one is unseen.</summary>
        internal static Presence Of(bool recordExists, bool bodyExists)
        {
            // Gone only when the record itself is gone; a missing body alone is unseen.
            if (!recordExists) return Presence.Gone;
            return bodyExists ? Presence.Standing : Presence.Pending;
        }

        /// <summary>True when the wait that began at <paramref name="waitingSince"/> has run out.</summary>
        internal static bool OutOfPatience(float waitingSince, float now)
        {
            // A negative start means no wait is running, which never runs out; a wait from 100
            // runs out at 115.
            return waitingSince >= 0f && now - waitingSince >= PatienceSeconds;
        }
    }
}
