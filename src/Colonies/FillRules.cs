using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// The order filling and emptying choose work in.
    /// </summary>
    internal readonly struct ChestRank
    {
        internal readonly int Score;
        /// <summary>
        /// Infinity sorts after every finite distance in both comparers.
        /// </summary>
        internal readonly float Place; // who settled nearest the chest, or infinity
        internal readonly float Own;  // the chest's own place within its settlement
        /// <summary>
        /// A null key is stored as empty, so ordinal comparison never meets a null.
        /// </summary>
        internal readonly string Key; // so two chests level on both never trade places

        internal ChestRank(int score, float place, float own, string key)
        {
            Score = score;
            Place = place;
            Own = own;
            Key = key ?? string.Empty;
        }
    }

    internal static class FillRules
    {
        /// <summary>
        /// A candidate ahead of another, for a chest that wants the item: the highest score
        /// first, then the nearest settlement, then the nearest chest.
        /// </summary>
        internal static int Compare(in ChestRank a, in ChestRank b)
        {
            // A higher score ranks first, so the sign runs opposite to the usual ascending order.
            if (a.Score != b.Score) return a.Score > b.Score ? -1 : 1;
            if (a.Place < b.Place) return -1;
            if (a.Place > b.Place) return 1;
            return WithinPlace(a.Own, a.Key, b.Own, b.Key);
        }

        /// <summary>
        /// Emptying rules: the nearest settlement first, ties within one settlement broken
        /// the other way round.
        /// </summary>
        internal static int CompareSource(in ChestRank a, in ChestRank b)
        {
            if (a.Place < b.Place) return -1;
            if (a.Place > b.Place) return 1;
            // The arguments are swapped, so emptying takes the farthest own place first, while
            // filling takes the nearest.
            return WithinPlace(b.Own, b.Key, a.Own, a.Key);
        }

        /// <summary>Two chests that rank alike within one settlement - own place, then id.</summary>
        internal static int WithinPlace(float ownA, string keyA, float ownB, string keyB)
        {
            if (ownA < ownB) return -1;
            if (ownA > ownB) return 1;
            // Ordinal comparison gives the same order on every machine and culture, so the order
            // among tied chests never depends on locale.
            return string.CompareOrdinal(keyA ?? string.Empty, keyB ?? string.Empty);
        }

        /// <summary>
        /// Whether one chest pours into another: both want the item equally, they stand in
        /// the same place, and the receiver ranks ahead of the giver within that place.
        /// </summary>
        internal static bool Gathers(int fromScore, int toScore, bool samePlace,
            float fromOwn, string fromKey, float toOwn, string toKey) =>
            toScore > 0 && toScore == fromScore && samePlace &&
            WithinPlace(toOwn, toKey, fromOwn, fromKey) < 0;
    }
}
