using System;
using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Villagers;

namespace Jalnolor.Jobs
{
    /// <summary>Walks the villager's EFFECTIVE queue - one job at a time, in order, looping back round
    /// to the start. A job that is unknown right now is skipped OUTRIGHT, walking onto the next in the
    /// same step, and only a queue with NO known job stands a villager idle. A trip that has got no
    /// closer for too long is abandoned, and a leg that finished nothing for too long is handed over.</summary>
    internal static class QueueRunner
    {
        /// <summary>The job at the villager's queue position, or the next known one after it - the
        /// position moves there (and its attempts reset) when it differs.</summary>
        internal static JobDefinition Current(VillagerState state, List<JobDefinition> jobs)
            => Current(state, state.ReadActiveQueue(), jobs);

        internal static JobDefinition Current(VillagerState state, List<string> queue,
                                              List<JobDefinition> jobs)
        {
            // An empty queue or an empty job catalogue means no job, and the stored position is
            // left untouched.
            if (queue.Count == 0 || jobs == null || jobs.Count == 0) return null;
            int start = Slot(state.QueuePosition, queue.Count);
            for (int step = 0; step < queue.Count; step++)
            {
                int at = (start + step) % queue.Count;
                JobDefinition job = JobDefinition.ById(jobs, queue[at]);
                if (job == null) continue;
                // The position is written only when it moves, so a villager staying on the same
                // job keeps its attempt count.
                if (at != state.QueuePosition)
                {
                    state.SetQueuePosition(at);
                    state.SetQueueAttempt(0);
                }
                return job;
            }
            return null;
        }

        /// <summary>Takes in one tick's <paramref name="result"/>: true when the queue moved on to
        /// its next slot.</summary>
        internal static bool Apply(VillagerState state, List<JobDefinition> jobs, JobResult result)
            => Apply(state, state.ReadActiveQueue(), jobs, result);

        internal static bool Apply(VillagerState state, List<string> queue,
                                   List<JobDefinition> jobs, JobResult result)
            => Apply(state, queue, jobs, ref result, 0f, null, out _);

        internal static bool Apply(VillagerState state, List<string> queue,
                                   List<JobDefinition> jobs, ref JobResult result,
                                   float tripStalledFor, JobContext context, out string abandoned,
                                   float motionlessFor = float.MaxValue)
        {
            abandoned = null;
            // Logging runs before the abandon check, so the stall is reported on the tick the trip
            // is given up as well.
            if (context != null) SayStalled(context, state, tripStalledFor);
            if (context != null
                && TurnRules.TripAbandoned(result, tripStalledFor, JobOutcomes.AbandonAfterSeconds))
            {
                abandoned = Abandon(context);
                // An abandoned trip counts as a failure below and so moves the queue on; ResetTrip
                // clears the stall timer so the next target starts fresh.
                result = JobResult.Failed;
                context.Walk?.ResetTrip();
            }
            // A completed job is marked as worked even with an empty queue, which keeps the stall
            // clock in Stalled accurate.
            if (result == JobResult.Completed) state.MarkWorked();
            if (queue.Count == 0) return false;

            int position = Slot(state.QueuePosition, queue.Count);
            double now = WorldClock.Now;
            // Any finished result, Completed or Failed, moves to the next slot. Only Running
            // reaches the stall check.
            if (result != JobResult.Running)
            {
                Advance(state, position, queue.Count);
                return true;
            }
            if (!Stalled(state, now, motionlessFor)) return false;

            // The job may be unknown by now, so the log falls back to the raw queue id.
            JobDefinition job = JobDefinition.ById(jobs, queue[position]);
            Log.Warning("[queue] " + state.Name + " finished nothing on '"
                + (job?.Name ?? queue[position]) + "' for two turns without moving - handed over");
            Advance(state, position, queue.Count);
            return true;
        }

        /// <summary>Logs, at most once a minute, where a trip that has got no closer for half a
        /// minute or more is headed.</summary>
        private static void SayStalled(JobContext context, VillagerState state, float stalledFor)
        {
            // Below 30 seconds there is nothing to report; once past it, the cadence limits the
            // line to one a minute per villager.
            if (stalledFor < 30f || context.Villager == null) return;
            TripDiag diag = context.Villager.Memory.Of<TripDiag>();
            if (!diag.Log.Due) return;
            diag.Log.Rearm(60f);
            ZDO zdo = Records.Zdo(state.Target);
            UnityEngine.GameObject thing = Records.Instance(state.Target);
            string toward = thing != null ? Utils.GetPrefabName(thing)
                : zdo != null ? "an unbuilt record" : "nothing";
            // -1 means there is no record to measure from.
            float distance = zdo != null
                ? Utils.DistanceXZ(zdo.GetPosition(), context.Villager.transform.position) : -1f;
            Log.Info("[trip-diag] " + state.Name + " on '" + (context.Job != null ? context.Job.Name : "?")
                + "' has got no closer for " + $"{stalledFor:0}s - walking to {toward}, {distance:0}m away");
        }

        /// <summary>Gives up the current trip through the job kind's own handler, or the shared
        /// one when the kind has none; returns what was abandoned.</summary>
        private static string Abandon(JobContext context)
        {
            // A kind without its own handler falls back to the shared outcome, which also supplies
            // the reason.
            JobRuntime runtime = context.Job != null ? JobKinds.Find(context.Job.Kind) : null;
            if (runtime != null && runtime.Abandon != null) return runtime.Abandon(context);
            JobOutcomes.UnhandledAction(context, out string reason);
            return reason;
        }

        /// <summary>True when the queued leg has changed nothing of the colony's - nothing finished -
        /// for longer than the player's turn (<see cref="TurnSeconds"/>), as
        /// <see cref="TurnRules.GotNowhere"/> judges it with <paramref name="motionlessFor"/> and
        /// <see cref="JobOutcomes.AbandonAfterSeconds"/>.</summary>
        internal static bool Stalled(VillagerState state, double now,
                                     float motionlessFor = float.MaxValue)
            => TurnRules.GotNowhere(now, state.TurnSince, state.WorkedAt, TurnSeconds(),
                motionlessFor, JobOutcomes.AbandonAfterSeconds);

        /// <summary>The player's turn length, read on every call so a change takes effect on the
        /// next turn.</summary>
        internal static float TurnSeconds() => ModConfig.PresetTurnSeconds.Value;

        /// <summary>Step to the next slot (mod <paramref name="count"/>).</summary>
        private static void Advance(VillagerState state, int position, int count)
            => state.RestartQueue((position + 1) % count);

        /// <summary>Previews the job a villager would take after an idle/done event, without
        /// mutating anything. Mirrors the selection inside <see cref="Current(VillagerState, List{JobDefinition})"/>.
        /// Used to capture the preset rule that fires before the switch, for the outcome log.</summary>
        internal static JobDefinition Peek(VillagerState state, List<JobDefinition> jobs)
            => Peek(state, state.ReadActiveQueue(), jobs, out _);

        /// <summary>
        /// Same walk as Current but read-only: the position and attempts are never written.
        /// </summary>
        internal static JobDefinition Peek(VillagerState state, List<string> queue,
                                           List<JobDefinition> jobs, out int at)
        {
            at = 0;
            if (queue.Count == 0 || jobs == null || jobs.Count == 0) return null;
            int start = Slot(state.QueuePosition, queue.Count);
            for (int step = 0; step < queue.Count; step++)
            {
                at = (start + step) % queue.Count;
                JobDefinition job = JobDefinition.ById(jobs, queue[at]);
                if (job != null) return job;
            }
            // With no known job, "at" reports the starting slot, not the last slot tried.
            at = start;
            return null;
        }

        /// <summary>Pins a position into range before indexing - a save or config edit can leave it out
        /// of bounds, and an unpinned index is an exception that would never stop.</summary>
        internal static int Slot(int position, int count)
            => count <= 0 ? 0 : ((position % count) + count) % count;

        /// <summary>Per-villager pacing of the trip log.</summary>
        private sealed class TripDiag
        {
            internal Cadence Log;
        }
    }
}
