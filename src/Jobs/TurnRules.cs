using Jalnolor.Villagers;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// When a worker's turn at a job ends - judged from clock readings.
    /// </summary>
    internal static class TurnRules
    {
        /// <summary>True once a turn has run its whole measure.</summary>
        internal static bool Over(double now, double since, float turnSeconds)
        {
            // A zero or negative measure never ends a turn.
            if (turnSeconds <= 0f) return false;
            // A zero start means the turn never began.
            if (since <= 0d) return false;
            return now - since >= turnSeconds;
        }

        /// <summary>
        /// True when a turn has run twice its measure with no real work since it began,
        /// and the body has not moved for the still window - the turn is not advancing
        /// and ends on the clock.
        /// </summary>
        internal static bool GotNowhere(double now, double turnSince, double workedAt,
                                         float turnSeconds, float motionlessFor, float stillSeconds)
        {
            if (turnSeconds <= 0f) return false;
            if (turnSince <= 0d) return false;
            // Any work after the turn began keeps it going.
            if (workedAt > turnSince) return false;
            // With a 30-second turn, it ends only after 60 seconds with no work and the body still
            // for the whole still window.
            if (!Over(now, turnSince, turnSeconds * 2f)) return false;
            return motionlessFor >= stillSeconds;
        }

        /// <summary>Seconds left of the turn.</summary>
        internal static double Left(double now, double since, float turnSeconds)
            => turnSeconds - (now - since);

        /// <summary>True when a running trip has stalled for at least its bound.</summary>
        internal static bool TripAbandoned(JobResult result, float stalledFor, float bound)
            => bound > 0f && result == JobResult.Running && stalledFor >= bound;
    }
}
