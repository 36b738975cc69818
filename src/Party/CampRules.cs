using System.Collections.Generic;

namespace Jalnolor.Party
{
    /// <summary>Where the party rests, as clean arithmetic — no Unity, no scene.</summary>
    internal static class CampRules
    {
        /// <summary>
        /// A need for one item, or what is still missing of it: the same pair serves both ways.
        /// </summary>
        internal readonly struct Shortage
        {
            internal Shortage(string item, int missing)
            {
                Item = item;
                Missing = missing;
            }

            internal string Item { get; }
            internal int Missing { get; }
        }

        /// <summary>What is needed and not held (only the items asked for).</summary>
        internal static List<Shortage> Shortfall(IReadOnlyList<Shortage> needs, IReadOnlyDictionary<string, int> holdings)
        {
            List<Shortage> missing = new List<Shortage>();
            foreach (Shortage need in needs)
            {
                // An item not held leaves has at zero, so the whole need counts as missing.
                holdings.TryGetValue(need.Item, out int has);
                // Only the gap is reported: need 5, hold 2 gives a shortage of 3; holding enough
                // or more adds nothing.
                if (has < need.Missing) missing.Add(new Shortage(need.Item, need.Missing - has));
            }
            return missing;
        }

        /// <summary>Close enough to hold, not under your feet so much that you're crowded.</summary>
        internal static bool SiteOk(float distToLeader, float standOff, float partyRadius)
        {
            // Standing at or inside the stand-off is too close, even if well within the party.
            if (distToLeader <= standOff) return false;
            // Half the party radius is the outer bound: with radius 30 a site must be nearer than
            // 15.
            return distToLeader < partyRadius / 2f;
        }
    }
}
