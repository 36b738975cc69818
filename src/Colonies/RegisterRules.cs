using System.Collections.Generic;

namespace Jalnolor.Colonies {
    /// <summary>Which built structure a register action hits - the one that can carry the job, whatever was aimed at.</summary>
    internal static class RegisterRules {
        internal static int Pick(IList<bool> covers, IList<float> distances, int chosen) {
            if (covers == null || distances == null) {
                return -1;
            }

            // The aimed-at structure wins whenever it can carry the job. An out-of-range or
            // negative choice falls through to the nearest covering one.
            if (chosen >= 0 && chosen < covers.Count && covers[chosen]) {
                return chosen;
            }

            int nearest = -1;
            // Only indices present in both lists are checked. Ties keep the lower index, and -1
            // means nothing covers the job.
            for (int i = 0; i < covers.Count && i < distances.Count; i++) {
                if (!covers[i]) {
                    continue;
                }
                if (nearest < 0 || distances[i] < distances[nearest]) {
                    nearest = i;
                }
            }
            return nearest;
        }
    }
}
