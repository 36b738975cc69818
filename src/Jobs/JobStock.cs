using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using UnityEngine;

namespace Jalnolor.Jobs
{
    // Why a Once job is waiting: the recipe's first line the directory failed to answer, or none
    // when the last scan could finish it. The people answer for what is actually short, in the
    // same words as the kitchen field ("raw meat is 0 of 2"), and a verdict lapses after a while
    // so a later scan can let the job in again.
    internal static class JobStock
    {
        private struct Verdict
        {
            internal string Item;
            internal float At;
        }

        private const float RecheckSeconds = 20f;
        /// <summary>
        /// Keyed by colony id and job id together, so the same job id in two colonies keeps
        /// separate verdicts.
        /// </summary>
        private static readonly Dictionary<System.ValueTuple<ZDOID, string>, Verdict> Verdicts =
            new Dictionary<System.ValueTuple<ZDOID, string>, Verdict>();

        static JobStock()
        {
            WorldScoped.OnReset(Verdicts.Clear);
        }
        /// <summary>
        /// This is one static field shared by every scan. BeginScan, then Skipped, then Scanned
        /// must run in that order for each job; otherwise one job's skip becomes another job's
        /// verdict.
        /// </summary>
        private static string _skipped;  // the first line a scan found the directory could not answer

        // Called before a scan looks for anything; the skipping the scan finds stays the verdict.
        internal static void BeginScan()
        {
            _skipped = null;
        }

        // A gate at a recipe's first line: nothing holds it, and the kolony may want what it lacks.
        internal static void Skipped(string item)
        {
            // Only the first skip of a scan is kept; later skips leave it unchanged.
            if (_skipped == null) _skipped = item;
        }

        // How the latest scan went for this job: finished, or waiting on a line nothing offers.
        // Only skipping counts as waiting.
        internal static void Scanned(Settlement colony, JobDefinition job, bool found)
        {
            if (job == null) return;
            // A scan that found work, or skipped nothing, drops the verdict so the job is let in
            // at once.
            if (found || _skipped == null)
            {
                Verdicts.Remove(new System.ValueTuple<ZDOID, string>(colony.Id, job.Id));
                return;
            }
            if (Verdicts.Count > 256) Verdicts.Clear();  // one colony's list, re-learned on its next scan
            Verdicts[new System.ValueTuple<ZDOID, string>(colony.Id, job.Id)] = new Verdict { Item = _skipped, At = Time.time };
        }

        // Whether a job's only answer turned out to be enough of what it makes. The verdict holds
        // the stock line that last failed, so raising it lets the job in again.
        internal static bool Enough(Settlement colony, JobDefinition job)
        {
            Verdict verdict;
            // A verdict blocks the job for 20 seconds at most. One set at t=100 stops counting at
            // t=120. It also stops counting as soon as its item is wanted again.
            return job != null && Verdicts.TryGetValue(new System.ValueTuple<ZDOID, string>(colony.Id, job.Id), out verdict)
                && (Time.time - verdict.At) < RecheckSeconds && !KolonyStock.Wanted(colony, verdict.Item);
        }

        internal static string Words(Settlement colony, JobDefinition job)
        {
            Verdict verdict;
            if (job == null || !Verdicts.TryGetValue(new System.ValueTuple<ZDOID, string>(colony.Id, job.Id), out verdict))
                return JobSays.WeHaveEnough;
            StockEntry stop = KolonyStock.For(colony, verdict.Item);
            // A stop at 5 with 3 counted toward it ends in "(3 of 5)".
            return JobSays.WeHaveEnough + " " + ItemCatalogue.Label(verdict.Item) + " " + string.Format("({0} of {1})", Stock.Toward(colony, verdict.Item), stop.StopAt);
        }

        // The entry as it is stored: the stop named on the job itself, then the rest in order.
        // The panel edits one chain either way; nothing kind-specific lives in the row.
        internal static List<JobStop> Listed(JobDefinition job)
        {
            List<JobStop> list = new List<JobStop>();
            if (job == null) return list;
            // The job's own stop comes first, and only when it names an item. Stops in MoreStops
            // with an empty item are dropped.
            if (!string.IsNullOrEmpty(job.StockItem)) list.Add(new JobStop { Item = job.StockItem, Target = job.StockTarget });
            if (job.MoreStops != null) list.AddRange(job.MoreStops.FindAll(s => !string.IsNullOrEmpty(s.Item)));
            return list;
        }

        internal static void Set(JobDefinition job, List<JobStop> stops)
        {
            if (job == null) return;
            // This is the inverse of Listed: the first stop goes onto the job, and the rest go
            // into a new list. Null or empty clears the stop to an empty item, a target of 0, and
            // no further stops.
            job.StockItem = stops != null && stops.Count > 0 ? stops[0].Item : string.Empty;
            job.StockTarget = stops != null && stops.Count > 0 ? stops[0].Target : 0;
            job.MoreStops = stops != null && stops.Count > 1 ? stops.GetRange(1, stops.Count - 1) : new List<JobStop>();
        }
    }
}
