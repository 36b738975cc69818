using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Ui.Kit;

namespace Jalnolor.Gui
{
    /// <summary>The kit holding for a Kolony place: every Kolony's chests and the overflow, as one pool.</summary>
    internal static class KolonyHeld
    {
        /// <summary>The name under which the pool ledger holds this.</summary>
        internal const string PickerName = "Kolony";

        /// <summary>Wire it up. Once, at load.</summary>
        internal static void Register()
        {
            Ui.Kit.PickerHolding.Add(new Ui.Kit.PickerHolding(
                PickerName, 10, Items,
                "Nothing in the Kolony's chests or overflow is something this takes."));
        }

        /// <summary>Every Kolony base the screen lists: id + name + items, for the shared spread logic. When chestsOnly is
        /// set, only chest contents count.</summary>
        internal static List<KeyValuePair<string, IReadOnlyDictionary<string, int>>> Bases(out Dictionary<string, string> names, bool chestsOnly = false)
        {
            names = new Dictionary<string, string>(System.StringComparer.Ordinal);
            var bases = new List<KeyValuePair<string, IReadOnlyDictionary<string, int>>>();
            foreach (var c in KolonyViews.Bases())
            {
                var id = c.Id.ToString();
                // An empty colony name shows as "a hearth"; with duplicate ids the later base's
                // name wins, but both bases are still listed.
                names[id] = string.IsNullOrEmpty(c.State.Name) ? "a hearth" : c.State.Name;
                bases.Add(new KeyValuePair<string, IReadOnlyDictionary<string, int>>(id, chestsOnly ? Stock.InChestsAll(c) : Stock.Contents(c)));
            }
            return bases;
        }

        /// <summary>The pool right now: every Kolony's contents, then what only the overflow of the current Kolony holds.</summary>
        private static List<Held> Items()
        {
            var items = new List<Held>();
            var home = KolonyApp.Subject;
            // With no valid current Kolony the pool is empty, even if other bases hold stock.
            if (!home.IsValid) return items;

            var inChests = new Dictionary<string, long>(System.StringComparer.Ordinal);
            // The discard out only skips the names; chestsOnly false means each base's full
            // contents count, not only its chests.
            foreach (var hl in HeldSpread.Lines(Bases(out var _, chestsOnly: false), null)) inChests[hl.Item] = hl.Total;

            bool _b;
            // Overflow is read from the current Kolony only; other Kolonies' overflow never joins
            // the pool.
            var inOverflow = OverflowStore.Of(home.State, out _b).ByItem();

            foreach (var kv in inChests)
            {
                inOverflow.TryGetValue(kv.Key, out var o);
                // Items missing from the overflow get o = 0 from TryGetValue, so chest-only stock
                // still lists.
                items.Add(new Held(kv.Key, ItemCatalogue.Label(kv.Key), HeldSpread.InKolony(kv.Value, o)));
            }

            foreach (var kv in inOverflow)
            {
                // Items already listed from the chests are skipped so none appears twice; zero or
                // negative overflow counts are dropped.
                if (kv.Value <= 0 || inChests.ContainsKey(kv.Key)) continue;
                items.Add(new Held(kv.Key, ItemCatalogue.Label(kv.Key), HeldSpread.InKolony(0, kv.Value)));
            }
            return items;
        }
    }
}
