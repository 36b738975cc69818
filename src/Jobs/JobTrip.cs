using System;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Net;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Jobs
{
    // Getting to a target and standing in it: the loop every kind of work agrees about.
    // Animation comes from where the villager moves, not from the activity a kind names.
    internal static class JobTrip
    {
        // What every kind of trip remembers between ticks: the one target it walks to, whether
        // it has stood in it, and how long it has waited on something not yet there. Kinds only
        // declare the memories — the loop's handling is here, once.
        internal abstract class TripMemory
        {
            /// <summary>
            /// The id the current leg is for. It is compared with the refusing id, not with a
            /// position.
            /// </summary>
            internal ZDOID Walking = ZDOID.None;
            /// <summary>
            /// This is only ever set for a villager with an id.
            /// </summary>
            internal bool Arrived;
            /// <summary>
            /// A value of -1 means nothing is being waited on.
            /// </summary>
            internal float WaitingSince = -1f;
            internal Cadence Pace;
        }

        // Head for the target now: a new leg, nothing arrived at, nothing waited on.
        internal static JobResult Commit(JobContext context, TripMemory trip, ZDOID target, string doing, out string activity)
        {
            // Everything currently being walked off was for the leg the target changes, not the walk.
            context.Walk.Forget();
            context.Walk.NewLeg();
            // All three reset together, so an arrival or wait from the old target cannot count for
            // the new one.
            trip.Arrived = false; trip.Walking = target; trip.WaitingSince = -1f;
            context.State.SetTarget(target);
            activity = doing;
            return JobResult.Running;
        }

        // While the target's record is known but its body has not loaded yet, walk to it and wait
        // there, giving up after the patience. Null when there is no target or nothing to wait for.
        internal static JobResult? AwaitBody(JobContext context, TripMemory trip, float stop, string doing,
            Action release, out string activity)
        {
            activity = null;
            ZDOID id = context.State.Target;
            // With no target there is nothing to wait for, and null lets the caller carry on.
            if (id.IsNone()) return null;
            ZDO record = Records.Zdo(id);
            GameObject instance = Records.Instance(id);
            // Only Pending waits. Any other presence clears the wait clock, so a later wait starts
            // its patience anew.
            if (TargetPresence.Of(record != null, instance != null) != Presence.Pending)
            {
                trip.WaitingSince = -1f;
                return null;
            }
            Vector3 pos = record.GetPosition();
            // Out of reach, the clock resets. Walking back therefore starts the patience again.
            if (!Within(context, trip, pos, stop)) { trip.WaitingSince = -1f; return Approach(context, trip, pos, stop, doing, release, out activity); }
            // A trip waits where it arrived for something not there yet, and stops after the patience.
            context.Walk.Forget();
            context.Villager.StandingStillOnPurpose();
            float now = Time.time;
            // The clock starts on the first tick the villager stands within reach.
            if (trip.WaitingSince < 0f) trip.WaitingSince = now;
            if (TargetPresence.OutOfPatience(trip.WaitingSince, now))
            {
                Unreachable.Refuse(context.Villager, id, Unreachable.Cause.GaveUp);
                trip.WaitingSince = -1f;
                // Release runs before the target is cleared, while it is still named.
                release?.Invoke();
                context.State.ClearTarget();
                return JobOutcomes.Skipped(context.State, "it never appeared", out activity);
            }
            activity = "waiting for it to load";
            return JobResult.Running;
        }

        // Walk to a spot, refusing where the path ends.
        internal static JobResult Approach(JobContext context, TripMemory trip, Vector3 to, float stop, string doing,
            Action release, out string activity, GameObject thing = null)
        {
            // The short form refuses the current target and has no handler for a blocked path.
            return Approach(context, trip, to, stop, doing, context.State.Target, release, null, out activity, thing);
        }

        internal delegate JobResult Blocked(out string activity);

        // The long form: the target refused may not be the one whose position is walked to, and
        // when the walk is refused the kind decides what refusing means.
        internal static JobResult Approach(JobContext context, TripMemory trip, Vector3 to, float stop, string doing,
            ZDOID refusing, Blocked blocked, out string activity, GameObject thing = null)
        {
            return Approach(context, trip, to, stop, doing, refusing, null, blocked, out activity, thing);
        }

        private static JobResult Approach(JobContext context, TripMemory trip, Vector3 to, float stop, string doing,
            ZDOID refusing, Action release, Blocked blocked, out string activity, GameObject thing)
        {
            // A new target starts a new leg: nothing arrived at yet.
            if (trip.Walking != refusing)
            {
                // A new refusing id starts a fresh leg, so an earlier arrival does not carry over.
                trip.Walking = refusing;
                trip.Arrived = false;
            }
            switch (Reaching.Step(context.Walk, context.Villager.transform.position, to, 0f, stop, context.DeltaTime,
                thing: thing))
            {
                case Reached.There:
                    // Every tick short of NoPath renews the claim.
                    context.State.TouchClaim();
                    // A villager without an id never counts as arrived, so Within keeps to the
                    // stop distance for him.
                    if (!context.Villager.Id.IsNone()) trip.Arrived = true;
                    return JobOutcomes.Running(doing, out activity);
                case Reached.NoPath:
                    Unreachable.Refuse(context.Villager, refusing, Unreachable.Cause.PathBlocked);
                    // A handler for a blocked path replaces both release and the skip; release is
                    // not run then.
                    if (blocked != null) return blocked(out activity);
                    release?.Invoke();
                    return JobOutcomes.Skipped(context.State, "cannot get there", out activity);
                default:
                    context.State.TouchClaim();
                    return JobOutcomes.Running(doing, out activity);
            }
        }

        // Standing within reach of a spot: once arrived, ten metres still counts as there; before
        // that, the stop distance, or the thing's own reach when one is given.
        internal static bool Within(JobContext context, TripMemory trip, Vector3 at, float stop,
            GameObject thing = null)
        {
            bool arrived = !context.Villager.Id.IsNone() && trip.Arrived;
            // With a stop of 2, standing 8 m away counts as there once arrived. Before arrival it
            // counts only if the thing's own reach says so.
            float reach = arrived ? 10f : stop;
            Vector3 position = context.Villager.transform.position;
            return Utils.DistanceXZ(at, position) <= reach
                || (!arrived && thing != null && global::Jalnolor.Villagers.Navigation.Approach.Reached(thing, position, stop));
        }

        internal static bool ArrivedAt(TripMemory trip, GameObject thing)
        {
            // The walked id must match the thing, so an arrival at an earlier target never counts
            // for another one.
            if (trip == null || !trip.Arrived || thing == null || trip.Walking.IsNone()) return false;
            return trip.Walking == Records.IdOf(thing);
        }

        // What a trip's stalling names — the spot a walk was for, when it still names it.
        internal static ZDOID Walked(JobContext context, TripMemory trip)
        {
            // Falls back to the state's target when no walk has named one.
            return trip.Walking.IsNone() ? context.State.Target : trip.Walking;
        }

        // Hang up on a trip that gave up, then forget its working memory.
        internal static string Abandon<TMemory>(JobContext context, Unreachable.Cause cause, Func<string> naming)
            where TMemory : TripMemory, new()
        {
            // Abandoned reads the walked target before Release clears it. In the other order the
            // give-up would name nothing.
            string skipped = Abandoned(context, context.Villager.Memory.Of<TMemory>(), cause, naming);
            Release<TMemory>(context);
            return skipped;
        }

        // The gave-up lines, for a trip that carries its route with it rather than leaving it in
        // the working memory.
        internal static string Abandoned(JobContext context, TripMemory trip, Unreachable.Cause cause,
            Func<string> naming)
        {
            string skipped;
            JobOutcomes.GaveUp(context.Villager, context.State, context.Walk.TripStalledFor,
                Walked(context, trip), cause, naming, out skipped);
            return skipped;
        }

        // ...and forget the tick's working state.
        internal static void Release<TMemory>(JobContext context) where TMemory : class
        {
            context.State.ClearTarget();
            context.Villager.Memory.Forget<TMemory>();
        }
    }
}
