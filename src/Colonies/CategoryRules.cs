using System;
using System.Collections.Generic;

namespace Jalnolor.Colonies
{
    // How the numbers of a colony's item categories are given out and cleaned up. Pure: no
    // world needed.
    internal static class CategoryRules
    {
        // Categories made by players are numbered from here; lower numbers are reserved.
        internal const int FirstId = 100;

        // The number given to a new category: at least FirstId and the number kept from before,
        // and past every number still in use.
        internal static int NextId(IEnumerable<int> inUse, int nextKept)
        {
            // Kept 50 with 100 and 104 in use gives 105. Kept 110 with nothing higher in use gives
            // 110.
            var next = nextKept < FirstId ? FirstId : nextKept;
            if (inUse != null)
            {
                // The order of the numbers in use does not matter: every one at or past next
                // pushes it up.
                foreach (var id in inUse) if (id >= next) next = id + 1;
            }
            return next;
        }

        // Numbers below FirstId are reserved and never given to a new category.
        internal static bool Retired(int id) => id < FirstId;

        // Takes out every number in the list that nothing answers to now, and says whether any
        // was. A null list or a null way of asking changes nothing.
        internal static bool Strip(List<int> ids, Func<int, bool> exists)
        {
            if (ids == null || ids.Count == 0 || exists == null) return false;
            // Removes in place, so the caller's list itself is changed.
            return ids.RemoveAll(id => !exists(id)) > 0;
        }
    }
}
