using System;
using System.Collections.Generic;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// One line of a Kolony's stock list: how much of an item the colony keeps, how
    /// much stays in hand, and whether the limit runs once and is then spent.
    /// </summary>
    internal struct StockEntry
    {
        /// <summary>Prefab name of what is being kept. Never empty on a stored entry.</summary>
        internal string Item;

        /// <summary>
        /// The stock limit: the Kolony's stock of the item never rises above this - 0
        /// sets no limit.
        /// </summary>
        internal int StopAt;

        /// <summary>
        /// Kept back out of what may be taken. 0 keeps nothing back.
        /// </summary>
        internal int KeepBack;

        /// <summary>
        /// True when the limit runs once rather than being kept topped up.
        /// </summary>
        internal bool Once;

        /// <summary>
        /// True when the one-shot limit has been reached - the line no longer wants
        /// the item.
        /// </summary>
        internal bool Done;

        /// <summary>True when the line has a limit to measure stock against.</summary>
        internal bool Limited
        {
            // A zero or negative stop reads as no limit.
            get { return StopAt > 0; }
        }
    }

    /// <summary>
    /// Whether a Kolony still wants the item on a stock line, whether the line is
    /// spent, and what may be taken or sent back around a limit and a keep-back.
    /// </summary>
    internal static class StockRules
    {
        /// <summary>Whether a line still wants more at the given count.</summary>
        internal static bool Wanted(int toward, StockEntry entry)
        {
            // A keep-back alone sets no ceiling, so an unlimited line always wants more.
            if (!entry.Limited) return true;
            // A spent one-shot wants nothing, whatever the count.
            if (entry.Once && entry.Done) return false;
            // Strict: a limit of 50 stops wanting at exactly 50.
            return toward < entry.StopAt;
        }

        /// <summary>True when a one-shot line not yet marked done has reached its limit.</summary>
        internal static bool Settled(int toward, StockEntry entry)
        {
            // Once the caller marks the line done it never reads as settled again.
            return entry.Limited && entry.Once && !entry.Done && toward >= entry.StopAt;
        }

        /// <summary>
        /// What of an item held in the Kolony's chests lies above a limit that keeps
        /// topping up. A one-shot limit's stock is not excess - the job is using it.
        /// </summary>
        internal static int Excess(int inChests, StockEntry entry)
        {
            if (!entry.Limited || entry.Once) return 0;
            if (entry.StopAt <= 0) return 0;
            // 70 in chests over a limit of 50 leaves 20 over.
            int over = inChests - entry.StopAt;
            return over < 0 ? 0 : over;
        }

        /// <summary>
        /// How much of an offered load may be delivered without taking the item past a
        /// standing limit: the whole load when there is no standing limit, otherwise
        /// what is still missing up to it.
        /// </summary>
        internal static int Room(int inChests, StockEntry entry, int offered)
        {
            if (offered <= 0) return 0;
            // One-shot limits do not cap deliveries.
            if (!entry.Limited || entry.Once || entry.StopAt <= 0) return offered;
            int want = entry.StopAt - inChests;
            // A limit of 50 with 42 held and 20 offered takes 8.
            return want <= 0 ? 0 : Math.Min(want, offered);
        }

        /// <summary>
        /// The suggested step between two stops on a stock line: fine steps while a line
        /// is small, larger ones once it is not.
        /// </summary>
        internal static int StepFor(int stopAt)
        {
            // 15 steps by 1, 50 by 5, 250 by 10.
            if (stopAt < 20) return 1;
            if (stopAt < 100) return 5;
            return 10;
        }

        /// <summary>How much of a held amount lies above a keep-back.</summary>
        internal static int Spare(int held, int keepBack)
        {
            // With no keep-back, all of it is spare, with a negative count read as none.
            if (keepBack <= 0) return held < 0 ? 0 : held;
            // 30 held over a keep-back of 20 leaves 10.
            int spare = held - keepBack;
            return spare < 0 ? 0 : spare;
        }

        /// <summary>True while there is anything above the keep-back to take.</summary>
        internal static bool MayTake(int held, int keepBack)
        {
            return Spare(held, keepBack) > 0;
        }

        /// <summary>True when a line keeps nothing back and takes no limit - wants nothing.</summary>
        internal static bool Empty(StockEntry entry)
        {
            return (entry.Limited == false) && entry.KeepBack <= 0;
        }

        /// <summary>
        /// Merge one line into a list: an item takes one line, limits and keep-backs
        /// raise an existing line rather than duplicating it - two lines that keep
        /// 20 and 30 combine to 30.
        /// </summary>
        internal static void Merge(List<StockEntry> into, string item, int stopAt,
                                   int keepBack, bool once, bool done)
        {
            if (into == null || string.IsNullOrEmpty(item)) return;
            // A line with neither a limit nor a keep-back is dropped, so no stored line is Empty.
            if (stopAt <= 0 && keepBack <= 0) return;

            // Merge never adds a second line for an item, so this finds the only one.
            int at = into.FindIndex(e => e.Item == item);
            if (at < 0)
            {
                into.Add(new StockEntry
                {
                    Item = item,
                    // A keep-back-only line carries no limit; a limit is only ever a positive one.
                    StopAt = stopAt > 0 ? stopAt : 0,
                    KeepBack = keepBack > 0 ? keepBack : 0,
                    Once = stopAt > 0 && once,
                    Done = stopAt > 0 && once && done,
                });
                return;
            }

            StockEntry existing = into[at];
            if (stopAt > 0)
            {
                bool fresh = existing.Limited == false;
                // A line that had no limit takes the new flags as they are; otherwise it stays
                // one-shot only when both are, so any standing limit makes it standing.
                existing.Once = fresh ? once : (existing.Once && once);
                // Done holds only while the line is still one-shot and both sides were done.
                existing.Done = existing.Once && (fresh ? done : (existing.Done && done));
                // The larger limit wins: limits of 20 and 30 leave 30.
                if (stopAt > existing.StopAt) existing.StopAt = stopAt;
            }
            // A keep-back is only ever raised, never lowered.
            if (keepBack > existing.KeepBack) existing.KeepBack = keepBack;
            // StockEntry is a struct, so the changed copy must be written back.
            into[at] = existing;
        }
    }
}
