/*
 * Removes job ids from villagers' own and party queues once those ids no longer name a job in
 * their colony's job list and have stayed missing long enough. Sweep gathers the live job ids and
 * collects the queued ids that are neither live nor order jobs, and a per-colony Tracker keeps the
 * time each missing id was first noticed. Ids that QueuePrune.Due judges overdue are removed by
 * Drop, which edits only villagers whose record it may write. The static sets are scratch space
 * reused by every call, and the trackers are emptied on world reset.
 */
using System;
using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Party;
using Jalnolor.Villagers;

namespace Jalnolor.Colonies {
    /// <summary>The job queues' books - a villager's queued jobs live in their own save and the jobs in the colony's, so when a job is deleted its queued names do not go with it.</summary>
    internal static class QueueSweep {
        /// <summary>
        /// One Tracker per colony id, emptied through WorldScoped.OnReset, which the static
        /// constructor registers.
        /// </summary>
        private static readonly Dictionary<ZDOID, Tracker> Trackers
            = new Dictionary<ZDOID, Tracker>();

        /// <summary>
        /// Live holds job ids in the colony's list, Seen holds queued ids missing from it, and Due
        /// holds missing ids ready to drop.
        /// </summary>
        private static readonly HashSet<string> Live = new HashSet<string>();
        private static readonly HashSet<string> Seen = new HashSet<string>();
        private static readonly HashSet<string> Due = new HashSet<string>();

        /// <summary>
        /// Holds names to remove so that Missing is not changed while its keys are being
        /// enumerated.
        /// </summary>
        private  static readonly List<string> Scratch = new List<string>();

        static QueueSweep() {
            WorldScoped.OnReset(Trackers.Clear);
        }

        /// <summary>Takes the queued names of deleted jobs out of this colony's villagers' queues, once a name has gone.</summary>
        internal static void Sweep(Colony colony) {
            // A colony whose state cannot be read, or whose id is none, is skipped.
            ZDOID id = colony != null && colony.State.KolonyReadable ? colony.State.KolonyId : ZDOID.None;
            if (id.IsNone()) {
                return;
            }
            Tracker tracker;
            if (!Trackers.TryGetValue(id, out tracker)) {
                tracker = new Tracker();
                Trackers[id] = tracker;
            }
            int revision = colony.State.JobsRevision;
            // Skipped only when the job list is unchanged since the last finished check and no
            // missing names are pending; pending names keep the sweep running so their time can
            // come due.
            if (tracker.CheckedRevision == revision && tracker.Missing.Count == 0) {
                return;
            }

            List<JobDefinition> jobs = JobsIndex.Current(colony);
            // QueuePrune.Readable decides from the job count whether to go on; when it returns
            // false nothing is touched.
            if (!QueuePrune.Readable(jobs.Count)) {
                return;
            }

            Live.Clear();
            foreach (JobDefinition job in jobs) {
                if (job != null && !string.IsNullOrEmpty(job.Id)) {
                    Live.Add(job.Id);
                }
            }

            Seen.Clear();
            List<ZDOID> members = colony.State.GetMembers(ColonyMemberKind.Villager);
            foreach (ZDOID member in members) {
                VillagerState worker = new VillagerState(Core.Records.Zdo(member));
                if (!worker.IsValid) {
                    continue;
                }
                Collect(worker.GetQueue());
                Collect(worker.GetPartyQueue());
            }

            Scratch.Clear();
            // Names no longer queued anywhere lose their timer, so a name that reappears later
            // starts waiting again.
            foreach (string name in tracker.Missing.Keys) {
                if (!Seen.Contains(name)) {
                    Scratch.Add(name);
                }
            }
            foreach (string name in Scratch) {
                tracker.Missing.Remove(name);
            }

            float now = UnityEngine.Time.time;
            Due.Clear();
            // A first sighting records the current time and waits: a name first seen at 100 s is
            // dropped at a later sweep where QueuePrune.Due(100, now) is true.
            foreach (string name in Seen) {
                float since;
                if (!tracker.Missing.TryGetValue(name, out since)) {
                    tracker.Missing[name] = now;
                    continue;
                }
                if (QueuePrune.Due(since, now)) {
                    Due.Add(name);
                }
            }
            if (Due.Count > 0) {
                Drop(colony, members, tracker);
            }
            // CheckedRevision is set only once nothing is pending, so a blocked or still-waiting
            // name brings the next call back through the full check.
            if (tracker.Missing.Count == 0) {
                tracker.CheckedRevision = revision;
            }
        }

        private static void Collect(List<string> ids) {
            if (ids == null) {
                return;
            }
            foreach (string id in ids) {
                // Empty ids, live job ids and order jobs are never treated as deleted.
                if (!string.IsNullOrEmpty(id) && !Live.Contains(id) && !OrderPlan.IsOrderJob(id)) {
                    Seen.Add(id);
                }
            }
        }

        /// <summary>
        /// Predicate handed to DropJobs; it reads the current Due set.
        /// </summary>
        private static bool IsDue(string id) {
            return Due.Contains(id);
        }

        private static void Drop(Colony colony, List<ZDOID> members, Tracker tracker) {
            bool blocked = false;
            int kept = 0;
            foreach (ZDOID member in members) {
                ZDO zdo = Core.Records.Zdo(member);
                VillagerState worker = new VillagerState(zdo);
                if (!worker.IsValid) {
                    continue;
                }
                bool held = Names(worker.GetQueue()) || Names(worker.GetPartyQueue());
                if (!held) {
                    continue;
                }
                // A record owned by another peer is not edited here; its names stay pending
                // because blocked is set.
                if (zdo.HasOwner() && !zdo.IsOwner()) {
                    blocked = true;
                    continue;
                }
                // Core.Ownership.Edit returning false is treated the same way as another peer's
                // ownership.
                if (!Core.Ownership.Edit(zdo)) {
                    blocked = true;
                    continue;
                }
                if (worker.DropJobs(IsDue)) {
                    kept++;
                }
            }
            // Due names leave Missing only when no holder was blocked; otherwise they stay overdue
            // and are retried on a later sweep.
            if (!blocked) {
                foreach (string name in Due) {
                    tracker.Missing.Remove(name);
                }
            }
            // kept counts the villagers for which DropJobs returned true.
            if (kept > 0) {
                Log.Info($"[queue] {colony.State.Name}: took {Due.Count} deleted job(s) out of {kept} villager list(s)");
            }
        }

        /// <summary>
        /// True when the list holds any due name.
        /// </summary>
        private static bool Names(List<string> ids) {
            if (ids == null) {
                return false;
            }
            foreach (string id in ids) {
                if (Due.Contains(id)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// CheckedRevision starts at -1 so the first sweep of a colony always runs.
        /// </summary>
        private sealed class Tracker {
            internal int CheckedRevision = -1;
            internal readonly Dictionary<string, float> Missing = new Dictionary<string, float>();
        }
    }
}
