using System;
using System.Collections.Generic;

namespace Jalnolor.Ui.Rules;

/// <summary>
/// A filter-by-value the view offers over its options.
/// </summary>
internal static class FacetRules
{
    internal const int MinOptions = 12;
    /// <summary>
    /// A facet appears only for lists of at least 12 options whose values differ, because a filter
    /// with one value selects everything.
    /// </summary>
    internal static bool Shows(int optionCount, int distinctValues) => optionCount >= MinOptions && distinctValues >= 2;

    /// <summary>
    /// No choice matches every option; an option with no values matches only when nothing is
    /// chosen.
    /// </summary>
    internal static bool Matches(string chosen, IList<string> values) => string.IsNullOrEmpty(chosen) || (values != null && values.Contains(chosen));

    /// <param name="perOption">Each option's own values, one inner list apiece.</param>
    /// <returns>Every value that turns something up, with how many options carry it, in alphabetical order.</returns>
    internal static List<KeyValuePair<string, int>> Values(IEnumerable<IList<string>> perOption)
    {
        // Counting is case-sensitive, so "Iron" and "iron" stay separate entries.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var own in perOption)
        {
            if (own == null) continue;
            foreach (string v in own)
            {
                if (string.IsNullOrEmpty(v)) continue;
                counts.TryGetValue(v, out int n);
                counts[v] = n + 1;
            }
        }
        var ordered = new List<KeyValuePair<string, int>>(counts);
        // The sort ignores case even though counting does not, so entries that differ only in case
        // end up next to each other.
        ordered.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));
        return ordered;
    }
}
