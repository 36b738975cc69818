using System.Collections.Generic;

namespace Jalnolor.Colonies
{
    //  The clock rules behind "the dead wake on their own" - pure logic.
    internal static class LedgerRules
    {
        /// <summary>
        /// At most 20 of a Kolony's own dead are kept.
        /// </summary>
        internal const int Cap = 20;

        internal static bool Due(double nowSeconds, double wakeAtSeconds) => nowSeconds >= wakeAtSeconds;

        //  The record to evict first when a Kolony holds more of its own dead than the ledger
        //  keeps: the woken one that died longest ago, and failing that whichever died longest
        //  ago. -1 while the ledger is within its cap.
        internal static int EvictIndex(IReadOnlyList<bool> woken, IReadOnlyList<double> diedAt)
        {
            // The first loop keeps only woken records; when none is woken, earliest is still
            // double.MaxValue and the second loop picks the oldest of all.
            if (woken.Count == 0 || woken.Count <= Cap) return -1;
            int woke = -1;
            double earliest = double.MaxValue;
            for (int i = 0; i < woken.Count; i++)
            {
                // On equal death times the earlier index wins.
                if (!woken[i] || diedAt[i] >= earliest) continue;
                woke = i; earliest = diedAt[i];
            }
            if (woke >= 0) return woke;
            int oldest = -1;
            for (int i = 0; i < woken.Count; i++) { if (diedAt[i] >= earliest) continue; oldest = i; earliest = diedAt[i]; }
            return oldest;
        }
    }
}
