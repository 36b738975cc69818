using System.Collections.Generic;
using System.Linq;
using Jalnolor.Core;
using Jalnolor.Jobs.Gather;

namespace Jalnolor.Jobs.Lines
{
    /// <summary>The "there is none here" latch: a line that found nothing in its job's
    /// places is left alone for a while, and the latch is forgotten when those places
    /// change.</summary>
    internal static class LineLatches
    {
        /// <summary>
        /// Three minutes before a line that found nothing is tried again, unless the job's places
        /// change first.
        /// </summary>
        internal const float NoneHereSeconds = 180f;

        // Per job, matched against the job instance as well as its id, so a changed
        // definition is checked against the places it now names.
        private sealed class Latch
        {
            internal string Places;
            internal JobDefinition Source;
            internal readonly Dictionary<string, float> Until = new Dictionary<string, float>();
        }

        private static readonly Dictionary<string, Latch> Empty = new Dictionary<string, Latch>();

        static LineLatches()
        {
            WorldScoped.OnReset(Empty.Clear);
        }

        private static Latch Of(JobDefinition job)
        {
            // The same instance is a fast path. A new instance of the same job is checked by its
            // places.
            if (Empty.TryGetValue(job.Id, out Latch have) && ReferenceEquals(have.Source, job))
            {
                return have;
            }

            // A latch learned in one area is not carried to another that serves the same job.
            string places = string.Join(";", job.Areas) + "|" + job.WorkRadius;
            if (!Empty.TryGetValue(job.Id, out Latch kept) || kept.Places != places)
            {
                if (Empty.Count > 64) Empty.Clear();   // same backstop as `LineCrew`
                Empty[job.Id] = kept = new Latch { Places = places };
            }

            // Kept latches are adopted by the new instance, so the next lookup takes the fast
            // path.
            kept.Source = job;
            return kept;
        }

        internal static void NoneHere(JobDefinition job, string item)
        {
            Of(job).Until[item] = UnityEngine.Time.time + NoneHereSeconds;
        }

        /// <summary>Forget a job's latches.</summary>
        internal static void Forget(string jobId)
        {
            if (jobId != null)
            {
                Empty.Remove(jobId);
            }
        }

        internal static bool IsNoneHere(JobDefinition job, string item)
        {
            return Of(job).Until.TryGetValue(item, out float when) && UnityEngine.Time.time < when;
        }
    }
}
