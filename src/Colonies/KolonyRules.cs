using System.Collections.Generic;

namespace Jalnolor.Colonies
{
    // The policy of a kolony's place, as pinned values.
    internal static class KolonyRules
    {
        // The nearest banner; negative distances are skipped. -1 where there
        // is none. Ties keep the first.
        internal static int Nearest(IReadOnlyList<float> distances)
        {
            int best = -1;
            if (distances == null) return best;
            for (int i = 0; i < distances.Count; i++)
            {
                if (distances[i] < 0f) continue;
                if (best < 0 || distances[i] < distances[best]) best = i;
            }
            return best;
        }

        internal static SortVerdict Sort(
            bool placerKnown, bool placerHasKolony, bool placedNow, bool onAnothersGround,
            int kolonies, int most)
        {
            // Refusal on another's ground comes before Join, so even a placer with a kolony is
            // refused there.
            if (placedNow && onAnothersGround) return SortVerdict.RefuseGround;
            // Join is checked before the limit, so placers with a kolony still join when the count
            // is at the limit.
            if (placerKnown && placerHasKolony) return SortVerdict.Join;
            // Only a fresh placement is held to the limit.
            if (placedNow && AtLimit(kolonies, most)) return SortVerdict.Refuse;
            // At the limit, a placement that is not fresh still creates.
            return placerKnown ? SortVerdict.Found : SortVerdict.FoundUnclaimed;
        }

        // At or past the limit; a limit of zero or less means none.
        internal static bool AtLimit(int kolonies, int most) =>
            most > 0 && kolonies >= most;

        // More villagers sorts first, then the earlier placement.
        internal static bool SortsBefore(
            int villagers, long placedAt, int otherVillagers, long otherPlacedAt) =>
            villagers == otherVillagers
                ? placedAt < otherPlacedAt
                : villagers > otherVillagers;

        // The earlier placement wins, the id breaking ties.
        internal static bool FoundedBefore(
            long placedAt, string id, long otherPlacedAt, string otherId)
        {
            // Equal time and id give false both ways.
            if (placedAt != otherPlacedAt) return placedAt < otherPlacedAt;
            return string.CompareOrdinal(id, otherId) < 0;
        }

        internal static bool Works(bool manyAllowed, bool oldest) =>
            manyAllowed || oldest;

        /// <summary>
        /// While the home stands, the capital is ignored.
        /// </summary>
        internal static bool WakesHere(bool homeStands, bool isHome, bool isCapital) =>
            homeStands ? isHome : isCapital;

        // A combined crew over the ceiling may not merge.
        internal static bool MayMerge(
            bool bothReadable, int mine, int theirs, int shared, int ceiling) =>
            bothReadable && mine + theirs - shared <= ceiling;
    }
}
