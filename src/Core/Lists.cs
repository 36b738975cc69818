using System.Collections.Generic;

namespace Jalnolor.Core
{
    /// <summary>
    /// List edits shared by the reordering controls.
    /// </summary>
    internal static class Lists
    {
        // True if it moved; false for null, a nonsense index or an edge.
        internal static bool Move<T>(List<T> list, int from, int by)
        {
            if (list == null) return false;
            // A step of -1 moves up one place and +1 down one; the two items are swapped rather
            // than shifted.
            int to = from + by;
            if (from < 0 || from >= list.Count) return false;
            if (to < 0 || to >= list.Count) return false;

            T held = list[from];
            list[from] = list[to];
            list[to] = held;
            return true;
        }
    }
}
