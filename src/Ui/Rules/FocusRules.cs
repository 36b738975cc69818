/*
 * Turns a navigation key and the current focus index into a NavResult that tells the caller what
 * to do: move focus, activate or adjust the focused slot, turn a page, change section, or hand
 * focus to the other pane. Next answers keys that ignore the focus list first. Then it seeds focus
 * when none is valid, and for the other keys it searches the list, using Along and Vertical for
 * sideways and up/down moves within one pane by Row and Col. Recover and FirstIn are separate
 * entry points, for landing after the list changes and for entering a pane. Indexes returned
 * always point into the given order list, which is only read.
 */
using System.Collections.Generic;

namespace Jalnolor.Ui.Rules
{
    internal static class FocusRules
    {
        internal static NavResult Next(IReadOnlyList<Focusable> order,
            int current, NavKey key, int page, int pages)
        {
            // Back, section and page keys are answered before the list is checked, so they work
            // even when the list is null or empty.
            if (key == NavKey.None) return new NavResult(NavAct.None, -1, 0);
            if (key == NavKey.Back) return new NavResult(NavAct.Back, -1, 0);
            if (key == NavKey.NextSection) return new NavResult(NavAct.Section, -1, 1);
            if (key == NavKey.PrevSection) return new NavResult(NavAct.Section, -1, -1);
            // A page key turns only if a page exists that way: on page 0 of 3, PageUp gives None
            // and PageDown turns by +1.
            if (key == NavKey.PageUp)
                return page > 0 ? new NavResult(NavAct.TurnPage, -1, -1) : new NavResult(NavAct.None, -1, 0);
            if (key == NavKey.PageDown)
                return page < pages - 1 ? new NavResult(NavAct.TurnPage, -1, 1) : new NavResult(NavAct.None, -1, 0);
            if (order == null || order.Count == 0) return new NavResult(NavAct.None, -1, 0);

            // No current slot yet: take the first enabled one and stop there.
            if (current < 0 || current >= order.Count)
            {
                // Seeding focus consumes the key, so a stray arrow press only lands on the first
                // enabled slot.
                int first = FirstEnabled(order, 0, 1);
                return first < 0 ? new NavResult(NavAct.None, -1, 0) : new NavResult(NavAct.Move, first, 0);
            }

            Focusable here = order[current];

            switch (key)
            {
                case NavKey.Accept:
                    // Accept on a disabled slot does nothing rather than activating it.
                    return here.Enabled ? new NavResult(NavAct.Activate, current, 0) : new NavResult(NavAct.None, -1, 0);
                case NavKey.Next:
                case NavKey.Prev:
                    {
                        int step = key == NavKey.Next ? 1 : -1;
                        int n = order.Count;
                        // Next and Prev ignore panes and wrap around the whole list, trying each
                        // other slot once; at j = n the current slot itself is tried last.
                        for (int j = 1; j <= n; j++)
                        {
                            // The double modulo keeps stepping back non-negative: current 0, step
                            // -1 and n 5 give (-1 % 5 + 5) % 5 = 4.
                            int idx = ((current + step * j) % n + n) % n;
                            if (order[idx].Enabled) return new NavResult(NavAct.Move, idx, 0);
                        }
                        return new NavResult(NavAct.None, -1, 0);
                    }
                case NavKey.First:
                case NavKey.Last:
                    {
                        // First and Last stay inside the current slot's pane; Last scans backward
                        // from the end of the list.
                        int idx = key == NavKey.First ? FirstEnabledIn(order, here.Pane, 0, 1) : FirstEnabledIn(order, here.Pane, order.Count - 1, -1);
                        return idx < 0 ? new NavResult(NavAct.None, -1, 0) : new NavResult(NavAct.Move, idx, 0);
                    }
                case NavKey.Left:
                case NavKey.Right:
                    {
                        int dir = key == NavKey.Right ? 1 : -1;
                        // An enabled horizontal control takes Left and Right as value changes, so
                        // focus cannot leave it sideways.
                        if (here.Axis == Axis.Horizontal && here.Enabled)
                            return new NavResult(NavAct.Adjust, current, dir);
                        int along = Along(order, current, dir);
                        if (along >= 0) return new NavResult(NavAct.Move, along, 0);
                        // With nothing further along the row, Left from Detail and Right from List
                        // switch panes instead.
                        if (dir < 0 && here.Pane == PaneId.Detail) return new NavResult(NavAct.ToList, -1, 0);
                        if (dir > 0 && here.Pane == PaneId.List) return new NavResult(NavAct.ToDetail, -1, 0);
                        return new NavResult(NavAct.None, -1, 0);
                    }
                case NavKey.Up:
                case NavKey.Down:
                    {
                        int dir = key == NavKey.Down ? 1 : -1;
                        int across = Vertical(order, current, dir);
                        if (across >= 0) return new NavResult(NavAct.Move, across, 0);
                        // Up or Down past the last row of a pane turns the page when one exists
                        // that way.
                        if (dir > 0 && page < pages - 1) return new NavResult(NavAct.TurnPage, -1, 1);
                        if (dir < 0 && page > 0) return new NavResult(NavAct.TurnPage, -1, -1);
                        return new NavResult(NavAct.None, -1, 0);
                    }
            }
            return new NavResult(NavAct.None, -1, 0);
        }

        /// <summary>The nearest populated row of the same pane in the given direction,
        /// then the column closest to where we are. Empty space is passed over.</summary>
        private static int Vertical(IReadOnlyList<Focusable> order, int current, int dir)
        {
            Focusable here = order[current];
            // int.MinValue means no row ahead has been found yet.
            int bestRow = int.MinValue;
            for (int j = 0; j < order.Count; j++)
            {
                Focusable o = order[j];
                if (!o.Enabled || o.Pane != here.Pane) continue;
                bool ahead = dir > 0 ? o.Row > here.Row : o.Row < here.Row;
                if (!ahead) continue;
                // Keeps the closest row ahead: going down from Row 2 with rows 5 and 3 present,
                // bestRow ends as 3.
                if (bestRow == int.MinValue || (dir > 0 ? o.Row < bestRow : o.Row > bestRow)) bestRow = o.Row;
            }
            if (bestRow == int.MinValue) return -1;

            int best = -1;
            int bestGap = int.MaxValue;
            for (int j = 0; j < order.Count; j++)
            {
                Focusable o = order[j];
                if (!o.Enabled || o.Pane != here.Pane || o.Row != bestRow) continue;
                int gap = System.Math.Abs(o.Col - here.Col);
                // The strict comparison keeps the earliest slot on a tie: from Col 2, slots at Col
                // 1 and Col 3 both have gap 1, and the one earlier in order wins.
                if (gap < bestGap) { best = j; bestGap = gap; }
            }
            return best;
        }

        private static int Along(IReadOnlyList<Focusable> order, int current, int dir)
        {
            Focusable here = order[current];
            int best = -1;
            // Starts at the far extreme so that the first slot ahead always replaces it, and later
            // ones only if nearer.
            int bestCol = dir > 0 ? int.MaxValue : int.MinValue;
            for (int j = 0; j < order.Count; j++)
            {
                Focusable o = order[j];
                if (!o.Enabled || o.Pane != here.Pane || o.Row != here.Row || j == current) continue;
                bool ahead = dir > 0 ? o.Col > here.Col : o.Col < here.Col;
                if (!ahead) continue;
                if (dir > 0 ? o.Col < bestCol : o.Col > bestCol) { best = j; bestCol = o.Col; }
            }
            return best;
        }

        /// <summary>Where to land when the element we were on has vanished - the nearest
        /// enabled slot, preferring the one with the same key.</summary>
        internal static int Recover(IReadOnlyList<Focusable> order, string lostKey, int lastIndex)
        {
            if (order == null || order.Count == 0) return -1;
            // An enabled slot with the lost key wins outright, wherever it now sits.
            for (int j = 0; j < order.Count; j++)
                if (order[j].Key == lostKey && order[j].Enabled) return j;

            // Clamps the old index into range, then searches outward, checking the forward side
            // first at each distance: start 3 tries 3, 3, 4, 2, 5, 1 and so on.
            int start = System.Math.Max(0, System.Math.Min(lastIndex, order.Count - 1));
            for (int j = 0; j < order.Count; j++)
            {
                int a = start + j, b = start - j;
                if (a < order.Count && order[a].Enabled) return a;
                if (b >= 0 && order[b].Enabled) return b;
            }
            return -1;
        }

        internal static int FirstIn(IReadOnlyList<Focusable> order, PaneId pane)
        {
            return FirstEnabledIn(order, pane, 0, 1);
        }

        private static int FirstEnabled(IReadOnlyList<Focusable> order, int from, int step)
        {
            // The walk stops at either end of the list, so a backward step from 0 ends after one
            // slot.
            for (int j = from; j >= 0 && j < order.Count; j += step)
                if (order[j].Enabled) return j;
            return -1;
        }

        private static int FirstEnabledIn(IReadOnlyList<Focusable> order, PaneId pane, int from, int step)
        {
            if (order == null) return -1;
            for (int j = from; j >= 0 && j < order.Count; j += step)
                if (order[j].Enabled && order[j].Pane == pane) return j;
            return -1;
        }
    }
}
