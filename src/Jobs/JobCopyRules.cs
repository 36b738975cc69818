using System.Collections.Generic;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// Rules for copying jobs: a free name for the copy and the merging of two name lists. Pure,
    /// so the test suite checks them against only the game's code and the plugin's.
    /// </summary>
    internal static class JobCopyRules
    {
        /// <summary>
        /// A name that dodges every name taken here: "&lt;name&gt; 2", "&lt;name&gt; 3", and so on.
        /// </summary>
        internal static string NameFor(string name, ICollection<string> taken)
        {
            // With no name the copy starts from "Job", giving "Job 2".
            string stem = string.IsNullOrEmpty(name) ? "Job" : name.Trim();
            int number = 2;
            // "<stem> 3" carries on as "<stem> 4"
            int split = stem.LastIndexOf(' ');
            // A trailing positive number continues the count, so "Mill 3" becomes "Mill 4". A zero
            // or negative suffix stays part of the stem, so "Mill 0" gives "Mill 0 2".
            if (split > 0 && int.TryParse(stem.Substring(split + 1), out int carried) && carried > 0)
            {
                stem = stem.Substring(0, split);
                number = carried + 1;
            }
            for (;;)
            {
                string candidate = stem + " " + number;
                // The taken names are compared ignoring case, so "mill 4" also blocks "Mill 4".
                if (taken == null || !Contains(taken, candidate)) return candidate;
                number++;
            }
        }

        /// <summary>
        /// The two lists as one, order-kept and de-duplicated — mine first, then theirs, at most
        /// <paramref name="most"/> names.
        /// </summary>
        internal static List<string> Merge(IReadOnlyList<string> mine,
                                                  IReadOnlyList<string> theirs, int most)
        {
            var merged = new List<string>();
            var seen = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (IReadOnlyList<string> list in new[] { mine, theirs })
            {
                if (list == null) continue;
                foreach (string name in list)
                {
                    // Comparison is ordinal and case-sensitive, unlike NameFor. At the cap, the
                    // remaining names are skipped.
                    if (string.IsNullOrEmpty(name) || merged.Count >= most || !seen.Add(name))
                        continue;
                    merged.Add(name);
                }
            }
            return merged;
        }

        static bool Contains(ICollection<string> taken, string name)
        {
            foreach (string other in taken)
            {
                if (string.Equals(other, name, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
