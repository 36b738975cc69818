using System;
using System.Collections.Generic;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// One item's stock: how much the whole Kolony holds, how much the focused place holds,
    /// and every place holding it.
    /// </summary>
    internal sealed class HeldLine
    {
        internal string Item;
        /// <summary>
        /// Counts places whose stock is above zero only.
        /// </summary>
        internal int Total;               // every place counted
        internal int Here;                // the focused place's part
        internal readonly List<KeyValuePair<string, int>> By = new List<KeyValuePair<string, int>>(); // each place and its count
    }

    internal static class HeldSpread
    {
        /// <summary>
        /// One line per item the focused place holds (every place when there is no focus):
        ///
        ///   Total  every place together
        ///   Here   the focused place
        ///   By     every place holding it, largest first
        ///
        /// `bases` maps a place's name to its stock. Lines are ordered by what the focused
        /// place holds most, then by item name.
        /// </summary>
        internal static List<HeldLine> Lines(IList<KeyValuePair<string, IReadOnlyDictionary<string, int>>> bases, string focus)
        {
            var by = new Dictionary<string, HeldLine>(StringComparer.Ordinal);
            if (bases != null)
                foreach (KeyValuePair<string, IReadOnlyDictionary<string, int>> b in bases)
                {
                    if (b.Value == null) continue;
                    foreach (KeyValuePair<string, int> kv in b.Value)
                    {
                        if (kv.Value <= 0 || string.IsNullOrEmpty(kv.Key)) continue;
                        HeldLine line;
                        // Ordinal keys, so items that differ only in case make separate lines.
                        if (!by.TryGetValue(kv.Key, out line)) by[kv.Key] = line = new HeldLine { Item = kv.Key };
                        line.Total += kv.Value;
                        line.By.Add(new KeyValuePair<string, int>(b.Key, kv.Value));
                        // A null focus counts every place as here, so Here equals Total.
                        if (focus == null || b.Key == focus) line.Here += kv.Value;
                    }
                }
            var list = new List<HeldLine>();
            foreach (HeldLine line in by.Values)
            {
                // Lines with nothing in the focused place are dropped even though other places
                // hold the item.
                if (line.Here <= 0) continue;
                // Ties on count go by ordinal key, so the order is the same every time.
                line.By.Sort((a, b) => b.Value != a.Value ? b.Value.CompareTo(a.Value) : string.CompareOrdinal(a.Key, b.Key));
                list.Add(line);
            }
            // Item names tie-break ignoring case, unlike the ordinal grouping above.
            list.Sort((a, b) => b.Here != a.Here ? b.Here.CompareTo(a.Here) : string.Compare(a.Item, b.Item, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        /// <summary>
        /// The ranked places as one line - up to `most` names and their counts, then how many
        /// more hold it. `nameOf` turns a key into a display name; `except` leaves one place out.
        /// </summary>
        internal static string Where(HeldLine line, Func<string, string> nameOf, int most = 3, string except = null)
        {
            if (line == null) return string.Empty;
            var parts = new List<string>();
            int rest = 0;
            foreach (KeyValuePair<string, int> p in line.By)
            {
                // The excluded place is skipped before the limit is checked, so it never counts
                // toward most or rest.
                if (except != null && p.Key == except) continue;
                else if (parts.Count >= most) rest++;
                else parts.Add(string.Format("{0} {1:N0}", nameOf != null ? nameOf(p.Key) : p.Key, p.Value));
            }
            // For example, five holders with most 3 give three names and then "2 more".
            if (rest > 0) parts.Add(string.Format("{0} more", rest));
            return string.Join(" · ", parts);
        }

        /// <summary>What lies outside the focused place.</summary>
        internal static int Elsewhere(HeldLine line) => line == null ? 0 : line.Total - line.Here;

        /// <summary>
        /// What is held in chests and in the overflow, a zero part left out.
        /// </summary>
        internal static string InKolony(long chests, long overflow)
        {
            if (chests > 0 && overflow > 0) return string.Format("{0:N0} in chests · {1:N0} in overflow", chests, overflow);
            if (chests > 0) return string.Format("{0:N0} in chests", chests);
            // When both are zero the result is an empty string.
            return overflow > 0 ? string.Format("{0:N0} in overflow", overflow) : string.Empty;
        }
    }
}
