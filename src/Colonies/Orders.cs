using System;
using System.Collections.Generic;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// Pure functions over a colony's published order list and a held-count
    /// delegate.
    /// </summary>
    internal static class Orders
    {
        /// <summary>True if any (uncompleted) want is still unmet by what the
        /// visitor is carrying. An empty or null list wants nothing.</summary>
        internal static bool WantsMore(List<StructureOrder> orders, Func<string, int> held)
        {
            // A null or empty list short-circuits before held is ever called, so callers may pass
            // a null delegate only in that case.
            if (orders == null || orders.Count == 0) return false;
            foreach (var o in orders)
            {
                // Null entries and completed orders are skipped, so they never count as unmet.
                if (o == null || o.Done) continue; // uncompleted wants only
                // Returns on the first unmet want; held is called once per live order at most.
                if (held(o.Item) < o.Count) return true;
            }
            return false;
        }

        /// <summary>The still-unmet wants. Empty if all met.</summary>
        internal static List<StructureOrder> Outstanding(List<StructureOrder> orders,
            Func<string, int> held)
        {
            var result = new List<StructureOrder>();
            // Null yields a fresh empty list, never null, so callers can iterate without checks.
            if (orders == null) return result;
            foreach (var o in orders)
            {
                if (o == null || o.Done) continue;
                if (held(o.Item) < o.Count) result.Add(o);
            }
            return result;
        }
    }
}
