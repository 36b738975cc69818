using System;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// The wording of the <see cref="JobResult.Failed"/> reason when a villager's target - or every
    /// target it could see - was skipped because it stood outside where the job works. Built in one
    /// place and read back by one, so the phrase the two halves share cannot drift between them.
    /// </summary>
    internal static class OutsideReason
    {
        /// <summary>The fragment both halves share - kept on its own so neither side restates it.</summary>
        private const string Marker = "outside where this job works (";

        /// <summary>Names the subject and the count in the one phrase that carries the figure back.</summary>
        internal static string Phrase(string subject, int count)
            => $"{subject} {Marker}{count})";

        /// <summary>The figure <see cref="Phrase"/> carried off <paramref name="activity"/>, or zero
        /// when the line names no figure - an empty, unmarked or truncated activity reads as zero
        /// rather than throwing, since a stale save can hold any of those.</summary>
        internal static int Count(string activity)
        {
            // A stale save can hold an empty, unmarked or cut-off line, so each step returns zero
            // instead of throwing.
            if (string.IsNullOrEmpty(activity)) return 0;
            int start = activity.IndexOf(Marker, StringComparison.Ordinal);
            if (start < 0) return 0;
            int digits = start + Marker.Length;
            // The search starts past the marker, so a ')' earlier in the subject cannot end the
            // figure. "Trees outside where this job works (3)" reads 3.
            int end = activity.IndexOf(')', digits);
            if (end < 0) return 0;
            // Zero, negative or non-numeric figures all read as zero, so callers only ever see a
            // positive count or none.
            return int.TryParse(activity.Substring(digits, end - digits), out int count) && count > 0
                ? count : 0;
        }
    }
}
