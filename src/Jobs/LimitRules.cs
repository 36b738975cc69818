using System.Collections.Generic;

namespace Jalnolor.Jobs
{
    // What a stop of 0 means, where the number is read: no stop at all, never met.
    internal static class LimitRules
    {
        // Indices line up: yield i is met when have[i] > 0 && have[i] >= targets[i]; all are met
        // when every yield with a positive target is, and at least one has one.
        internal static bool AllMet(IList<int> have, IList<int> targets)
        {
            // No targets means nothing is asked, so nothing is met.
            if (targets == null || targets.Count == 0) return false;
            bool any = false;
            for (int i = 0; i < targets.Count; i++)
            {
                if (targets[i] <= 0) continue;
                any = true;
                // A have list shorter than the targets counts the missing places as 0. With
                // targets {5,0,3} and have {5}, the last yield is unmet.
                int h = have != null && i < have.Count ? have[i] : 0;
                if (!Met(h, targets[i])) return false;
            }
            // Targets of all zeros, such as {0,0}, give false: no yield has a stop to meet.
            return any;
        }

        internal static bool Met(int have, int target)
        {
            return target > 0 && have >= target;
        }

        // Whether a sibling is wanted now: any named yield with a stop that is not yet met makes it
        // wanted; when none of the yields has a stop, it is wanted too.
        internal static bool YieldWanted(
            IList<string> yields, System.Func<string, bool> hasStop, System.Func<string, bool> met)
        {
            // Missing inputs count as wanted, so a sibling is never held back for lack of
            // information.
            if (yields == null || yields.Count == 0 || hasStop == null || met == null) return true;
            bool any = false;
            foreach (string yield0 in yields)
            {
                if (string.IsNullOrEmpty(yield0) || !hasStop(yield0)) continue;
                any = true;
                if (!met(yield0)) return true;
            }
            // If yields are "a" and "b" and only "a" has a stop, which is met, the sibling is not
            // wanted. If neither has a stop, it is wanted.
            return !any;
        }
    }
}
