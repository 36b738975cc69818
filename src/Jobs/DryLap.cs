using System.Collections.Generic;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// What a villager says when an assigned job has nothing to do, and the checks on the reasons jobs give.
    /// </summary>
    internal static class DryLap
    {
        /// <summary>
        /// One reason for a lap that found nothing to do, turned into something a person can read.
        /// </summary>
        internal static string Say(IReadOnlyList<string> reasons)
        {
            // Without job names the reason is given bare.
            return Say(reasons, null);
        }

        internal static string Say(IReadOnlyList<string> reasons, IReadOnlyList<string> jobs)
        {
            // No reasons at all reads the same as nothing to do.
            if (reasons == null || reasons.Count == 0) return JobSays.NothingTo("do");

            // Reasons gathered across several assigned jobs keep their job's name.
            if (jobs != null && jobs.Count == reasons.Count && reasons.Count > 1) return Each(reasons, jobs);

            // Otherwise the first reason that is not generic is reported, or failing that the first reason at all.
            int anyReason = -1;
            // For reasons ["", "idle", "needs an axe"], anyReason becomes 1 and actionable 2, so
            // "needs an axe" is said.
            int actionable = -1;
            for (int i = 0; i < reasons.Count; i++)
            {
                string reason = reasons[i];
                if (string.IsNullOrEmpty(reason)) continue;
                if (anyReason < 0) anyReason = i;
                if (Generic(reason)) continue;

                actionable = i;
                break;
            }

            if (actionable < 0) actionable = anyReason;
            // Every reason was null or empty.
            if (actionable < 0) return JobSays.NothingTo("do");

            return jobs != null && jobs.Count == reasons.Count && reasons.Count > 1 && !string.IsNullOrEmpty(jobs[actionable])
                ? jobs[actionable] + ": " + reasons[actionable]
                : reasons[actionable];
        }

        /// <summary>
        /// Whether one job's decline means there is nothing to do at all, as opposed to something there but lacking
        /// a tool or weapon, out of reach, stuck or without a path.
        /// </summary>
        internal static bool NothingHere(string reason)
        {
            if (string.IsNullOrEmpty(reason) || Generic(reason)) return true;

            // Lower-cased so "Pickaxe" counts too. " axe" keeps its leading space, so "pickaxe" is
            // matched only by its own check.
            string lower = reason.ToLowerInvariant();
            return !lower.Contains("pickaxe") && !lower.Contains(" axe") && !lower.Contains("tool") &&
                   !lower.Contains("weapon") && !lower.Contains("reach") &&
                   !lower.Contains("better") && !lower.Contains("stuck") && !lower.Contains("path");
        }

        /// <summary>
        /// Whether the reason is about the one target being worked.
        /// </summary>
        internal static bool OneTarget(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return false;

            // Matched as written, with no lower-casing, unlike NothingHere.
            return reason.StartsWith("cannot get there") || reason == "it never appeared" ||
                   reason == "my bag is full" || reason == "cannot pick that" ||
                   reason.StartsWith("cannot catch") || reason == "it was gone" || reason == "that one is out";
        }

        /// <summary>
        /// Whether the reason points at something missing, such as a tool or a bow, rather than at nothing to do.
        /// </summary>
        internal static bool LacksTool(string reason)
        {
            // "needs a bow" holds none of the words NothingHere looks for, so it is named here.
            return !string.IsNullOrEmpty(reason) && (!NothingHere(reason) || reason.Contains("needs a bow"));
        }

        internal static bool Generic(string reason)
        {
            // Case-sensitive and not null-checked. The callers here drop null and empty reasons
            // before calling.
            return reason.StartsWith("nothing to") || reason.StartsWith("we have enough") || reason == "idle";
        }

        /// <summary>
        /// Every assigned job's reason, each prefixed with its job's name when there is one.
        /// </summary>
        internal static string Each(IReadOnlyList<string> reasons, IReadOnlyList<string> jobs)
        {
            if (reasons == null || reasons.Count == 0) return string.Empty;

            List<string> parts = new List<string>(reasons.Count);
            for (int i = 0; i < reasons.Count; i++)
            {
                // When jobs is null or shorter than reasons, the extra reasons go unprefixed.
                string summary = jobs != null && i < jobs.Count ? jobs[i] : null;
                parts.Add(string.IsNullOrEmpty(summary) ? reasons[i] : summary + ": " + reasons[i]);
            }

            // For example "chop: needs an axe; mine: nothing to mine".
            return string.Join("; ", parts);
        }
    }
}
