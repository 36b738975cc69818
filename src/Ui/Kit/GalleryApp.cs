/*
 * Runs the widget gallery as a split-layout surface whose four sections each list demo names. Open
 * creates one GalleryApp and its Surface on first use and reopens that same surface on every later
 * call. Each SectionDef builds a DemoList, and selecting a row there makes a Demo view, which
 * picks its drawing method by title. The demo values live in static fields, so they outlast
 * closing the surface and can be read through the static properties. ItemIcons is a per-prefab
 * sprite cache that the Icons demo uses and that is cleared whenever the world resets.
 */
using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Ui.Rules;
using UnityEngine;

namespace Jalnolor.Ui.Kit
{
    /// <summary>The widget gallery - the one place every control the system has is shown side by side.</summary>
    /// <remarks>It is its own app rather than a hidden debug screen, and it never edits anything - pressing a button here shows the message and the notification
    /// exactly as it would anywhere else.</remarks>
    internal sealed class GalleryApp : ISurfaceApp
    {
        /// <summary>
        /// Shared by every Open call: it is created once and then reused, so the GalleryApp built
        /// in that first call is the only instance.
        /// </summary>
        private static Surface _surface;
        private readonly List<SectionDef> _sections;

        // A few live values so the demos can be poked at rather than only read.
        private static int _counter;
        /// <summary>
        /// Static, so a value set in a demo is still there after the gallery is closed and
        /// reopened; the starting values are what each demo shows first.
        /// </summary>
        private static bool _check = true;
        /// <summary>
        /// Index into the three Segmented options, and also the source of the auto Choice through
        /// _segment % 2. With the start value 1, Segmented shows "Only these" and Choice shows
        /// "Night only".
        /// </summary>
        private static int _segment = 1;
        /// <summary>
        /// Index into the seven Dropdown options, so 2 starts on "Swamp".
        /// </summary>
        private static int _dropdown = 2;
        /// <summary>
        /// Percentage from 0 to 100 that drives both the Slider and the Progress bar; the bar gets
        /// 40 / 100 = 0.4 and the text "40 of 100".
        /// </summary>
        private static float _slider = 40f;
        /// <summary>
        /// Passed to the Number control with the bounds 1 and 50.
        /// </summary>
        private static int _number = 12;
        private static string _text = "Hollowmere";
        /// <summary>
        /// The picker callback refills this list in place instead of replacing it, so the reference
        /// that PickedValue returns keeps showing the current choice.
        /// </summary>
        private static readonly List<string> Picked = new List<string> { "Wood", "Stone" };

        /// <summary>
        /// Makes the surface only when none exists yet, but calls Open on every call and returns
        /// the surface.
        /// </summary>
        internal static Surface Open()
        {
            if (_surface == null) _surface = Surface.Create(new GalleryApp());
            _surface.Open();
            return _surface;
        }

        /// <summary>
        /// Null until Open has been called for the first time.
        /// </summary>
        internal static Surface Current { get { return _surface; } }

        // The widgets' own state, readable from outside.
        internal static bool CheckValue { get { return _check; } }
        internal static int SegmentValue { get { return _segment; } }
        internal static float SliderValue { get { return _slider; } }
        internal static int NumberValue { get { return _number; } }
        internal static int CounterValue { get { return _counter; } }
        /// <summary>
        /// Returns the live list itself under a read-only type, not a copy, so later picks show up
        /// through it.
        /// </summary>
        internal static IReadOnlyList<string> PickedValue { get { return Picked; } }

        private GalleryApp()
        {
            // Order here sets the section order; the digits run 1 to 4, and the row names must
            // match the cases in Demo.Draw.
            _sections = new List<SectionDef>
            {
                Section("controls", "Controls", 1, "Buttons", "Choices", "Numbers", "Text entry"),
                Section("lists", "Lists", 2, "Long list", "Picker", "Empty"),
                Section("text", "Text", 3, "Labels", "Chips and badges", "Icons", "Warnings"),
                Section("feedback", "Feedback", 4, "Messages", "Dialogs", "Undo", "Pending"),
            };
        }

        /// <summary>
        /// The lambdas capture id and rows, so each call to List builds a fresh DemoList over the
        /// same array. The badge ignores the Draw and shows the row count, for example "4" for the
        /// Controls section.
        /// </summary>
        private static SectionDef Section(string id, string label, int digit, params string[] rows)
        {
            return new SectionDef
            {
                Id = id, Label = label, Digit = digit,
                List = () => new DemoList(id, rows),
                Badge = d => rows.Length.ToString(),
            };
        }

        public string Name { get { return "JalnolorGallery"; } }
        public LayoutMode Mode { get { return LayoutMode.Split; } }
        public IReadOnlyList<SectionDef> Sections { get { return _sections; } }

        public string Title(Draw d) { return "Widget gallery"; }
        public string Gone { get { return null; } }
        public double StaleSince { get { return -1; } }
        /// <summary>
        /// Right-aligned muted subtitle that takes 0.3 of the header row's width.
        /// </summary>
        public void Header(Draw d, Row row) { row.Label("Every control, every state", W.Fr(0.3f), Tone.Muted, null, TextAnchor.MiddleRight, 16); }
        public bool Valid(Draw d) { return true; }
        public void Opened() { }
        public void Closed() { }

        // ---- The left-hand list: one entry per demo -------------------------------------------------------------------

        private sealed class DemoList : ListView
        {
            private readonly string _section;
            private readonly string[] _rows;

            internal DemoList(string section, string[] rows) { _section = section; _rows = rows; }
            internal override string Title { get { return "Demos"; } }
            /// <summary>
            /// The section id is part of the key, so the four sections' lists stay apart even
            /// though all of them are titled "Demos".
            /// </summary>
            internal override string Key { get { return "Demos:" + _section; } }
            internal override Signal Watches { get { return Signal.None; } }

            internal override void Draw(Draw d, Pane pane)
            {
                foreach (string row in _rows)
                {
                    string key = row;
                    // The row name is the key, the selection value and the text. A row is marked
                    // selected when State.Selected equals it, and when TryListRow declines the
                    // row, nothing is drawn for it.
                    if (!pane.TryListRow(key, d.State.Selected == key, out Row r, () => d.Select(key))) continue;
                    r.Label(row, W.Fill, Tone.Body);
                }
            }

            /// <summary>
            /// The id joins section and row, for example "feedback/Pending", and LiveSeconds checks
            /// that suffix.
            /// </summary>
            internal override View DetailFor(Draw d, string key) { return new Demo(_section + "/" + key, key); }
            /// <summary>
            /// Gets its own key for each section and shows only an empty-state hint.
            /// </summary>
            internal override View Overview(Draw d) { return new Lambda("Choose a demo", "overview:" + _section, (dd, pane) => pane.Empty("Pick a demo on the left, or use ↑↓ and Enter.")); }
        }

        // ---- One demo -------------------------------------------------------------------------------------------------

        private sealed class Demo : View
        {
            private readonly string _id;
            private readonly string _title;

            internal Demo(string id, string title) { _id = id; _title = title; }
            internal override string Title { get { return _title; } }
            internal override string Key { get { return "Demo:" + _id; } }
            internal override Signal Watches { get { return Signal.None; } }
            /// <summary>
            /// Only the Pending demo, whose "sending…" label changes with time, gives a nonzero
            /// value (0.5); every other demo gives 0.
            /// </summary>
            internal override float LiveSeconds { get { return _id.EndsWith("Pending") ? 0.5f : 0f; } }

            internal override void Draw(Draw d, Pane pane)
            {
                // Works from the title, not the id, so the titles must match the row names
                // exactly; a title with no matching case draws nothing.
                switch (_title)
                {
                    case "Buttons": Buttons(d, pane); break;
                    case "Choices": Choices(pane); break;
                    case "Numbers": Numbers(pane); break;
                    case "Text entry": TextEntry(d, pane); break;
                    case "Long list": LongList(d, pane); break;
                    case "Picker": Picker(d, pane); break;
                    case "Empty": pane.Empty("Nothing here yet - an empty state says so plainly."); break;
                    case "Labels": Labels(pane); break;
                    case "Chips and badges": Chips(pane); break;
                    case "Icons": Icons(pane); break;
                    case "Warnings": Warnings(d, pane); break;
                    case "Messages": Messages(d, pane); break;
                    case "Dialogs": Dialogs(d, pane); break;
                    case "Undo": Undo(d, pane); break;
                    case "Pending": Pending(d, pane); break;
                }
            }

            // ---- Controls -------------------------------------------------------------------------------------------

            private static void Buttons(Draw d, Pane pane)
            {
                // Each demo row is drawn only when TryRow grants one, and the same pattern is used
                // throughout the demos.
                if (pane.TryRow(out Row looks, size: 1))
                {
                    looks.Caption("Looks");
                    looks.Button("Primary", W.Of(Size.M), () => d.Say("Primary pressed."));
                    looks.Button("Secondary", W.Of(Size.M), () => d.Say("Secondary pressed."), Look.Secondary);
                    looks.Button("Flat", W.Of(Size.M), () => d.Say("Flat pressed."), Look.Flat);
                }
                // Passing null as the action is how this row shows a button that can't be pressed.
                if (pane.TryRow(out Row off, size: 1)) { off.Caption("Disabled"); off.Button("Can't press", W.Of(Size.L), null, Look.Secondary, tip: "A disabled button says why in its tooltip."); }
                if (pane.TryRow(out Row confirm, size: 1))
                {
                    confirm.Caption("Two presses", "The first press arms it; a second within four seconds fires it.");
                    // The TwoPress confirmation shows ArmedLabel after the first press; Run only
                    // returns a Done result and changes nothing.
                    confirm.Danger("Delete", W.Of(Size.M), new Edit { Label = "Delete the demo thing", Confirm = Confirm.TwoPress, ArmedLabel = "Delete?", Run = () => Result.Done("Deleted (not really).") });
                }
                if (pane.TryRow(out Row dialog, size: 1))
                {
                    dialog.Caption("Dialog", "Things that cannot be taken back ask in a dialog, with Cancel focused.");
                    // Confirm.Dialog takes its title, text and button label from the Edit fields;
                    // Run again only reports a result.
                    dialog.Danger("Dismiss", W.Of(Size.M), new Edit { Label = "Dismiss Borin", Confirm = Confirm.Dialog, ConfirmTitle = "Dismiss Borin?",
                        ConfirmText = "Borin drops what he carries and leaves the Kolony.", ConfirmLabel = "Dismiss", Run = () => Result.Done("Borin was dismissed (not really).") });
                }
                if (pane.TryRow(out Row help, size: 1)) { help.Caption("Help"); help.Label("A '?' shows its help as a tooltip and in the message line.", W.Fill, Tone.Muted); help.Help("This is the help text for this row."); }
            }

            private static void Choices(Pane pane)
            {
                if (pane.TryRow(out Row check, size: 1))
                {
                    check.Caption("Check box");
                    // The setter writes back into _check, and the label follows the new value on
                    // the next draw.
                    check.Check(_check, v => _check = v, _check ? "On" : "Off", key: "check");
                }
                if (pane.TryRow(out Row checkOff, size: 1)) { checkOff.Caption("Disabled check"); checkOff.Check(true, null, "Can't change", enabled: false, tip: "Disabled controls stay readable."); }
                if (pane.TryRow(out Row seg, size: 1))
                {
                    seg.Caption("Segmented", "Up to four options side by side; ←→ change it.");
                    seg.Segmented(new[] { "Anything", "Only these", "All except" }, _segment, i => _segment = i, W.Fill, key: "seg");
                }
                if (pane.TryRow(out Row drop, size: 1))
                {
                    drop.Caption("Dropdown", "Up to ten options.");
                    drop.Dropdown(new[] { "Meadows", "Black Forest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands" }, _dropdown, i => _dropdown = i, W.Of(Size.XL), key: "drop");
                }
                if (pane.TryRow(out Row pick, size: 1))
                {
                    pick.Caption("Choice (auto)", "PickRules chooses the control by how many options there are.");
                    // Maps the three segment indexes onto two options: 0 gives Always, 1 gives
                    // Night only, 2 gives Always again. A pick here sets _segment to 0 or 1, which
                    // also moves the Segmented row above.
                    pick.Choice(new[] { "Always", "Night only" }, _segment % 2, i => _segment = i, W.Of(Size.XL), key: "auto");
                }
            }

            private static void Numbers(Pane pane)
            {
                if (pane.TryRow(out Row slider, size: 1))
                {
                    slider.Caption("Slider", "Drag, type the value, or ←→ (Shift ×10).");
                    // Range 0 to 100 with step 5; the formatter turns 40 into "40%".
                    slider.Slider(_slider, 0f, 100f, 5f, v => v.ToString("0") + "%", v => _slider = v, W.Fill, key: "slider");
                }
                if (pane.TryRow(out Row number, size: 1))
                {
                    number.Caption("Number", "Type it, or − and +.");
                    number.Number(_number, 1, 50, v => _number = v, key: "number");
                    number.Spacer(W.Fill);
                }
                if (pane.TryRow(out Row bar, size: 1))
                {
                    bar.Caption("Progress");
                    // The bar takes a 0 to 1 fraction, so the slider percent is divided by 100.
                    bar.Bar(_slider / 100f, string.Format("{0:0} of 100", _slider), W.Fill, Tone.Good);
                }
                if (pane.TryRow(out Row bar2, size: 1))
                {
                    bar2.Caption("Warning bar");
                    bar2.Bar(0.15f, "15% - low", W.Fill, Tone.Danger);
                }
            }

            private static void TextEntry(Draw d, Pane pane)
            {
                if (pane.TryRow(out Row name, size: 1))
                {
                    name.Caption("Name", "Committed on Enter, Tab or leaving the field - never on Escape.");
                    // The commit callback both stores the name and posts a Good message with it.
                    name.TextField(_text, v => { _text = v; d.Say("Renamed to " + v + ".", Tone.Good); }, W.Fill, "A name", key: "name");
                }
                if (pane.TryRow(out Row search, size: 1)) { search.Caption("Search", "The list follows the typing after a short pause."); search.Search(d.State, W.Fill, "Type to filter"); }

                // The demo list itself has no rows to show; filter a small list here so the search box has something to do.
                string query = d.State.Search ?? string.Empty;
                foreach (string item in new[] { "Wood", "Fine wood", "Core wood", "Stone", "Flint", "Resin", "Copper", "Tin" })
                {
                    // Case-insensitive substring match, so "wood" keeps Wood, Fine wood and Core
                    // wood; an empty query keeps all eight.
                    if (query.Length > 0 && item.IndexOf(query, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // The "w:" prefix keeps these keys apart from the search row's own.
                    if (pane.TryRow(out Row r, "w:" + item)) r.Label(item, W.Fill, Tone.Body);
                }
            }

            private static void LongList(Draw d, Pane pane)
            {
                for (int i = 1; i <= 40; i++)
                {
                    string key = "item" + i;
                    bool picked = d.State.Picked.Contains(key);
                    // The click toggles the pick: Remove returns false when the key is absent, and
                    // then it is added. The selected argument stays false, so the pick shows only
                    // through the picked flag.
                    if (!pane.TryListRow(key, false, out Row r, () => { if (!d.State.Picked.Remove(key)) d.State.Picked.Add(key); }, picked: picked)) continue;
                    r.Label("Row " + i, W.Of(Size.M), Tone.Body);
                    // Every third row is marked Starving, which gives rows 3, 6 up to 39: thirteen
                    // in all.
                    r.Label(i % 3 == 0 ? "Starving" : "Working", W.Of(Size.M), i % 3 == 0 ? Tone.Danger : Tone.Muted);
                    r.Label("A description that is quite long and gets shortened with an ellipsis when it does not fit", W.Fill, Tone.Muted);
                }
                // Set after the loop so that it counts the picks as they stand after this draw.
                pane.CountLabel = "40 rows, " + d.State.Picked.Count + " picked";
            }

            private static void Picker(Draw d, Pane pane)
            {
                if (pane.TryRow(out Row r, size: 1))
                {
                    r.Caption("Chosen");
                    // Chips are numbered from 1 and keyed by position, such as "p0" for the first.
                    for (int i = 0; i < Picked.Count; i++) r.Chip((i + 1) + ". " + Picked[i], Tone.Body, key: "p" + i);
                    r.Spacer(W.Fill);
                    // The callback clears Picked and refills it from the returned choice, keeping
                    // the same list object.
                    r.Button("Choose…", W.Of(Size.M), () => d.Open(new PickerView("Choose items", "gallery", Search, Describe, Picked, true, chosen => { Picked.Clear(); Picked.AddRange(chosen); })));
                }
            }

            /// <summary>
            /// An empty query returns all 18 items. Names longer than five characters are grouped
            /// as "Longer names", so Copper (6) lands there and Wood (4) under "Short names".
            /// </summary>
            private static List<Option> Search(string query)
            {
                List<Option> found = new List<Option>();
                foreach (string item in Items)
                {
                    if (query.Length > 0 && item.IndexOf(query, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                    found.Add(new Option(item, item, item.Length > 5 ? "Longer names" : "Short names", item));
                }
                return found;
            }

            /// <summary>
            /// Uses the id as both the identifier and the label.
            /// </summary>
            private static Option Describe(string id) { return new Option(id, id); }
            private static readonly string[] Items = { "Wood", "FineWood", "RoundLog", "Stone", "Flint", "Resin", "Copper", "Tin", "Bronze", "Iron", "Silver", "LeatherScraps", "DeerHide", "TrollHide", "Coal", "SurtlingCore", "GreydwarfEye", "BoneFragments" };

            // ---- Text -----------------------------------------------------------------------------------------------

            private static void Labels(Pane pane)
            {
                if (pane.TryRow(out Row cut, size: 1)) { cut.Caption("Shortened"); cut.Label("A very long name that will not fit in the space it was given, so it ends with an ellipsis", W.Fill, Tone.Body); }
                if (pane.TryRow(out Row tones, size: 1))
                {
                    tones.Caption("Tones");
                    tones.Label("Body", W.Of(Size.S), Tone.Body);
                    tones.Label("Muted", W.Of(Size.S), Tone.Muted);
                    tones.Label("Accent", W.Of(Size.S), Tone.Accent);
                    tones.Label("Good", W.Of(Size.S), Tone.Good);
                    tones.Label("Warn", W.Of(Size.S), Tone.Warn);
                    tones.Label("Danger", W.Of(Size.S), Tone.Danger);
                }
                pane.Section("A section heading");
                pane.Paragraph("A paragraph wraps onto as many lines as it is given, for the few places that need a sentence - a dialog, an empty state, a longer explanation.");
            }

            private static void Chips(Pane pane)
            {
                // The removable chip gets an empty action, so pressing its remove does nothing.
                if (pane.TryRow(out Row chips, size: 1)) { chips.Caption("Chips"); chips.Chip("Wood", Tone.Body); chips.Chip("Removable", Tone.Body, onRemove: () => { }); chips.Spacer(W.Fill); }
                if (pane.TryRow(out Row badges, size: 1)) { badges.Caption("Badges"); badges.Badge("3", Tone.Accent); badges.Badge("Paused", Tone.Muted); badges.Badge("Starving", Tone.Danger); badges.Spacer(W.Fill); }
            }

            private static void Icons(Pane pane)
            {
                foreach (string prefab in new[] { "Wood", "Stone", "Copper", "Bronze", "DeerHide", "Coal" })
                {
                    if (!pane.TryRow(out Row r, prefab)) continue;
                    // ItemIcons.For returns null before the object database exists or for an item
                    // with no icon.
                    r.Icon(ItemIcons.For(prefab), prefab);
                    r.Label(prefab, W.Fill, Tone.Body);
                }
            }

            private static void Warnings(Draw d, Pane pane)
            {
                // The first and third warnings carry an action button; the second only has text
                // and a tone.
                pane.Warning("Two villagers are starving.", Tone.Danger, "Show them", () => d.Say("Would open Villagers, filtered."));
                pane.Warning("Wood is waiting on a chest with room.", Tone.Accent);
                pane.Warning("Three beds have nobody.", Tone.Warn, "Assign", () => d.Say("Would open Beds."));
            }

            // ---- Feedback -------------------------------------------------------------------------------------------

            private static void Messages(Draw d, Pane pane)
            {
                if (pane.TryRow(out Row say, size: 1))
                {
                    say.Caption("Say");
                    say.Button("Body", W.Of(Size.S), () => d.Say("An ordinary message."), Look.Secondary);
                    say.Button("Good", W.Of(Size.S), () => d.Say("It worked.", Tone.Good), Look.Secondary);
                    say.Button("Warn", W.Of(Size.S), () => d.Say("Careful now.", Tone.Warn), Look.Secondary);
                    say.Button("Danger", W.Of(Size.S), () => d.Say("That was refused.", Tone.Danger), Look.Secondary);
                }
                if (pane.TryRow(out Row toast, size: 1)) { toast.Caption("Toast", "For news that arrives on its own."); toast.Button("Toast", W.Of(Size.M), () => d.Toast("The server confirmed the change.", Tone.Good), Look.Secondary); }
            }

            private static void Dialogs(Draw d, Pane pane)
            {
                if (pane.TryRow(out Row confirm, size: 1))
                {
                    confirm.Caption("Confirm");
                    confirm.Button("Ask", W.Of(Size.M), () => d.Confirm("Unregister the chest?", "Its settings are lost; the chest stays standing.", "Unregister", () => d.Say("Unregistered (not really)."), Look.Danger), Look.Secondary);
                }
                if (pane.TryRow(out Row prompt, size: 1))
                {
                    prompt.Caption("Prompt");
                    prompt.Button("Rename", W.Of(Size.M), () => d.Prompt("Rename", "A new name for the demo.", _text, v => { _text = v; d.Say("Renamed to " + v + ".", Tone.Good); }, "Rename"), Look.Secondary);
                    prompt.Label(_text, W.Fill, Tone.Muted);
                }
            }

            private static void Undo(Draw d, Pane pane)
            {
                if (pane.TryRow(out Row r, size: 1))
                {
                    r.Caption("Counter");
                    r.Label(_counter.ToString(), W.Of(Size.S), Tone.Body);
                    // Run and Undo mirror each other, so undoing after one Add returns the counter
                    // to its earlier value.
                    r.Button("Add one", W.Of(Size.M), () => d.Do(new Edit
                    {
                        Label = "Add one",
                        Run = () => { _counter++; return Result.Done("Added one."); },
                        Undo = () => { _counter--; return Result.Done("Took it back."); },
                    }));
                    r.Label("then Undo in the footer, or Ctrl+Z", W.Fill, Tone.Muted);
                }
            }

            /// <summary>
            /// Stays -1 until the first Send; it is static, so a second Send resets the two-second
            /// wait.
            /// </summary>
            private static float _sentAt = -1f;

            private static void Pending(Draw d, Pane pane)
            {
                if (pane.TryRow(out Row r, size: 1))
                {
                    r.Caption("Asked of the server", "Shows 'sending…' until it lands (here, after two seconds).");
                    r.Button("Send", W.Of(Size.M), () => d.Do(new Edit
                    {
                        Label = "Demo change",
                        Run = () => { _sentAt = Time.unscaledTime; return Result.Asked("Sent to the server."); },
                        Landed = () => Time.unscaledTime - _sentAt > 2f,
                    }));
                    // The pending lookup uses the label "Demo change", so it must match the Edit's
                    // Label exactly.
                    r.Label(d.Dispatch.IsPending("Demo change") ? "sending…" : "idle", W.Fill, Tone.Muted);
                }
            }
        }
    }

    /// <summary>Item icons for a prefab name, looked up once and kept - the lookup walks the prefab database, and a panel asks for many icons every second.</summary>
    /// <remarks>The cache is cleared with the world, so a later game in the same process never shows the last world's picture.</remarks>
    internal static class ItemIcons
    {
        /// <summary>
        /// Null results are stored too, so a prefab without an icon is not looked up again until
        /// the world resets.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        static ItemIcons()
        {
            // Registered in the static constructor, so the reset hook is set up once, before the
            // first lookup.
            WorldScoped.OnReset(Cache.Clear);
        }

        /// <summary>The first icon of a prefab's item, or none while Valheim has not loaded it.</summary>
        internal static Sprite For(string prefab)
        {
            // Returns early without caching while there is no object database, so an icon
            // requested before loading is looked up again later.
            if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) return null;
            if (Cache.TryGetValue(prefab, out Sprite found)) return found;

            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            // Any missing link in the chain from prefab to shared item data gives null instead of
            // an exception.
            Sprite[] icons = drop?.m_itemData?.m_shared?.m_icons;
            // An empty icon array is treated like a missing one.
            found = icons != null && icons.Length > 0 ? icons[0] : null;

            Cache[prefab] = found;
            return found;
        }
    }
}
