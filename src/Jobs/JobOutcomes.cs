using System;
using Jalnolor.Core;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// How a tick of work ends, said one way for every kind: the result, the words the villager
    /// shows for it, and what an ending does to the step a kind has got to.
    /// </summary>
    internal static class JobOutcomes
    {
        /// <summary>
        /// A trip that has got no closer for this long is given up, and a body that has not moved
        /// for this long is not getting anywhere.
        /// </summary>
        internal const float AbandonAfterSeconds = 60f;

        internal static JobResult Running(string doing, out string activity)
        {
            activity = doing ?? string.Empty;
            return JobResult.Running;
        }

        /// <summary>
        /// Nothing to do here now: the reason is shown as it is given, and the kind starts from
        /// its first step next time.
        /// </summary>
        internal static JobResult Skipped(VillagerState state, string why, out string activity)
        {
            activity = why ?? string.Empty;
            state.SetWorkState(0);
            return JobResult.Skipped;
        }

        /// <summary>A piece of work done; the kind starts from its first step next time.</summary>
        internal static JobResult Completed(VillagerState state, string doing, out string activity)
        {
            activity = doing ?? string.Empty;
            state.SetWorkState(0);
            return JobResult.Completed;
        }

        /// <summary>
        /// Keeps the step a kind moves on to while the work runs, and hands the result back; any
        /// ending puts the kind back at its first step.
        /// </summary>
        internal static JobResult Record(VillagerState state, int next, JobResult result)
        {
            state.SetWorkState(result == JobResult.Running ? next : 0);
            return result;
        }

        /// <summary>
        /// A step the kind does not handle, or a kind with no abandon of its own: the trip is let
        /// go and the work starts over.
        /// </summary>
        internal static JobResult UnhandledAction(JobContext context, out string activity)
        {
            activity = "gave up";
            if (context == null) return JobResult.Failed;
            string kind = context.Job != null ? context.Job.Kind.ToString() : "idle";
            Chatter.Warn("[jobs] unhandled " + kind,
                "[jobs] " + context.State.Name + "'s " + kind + " work came to a step it has no answer for; it starts over");
            context.State.ClearTarget();
            context.State.SetWorkState(0);
            return JobResult.Failed;
        }

        /// <summary>Where a walk was headed and how far off, for a line in the log.</summary>
        internal static string Where(Villager villager, Vector3 at)
        {
            string spot = $" at ({at.x:0}, {at.z:0})";
            return villager == null ? spot
                : spot + $", {Utils.DistanceXZ(villager.transform.position, at):0} m away";
        }

        /// <summary>
        /// Gives up on a target: it goes on the villager's cannot-reach list for the cause's
        /// while, the log names it, and <paramref name="skipped"/> says what was let go.
        /// <paramref name="naming"/> names the target, where the kind knows better than its record.
        /// </summary>
        internal static void GaveUp(Villager villager, VillagerState state, float stalledFor, ZDOID target,
                                    Unreachable.Cause cause, Func<string> naming, out string skipped)
        {
            string named = naming != null ? naming() : null;
            if (string.IsNullOrEmpty(named)) named = Named(target);
            if (!target.IsNone()) Unreachable.Refuse(villager, target, cause);
            skipped = "gave up on " + named;
            Log.Info("[giveup] " + state.Name + " gave up on " + named
                + (cause == Unreachable.Cause.PathBlocked ? " - no way there" : string.Empty)
                + (stalledFor > 0f ? $", no closer for {stalledFor:0}s" : string.Empty));
        }

        /// <summary>
        /// True once a walk has got no closer to its trip's end for <see cref="AbandonAfterSeconds"/>.
        /// </summary>
        internal static bool TripStuck(VillagerWalk walk)
            => walk != null && walk.TripStalledFor >= AbandonAfterSeconds;

        /// <summary>A target by its prefab, while it is loaded; "it" otherwise.</summary>
        private static string Named(ZDOID target)
        {
            GameObject thing = Records.Instance(target);
            return thing != null ? Utils.GetPrefabName(thing) : "it";
        }
    }
}
