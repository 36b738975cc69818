using System;
using Jalnolor.Core;
using Jalnolor.Gui.Rules;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// One kind of work as the queue drives it: its tick, its own way of giving up a trip, and the
    /// enum its engine records the step it has got to in (null where it records none).
    /// </summary>
    internal sealed class JobRuntime
    {
        internal readonly JobKind Kind;
        internal readonly JobAbandon Abandon;
        internal readonly Type StateEnum;
        private readonly JobTick _tick;

        internal JobRuntime(JobKind kind, JobTick tick, JobAbandon abandon, Type stateEnum)
        {
            Kind = kind;
            _tick = tick;
            Abandon = abandon;
            StateEnum = stateEnum;
        }

        /// <summary>
        /// One tick of the kind's engine. A kind this build does not ship is refused here, before
        /// its engine is asked, whatever the job list says.
        /// </summary>
        internal JobResult Tick(JobContext context, out string activity)
        {
            if (!FeatureGates.Job(Kind))
            {
                return JobOutcomes.Skipped(context.State,
                    Locks.Title(Locks.Of(Kind)).ToLowerInvariant() + " is a work in progress", out activity);
            }
            return _tick(context, out activity);
        }
    }
}
