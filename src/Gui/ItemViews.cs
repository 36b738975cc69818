using System;
using System.Collections.Generic;
using System.Globalization;
using Jalnolor.Colonies;
using Jalnolor.Jobs;
using Jalnolor.Ui;
using Jalnolor.Ui.Kit;
using UnityEngine;

namespace Jalnolor.Gui
{
    /// <summary>
    /// The Items panel. It holds the stock list every job and bench reads (<see cref="StockEntry"/>): when to stop making an item, and how
    /// many to keep back so nobody uses it up. It also shows what the registered chests hold, the <strong>item categories</strong> that
    /// chests and jobs may name, and the overflow villagers could not file. Every item gets a <em>+ Category</em> control while it is in
    /// no category.
    /// </summary>
    internal static class ItemViews
    {
        /// <summary>Filter-dropdown label for the Limits mode: one line per stock entry — when to stop making/gathering each item, and whether
        /// villagers leave a little behind.</summary>
        internal const string FilterStock = "Limits";

        /// <summary>The Limits filter dropdown: every item, or only those at, below or with no limit.</summary>
        private static readonly string[] LimitShows = { "All", "At limit", "Below limit", "No limit" };

        /// <summary>How the Limits detail repeats a limit: on while the base is below it (the default), or once — make that many, then stop.</summary>
        private static readonly string[] Repeats = { "Keep this many", "Make them once" };

        /// <summary>The four modes, in the order the mode bar shows them.</summary>
        private static readonly string[] Modes = { FilterStock, FilterChests, FilterCategories, FilterOverflow };

        /// <summary>The View-state key holding the chosen <see cref="LimitShows"/> entry.</summary>
        private const string LimitShowKey = "limitshow";

        /// <summary>Filter-dropdown label for the Categories mode: names for many items at once (Wood, Ore, Food…) that a chest or a job may
        /// name instead of naming each item. On a server the host's categories are used.</summary>
        internal const string FilterCategories = "Categories";

        /// <summary>Filter-dropdown label for the overflow: what villagers carried when no chest had room. Held by the Kolony, never dropped,
        /// until it is taken out or a hauler files it into a chest with room.</summary>
        internal const string FilterOverflow = "Overflow";

        /// <summary>Filter-dropdown label for what is <em>in the chests</em>: the Kolony's registered chests, hearth by hearth — not
        /// belongings, not beds, not buildings.</summary>
        internal const string FilterChests = "In chests";

        /// <summary>Row and view-state prefix for a stock item's row (always after <see cref="FilterStock"/>).</summary>
        private const string StockPrefix = "stock:";

        /// <summary>Row and view-state prefix for a category's row and card (always after <see cref="FilterCategories"/>).</summary>
        private const string CategoryPrefix = "category:";

        /// <summary>Row and view-state prefix for an overflow row — <c>held:</c> then the prefab, or the prefab, <c>#</c> and its gear label.</summary>
        private const string HeldPrefix = "held:";

        /// <summary>Row, card and view-state prefix for <see cref="FilterChests"/>: one stock item's spread across every hearth.</summary>
        private const string ChestsPrefix = "chests:";

        /// <summary>The view-state key naming the hearth the <see cref="FilterChests"/> tab is focused on, or is empty for all of them.</summary>
        private const string FocusKey = "hearth";

        /// <summary>The categories some registered chest is marked to store, as read on <see cref="_namedFrame"/>.</summary>
        private static readonly HashSet<int> NamedKinds = new HashSet<int>();

        /// <summary>The frame <see cref="NamedKinds"/> was computed on: <see cref="ChestNames"/> may be asked about every category on every
        /// draw, so it reads the chests once per frame.</summary>
        private static int _namedFrame = -1;

        /// <summary>The view's colony, or an invalid one (never <c>null</c>).</summary>
        private static Colonies.Settlement Colony { get { return KolonyApp.Subject; } }

        /// <summary>The row/view-state key for a stock item.</summary>
        internal static string StockKey(string item)
        {
            return StockPrefix + item;
        }

        /// <summary>The row/view-state key for a category by id.</summary>
        internal static string CategoryKey(int id)
        {
            return CategoryPrefix + id;
        }

        /// <summary>A line in the list: stop point, keep-back and what the base holds now, e.g. <c>stop at 30, keep 5, 12 stored</c>; a
        /// no-limit entry with a keep-back reads <c>keep 5, 12 stored</c>.</summary>
        internal static string Describe(Colonies.Settlement colony, StockEntry entry)
        {
            List<string> parts = new List<string>();
            if (entry.Limited == true)
            {
                // A Make-them-once line reads "make N once" until it is finished, then "made N
                // once". A line that keeps the amount reads "stop at N".
                parts.Add(entry.Once == true ? (entry.Done == true ? "made " + entry.StopAt + " once" : "make " + entry.StopAt + " once") : "stop at " + entry.StopAt);
            }
            if (entry.KeepBack > 0) { parts.Add("keep " + entry.KeepBack); }
            // The stored amount is always last, even when the entry has neither a limit nor a
            // keep-back.
            parts.Add(Stock.Held(colony, entry.Item) + " stored");
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>A button that puts an item in no category into one; <c>false</c>, and no button, when the item is already in one.</summary>
        internal static bool CategoryButton(Draw d, Row row, string prefab, Ui.Rules.W width, string label = "Add to a category ›")
        {
            // No button for an empty prefab or for an item that is already in a category, and the
            // caller is told so.
            if (string.IsNullOrEmpty(prefab) || ItemCategories.InAny(prefab)) { return false; }
            row.Button(label, width, delegate { d.Open(CategoryFor(d, prefab)); }, Look.Secondary, true,
                "It is in no category, so only an Anything chest would take it", CategoryPrefix + prefab);
            return true;
        }

        /// <summary>Whether any base has a registered chest marked to store <em>only</em> <paramref name="category"/> (among others). Drives
        /// the warning that a category's items have no chest of their own.</summary>
        internal static bool ChestNames(int category)
        {
            // Reads every base's chests at most once per Unity frame; later calls in the same
            // frame answer from the cached set. Any chest change takes effect on the next frame.
            if (_namedFrame != UnityEngine.Time.frameCount)
            {
                _namedFrame = UnityEngine.Time.frameCount;
                // The set is rebuilt from scratch, so a category no longer named by any chest
                // drops out on the next frame.
                NamedKinds.Clear();
                foreach (Colonies.Settlement c in KolonyViews.Bases())
                {
                    foreach (StructureRecord r in SettlementIndex.Storage(c))
                    {
                        Colonies.StructureSettings s = r.Settings;
                        // Only chests in Only mode count. An Except or Anything chest takes a
                        // category without naming it, so it never clears the warning.
                        if (s == null || s.StorageMode != StorageFilterMode.Only) { continue; }
                        // A kind is recorded only when CategoryCoverage.Names accepts it within
                        // that chest's own accept list, not merely because it appears there.
                        foreach (int kind in s.AcceptsKinds) { if (CategoryCoverage.Names(true, s.AcceptsKinds, kind)) { NamedKinds.Add(kind); } }
                    }
                }
            }
            return NamedKinds.Contains(category);
        }

        /// <summary>Which chest of this base stores a category: any workable registered chest. Picking one marks it <c>Only</c>, adds the
        /// category to its list and takes it off its except list.</summary>
        internal static PickerView ChestForCategory(Draw d, Colonies.Settlement colony, int category)
        {
            return new PickerView("Which chest stores " + ItemCategories.Label(category), "chestforkind:" + category,
                delegate (string query)
                {
                    List<Option> options = new List<Option>();
                    foreach (StructureRecord chest in SettlementIndex.Storage(colony))
                    {
                        if (!chest.WorkableIn(colony) || Picks.Match(query, chest.Name) == false) { continue; }
                        options.Add(new Option(chest.Id.ToString(), chest.Name, "Chests", null, StructureViews.Summary(chest, StructureViews.Role.Storage)));
                    }
                    return options;
                },
                delegate (string id) { return new Option(id, id); },
                null, false,
                delegate (List<string> chosen)
                {
                    // Closing the picker with nothing chosen changes no chest.
                    if (chosen.Count == 0) { return; }
                    foreach (StructureRecord chest in SettlementIndex.Storage(colony))
                    {
                        // The first chest whose id matches is edited; the loop stops there.
                        if (chest.Id.ToString() != chosen[0]) { continue; }
                        // The category is taken off the except list before the chest switches to
                        // Only. It is added to the accept list only if missing, so it never
                        // appears twice.
                        ColonyOperations.EditSettings(colony, chest.Id, delegate (Colonies.StructureSettings s) { s.ExcludesKinds.Remove(category); s.StorageMode = StorageFilterMode.Only; if (s.AcceptsKinds.Contains(category) == false) { s.AcceptsKinds.Add(category); } });
                        d.Say(chest.Name + " now stores " + ItemCategories.Label(category) + ".", Tone.Good);
                        break;
                    }
                });
        }

        /// <summary>What every item card shows first: its stack size, and a warning when it is in no category.</summary>
        internal static void ItemFacts(Draw d, Pane pane, string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) { return; }
            Row row;
            if (pane.TryRow(out row, "stack", 1))
            {
                // A stack size of 1 or less reads as one to a slot.
                int stack = SettlementIndex.MaxStackOf(prefab);
                row.Label(stack <= 1 ? "Stack size 1 - one to a chest slot" : "Stack size " + stack + " - a chest slot holds " + stack, Ui.Rules.W.Fill, Tone.Muted);
            }
            CategoryRow(d, pane, prefab);
        }

        /// <summary>A warning row with the <see cref="CategoryButton"/> for an item in no category; nothing otherwise.</summary>
        internal static void CategoryRow(Draw d, Pane pane, string prefab)
        {
            Row row;
            // Nothing is drawn for an item that is in some category, or when the pane skips the
            // row.
            if (string.IsNullOrEmpty(prefab) || ItemCategories.InAny(prefab) || pane.TryRow(out row, "nocategory", 1) == false) { return; }
            row.Label("In no category", Ui.Rules.W.Fill, Tone.Warn);
            CategoryButton(d, row, prefab, Ui.Rules.W.Of(Ui.Rules.Size.XL), "Add to a category ›");
        }

        /// <summary>Puts an item in a category: pick one, or type a new name to make a category with the item in it.</summary>
        internal static PickerView CategoryFor(Draw d, string prefab)
        {
            return new PickerView("Put " + ItemCatalogue.Label(prefab) + " in a category", "categoryfor:" + prefab,
                Picks.Categories, Picks.Describe, null, false,
                delegate (List<string> chosen)
                {
                    int id;
                    // A chosen id that does not parse as a category changes nothing.
                    if (chosen.Count == 0 || KindOptions.TryParse(chosen[0], out id) == false) { return; }
                    ItemCategories.Put(prefab, id);
                },
                null, false, "All", "No categories yet - type a name to make one.",
                delegate (string name) { return "+ Make the category \"" + name + "\" and put " + ItemCatalogue.Label(prefab) + " in it"; },
                delegate (Draw draw, string name)
                {
                    int id = ItemCategories.Create(name);
                    // Create returns a negative id when nothing was made and no message is given.
                    // It returns 0 when the name is taken; any other value is the new category.
                    if (id < 0) { return; }
                    if (id == 0)
                    {
                        draw.Say("There is already a category called " + name + ".", Tone.Warn);
                    }
                    else
                    {
                        ItemCategories.Put(prefab, id);
                        draw.Say("Made the category " + name + ", with " + ItemCatalogue.Label(prefab) + " in it.", Tone.Good);
                    }
                });
        }

        /// <summary>Writes one stock entry, as <paramref name="change"/> makes it from the current one.</summary>
        internal static void SetStock(Colonies.Settlement colony, string item, Func<StockEntry, StockEntry> change)
        {
            // An invalid colony or an empty item writes nothing.
            if (colony.IsValid == false || string.IsNullOrEmpty(item)) { return; }
            StockEntry entry = change(colony.State.StockFor(item));
            // The item is set again after the change, so a delegate that returns a fresh entry
            // still writes to the right line.
            entry.Item = item;
            // Ownership is taken locally only when the change needs no permission from the server.
            // Otherwise the write goes out as a request.
            if (Net.ColonyCommands.MustAsk == false) { Core.Ownership.Edit(colony.View); }
            colony.State.SetStockEntry(entry);
        }

        /// <summary><see cref="SetStock"/> as an edit of the panel.</summary>
        internal static void ChangeStock(Draw d, Colonies.Settlement colony, string item, Func<StockEntry, StockEntry> change)
        {
            d.Do(Edit.Of("Change " + ItemCatalogue.Label(item), delegate
            {
                SetStock(colony, item, change);
                return Result.Done(null);
            }));
        }

        private static bool Categories(Draw d) { return d.State.Filter == FilterCategories; }

        private static bool Held(Draw d) { return d.State.Filter == FilterOverflow; }

        private static bool Chests(Draw d) { return d.State.Filter == FilterChests; }

        /// <summary>The hearth the chests tab is focused on, or <c>null</c> when it shows all of them or the hearth is gone.</summary>
        private static string Focus(ViewState state, Dictionary<string, string> names)
        {
            // An empty stored id means all hearths.
            string id = state.Get(FocusKey, string.Empty);
            // A hearth id no longer among the named bases is treated as no focus, so the tab shows
            // every hearth instead of nothing.
            return id.Length > 0 && names.ContainsKey(id) ? id : null;
        }

        /// <summary>The <c>+ Limit</c> picker: items the base has that have no line yet, and every item under <c>All items</c>. Picking one
        /// opens its card.</summary>
        private static PickerView AddPicker(Draw d)
        {
            Colonies.Settlement colony = Colony;
            return new PickerView("Which item", "stockadd",
                delegate (string query)
                {
                    List<Option> options = new List<Option>();
                    HashSet<string> lined = new HashSet<string>();
                    foreach (StockEntry entry in colony.State.GetStock()) { lined.Add(entry.Item); }
                    foreach (string prefab in Stock.Everything(colony))
                    {
                        // Items that already have a line are left out of the Stored list, since
                        // their card opens from the main list.
                        if (lined.Contains(prefab)) { continue; }
                        string name = ItemCatalogue.Label(prefab);
                        if (Picks.Match(query, name, prefab) == false) { continue; }
                        options.Add(new Option(prefab, name, null, prefab, Stock.Held(colony, prefab) + " stored"));
                    }
                    return options;
                },
                Picks.Describe, null, false,
                delegate (List<string> chosen)
                {
                    // Picking an item only opens its card. The line itself is written once a limit
                    // or keep-back is set there.
                    if (chosen.Count == 0 || string.IsNullOrEmpty(chosen[0])) { return; }
                    d.Select(StockKey(chosen[0]));
                },
                new PickerSource[] { new PickerSource("All items", Picks.Items, null) }, true, "Stored",
                "Nothing stored that has no line yet - look under All items.");
        }

        /// <summary>Asks for a name and makes a category, then opens it.</summary>
        private static void NewCategory(Draw d)
        {
            d.Prompt("New category", "What to call it", string.Empty, delegate (string typed)
            {
                string name = (typed ?? string.Empty).Trim();
                // A blank or whitespace-only name makes nothing.
                if (name.Length == 0) { return; }
                int id = ItemCategories.Create(name);
                if (id < 0) { return; }
                if (id == 0)
                {
                    d.Say("There is already a category called " + name + ".", Tone.Warn);
                }
                else
                {
                    d.Say("Made the category " + name + ". Choose what is in it.", Tone.Good);
                    d.Select(CategoryKey(id));
                }
            }, "Make");
        }

        /// <summary>The Items panel in full: stop rules and keep-back per item over every item the base has or has a line for, what the
        /// registered chests hold, the categories, and the overflow. Rows open the item's or the category's card.</summary>
        internal sealed class List : ListView
        {
            internal override string Title { get { return "Items"; } }
            internal override string Key { get { return "Items"; } }

            /// <summary>Limits, the chests behind them, categories and the overflow all change this.</summary>
            internal override Signal Watches
            {
                get { return Signal.Colony | Signal.Structures | Signal.Stock | Signal.Inventory; }
            }

            /// <summary>The mode and the search box: once, never under the search.</summary>
            internal override int PinnedRows { get { return 2; } }

            /// <summary>The two rows that do not move: the four modes, then the search box with the mode's own controls. On
            /// <see cref="FilterOverflow"/> the search box has only a note beside it — the limit controls have nothing to do with a
            /// <em>hold</em>.</summary>
            internal override void Pinned(Draw d, Pane pane)
            {
                bool categories = Categories(d);
                bool held = Held(d);
                bool chests = Chests(d);
                Row modes;
                if (pane.Pinned(out modes, "mode"))
                {
                    // A filter not among the four modes selects the first segment instead of
                    // failing. Changing mode resets the page and the search.
                    modes.Segmented(Modes, Math.Max(0, Array.IndexOf(Modes, d.State.Filter)),
                        delegate (int i) { d.State.Filter = Modes[i]; d.State.Page = 0; d.State.Search = d.State.SearchDraft = string.Empty; }, Ui.Rules.W.Fill, true, null, "mode");
                }
                Row top;
                if (pane.Pinned(out top, "top"))
                {
                    top.Search(d.State, Ui.Rules.W.Fill, chests ? "Search the chests" : held ? "Search what is held" : categories ? "Search categories" : "Search items");
                    if (!categories)
                    {
                        ItemFacets.KindFilter(top, d.State, Ui.Rules.W.Of(Ui.Rules.Size.L));
                    }
                    if (chests)
                    {
                        Dictionary<string, string> names;
                        KolonyHeld.Bases(out names, false);
                        // The hearth dropdown appears only when there is more than one hearth to
                        // choose between.
                        if (names.Count > 1)
                        {
                            // The empty id stands for All hearths. It is stored as the focus when
                            // the player chooses it.
                            List<string> ids = new List<string> { string.Empty };
                            List<string> labels = new List<string> { "All hearths" };
                            foreach (KeyValuePair<string, string> pair in names)
                            {
                                ids.Add(pair.Key);
                                labels.Add(pair.Value);
                            }
                            // A focus on a hearth that is gone falls back to All hearths.
                            string focus = Focus(d.State, names) ?? string.Empty;
                            top.Dropdown(labels.ToArray(), Math.Max(0, ids.IndexOf(focus)),
                                delegate (int i) { d.State.Set(FocusKey, ids[i]); d.State.Page = 0; }, Ui.Rules.W.Of(Ui.Rules.Size.XL), true, "Every hearth's chests, or one hearth's", FocusKey);
                        }
                    }
                    else if (held)
                    {
                        top.Label("Haulers set to Keep the overflow in balance carry these to chests with room", Ui.Rules.W.Fill, Tone.Muted);
                    }
                    else if (categories)
                    {
                        top.Button("+ New", Ui.Rules.W.Of(Ui.Rules.Size.M), delegate { NewCategory(d); }, Look.Primary, true, "Make a category (Ctrl+N)", "new");
                    }
                    else
                    {
                        // Copy from is offered only when some other base exists to copy from.
                        List<Colonies.Settlement> others = KolonyViews.Bases().FindAll(delegate (Colonies.Settlement b) { return b.Id != Colony.Id; });
                        if (others.Count > 0)
                        {
                            top.Button("Copy from ›", Ui.Rules.W.Of(Ui.Rules.Size.L), delegate { d.Open(CopyPicker(d, others)); },
                                Look.Secondary, true, "Replace this base's stock list with another base's", "copy");
                        }
                        // An unknown stored choice falls back to All, index 0.
                        int show = Math.Max(0, Array.IndexOf(LimitShows, d.State.Get(LimitShowKey, LimitShows[0])));
                        top.Dropdown(LimitShows, show, delegate (int i) { d.State.Set(LimitShowKey, LimitShows[i]); d.State.Page = 0; },
                            Ui.Rules.W.Of(Ui.Rules.Size.L), true, "Every item, or only those at, below or without a limit", "show");
                        top.Button("+ Limit", Ui.Rules.W.Of(Ui.Rules.Size.M), delegate { d.Open(AddPicker(d)); }, Look.Primary, true, "Set a limit on an item not held yet (Ctrl+N)", "new");
                    }
                }
                // Ctrl+N has no action on the chests and overflow tabs. On categories it makes a
                // category; on limits it opens the + Limit picker.
                if (!held && !chests)
                {
                    d.Hotkey(KeyCode.N, delegate { if (categories) { NewCategory(d); } else { d.Open(AddPicker(d)); } }, true, categories ? "new category" : "add limit");
                }
            }

            /// <summary>The list: one row per item or category, the selected one open on the right. On <see cref="FilterOverflow"/> it is
            /// what villagers were left carrying.</summary>
            internal override void Draw(Draw d, Pane pane)
            {
                if (Held(d)) { DrawHeld(d, pane); return; }
                if (Chests(d)) { DrawChests(d, pane); return; }
                if (Categories(d)) { DrawCategories(d, pane); return; }

                Colonies.Settlement colony = Colony;
                // Until the stock list exists, nothing is drawn, not even an empty list, since its
                // lines are still being filled in.
                if (!colony.State.HasStock)
                {
                    pane.Empty("Being set up from the Kolony's old limits...");
                    return;
                }
                // Every item the base has, and every item it has a line for.
                List<string> everything = new List<string>(Stock.Everything(colony));
                Dictionary<string, StockEntry> limits = new Dictionary<string, StockEntry>();
                foreach (StockEntry entry in colony.State.GetStock()) { limits[entry.Item] = entry; }
                // Items with a line but none held are added, so a limit on something the base has
                // run out of stays visible.
                foreach (string limited in limits.Keys) { if (!everything.Contains(limited)) { everything.Add(limited); } }
                // Sorted by the shown label, ignoring case, not by prefab name.
                everything.Sort(delegate (string a, string b) { return string.Compare(ItemCatalogue.Label(a), ItemCatalogue.Label(b), StringComparison.OrdinalIgnoreCase); });

                string show = d.State.Get(LimitShowKey, LimitShows[0]);
                int shown = 0;
                foreach (string prefab in everything)
                {
                    StockEntry entry;
                    // An item with a line that is not limited, for example keep-back only, counts
                    // as No limit here.
                    bool limited = limits.TryGetValue(prefab, out entry) && entry.Limited == true;
                    int held = Stock.Held(colony, prefab);
                    // A finished-once limit reads as at its limit, and is matched as one by these filters too.
                    bool atLimit = limited == true && (held >= entry.StopAt || (entry.Once == true && entry.Done == true));
                    // Filters compare against the label strings, so an unknown stored value
                    // matches none of the three and shows every item, like All.
                    if (show == LimitShows[1] && atLimit == false) { continue; }
                    if (show == LimitShows[2] && (limited == false || atLimit == true)) { continue; }
                    if (show == LimitShows[3] && limited == true) { continue; }
                    string name = ItemCatalogue.Label(prefab);
                    if (Picks.Match(d.State.Search, name, prefab) == false || ItemFacets.KindShows(d.State, prefab) == false) { continue; }
                    ++shown;
                    string key = StockKey(prefab);
                    Row row;
                    // The breakdown (chests, bags, overflow) is the row's tooltip.
                    if (pane.TryListRow(key, d.State.Selected == key, out row, delegate { d.Select(key); }, false, Where(colony, prefab)) == false) { continue; }
                    row.Icon(ItemIcons.For(prefab));
                    row.Label(name, Ui.Rules.W.Fill);
                    if (limited == true)
                    {
                        bool finished = entry.Once == true && entry.Done == true;
                        // A finished line shows a full bar. Otherwise the bar is held over the
                        // stop point, clamped to 0..1, so 45 of 30 still shows full.
                        float progress = finished == true ? 1f : Mathf.Clamp01((float)held / entry.StopAt);
                        row.Bar(progress, finished == true ? "made" : held + " / " + entry.StopAt, Ui.Rules.W.Of(Ui.Rules.Size.L),
                            atLimit == false ? Tone.Accent : Tone.Good);
                    }
                    else
                    {
                        row.Label(held + " · no limit", Ui.Rules.W.Of(Ui.Rules.Size.L), Tone.Muted, null, TextAnchor.MiddleRight);
                    }
                    CategoryButton(d, row, prefab, Ui.Rules.W.Of(Ui.Rules.Size.M), "+ Category");
                    // The prefab is copied into its own local so the number field's delegate keeps
                    // this row's item.
                    string named = prefab;
                    // One field for the stop point (0 = no limit).
                    row.Number(limited == true ? entry.StopAt : 0, 0, 99999, delegate (int value)
                    {
                        ChangeStock(d, colony, named, delegate (StockEntry one)
                        {
                            // A negative value is stored as 0, which means no limit.
                            one.StopAt = Math.Max(0, value);
                            // Changing the limit makes it worth doing again.
                            one.Done = false;
                            return one;
                        });
                    }, Ui.Rules.W.Of(Ui.Rules.Size.M), 10, true, "The limit - 0 for none", "limit");
                }
                // Empty means the base holds nothing and has no lines. No match means the filters
                // hid everything.
                if (everything.Count == 0) { pane.Empty("Nothing held here yet, and no limits."); }
                else if (shown == 0) { pane.Empty("No item matches."); }
                // For example, 40 items with 12 passing the filters reads "12 of 40"; with nothing
                // filtered it reads "40 items".
                pane.CountLabel = shown == everything.Count ? everything.Count + " items" : shown + " of " + everything.Count;
            }

            /// <summary>What <see cref="FilterOverflow"/> lists: a plain count per item, then gear grouped by item and quality. Each row opens
            /// <see cref="ItemViews.HeldCard"/>, where some can be taken out or deleted.</summary>
            private static void DrawHeld(Draw d, Pane pane)
            {
                Colonies.Settlement colony = Colony;
                bool seen;
                OverflowHold held = OverflowStore.Of(colony.State, out seen);
                if (seen == false)
                {
                    // A hold this version cannot read: say so rather than listing it as empty.
                    pane.Empty("The Kolony's overflow could not be read by this version. It has been left as it is.");
                    return;
                }
                int lines = 0;
                int shown = 0;
                foreach (KeyValuePair<string, long> pair in held.Counts)
                {
                    ++lines;
                    if (HeldRow(d, pane, pair.Key, ItemCatalogue.Label(pair.Key), pair.Value, HeldPrefix + pair.Key) == true) { ++shown; }
                }
                // Gear lines are ordered by their label with an ordinal comparison.
                SortedDictionary<string, long> gear = new SortedDictionary<string, long>(StringComparer.Ordinal);
                Dictionary<string, string> prefabs = new Dictionary<string, string>();
                foreach (HeldPiece piece in held.Pieces)
                {
                    // Quality 1 adds nothing to the label, so it groups with unlabelled pieces of
                    // the same prefab.
                    string line = ItemCatalogue.Label(piece.Prefab) + (piece.Quality > 1 ? " (quality " + piece.Quality + ")" : string.Empty);
                    long had;
                    gear.TryGetValue(line, out had);
                    // Gear pieces with the same label and quality merge into one line. A piece
                    // with a stack below 1 counts as one.
                    gear[line] = had + (piece.Stack < 1 ? 1 : piece.Stack);
                    prefabs[line] = piece.Prefab;
                }
                foreach (KeyValuePair<string, long> pair in gear)
                {
                    ++lines;
                    // The key carries the prefab, then # and the line label, so two qualities of
                    // one item get separate rows. DetailFor cuts at the # to find the prefab.
                    if (HeldRow(d, pane, prefabs[pair.Key], pair.Key, pair.Value, HeldPrefix + prefabs[pair.Key] + "#" + pair.Key) == true) { ++shown; }
                }
                // The gear cap is why some gear here cannot be filed: say so under the list rather than letting a full overflow read as
                // an unexplained bug.
                if (OverflowRules.GearFull(held.Pieces.Count, ModConfig.OverflowGearCap.Value) == true && held.Pieces.Count > 0)
                {
                    Row warn;
                    if (pane.TryRow(out warn, "gearfull", 1)) { warn.Label("Holding all the gear it can (" + held.Pieces.Count + " pieces) - all work has stopped. Take some out, or give its categories a chest.", Ui.Rules.W.Fill, Tone.Danger); }
                }
                if (lines == 0) { pane.Empty("Nothing is held. What villagers carry that no chest has room for is kept here, and never lost."); }
                else if (shown == 0) { pane.Empty("No item matches."); }
                // The count label is the hold's own total, not the sum of the rows the search left
                // visible.
                pane.CountLabel = lines == 0 ? string.Empty : held.Total.ToString("N0") + " held";
            }

            /// <summary>One overflow row, or <c>false</c> when the filter keeps it out — the same rule for the stock rows and the gear ones
            /// both.</summary>
            private static bool HeldRow(Draw d, Pane pane, string prefab, string label, long amount, string key)
            {
                // Search and the kind filter apply alike to count rows and gear rows.
                if (Picks.Match(d.State.Search, label, prefab) == false || ItemFacets.KindShows(d.State, prefab) == false) { return false; }
                Row row;
                // A row that is filtered in but not drawn still returns true, so the caller counts
                // it as shown.
                if (pane.TryListRow(key, d.State.Selected == key, out row, delegate { d.Select(key); }, false, "Take some out, or move it into storage") == false) { return true; }
                row.Icon(ItemIcons.For(prefab));
                row.Label(label, Ui.Rules.W.Fill);
                row.Label(amount.ToString("N0"), Ui.Rules.W.Of(Ui.Rules.Size.M), Tone.Muted, null, TextAnchor.MiddleRight);
                AdviceButton(d, row, Colony, prefab, Ui.Rules.W.Of(Ui.Rules.Size.XL));
                return true;
            }

            /// <summary>What to do about an overflow line: a button where the player can act, otherwise the reason it stays. Shared with
            /// <see cref="ItemViews.HeldCard"/> so the two rows cannot offer different answers.</summary>
            internal static void AdviceButton(Draw d, Row row, Colonies.Settlement colony, string prefab, Ui.Rules.W width)
            {
                // Any advice not listed here means a chest has room, and a hauler can move the
                // item.
                switch (AdviceOf(colony, prefab))
                {
                    case OverflowRules.Advice.NoCategory:
                        ItemViews.CategoryButton(d, row, prefab, width, "Add to a category ›");
                        return;
                    case OverflowRules.Advice.NoChest:
                        row.Button("Give a chest ›", width, delegate { d.Open(ChestFor(d, colony, prefab)); },
                            Look.Secondary, true, "No chest takes " + Picks.Summary((List<string>)null, ItemCategories.Of(prefab), "it"), "fix");
                        return;
                    case OverflowRules.Advice.Full:
                        row.Label("its chests are full", width, Tone.Muted, null, TextAnchor.MiddleRight);
                        return;
                    case OverflowRules.Advice.AtLimit:
                        row.Label("at its limit", width, Tone.Muted, "The chests already hold its Limit - it stays here until they run below it (Items › Limits).", TextAnchor.MiddleRight);
                        return;
                    default:
                        row.Label("a hauler brings it back", width, Tone.Muted, "A chest has room for it: a hauler set to Keep the overflow in balance carries it there.", TextAnchor.MiddleRight);
                        return;
                }
            }

            /// <summary>Why an item sits in the overflow: no category, no chest taking it, its chests full, or the base at its limit.</summary>
            private static OverflowRules.Advice AdviceOf(Colonies.Settlement colony, string prefab)
            {
                int fits = 0;
                foreach (StructureRecord chest in SettlementIndex.Storage(colony))
                {
                    if (chest.WorkableIn(colony) && SettlementIndex.ScoreOf(chest, prefab, false) > 0) { ++fits; }
                }
                // Where the item would go is asked only when some workable chest scores it above
                // zero; with no such chest, wanted is 0.
                int wanted = fits == 0 ? 0 : SettlementIndex.WhereDoesItGo(colony, prefab, Vector3.zero).Count;
                int stored;
                Stock.Contents(colony).TryGetValue(prefab, out stored);
                // At limit means the stock rules leave no room for even one more against this
                // base's limit.
                bool atLimit = StockRules.Room(stored, KolonyStock.For(colony, prefab), 1) == 0;
                return OverflowRules.AdviceFor(ItemCategories.InAny(prefab), fits, wanted, atLimit);
            }

            /// <summary>What <c>Give a chest</c> offers for an item with no chest: every workable registered chest of the base. Picking one
            /// makes it take the item: an except chest drops the item's categories from its list, any other is marked <c>Only</c> with the
            /// item's first category added.</summary>
            private static PickerView ChestFor(Draw d, Colonies.Settlement colony, string prefab)
            {
                List<int> kinds = ItemCategories.Of(prefab);
                return new PickerView("Which chest takes " + ItemCatalogue.Label(prefab), "chestfor:" + prefab,
                    delegate (string query)
                    {
                        List<Option> options = new List<Option>();
                        foreach (StructureRecord chest in SettlementIndex.Storage(colony))
                        {
                            if (!chest.WorkableIn(colony) || Picks.Match(query, chest.Name) == false) { continue; }
                            options.Add(new Option(chest.Id.ToString(), chest.Name, "Chests", null, StructureViews.Summary(chest, StructureViews.Role.Storage)));
                        }
                        return options;
                    },
                    delegate (string id) { return new Option(id, id); },
                    null, false,
                    delegate (List<string> chosen)
                    {
                        // An item in no category cannot be given a chest this way, so picking does
                        // nothing.
                        if (chosen.Count == 0 || kinds.Count == 0) { return; }
                        // Read the chests afresh: the list may have changed since the picker opened.
                        foreach (StructureRecord chest in SettlementIndex.Storage(colony))
                        {
                            // The id is compared as text, matching the option ids built from
                            // chest.Id.
                            if (chest.Id.ToString() != chosen[0]) { continue; }
                            ColonyOperations.EditSettings(colony, chest.Id, delegate (Colonies.StructureSettings s)
                            {
                                // An Except chest is opened to the item by dropping every one of
                                // its categories from the except list. Any other chest becomes
                                // Only and gets just the item's first category.
                                if (s.StorageMode == StorageFilterMode.Except) { s.ExcludesKinds.RemoveAll(kinds.Contains); }
                                else { s.StorageMode = StorageFilterMode.Only; if (s.AcceptsKinds.Contains(kinds[0]) == false) { s.AcceptsKinds.Add(kinds[0]); } }
                            });
                            break;
                        }
                    });
            }

            /// <summary>The <c>Copy from</c> picker: every other base, with how many lines its stock list has.</summary>
            private static PickerView CopyPicker(Draw d, List<Colonies.Settlement> others)
            {
                // The options, and each base's line count, are read once when the picker opens,
                // not on every search.
                List<Option> options = new List<Option>();
                foreach (Colonies.Settlement other in others)
                {
                    int count = other.State.GetStock().Count;
                    options.Add(new Option(other.Id.ToString(), other.State.BaseLabel, null, null, Lines(count)));
                }
                return new PickerView("Copy the stock list of", "stockcopy",
                    delegate (string query) { return options.FindAll(delegate (Option o) { return Picks.Match(query, o.Label); }); },
                    delegate (string id) { return options.Find(delegate (Option o) { return o.Id == id; }) ?? new Option(id, id); },
                    null, false,
                    delegate (List<string> chosen)
                    {
                        // With no choice, or a choice that is no longer among the other bases, the
                        // default Settlement is invalid and nothing is copied.
                        Colonies.Settlement from = chosen.Count > 0
                            ? others.Find(delegate (Colonies.Settlement o) { return o.Id.ToString() == chosen[0]; })
                            : default(Colonies.Settlement);
                        if (from.IsValid) { CopyFrom(d, from); }
                    },
                    null, false, "Bases");
            }

            /// <summary>Replaces this base's stock list with <paramref name="from"/>'s, as an edit that can be undone while the list is
            /// unchanged since.</summary>
            private static void CopyFrom(Draw d, Colonies.Settlement from)
            {
                Colonies.Settlement colony = Colony;
                bool readHere;
                // Both lists must read cleanly before anything is written. Copying from, or over,
                // a list that failed to read would lose lines.
                List<StockEntry> before = colony.State.GetStock(out readHere);
                bool readThere;
                List<StockEntry> theirs = from.State.GetStock(out readThere);
                if (readHere == false || readThere == false)
                {
                    d.Say("One of the two stock lists could not be read - nothing was copied.", Tone.Warn);
                    return;
                }
                // A line the other base made once is still to be made here.
                for (int i = 0; i < theirs.Count; i++)
                {
                    StockEntry entry = theirs[i];
                    entry.Done = false;
                    theirs[i] = entry;
                }
                string source = from.State.BaseLabel;
                string here = colony.State.BaseLabel;
                int copied = -1;
                d.Do(new Edit
                {
                    Label = "Copy the stock list of " + source,
                    Confirm = Rules.SafetyRules.For(Rules.Risky.CopyStockList, false) == Rules.Guard.Dialog ? Confirm.Dialog : Confirm.TwoPress,
                    ConfirmTitle = "Replace " + here + "'s stock list?",
                    ConfirmText = here + "'s " + Lines(before.Count) + " are replaced by " + source + "'s " + Lines(theirs.Count) + ". Undo puts the old list back.",
                    ConfirmLabel = "Copy",
                    Run = delegate
                    {
                        // Write replaces the whole list, so lines this base had that the other
                        // base lacks are gone until Undo.
                        Write(colony, theirs);
                        // The revision is taken right after the write, so it marks the list
                        // exactly as copied. Any later write moves it on and blocks Undo.
                        copied = colony.State.StockRevision;
                        return Result.Done(here + " now has " + source + "'s stock list.");
                    },
                    Undo = delegate
                    {
                        // Undo is refused once anything else has changed the stock list since the
                        // copy. Putting the old list back would otherwise silently overwrite those
                        // later edits.
                        if (colony.State.StockRevision != copied)
                        {
                            return Result.Refused("The stock list has been changed since it was copied - not undone.");
                        }
                        Write(colony, before);
                        return Result.Done(here + "'s own stock list is back.");
                    }
                });
            }

            private static string Lines(int count)
            {
                // The singular is used only for exactly one line.
                return count == 1 ? "1 line" : count + " lines";
            }

            /// <summary>Writes a whole stock list.</summary>
            private static void Write(Colonies.Settlement colony, List<StockEntry> stock)
            {
                // Same ownership rule as SetStock, applied to a whole-list write.
                if (Net.ColonyCommands.MustAsk == false) { Core.Ownership.Edit(colony.View); }
                colony.State.SetStock(stock);
            }

            /// <summary>Where an item is: in chests, in villagers' bags and in the overflow.</summary>
            private static string Where(Colonies.Settlement colony, string item)
            {
                int chests, bags, overflow;
                return Stock.Sources(colony, item, out chests, out bags, out overflow)
                    ? chests + " in chests, " + bags + " in villagers' bags, " + overflow + " in the overflow"
                    : "counted on the server";
            }

            /// <summary>A detail card per row kind: an overflow line, a stock item, a category, or an item's spread over the chests.</summary>
            internal override View DetailFor(Draw d, string key)
            {
                if (key.StartsWith(HeldPrefix, StringComparison.Ordinal))
                {
                    string rest = key.Substring(HeldPrefix.Length);
                    // A gear key holds the prefab, then # and the line label. Only the prefab part
                    // picks the card, so every quality of an item opens the same card.
                    int gear = rest.IndexOf('#');
                    return new ItemViews.HeldCard(gear < 0 ? rest : rest.Substring(0, gear));
                }
                if (key.StartsWith(StockPrefix, StringComparison.Ordinal)) { return new ItemViews.StockCard(key.Substring(StockPrefix.Length)); }
                if (key.StartsWith(CategoryPrefix, StringComparison.Ordinal))
                {
                    int id;
                    // A category key whose id does not parse falls through to the remaining checks
                    // and ends up with no card.
                    if (int.TryParse(key.Substring(CategoryPrefix.Length), out id)) { return new ItemViews.CategoryCard(id); }
                }
                if (key.StartsWith(ChestsPrefix, StringComparison.Ordinal)) { return new ItemViews.ChestsCard(key.Substring(ChestsPrefix.Length)); }
                // An unknown key opens no detail card.
                return null;
            }

            /// <summary><see cref="FilterChests"/>: everything in the Kolony's registered chests — every hearth, each item with where it is
            /// kept, or one hearth's with how much more is kept elsewhere.</summary>
            private static void DrawChests(Draw d, Pane pane)
            {
                Dictionary<string, string> names;
                List<KeyValuePair<string, IReadOnlyDictionary<string, int>>> bases = KolonyHeld.Bases(out names, true);
                string focus = Focus(d.State, names);
                List<HeldLine> lines = HeldSpread.Lines(bases, focus);
                // A hearth id missing from the names reads as "a hearth".
                Func<string, string> nameOf = delegate (string id) { string b; return names.TryGetValue(id, out b) ? b : "a hearth"; };
                // With one hearth there is no spread to show, so the detail column and tooltip are
                // left out.
                bool anyOther = bases.Count > 1;
                int shown = 0; long total = 0;
                foreach (HeldLine line in lines)
                {
                    string label = ItemCatalogue.Label(line.Item);
                    if (Picks.Match(d.State.Search, label, line.Item) == false || ItemFacets.KindShows(d.State, line.Item) == false) { continue; }
                    // The total adds only the lines the search and kind filter let through,
                    // focused hearth only when one is set.
                    ++shown; total += line.Here;
                    string key = ChestsPrefix + line.Item;
                    // All hearths: up to two places are named. Focused: only what other hearths
                    // hold, as "+n elsewhere", or nothing when none is held elsewhere.
                    string detail = anyOther == false ? string.Empty
                        : focus == null ? HeldSpread.Where(line, nameOf, 2)
                        : HeldSpread.Elsewhere(line) > 0 ? "+" + HeldSpread.Elsewhere(line).ToString("N0") + " elsewhere" : string.Empty;
                    Row row;
                    if (pane.TryListRow(key, d.State.Selected == key, out row, delegate { d.Select(key); }, false,
                        anyOther == true ? HeldSpread.Where(line, nameOf, 8) : (string)null) == false) { continue; }
                    row.Icon(ItemIcons.For(line.Item));
                    row.Label(label, Ui.Rules.W.Fill);
                    if (anyOther == true) { row.Label(detail, Ui.Rules.W.Of(Ui.Rules.Size.XL), Tone.Muted); }
                    CategoryButton(d, row, line.Item, Ui.Rules.W.Of(Ui.Rules.Size.M), "+ Category");
                    row.Label(line.Here.ToString("N0"), Ui.Rules.W.Of(Ui.Rules.Size.M), Tone.Body, null, TextAnchor.MiddleRight);
                }
                string subject = focus == null ? "The Kolony's registered chests" : nameOf(focus) + "'s registered chests";
                if (lines.Count == 0) { pane.Empty(subject + " hold nothing yet."); }
                else if (shown == 0) { pane.Empty("No item matches."); }
                // For example, 3 kinds holding 1,250 things read "3 kinds · 1,250 things".
                pane.CountLabel = lines.Count == 0 ? string.Empty
                    : shown + " kinds · " + total.ToString("N0") + " things";
            }

            private static void DrawCategories(Draw d, Pane pane)
            {
                int all = 0, shown = 0;
                foreach (ItemCategory category in ItemCategories.All())
                {
                    ++all;
                    if (Picks.Match(d.State.Search, category.Name) == false) { continue; }
                    ++shown;
                    string key = CategoryKey(category.Id);
                    Row row;
                    if (pane.TryListRow(key, d.State.Selected == key, out row, delegate { d.Select(key); }, false) == false) { continue; }
                    row.Label(category.Name, Ui.Rules.W.Fill);
                    int count = ItemCategories.CountIn(category.Id);
                    // The chip warns only when CategoryCoverage says this many members with, or
                    // without, a chest naming the category is unstored.
                    if (CategoryCoverage.Unstored(count, ChestNames(category.Id))) { row.Chip("no chest stores it", Tone.Warn, null, "No registered chest is marked to store this category - its items go to an Anything chest, or the overflow.", "nochest"); }
                    row.Label(count == 0 ? "empty" : count + " items", Ui.Rules.W.Of(Ui.Rules.Size.S), Tone.Muted, null, TextAnchor.MiddleRight);
                }
                // Items in the chests or the overflow that no category holds: a chest marked Only refuses them. Sorted by prefab name.
                SortedSet<string> onLand = new SortedSet<string>(StringComparer.Ordinal);
                Dictionary<string, string> prefabNames;
                // All hearths' chests are scanned, then the overflow, for items in no category.
                // The sorted set lists each prefab once.
                foreach (HeldLine spread in HeldSpread.Lines(KolonyHeld.Bases(out prefabNames, false), null))
                {
                    if (ItemCategories.InAny(spread.Item) == false) { onLand.Add(spread.Item); }
                }
                bool any = false;
                bool seen;
                foreach (string prefab in OverflowStore.Of(Colony.State, out seen).ByItem().Keys)
                {
                    if (ItemCategories.InAny(prefab) == false) { onLand.Add(prefab); }
                }
                foreach (string item in onLand)
                {
                    string label = ItemCatalogue.Label(item);
                    if (Picks.Match(d.State.Search, label, item) == false) { continue; }
                    // The section header is added once, before the first item that passes the
                    // search.
                    if (any == false) { pane.Section("Held, but in no category"); }
                    any = true;
                    Row row;
                    if (pane.TryRow(out row, "loose:" + item, 1) == false) { continue; }
                    row.Icon(ItemIcons.For(item));
                    row.Label(label, Ui.Rules.W.Fill);
                    CategoryButton(d, row, item, Ui.Rules.W.Of(Ui.Rules.Size.XL), "Add to a category ›");
                }
                // Empty text is shown only when neither categories nor loose items are shown. A
                // loose list alone keeps the pane from reading as empty.
                if (all == 0 && any == false) { pane.Empty("No categories yet - make one to sort your chests (+ New)."); }
                else if (all > 0 && shown == 0 && any == false) { pane.Empty("No category matches."); }
                // The count covers categories only, not the loose items below them.
                pane.CountLabel = shown == all ? all + " categories" : shown + " of " + all;
            }

            /// <summary>What the open mode is for, as the overview's paragraph.</summary>
            internal override View Overview(Draw d)
            {
                return new Lambda(Title, Key + "Overview", delegate(Draw dd, Pane pane)
                {
                    // With no list open the overview falls back to the Limits text.
                    string mode = dd.Ui.Nav.Current != null ? dd.Ui.Nav.Current.ListState.Filter : Jalnolor.Gui.ItemViews.FilterStock;
                    if (mode == Jalnolor.Gui.ItemViews.FilterOverflow)
                    {
                        pane.Paragraph("What villagers were carrying when no chest had room for it. The Kolony holds it - a number for each item - so nothing is left in a bag or on the ground. Nobody uses what is here. Select a line to take some out or delete it; Move files it into the chests of any base that have room, and the Kolony tries again by itself every so often.", 5, Tone.Muted);
                        return;
                    }
                    if (mode == Jalnolor.Gui.ItemViews.FilterChests)
                    {
                        pane.Paragraph("Everything in the Kolony's registered chests. All hearths shows each item with where it is kept; pick one hearth above to see only its chests, and how much more is kept elsewhere. Select a line for every hearth's share.", 4, Tone.Muted);
                        return;
                    }
                    if (mode == Jalnolor.Gui.ItemViews.FilterCategories)
                    {
                        pane.Paragraph("A category is a name for many items - Wood, Ore, Food. A chest or a job that names a category takes everything in it, including items added to it later. Saved beside the config; on a server the host's file is used.", 3, Tone.Muted);
                        return;
                    }
                    pane.Paragraph("One list for every job: when to stop making or gathering each thing, and how much to keep back so nobody uses it up. Benches read it too - an order makes its item until the number here is reached.", 3, Tone.Muted);
                });
            }
        }

        /// <summary>One item in the Kolony's registered chests, hearth by hearth, with a button to focus the list on one hearth.</summary>
        internal sealed class ChestsCard : View
        {
            private readonly string _item;

            internal ChestsCard(string item) { _item = item ?? string.Empty; }

            internal override string Title { get { return ItemCatalogue.Label(_item); } }
            internal override string Key { get { return "Chests:" + _item; } }
            internal override Signal Watches
            {
                get { return Signal.Colony | Signal.Structures | Signal.Stock | Signal.Inventory; }
            }

            internal override string Subtitle(Draw d) { return "In the Kolony's registered chests, hearth by hearth."; }

            /// <summary>The total, what the overflow holds besides, each hearth's share, and the base's limit.</summary>
            internal override void Draw(Draw d, Pane pane)
            {
                Dictionary<string, string> names;
                List<KeyValuePair<string, IReadOnlyDictionary<string, int>>> bases = KolonyHeld.Bases(out names, true);
                // The item's line is built from all hearths even while the list is focused on one,
                // so the total and shares always cover the whole Kolony.
                HeldLine line = HeldSpread.Lines(bases, null).Find(delegate (HeldLine l) { return l.Item == _item; });
                ViewState list = d.Ui.Nav.Current?.ListState;
                // The focus comes from the list's view state, not the card's, so Focus here
                // changes what the list shows.
                string focus = list != null ? Focus(list, names) : null;
                Row total;
                if (pane.TryRow(out total, "total", 1))
                {
                    total.Icon(ItemIcons.For(_item));
                    total.Label(line == null ? "None in the chests now" : line.Total.ToString("N0") + " in the Kolony's registered chests", Ui.Rules.W.Fill);
                }
                bool seen;
                long held = OverflowStore.Of(Colony.State, out seen).CountOf(_item);
                Row overflow;
                if (held > 0 && pane.TryRow(out overflow, "overflow", 1))
                {
                    overflow.Label("and " + held.ToString("N0") + " held in the overflow", Ui.Rules.W.Fill, Tone.Muted);
                }
                ItemFacts(d, pane, _item);
                if (line == null) { return; }
                pane.Section("By hearth");
                foreach (KeyValuePair<string, int> pair in line.By)
                {
                    Row row;
                    if (pane.TryRow(out row, "base:" + pair.Key, 1) == false) { continue; }
                    string id = pair.Key;
                    bool focused = id == focus;
                    string name;
                    row.Label(names.TryGetValue(id, out name) ? name : "a hearth", Ui.Rules.W.Of(Ui.Rules.Size.XL), focused ? Tone.Accent : Tone.Body);
                    // Each bar is this hearth's share of the total. For example, 30 of 120 fills a
                    // quarter.
                    row.Bar(line.Total > 0 ? (float)pair.Value / line.Total : 0f, pair.Value.ToString("N0"), Ui.Rules.W.Fill, Tone.Accent);
                    // Without an open list there is no state to focus, so the button has no
                    // action.
                    Action toggle = null;
                    if (list != null)
                    {
                        // focused is read when the card is drawn. One press flips the focus, and
                        // the next draw picks up the new state.
                        toggle = delegate { list.Set(FocusKey, focused ? string.Empty : id); list.Page = 0; };
                    }
                    row.Button(focused ? "Show all" : "Focus", Ui.Rules.W.Of(Ui.Rules.Size.M), toggle, Look.Secondary, true,
                        focused ? "Show every hearth's chests" : "Show only this hearth's chests", "focus");
                }
                StockEntry entry = Colony.State.StockFor(_item);
                Row limit;
                // Shown only for a limited line.
                if (entry.Limited && pane.TryRow(out limit, "limit", 1))
                {
                    limit.Label(Colony.State.Name + " stops making it at " + entry.StopAt.ToString("N0"), Ui.Rules.W.Fill, Tone.Muted);
                }
            }
        }

        /// <summary>An overflow line, with the buttons that deal with it: take some out for yourself, delete some, or see why it is
        /// held and fix that.</summary>
        internal sealed class HeldCard : View
        {
            private readonly string _item;
            /// <summary>The item prefab this card is for.</summary>
            internal HeldCard(string item) { _item = item ?? string.Empty; }

            internal override string Title { get { return ItemCatalogue.Label(_item); } }
            /// <summary>The item prefab this card is for.</summary>
            internal override string Key { get { return "Held:" + _item; } }
            /// <summary>The overflow changes with the stock and what villagers carry.</summary>
            internal override Signal Watches { get { return Signal.Stock | Signal.Inventory; } }

            internal override string Subtitle(Draw d) { return "Held in the Kolony's overflow - no chest takes it or has room."; }

            /// <summary>Takes some out, or deletes some.</summary>
            internal override void Draw(Draw d, Pane pane)
            {
                Colonies.Settlement colony = Colony;
                bool seen;
                OverflowHold held = OverflowStore.Of(colony.State, out seen);
                long has = held.CountOf(_item);
                foreach (HeldPiece piece in held.Pieces)
                {
                    // A gear piece with a stack below 1 counts as one. The card's total is the
                    // plain count plus every piece of this prefab, whatever its quality.
                    if (piece.Prefab == _item) { has += piece.Stack < 1 ? 1 : piece.Stack; }
                }
                // An unreadable hold reads as empty here, so nothing can be taken out of or
                // deleted from a hold this version does not understand.
                if (seen == false || has <= 0)
                {
                    pane.Empty("None of it is held now.");
                    return;
                }
                Row row;
                if (pane.TryRow(out row, "count", 1))
                {
                    row.Icon(ItemIcons.For(_item));
                    row.Label(has.ToString("N0") + " held", Ui.Rules.W.Fill);
                    List.AdviceButton(d, row, colony, _item, Ui.Rules.W.Of(Ui.Rules.Size.XL));
                }
                ItemFacts(d, pane, _item);
                // The slider, Take out and Delete all stop at 9999, even when the hold has more.
                // The long is narrowed only after it is capped.
                int most = (int)Math.Min(has, 9999);
                // The chosen amount comes from view state as an invariant-culture float, so a
                // decimal comma in the player's locale cannot break it. With nothing stored it
                // defaults to the smaller of 50 and the cap, then is clamped to 1..most. For
                // example, 30 held gives 30, and 400 held gives 50.
                float chosen = Mathf.Clamp(float.TryParse(d.State.Get("take", string.Empty), NumberStyles.Float, CultureInfo.InvariantCulture, out float stored) ? stored : Math.Min(most, 50), 1f, most);
                Row amount;
                if (pane.TryRow(out amount, "amount", 1))
                {
                    amount.Caption("How many");
                    // Above 100 the slider steps by 10, otherwise by 1.
                    amount.Slider(chosen, 1, most, most > 100 ? 10 : 1, delegate (float v) { return v.ToString("0"); },
                        delegate (float v) { d.State.Set("take", v.ToString("0", CultureInfo.InvariantCulture)); }, Ui.Rules.W.Fill, true, true, null, "take");
                }
                Row acts;
                if (pane.TryRow(out acts, "acts", 1))
                {
                    acts.Spacer(Ui.Rules.W.Fill);
                    acts.Button("Take out", Ui.Rules.W.Of(Ui.Rules.Size.L), delegate
                    {
                        // Take out sends the slider value rounded to a whole number. Whether it
                        // succeeds, and the message shown, come from OverflowStore.
                        bool ok = OverflowStore.AskTake(colony, _item, Mathf.RoundToInt(chosen), out string msg);
                        d.Say(msg, ok ? Tone.Good : Tone.Warn);
                    }, Look.Primary, true, "Into your bag; at your feet what does not fit", "takeout");
                    acts.Button("Move", Ui.Rules.W.Of(Ui.Rules.Size.M), delegate
                    {
                        bool ok = OverflowStore.Ask(colony, _item, out string said);
                        d.Say(said, ok ? Tone.Good : Tone.Warn);
                    }, Look.Secondary, true, "Into the chests of any base that have room", "move");
                    // All only sets the slider to the capped maximum; the player still presses
                    // Take out or Delete.
                    acts.Button("All", Ui.Rules.W.Of(Ui.Rules.Size.S), delegate { d.State.Set("take", most.ToString(CultureInfo.InvariantCulture)); },
                        Look.Secondary, true, "Take all of it", "all");
                }
                Row cleanup;
                if (pane.TryRow(out cleanup, "delete", 1))
                {
                    cleanup.Spacer(Ui.Rules.W.Fill);
                    // Deletes as many as the amount above.
                    int gone = Mathf.RoundToInt(chosen);
                    cleanup.Danger("Delete", Ui.Rules.W.Of(Ui.Rules.Size.L), new Edit
                    {
                        Label = "Delete " + gone + " " + ItemCatalogue.Label(_item),
                        Confirm = Confirm.TwoPress,
                        ArmedLabel = "Delete?",
                        Run = delegate
                        {
                            return OverflowStore.AskDiscard(colony, _item, gone, out string message) ? Result.Done(message) : Result.Refused(message);
                        }
                    }, true, null, "delete");
                }
            }
        }

        /// <summary>One stock item's line: where to stop, whether to make it once, how many to keep back, and the stations that make it.</summary>
        internal sealed class StockCard : View
        {
            private readonly string _item;

            internal StockCard(string item) { _item = item ?? string.Empty; }

            internal override string Title { get { return ItemCatalogue.Label(_item); } }
            internal override string Key { get { return "Stock:" + _item; } }
            internal override Signal Watches
            {
                get { return Signal.Jobs | Signal.Structures | Signal.Stock | Signal.Inventory; }
            }

            internal override string Subtitle(Draw d) { return "For the whole Kolony - every job and bench reads this."; }

            internal override void Draw(Draw d, Pane pane)
            {
                Colonies.Settlement colony = Colony;
                StockEntry entry = colony.State.StockFor(_item);
                int stored = Stock.Held(colony, _item);
                // The progress bar uses what the base has toward the limit, as the caption says,
                // while keep-back uses what is stored.
                int had = Stock.Toward(colony, _item);
                ItemFacts(d, pane, _item);
                Row stop;
                if (pane.TryRow(out stop, null, 1))
                {
                    stop.Caption("Stop at", "Every job stops at this many - stored, carried or lying about, not what is in a station.");
                    stop.Number(entry.StopAt, 0, 99999, delegate (int v)
                    {
                        // Changing the stop point clears Done, so a finished Make-them-once line
                        // is made again up to the new number.
                        Change(d, colony, delegate (StockEntry e) { e.StopAt = v; e.Done = false; return e; });
                    }, null, 10, true, "0 = no limit", "stop");
                    stop.Label(entry.Limited ? had + " had - stored, carried or lying about, not what is still in a station" : "no limit - it never stops",
                        Ui.Rules.W.Fill, entry.Limited ? Tone.Muted : Tone.Warn);
                }
                Row progress;
                if (entry.Limited && pane.TryRow(out progress, null, 1))
                {
                    bool finished = entry.Once && entry.Done;
                    progress.Spacer(Ui.Rules.W.Caption);
                    progress.Bar(finished ? 1f : Mathf.Clamp01((float)had / entry.StopAt),
                        finished ? "made - nothing more until this changes" : had + " of " + entry.StopAt, Ui.Rules.W.Fill,
                        finished || had >= entry.StopAt ? Tone.Good : Tone.Accent, null, "progress");
                }
                Row repeat;
                if (entry.Limited && pane.TryRow(out repeat, null, 1))
                {
                    repeat.Caption("Repeat");
                    repeat.Segmented(Repeats, entry.Once ? 1 : 0, delegate (int i)
                    {
                        // Switching between keep and once also clears Done, so it always starts
                        // unfinished.
                        Change(d, colony, delegate (StockEntry e) { e.Once = i == 1; e.Done = false; return e; });
                    }, Ui.Rules.W.Fill, true, "Keep: make more whenever it falls short. Once: make them, then stop for good.", "repeat");
                }
                Row keep;
                if (pane.TryRow(out keep, null, 1))
                {
                    keep.Caption("Keep back", "Villagers never take the store below this many - for their tools, food, crafts or fires.");
                    keep.Number(entry.KeepBack, 0, 9999, delegate (int v)
                    {
                        Change(d, colony, delegate (StockEntry e) { e.KeepBack = v; return e; });
                    }, null, 10, true, null, "keep");
                    // Spare is what is left above the keep-back. StockRules decides it, for
                    // example 12 stored with 5 kept back.
                    keep.Label(entry.KeepBack > 0 ? StockRules.Spare(stored, entry.KeepBack) + " of " + stored + " free to use" : stored + " stored, all free to use",
                        Ui.Rules.W.Fill, Tone.Muted);
                }
                DrawMadeAt(d, pane, colony);
                Row clear;
                // Clear is offered only when there is a limit or a keep-back to clear.
                if ((entry.Limited || entry.KeepBack > 0) && pane.TryRow(out clear, "clear", 1))
                {
                    clear.Spacer(Ui.Rules.W.Fill);
                    // The whole entry is kept as it stood at draw time, and Undo writes it back as
                    // it was.
                    StockEntry before = entry;
                    clear.Danger("Clear limit", Ui.Rules.W.Of(Ui.Rules.Size.L), new Edit
                    {
                        Label = "Clear the limit on " + ItemCatalogue.Label(_item),
                        Confirm = Confirm.TwoPress,
                        ArmedLabel = "Clear?",
                        Run = delegate
                        {
                            // A fresh entry with only the item set drops the limit, keep-back,
                            // once and done together.
                            SetStock(colony, _item, delegate (StockEntry e) { return new StockEntry { Item = _item }; });
                            return Result.Done("No limit on " + ItemCatalogue.Label(_item) + " - it is made and gathered without end.");
                        },
                        Undo = delegate
                        {
                            SetStock(colony, _item, delegate (StockEntry e) { return before; });
                            return Result.Done("The limit is back.");
                        }
                    }, true, null, "clear");
                }
            }

            private void Change(Draw d, Colonies.Settlement colony, Func<StockEntry, StockEntry> change)
            {
                ChangeStock(d, colony, _item, change);
            }

            /// <summary>The stations that make this item: a bench that crafts it while some Make job lists it, or a station whose output it is.</summary>
            private void DrawMadeAt(Draw d, Pane pane, Colonies.Settlement colony)
            {
                // A bench counts as a maker only while some Make job lists this item. A processing
                // station counts whenever the item is one of its outputs.
                bool ordered = JobsIndex.Current(colony).Exists(delegate (JobDefinition job) { return job != null && job.Kind == JobKind.Make && job.Lists(_item); });
                List<StructureRecord> makers = new List<StructureRecord>();
                foreach (StructureRecord structure in colony.State.GetStructures())
                {
                    bool crafts = ordered && (structure.Capabilities & StructureCapability.Crafting) != 0
                        && CraftCatalogue.ForStructure(structure.Prefab).Exists(delegate (CraftOption option) { return option.Item == _item; });
                    bool processes = (structure.Capabilities & StructureCapability.Processing) != 0 && ProcessingOptions.Outputs(structure.Prefab).Contains(_item);
                    if (crafts || processes) { makers.Add(structure); }
                }
                if (makers.Count == 0) { return; }
                pane.Section("Made at");
                foreach (StructureRecord maker in makers)
                {
                    Row row;
                    if (pane.TryRow(out row, "maker:" + maker.Id, 1) == false) { continue; }
                    string key = StructureViews.KeyOf(maker);
                    row.Label(maker.Name, Ui.Rules.W.Fill);
                    row.Label(StructureViews.RolesText(maker.Capabilities), Ui.Rules.W.Fr(0.35f), Tone.Muted);
                    row.Button("Open ›", Ui.Rules.W.Of(Ui.Rules.Size.M), delegate { d.Jump("structures", key, "All"); }, Look.Secondary, true, null, "open");
                }
            }
        }

        /// <summary>
        /// One category's editor: its name, its items, the chests and jobs that name it, and delete.
        /// </summary>
        internal sealed class CategoryCard : View
        {
            private readonly int _id;

            internal CategoryCard(int id) { _id = id; }

            /// <summary>The category's name as it stands now.</summary>
            internal override string Title { get { return ItemCategories.Label(_id); } }
            /// <summary>The category's own id.</summary>
            internal override string Key { get { return "Category:" + _id; } }
            /// <summary>The chests and jobs that may name it.</summary>
            internal override Signal Watches
            {
                get { return Signal.Jobs | Signal.Structures; }
            }

            /// <summary>Gone when the category is deleted, including deleted from another window.</summary>
            internal override bool Valid(Draw d) { return ItemCategories.Exists(_id); }

            /// <summary>Names what the edits here do — this category, not a base panel.</summary>
            internal override string Subtitle(Draw d) { return "your category"; }

            /// <summary>The name, members, <c>Named by</c> (chests and jobs naming this) and delete.</summary>
            internal override void Draw(Draw d, Pane pane)
            {
                if (ItemCategories.Exists(_id) == false)
                {
                    pane.Empty("This category is gone.");
                    return;
                }
                Row name;
                if (pane.TryRow(out name, null, 1))
                {
                    name.Caption("Name");
                    name.TextField(ItemCategories.Label(_id), delegate(string typed)
                    {
                        string value = (typed ?? string.Empty).Trim();
                        // Only a changed, non-empty name is a rename.
                        if (value.Length > 0 && value != ItemCategories.Label(_id)) { ItemCategories.Rename(_id, value); }
                        d.Refresh();
                    }, Ui.Rules.W.Fill, "A name", true, null, "name");
                }
                List<string> members = new List<string>(ItemCategories.ItemsIn(_id));
                members.Sort(delegate(string a, string b) { return string.Compare(ItemCatalogue.Label(a), ItemCatalogue.Label(b), StringComparison.OrdinalIgnoreCase); });
                Row summary;
                if (pane.TryRow(out summary, null, 1))
                {
                    summary.Caption("Items", "Fix which category an item sorts into when the classifier guesses wrong. Saved to the config.");
                    summary.Label(members.Count == 0 ? "empty - it matches nothing" : Picks.Summary(members, "empty"), Ui.Rules.W.Fill, members.Count == 0 ? Tone.Warn : Tone.Body, members.Count + " items");
                    summary.Button("Change ›", Ui.Rules.W.Of(Ui.Rules.Size.M), delegate { d.Open(MembersPicker(d, members)); }, Look.Secondary, true, null, "items");
                }
                // A category with items but no chest marked to store it: offer to mark one here.
                if (CategoryCoverage.Unstored(members.Count, ChestNames(_id)))
                {
                    pane.Warning("No registered chest is marked to store " + ItemCategories.Label(_id) + ".", Tone.Warn,
                        "Give a chest ›", delegate { d.Open(ItemViews.ChestForCategory(d, Colony, _id)); }, "nochest");
                }
                DrawUsedBy(d, pane);
                Row second;
                if (pane.TryRow(out second, "danger", 1))
                {
                    second.Spacer(Ui.Rules.W.Fill);
                    string was = ItemCategories.Label(_id);
                    second.Danger("Delete category", Ui.Rules.W.Of(Ui.Rules.Size.L), new Edit
                    {
                        Label = "Delete " + was, Confirm = Confirm.Dialog, ConfirmTitle = "Delete " + was + "?",
                        ConfirmText = "Chests and jobs that name it stop matching its items. The items themselves are not touched.", ConfirmLabel = "Delete",
                        Run = delegate { return ItemCategories.Delete(_id) ? Result.Done("Deleted the category " + was + ".") : Result.Refused("It could not be deleted."); },
                        After = delegate { d.Back(); }
                    }, true, null, "delete");
                }
            }

            /// <summary>Picks the category's items: puts in those chosen that are not in it, takes out those in it that were not chosen.</summary>
            /// <param name="d">The draw context.</param>
            /// <param name="members">The category's current members, for the initial list.</param>
            /// <returns>A built-but-not-open picker.</returns>
            private PickerView MembersPicker(Draw d, List<string> members)
            {
                return new PickerView("In " + ItemCategories.Label(_id), "members:" + _id, delegate(string query)
                    {
                        // An empty search lists the current members; typing searches every item.
                        return string.IsNullOrEmpty(query) ? Picks.FromList(members, null, ItemCatalogue.Label, true) : Picks.Items(query);
                    }, Picks.Describe, members, true,
                    delegate (List<string> chosen)
                    {
                        // The chosen list is turned into a set, so duplicates are put in once.
                        HashSet<string> wanted = new HashSet<string>(chosen);
                        foreach (string prefab in wanted) { if (ItemCategories.IsIn(prefab, _id) == false) { ItemCategories.Put(prefab, _id); } }
                        // Walk a copy, since Take changes the category.
                        foreach (string prefab in new List<string>(ItemCategories.ItemsIn(_id))) { if (wanted.Contains(prefab) == false) { ItemCategories.Take(prefab, _id); } }
                        d.Refresh();
                    }, null, true);
            }

            /// <summary>Everything in this Kolony that names the category outright: every structure's accept/except list and every job's
            /// item lists.</summary>
            private void DrawUsedBy(Draw d, Pane pane)
            {
                Colonies.Settlement colony = Colony;
                List<string> naming = new List<string>();
                // An invalid colony names nothing, and the row reads "nothing in this Kolony".
                if (colony.IsValid == true)
                {
                    foreach (StructureRecord chest in colony.State.GetStructures())
                    {
                        StructureSettings s = chest.Settings;
                        // Both the accept and except lists count, since either names the category
                        // outright.
                        if (s != null && (s.AcceptsKinds.Contains(_id) || s.ExcludesKinds.Contains(_id))) { naming.Add(chest.Name); }
                    }
                    foreach (JobDefinition job in JobsIndex.Current(colony))
                    {
                        if (job.Kinds.Contains(_id) || job.ExcludesKinds.Contains(_id)) { naming.Add(job.Name); }
                    }
                }
                Row row;
                if (pane.TryRow(out row, "usedby", 1))
                {
                    row.Caption("Named by");
                    row.Label(naming.Count == 0 ? "nothing in this Kolony" : string.Join(", ", naming.ToArray()),
                        Ui.Rules.W.Fill, naming.Count == 0 ? Tone.Muted : Tone.Body);
                }
            }
        }
    }
}
