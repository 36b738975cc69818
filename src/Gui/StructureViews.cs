/*
 * Builds the Kolony window's structure pages: a filterable list of registered structures with
 * multi-pick, a list of nearby unregistered pieces grouped by place, a batch editor for several
 * picked structures of one kind, a card with one tab per role for a single structure, and small
 * cards for a nearby piece and one just sent to be registered. The list's ViewState carries the
 * filter, search, selection and pick set. Ticks and hotkeys go through Pick or PickAll and then
 * AfterPick, which opens the batch for two or more picks or selects a single one. Every change is
 * made through ColonyOperations, and the views only read records through GuiStructures and Find.
 * The nearby walk is cached per colony for two seconds in static fields, and Forget expires that
 * cache after any registering.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.GUI;
using Jalnolor;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui.Rules;
using Jalnolor.Jobs;
using Jalnolor.Party.Voyages;
using Jalnolor.Resources;
using Jalnolor.Ui;
using Jalnolor.Ui.Kit;
using Jalnolor.Ui.Rules;
using UnityEngine;

namespace Jalnolor.Gui
{
    /// <summary>
    /// Structures in the Kolony window: the ones the Kolony owns, and the ones nearby that
    /// could be made its own by registering.
    /// </summary>
    internal static class StructureViews
    {
        /// <summary>
        /// Role is used as an index into RoleNames through (int)role, so each member must keep a
        /// name at the same position there. Roles walks Enum.GetValues, so this declaration order
        /// is also the order of a card's tabs. About has no capability and is only appended as the
        /// last tab.
        /// </summary>
        internal enum Role { Storage, Tending, Crafting, Bed, Field, Flag, Boat, About }

        /// <summary>
        /// Each filter string is both the dropdown label and the value stored in the list state's
        /// Filter. Pinned, Draw and Shows compare the stored value against these constants, so
        /// changing a label's text also changes what is stored and matched.
        /// </summary>
        internal const string FilterAll = "All";
        internal const string FilterStorage = "Storage";
        internal const string FilterTending = "Tending";
        internal const string FilterCrafting = "Crafting";
        internal const string FilterBeds = "Beds";
        internal const string FilterFields = "Fields";
        internal const string FilterFlags = "Flags";
        internal const string FilterAreas = "Work areas";
        internal const string FilterProblems = "Problems";
        internal const string FilterPaused = "Paused";
        internal const string FilterNearby = "Nearby, not registered";
        /// <summary>
        /// The dropdown's choices, in display order. Pinned finds the current one by value with
        /// Array.IndexOf, so this array and the constants above must agree.
        /// </summary>
        private static readonly string[] Filters = { FilterAll, FilterStorage, FilterTending, FilterCrafting, FilterBeds, FilterFields, FilterAreas, FilterProblems, FilterPaused, FilterNearby };
        /// <summary>
        /// Indexed by (int)Role. The same strings are stored as the card's remembered tab and,
        /// lowercased, name the settled kind in the batch title.
        /// </summary>
        private static readonly string[] RoleNames = { "Storage", "Tending", "Crafting", "Bed", "Field", "Flag", "Boat", "About" };

        /// <summary>
        /// Key prefixes let one selection string stand for three things. A nearby piece is
        /// "nearby:" plus its ZDOID, a piece awaiting the server is "arriving:" plus its ZDOID, and
        /// an owned record without a persistent id is "id:" plus its id. DetailFor and NearbyPicked
        /// tell them apart by an ordinal prefix test.
        /// </summary>
        private const string NearbyPrefix = "nearby:";
        private const string ArrivingPrefix = "arriving:";
        private const string IdPrefix = "id:";

        /// <summary>
        /// Read afresh wherever it is used, so every view follows whichever Kolony the window is
        /// showing at that moment.
        /// </summary>
        private static Settlement Colony => KolonyApp.Subject;

        /// <summary>
        /// An owned record with a persistent id is keyed by that id alone, with no prefix. Any
        /// other owned record is keyed by "id:" followed by its ZDOID text. Find reverses both
        /// forms.
        /// </summary>
        internal static string KeyOf(StructureRecord record) => !string.IsNullOrEmpty(record.PersistentId) ? record.PersistentId : IdPrefix + record.Id;
        internal static string NearbyKey(ZDOID id) => NearbyPrefix + id;
        internal static string ArrivingKey(ZDOID id) => ArrivingPrefix + id;

        internal static StructureRecord Find(Settlement colony, string key)
        {
            // An invalid colony or an empty key finds nothing, so callers only have to handle a
            // null result.
            if (!colony.IsValid || string.IsNullOrEmpty(key)) return null;
            var owned = GuiStructures.Of(colony);
            if (key.StartsWith(IdPrefix, StringComparison.Ordinal))
                return KolonyPick.TryId(key.Substring(IdPrefix.Length), out var id) ? owned.Find(r => r.Id == id) : null;
            // Every other key is compared with PersistentId exactly as it is, so nearby: and
            // arriving: keys are only found here if a persistent id equals them.
            return owned.Find(r => r.PersistentId == key);
        }

        // --- Roles ---------------------------------------------------------------------------

        private static StructureCapability CapabilityOf(Role role)
        {
            // Maps each role to the one capability flag it stands for. About and any unlisted
            // value map to None, and Roles skips those.
            switch (role)
            {
                case Role.Storage: return StructureCapability.Storage;
                case Role.Tending: return StructureCapability.Processing;
                case Role.Crafting: return StructureCapability.Crafting;
                case Role.Bed: return StructureCapability.Rest;
                case Role.Field: return StructureCapability.Field;
                case Role.Flag: return StructureCapability.WorkArea;
                case Role.Boat: return StructureCapability.Boat;
                default: return StructureCapability.None;
            }
        }

        /// <summary>
        /// Lists the roles whose capability bit is set, in enum order. For example,
        /// Storage|WorkArea gives Storage, followed by Flag if the work-flag rule allows it.
        /// </summary>
        internal static List<Role> Roles(StructureCapability capabilities)
        {
            var roles = new List<Role>();
            // Masking to the seven flags the roles know keeps any other bits out of the onlyFlag
            // test below.
            capabilities &= StructureCapability.Storage | StructureCapability.Processing | StructureCapability.Rest
                | StructureCapability.WorkArea | StructureCapability.Crafting | StructureCapability.Field | StructureCapability.Boat;
            // True when a work area is all the piece is. The work-flag rule receives this together
            // with the WorkFlags gate to decide whether a Flag tab appears.
            bool onlyFlag = capabilities == StructureCapability.WorkArea;
            foreach (Role role in Enum.GetValues(typeof(Role)))
            {
                var capability = CapabilityOf(role);
                // Roles with no capability are skipped here, and so is any role whose bit is
                // clear.
                if (capability == StructureCapability.None || (capabilities & capability) == 0) continue;
                if (role == Role.Flag && !StructureRows.WorkAreaAspect(FeatureGates.WorkFlags, onlyFlag)) continue;
                roles.Add(role);
            }
            return roles;
        }

        internal static string RolesText(StructureCapability capabilities)
        {
            var names = new List<string>();
            foreach (var role in Roles(capabilities)) names.Add(RoleNames[(int)role]);
            // Gives "-" when no role survives, for example for a piece whose only capability is a
            // gated-out work area. Several roles are joined with " · ".
            return names.Count == 0 ? "-" : string.Join(" · ", names.ToArray());
        }

        internal static string RoleName(Role role) => RoleNames[(int)role];

        /// <summary>
        /// Gives one line about a record seen through one role. Crafting and Field read "none" for
        /// an empty list, the single item's or crop's label for one entry, and a count for more.
        /// For example, three sowing orders read "3 crops". About and any unlisted role give an
        /// empty string.
        /// </summary>
        internal static string Summary(StructureRecord record, Role role)
        {
            var settings = record.Settings;
            switch (role)
            {
                case Role.Storage:
                    // In Only mode an empty accept list means the chest takes nothing. In Except
                    // mode an empty exclude list means it takes anything. The empty fallback
                    // passed to Picks.Summary lets the length test tell an empty list apart.
                    if (settings.StorageMode == StorageFilterMode.Only)
                    {
                        string only = Picks.Summary(null, settings.AcceptsKinds, string.Empty);
                        return only.Length == 0 ? "holds nothing yet" : "only " + only;
                    }
                    if (settings.StorageMode == StorageFilterMode.Except)
                    {
                        string except = Picks.Summary(null, settings.ExcludesKinds, string.Empty);
                        return except.Length == 0 ? "anything" : "all but " + except;
                    }
                    return "anything";
                case Role.Tending:
                    // Fire is tested before cooking station, so a prefab that counts as both reads
                    // "kept lit by Tend" here.
                    return ProcessingOptions.IsFire(record.Prefab) ? "kept lit by Tend"
                        : ProcessingOptions.IsCookingStation(record.Prefab) ? "cooked at by Make" : "worked by Tend";
                case Role.Crafting:
                    return settings.Orders.Count == 0 ? "no orders"
                        : settings.Orders.Count == 1 ? ItemCatalogue.Label(settings.Orders[0].Item) : settings.Orders.Count + " orders";
                case Role.Bed:
                    return settings.HasSleeper ? VillagerRoster.Name(settings.Sleeper) : "nobody";
                case Role.Field:
                    return settings.Sowing.Count == 0 ? "grows nothing"
                        : settings.Sowing.Count == 1 ? Card.CropName(settings.Sowing[0].Plant) : settings.Sowing.Count + " crops";
                case Role.Flag:
                    return "a place villagers work";
                case Role.Boat:
                    return BoatStatus(record.Id);
                default:
                    return string.Empty;
            }
        }

        private static string BoatStatus(ZDOID boat)
        {
            // "out of sight" when no ZDO is known for the boat. Otherwise the voyage status is
            // shown, with " - home: name" added when a home mooring is found.
            var zdo = Records.Zdo(boat);
            if (zdo == null) return "out of sight";
            // The home is looked up in the state of the Kolony the ZDO names as owner, not in the
            // window's colony. An invalid owner leaves the home null and the suffix empty.
            var owner = KolonyPick.OwnerOf(zdo);
            var home = owner.IsValid ? Moorings.HomeOf(owner.State, zdo) : null;
            return Party.Voyages.Voyages.Status(zdo) + (home != null ? " - home: " + home.Name : string.Empty);
        }

        private static string StatusText(StructureStatus status)
        {
            // Only NotFound and OutOfReach produce text. Ready and any other status give an empty
            // string, which Subtitle and the list rely on to show nothing.
            switch (status)
            {
                case StructureStatus.NotFound: return "not found";
                case StructureStatus.OutOfReach: return "out of reach";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Only ever asked about statuses other than Ready. NotFound is danger, and any other
        /// status is a warning.
        /// </summary>
        private static Tone StatusTone(StructureStatus status) => status == StructureStatus.NotFound ? Tone.Danger : Tone.Warn;

        // --- The structures list ---------------------------------------------------------

        internal sealed class List : ListView
        {
            /// <summary>
            /// The registered-structures list. Watching jobs, structures and villagers makes it
            /// redraw when any of those signal a change. Multi-select allows the pick set that
            /// feeds the batch view.
            /// </summary>
            internal override string Title => "Structures";
            internal override string Key => "Structures";
            internal override Signal Watches => Signal.Jobs | Signal.Structures | Signal.Villagers;
            /// <summary>
            /// Two pinned rows, matching the "top" and "filter" rows Pinned draws.
            /// </summary>
            internal override int PinnedRows => 2;
            internal override bool MultiSelect => true;

            internal override void Pinned(Draw d, Pane pane)
            {
                // In nearby mode the top row changes meaning: the search placeholder, and the
                // register button's label and action.
                bool nearby = d.State.Filter == FilterNearby;
                if (pane.Pinned(out var top, "top"))
                {
                    top.Search(d.State, W.Fill, nearby ? "Search nearby" : "Search structures");
                    // Only nearby keys are counted, so picks of owned structures never turn the
                    // button into "Register N picked".
                    int picked = nearby ? NearbyPicked(d).Count : 0;
                    if (picked > 0) top.Button("Register " + picked + " picked", W.Of(Size.XL), () => RegisterPicked(d, StructureViews.Colony),
                        Look.Primary, true, "Register every one ticked (Enter)", "register");
                    // While the nearby list is showing, + Register has nothing more to do.
                    else top.Button("+ Register", W.Of(Size.M), nearby ? (Action)null : () => ShowNearby(d),
                        Look.Primary, true, "Show what is nearby and not registered yet (Ctrl+N)", "register");
                    if (FeatureGates.WorkFlags)
                        top.Button("+ Work area", W.Of(Size.L), () => WorkAreaViews.BeginNew(StructureViews.Colony),
                            Look.Secondary, true, "Draw ground for the Kolony to work on the map: click its centre, [ and ] for its reach", "area");
                }
                if (pane.Pinned(out var setup, "filter"))
                {
                    // An empty filter counts as All. A stored value that is not in Filters gives
                    // -1, which is clamped to 0 so the dropdown shows All.
                    int active = Array.IndexOf(Filters, string.IsNullOrEmpty(d.State.Filter) ? FilterAll : d.State.Filter);
                    setup.Caption("Show", null);
                    // Choosing a filter also resets the page to 0, so a later page of the old
                    // filter is never shown with the new one.
                    setup.Dropdown(Filters, Math.Max(0, active), i => { d.State.Filter = Filters[i]; d.State.Page = 0; }, W.Fill, true, null, "filter");
                }
                // Bound on every draw, so Ctrl+N opens the nearby list whatever the current filter
                // is.
                d.Hotkey(KeyCode.N, () => ShowNearby(d), true, "register");
            }

            private static void ShowNearby(Draw d)
            {
                // The cache is expired first so the nearby list is walked fresh. Picks are cleared
                // because owned-structure keys and nearby keys must not mix in one pick set.
                StructureViews.Forget();
                d.State.Picked.Clear();
                d.State.Filter = FilterNearby;
                d.State.Page = 0;
                d.Refresh();
            }

            /// <summary>
            /// The nearby, work-area and field filters hand the pane to other drawers and return
            /// before any pick handling. Every other filter lists owned records here.
            /// </summary>
            internal override void Draw(Draw d, Pane pane)
            {
                var colony = StructureViews.Colony;
                if (d.State.Filter == FilterNearby) { DrawNearby(d, pane, colony); return; }
                // Work areas and fields have lists of their own.
                if (d.State.Filter == FilterAreas) { WorkAreaViews.DrawList(d, pane, colony); return; }
                if (d.State.Filter == FilterFields) { WorkAreaViews.DrawFieldList(d, pane, colony); return; }
                var records = GuiStructures.Of(colony);
                // Picks made out in the world (Ctrl+Shift+\) are taken in here.
                if (StructurePicks.TakeHanded(colony, d.State.Picked)) AfterPick(d);
                int shown = 0;
                var shownKeys = new List<string>();
                foreach (var record in records)
                {
                    var status = record.StatusIn(colony);
                    if (!Shows(d.State.Filter, record, status)) continue;
                    string used = RolesText(record.Capabilities);
                    // Search matches the name and the roles text, so typing "Bed" finds every bed
                    // even when it is named differently.
                    if (!Picks.Match(d.State.Search, record.Name, used)) continue;
                    shown++;
                    string key = KeyOf(record);
                    // Counted and added to shownKeys before TryListRow, so a row the pane declines
                    // to draw still counts as shown. Space and Ctrl+A therefore act on every
                    // matched row, not only the drawn ones.
                    shownKeys.Add(key);
                    bool mine = d.State.Picked.Contains(key);
                    if (!pane.TryListRow(key, d.State.Selected == key, out var row,
                        () => d.Select(key), mine, null)) continue;
                    // Ticking goes through Pick, so the one-kind rule and the size limit apply to
                    // the checkbox as well as to the hotkeys.
                    row.Check(mine, on => Pick(d, colony, key, on), null, true,
                        "Pick several of one kind to change them together (Space; Ctrl+A all shown)", "pick");
                    row.Label(record.Name, W.Fill);
                    row.Label(used, W.Fr(0.34f), Tone.Muted);
                    // A problem status takes the slot before paused, so a paused structure that is
                    // out of reach shows only "out of reach".
                    if (status != StructureStatus.Ready)
                        row.Label(StatusText(status), W.Of(Size.M), StatusTone(status));
                    else if (!record.Settings.InService)
                        row.Label("paused", W.Of(Size.M), Tone.Muted, "Villagers leave it alone until it is resumed");
                }
                // Space toggles the pick on the selected row.
                d.Hotkey(KeyCode.Space, () =>
                {
                    string sel = d.State.Selected;
                    // Acts only when the selected key is among this draw's shown rows, so a
                    // selection hidden by the filter or search is left alone.
                    if (sel != null && shownKeys.Contains(sel)) Pick(d, colony, sel, !d.State.Picked.Contains(sel));
                }, false, "pick");
                // Ctrl+A picks every structure shown, or clears them when all are picked.
                d.Hotkey(KeyCode.A, () => PickAll(d, colony, shownKeys), true, "pick all");
                // An empty Kolony and a search with no hits get different messages, so the first
                // one can point at + Register.
                if (records.Count == 0)
                    pane.Empty("Nothing registered yet - + Register shows what is nearby.");
                else if (shown == 0)
                    pane.Empty("No structure matches.");
                // For example, 12 registered with 3 matching gives "3 of 12". When nothing is
                // filtered out it reads "12 structures".
                pane.CountLabel = shown == records.Count ? records.Count + " structures" : shown + " of " + records.Count;
            }

            // --- Nearby, not registered ----------------------------------------------------

            private static void DrawNearby(Draw d, Pane pane, Settlement colony)
            {
                // Without a valid colony there is no hearth to measure the reach from, so only a
                // hint is shown.
                if (!colony.IsValid)
                {
                    pane.Empty("Go to the Kolony, or one of its work areas, to see what could be registered there.");
                    return;
                }
                var nearby = NearbyList(colony);
                // The hearth circle is listed first so PlaceOf can name it "Kolony". Each work
                // area's own circle comes from areaRecords.
                var areas = new List<(float x, float z, float radius)>
                {
                    // The hearth's own reach counts as the Kolony's, not as "elsewhere in reach".
                    (colony.Where.x, colony.Where.z, colony.Radius),
                };
                var areaRecords = WorkAreas.Areas(colony.State);

                var grouped = new List<(string place, int order, StructureRecord record)>();
                foreach (var record in nearby)
                {
                    var zdo = Records.Zdo(record.Id);
                    // A piece with no ZDO is placed at the hearth's position, so it is grouped as
                    // if it stood there.
                    var pos = zdo != null ? zdo.GetPosition() : colony.Where;
                    string place = WorkAreaRules.PlaceOf(pos.x, pos.z, areas, areaRecords);
                    // The Kolony sorts first (0), each work area by its position in areaRecords (1
                    // + index), and an empty place last (int.MaxValue). For example, with work
                    // areas A then B, a piece in B gets order 2.
                    int order = place == "Kolony" ? 0 : place.Length == 0 ? int.MaxValue : 1 + areaRecords.FindIndex(a => a.Name == place);
                    grouped.Add((place.Length == 0 ? "Elsewhere in reach" : place, order, record));
                }
                // Ties within a place are broken by name, ignoring case, so each group reads
                // alphabetically.
                grouped.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : string.Compare(a.record.Name, b.record.Name, StringComparison.OrdinalIgnoreCase));

                int shown = 0;
                string seen = null;
                var shownKeys = new List<string>();
                foreach (var (place, _, record) in grouped)
                {
                    string used = RolesText(record.Capabilities);
                    // Here the search also matches the prefab and the place name, so typing a work
                    // area's name lists everything in it.
                    if (!Picks.Match(d.State.Search, record.Name, used, record.Prefab, place)) continue;
                    shown++;
                    // A section header is written whenever the place changes. This relies on the
                    // sort keeping each place together. A place with no matching piece gets no
                    // header.
                    if (place != seen) { seen = place; pane.Section(place); }
                    string key = NearbyKey(record.Id);
                    shownKeys.Add(key);
                    bool mine = d.State.Picked.Contains(key);
                    if (!pane.TryListRow(key, d.State.Selected == key, out var row,
                        () => d.Select(key), mine, null)) continue;
                    // Nearby ticks go through PickNearby, which applies no kind or count rule. Any
                    // mix of nearby pieces can be registered together.
                    row.Check(mine, on => PickNearby(d, key, on), null, true,
                        "Tick several, then Register picked (Space; Ctrl+A all shown)", "pick");
                    row.Label(record.Name, W.Fill);
                    row.Label(used, W.Fr(0.30f), Tone.Muted);
                }
                d.Hotkey(KeyCode.Space, () =>
                {
                    string sel = d.State.Selected;
                    if (sel != null && shownKeys.Contains(sel)) PickNearby(d, sel, !d.State.Picked.Contains(sel));
                }, false, "pick");
                d.Hotkey(KeyCode.A, () =>
                {
                    // With every shown key already picked, Ctrl+A unpicks them all. Otherwise it
                    // picks all of them. An empty list counts as all picked and changes nothing.
                    bool all = shownKeys.TrueForAll(k => d.State.Picked.Contains(k));
                    foreach (var k in shownKeys) PickNearby(d, k, !all);
                }, true, "pick all");
                // Enter registers what is ticked.
                if (NearbyPicked(d).Count > 0) d.Hotkey(KeyCode.Return, () => RegisterPicked(d, colony), false, "register picked");
                if (shown == 0)
                {
                    // The reach note follows, so an empty list comes with how far the Kolony
                    // reaches.
                    pane.Empty(nearby.Count == 0 ? "Nothing nearby left to register." : "Nothing nearby matches.");
                    pane.Paragraph(Reach(colony), 2, Tone.Muted, "reach");
                }
                // For example, 9 nearby with 4 matching gives "4 of 9 nearby".
                pane.CountLabel = shown == nearby.Count ? nearby.Count + " nearby" : shown + " of " + nearby.Count + " nearby";
            }

            private static List<ZDOID> NearbyPicked(Draw d)
            {
                var ids = new List<ZDOID>();
                foreach (var key in d.State.Picked)
                    if (key.StartsWith(NearbyPrefix, StringComparison.Ordinal) && KolonyPick.TryId(key.Substring(NearbyPrefix.Length), out var id)) ids.Add(id);
                return ids;
            }

            private static void PickNearby(Draw d, string key, bool on)
            {
                // Unlike Pick, this never opens the batch view; nearby picks only feed Register
                // picked.
                if (on) d.State.Picked.Add(key); else d.State.Picked.Remove(key);
                d.Refresh();
            }

            private static void RegisterPicked(Draw d, Settlement colony)
            {
                // Tallies successes and failures over all ticked pieces. Only the first refusal's
                // explanation is kept, through ??=.
                int done = 0, not = 0;
                string why = null;
                foreach (var id in NearbyPicked(d))
                {
                    var instance = Records.Instance(id);
                    // A piece that is no longer instantiated counts as a failure with no reason.
                    // If every failure is of this kind, the message ends "it is no longer here".
                    if (instance == null) { not++; continue; }
                    string name = StructureRegistry.DisplayName(instance);
                    var outcome = ColonyOperations.Register(colony, instance);
                    // Registered, Moved, AlreadyHere and Asked all count as done. Register below
                    // uses the same set.
                    bool ok = outcome == RegisterOutcome.Registered || outcome == RegisterOutcome.Moved
                        || outcome == RegisterOutcome.AlreadyHere || outcome == RegisterOutcome.Asked;
                    if (ok) done++;
                    else { not++; why ??= ColonyOperations.Explain(outcome, name, colony.State.Label); }
                }
                // Picks are cleared and the cache expired, so the next draw walks again and
                // registered pieces drop off the nearby list.
                d.State.Picked.Clear();
                StructureViews.Forget();
                // For example, 5 ticked with 1 refused gives "Registered 4; 1 could not be -
                // <reason>" in the warning tone. With no failures it names the Kolony's label in
                // the good tone.
                d.Say(not == 0 ? "Registered " + done + " to " + colony.State.Label + "."
                    : "Registered " + done + "; " + not + " could not be - " + (why ?? "it is no longer here"),
                    not == 0 ? Tone.Good : Tone.Warn);
                d.Refresh();
            }

            internal override View DetailFor(Draw d, string key)
            {
                // Work-area keys are tested first and the owned-record card comes last, so a key
                // matched by one of the earlier tests never reaches Card. A prefixed key whose id
                // does not parse gives no view.
                if (WorkAreaViews.IsKey(key)) return new WorkAreaViews.Card(key);
                if (key.StartsWith(NearbyPrefix, StringComparison.Ordinal))
                    return KolonyPick.TryId(key.Substring(NearbyPrefix.Length), out var id) ? new NearbyCard(id) as View : null;
                if (key.StartsWith(ArrivingPrefix, StringComparison.Ordinal))
                    return KolonyPick.TryId(key.Substring(ArrivingPrefix.Length), out var id) ? new Arriving(id) as View : null;
                return new Card(key);
            }

            /// <summary>
            /// A text-only view with the introduction and the reach note for the current Kolony.
            /// </summary>
            internal override View Overview(Draw d) => new Lambda(Title, "StructuresOverview", (dd, pane) =>
            {
                pane.Paragraph("Structures are the pieces the Kolony uses: chests it stores in, stations it tends, benches it crafts at, beds, fields and flags. " +
                               "Choose one to set it up, or + Register to add what is nearby.", 3, Tone.Muted);
                pane.Paragraph(Reach(StructureViews.Colony), 2, Tone.Muted, "reach");
            });
        }

        // --- A batch of the same kind ----------------------------------------------------

        // Changes made the same way on every picked structure of one kind. The list goes back
        // when the picks are cleared.
        internal sealed class Batch : View
        {
            /// <summary>
            /// The list's own ViewState, not a copy: the batch reads its Picked set on every call,
            /// so ticking on the list changes what the batch edits.
            /// </summary>
            private readonly ViewState _list;
            internal Batch(ViewState list) => _list = list;

            internal override string Key => "StructureBatch";
            internal override Signal Watches => Signal.Structures | Signal.Stock;
            /// <summary>
            /// Stays valid only while more than one pick remains. Clearing down to one or none
            /// invalidates it.
            /// </summary>
            internal override bool Valid(Draw d) => _list.Picked.Count > 1;
            /// <summary>
            /// The settled kind's number indexes RoleNames, so kinds are treated as Role values.
            /// For example, three chests read "3 storage picked". With no settled kind (-1) the
            /// word is "structures".
            /// </summary>
            internal override string Title => _list.Picked.Count + " " + (SetKind(StructureViews.Colony, _list) is int k && k >= 0 ? RoleNames[k].ToLowerInvariant() : "structures") + " picked";
            internal override string Subtitle(Draw d) => "Whatever is set here is set on every one of them.";

            internal override void Draw(Draw d, Pane pane)
            {
                var colony = StructureViews.Colony;
                var records = new List<StructureRecord>();
                // Keys that no longer resolve are dropped, so a structure unregistered meanwhile
                // is left out of every change below.
                foreach (var key in _list.Picked)
                    if (Find(colony, key) is StructureRecord r) records.Add(r);
                // With fewer than two live records no batch setting is drawn, only a hint.
                if (records.Count < 2) { pane.Empty("Pick two or more of one kind on the list - or Ctrl+Shift+\\ out in the world - to change them together."); return; }
                var ids = new List<ZDOID>();
                var names = new List<string>();
                // ids and names are built in the same order as records.
                foreach (var r in records) { ids.Add(r.Id); names.Add(r.Name); }
                if (pane.TryRow(out var picked, "who", 1))
                {
                    picked.Caption("Picked", null);
                    // Names are fitted into 440 px of bold 16-point text. The rest is folded into
                    // "+{0} more".
                    picked.Label(FitRules.AsManyAsFit(names, 440f, TextMeasure.For(d.Theme.Bold, 16), ", ", "+{0} more"), W.Fill);
                }

                if (pane.TryRow(out var pause, "use", 1))
                {
                    pause.Caption("In use", null);
                    // Same gives 0 when every one is in use, 1 when every one is paused, and -1
                    // for a mix, which leaves neither segment lit. A choice is written to every
                    // picked id.
                    pause.Segmented(InUse, Same(records, r => r.Settings.InService ? 0 : 1), i => All(d, colony, ids,
                        (r, s) => s.InService = i == 0, i == 0 ? "back in use" : "paused"), W.Fill, true, null, "inuse");
                }

                // The settled kind is cast to Role. Only Storage, Tending and Crafting have
                // sections of their own here.
                switch ((Role)SetKind(colony, _list)!)
                {
                    case Role.Storage:
                        DrawStorage(d, pane, colony, records, ids);
                        break;

                    case Role.Tending:
                        if (FeatureGates.Locked(Locked.Tend)) LockedViews.Banner(pane, Locked.Tend);
                        // Drawn read-only under the Tend lock. The flag is reset straight after so
                        // the Clear row below stays usable.
                        pane.ReadOnly = FeatureGates.Locked(Locked.Tend);
                        DrawTending(d, pane, colony, records, ids);
                        pane.ReadOnly = false;
                        break;

                    case Role.Crafting:
                        pane.Paragraph("What to make, mending and parts are set on a Make job now; benches only need to be registered and in use.", 2, Tone.Muted, "crafting");
                        break;

                    default:
                        // A mix of kinds has no setting the same way on all of them; in-use/paused
                        // is the one change that always applies, and Beds, Fields and Flags keep
                        // their pages per structure.
                        pane.Paragraph("Beyond in use or paused, these have nothing that is set the same way on all of them.", 2, Tone.Muted, "none");
                        break;
                }

                if (pane.TryRow(out var clear, "clear", 1))
                {
                    clear.Spacer(W.Fill);
                    // Clearing the list's picks makes Valid false, and Back leaves the batch.
                    clear.Button("Clear the picks", W.Of(Size.L), () => { _list.Picked.Clear(); d.Back(); }, Look.Flat, true, null, "clear");
                }
            }

            // --- Storage and processing as filters ----------------------------------------

            private static void DrawStorage(Draw d, Pane pane, Settlement colony, List<StructureRecord> records, List<ZDOID> ids)
            {
                // The mode segmented maps Anything to 0, Only these to 1 and All except to 2. Both
                // category lists are always drawn in a batch, unlike the single card, which hides
                // an unused empty list.
                pane.Section("Storage");
                if (pane.TryRow(out var modeRow, "mode", 1))
                {
                    modeRow.Caption("Holds", "Filters by item or whole type. Villagers file matching things here and tidy mismatches away.");
                    modeRow.Segmented(HoldModes, Same(records, r => r.Settings.StorageMode == StorageFilterMode.Only ? 1 : r.Settings.StorageMode == StorageFilterMode.Except ? 2 : 0),
                        i => All(d, colony, ids, (r, s) => s.StorageMode = i == 1 ? StorageFilterMode.Only : i == 2 ? StorageFilterMode.Except : StorageFilterMode.Anything,
                            "hold " + HoldModes[i].ToLowerInvariant()),
                        W.Fill, true, null, "mode");
                }
                ListRow(d, pane, colony, records, ids, true);
                ListRow(d, pane, colony, records, ids, false);
            }

            private static void ListRow(Draw d, Pane pane, Settlement colony, List<StructureRecord> records, List<ZDOID> ids, bool accepts)
            {
                if (!pane.TryRow(out var row, accepts ? "accepts" : "excludes", 1)) return;
                // The first record's list is the one shown and the one the picker starts with when
                // all the records agree.
                var kinds = accepts ? records[0].Settings.AcceptsKinds : records[0].Settings.ExcludesKinds;
                // Agreement is by membership, not order, so [1,2] and [2,1] count as the same.
                bool same = records.TrueForAll(r => SameList(accepts ? r.Settings.AcceptsKinds : r.Settings.ExcludesKinds, kinds));
                row.Caption(accepts ? "Only these" : "All except", accepts
                    ? "Filters by item or whole type. Villagers file matching things here and tidy mismatches away."
                    : "The opposite filter: this chest refuses these, and anything already inside is carried elsewhere.");
                // When the lists differ, "differs between them" is shown. The picker then starts
                // empty, and confirming replaces every record's list with the choice.
                row.Label(same ? Picks.Summary(null, kinds, "no categories") : "differs between them", W.Fill, same ? Tone.Body : Tone.Muted);
                row.Button("Set for all ›", W.Of(Size.L), () => d.Open(CategoriesPicker(
                    accepts ? "Categories that belong in all of them" : "Categories that never belong in any of them",
                    accepts ? BatchAccepts : BatchExcludes, same ? kinds : new List<int>(),
                    chosen => All(d, colony, ids, (r, s) =>
                    {
                        // Each record is given its own copy of the chosen list, so no two records
                        // end up holding the same list object.
                        if (accepts) s.AcceptsKinds = new List<int>(chosen); else s.ExcludesKinds = new List<int>(chosen);
                    }, accepts ? "set what they hold" : "set what they never hold"))), Look.Secondary, true, null, "change");
            }

            /// <summary>
            /// Shared by the batch and the single card. The picker starts from the current kinds
            /// merged with no prefabs. On confirm, the picks are split into prefabs and kinds and
            /// only the kinds are handed on, so only categories are saved. The filter starts at
            /// All.
            /// </summary>
            internal static PickerView CategoriesPicker(string title, string key, List<int> chosen, Action<List<int>> set) =>
                new PickerView(title, key, Picks.Categories, Picks.Describe, KindOptions.Merged(null, chosen), true, picked =>
                {
                    KindOptions.Split(picked, out var prefabs, out var kinds);
                    set(kinds);
                }, null, true, StructureViews.FilterAll);

            // --- Tending ------------------------------------------------------------------

            private static void DrawTending(Draw d, Pane pane, Settlement colony, List<StructureRecord> records, List<ZDOID> ids)
            {
                // Tending stations have nothing set per station, so the batch only explains where
                // their work is listed.
                pane.Section("Tending");
                pane.Paragraph("What they make is listed on a Tend job (a grill's or oven's on a Make job, with Also cook); fires are kept lit by a Tend job's Keep fires lit. " +
                               "Stations only need to be registered and in use - their fuel is brought as they work.", 2, Tone.Muted, "tending");
            }

            // --- Reusable bits -------------------------------------------------------------

            /// <summary>The shared value when every member agrees on one, else -1 so the segmented
            /// shows no pick.</summary>
            private static int Same(List<StructureRecord> records, Func<StructureRecord, int> of)
            {
                // Reads records[0], so at least one record is required. Draw returns before this
                // point with fewer than two.
                int first = of(records[0]);
                return records.TrueForAll(r => of(r) == first) ? first : -1;
            }

            private static bool SameList<T>(List<T> a, List<T> b)
            {
                // Different counts are different lists. Otherwise each value of a is looked up in
                // b.
                if (a.Count != b.Count) return false;
                foreach (var v in a) if (!b.Contains(v)) return false;
                return true;
            }

            private static void All(Draw d, Settlement colony, List<ZDOID> ids, Action<StructureRecord, StructureSettings> change, string what)
            {
                // EditSettings reports how many records it changed. For example, 3 gives "3 of
                // them: paused." in the good tone, and 0 gives a warning.
                int done = ColonyOperations.EditSettings(colony, ids, change);
                d.Say(done == 0 ? "Nothing was changed." : done + " of them: " + what + ".", done == 0 ? Tone.Warn : Tone.Good);
            }

            /// <summary>
            /// The indices match Same's mapping: 0 means in use, 1 means paused.
            /// </summary>
            private static readonly string[] InUse = { "In use", "Paused" };
            /// <summary>
            /// The order matches the mode mapping in DrawStorage: 0 Anything, 1 Only these, 2 All
            /// except.
            /// </summary>
            private static readonly string[] HoldModes = { "Anything", "Only these", "All except" };
            private const string BatchAccepts = "batchaccepts";
            private const string BatchExcludes = "batchexcludes";
        }


        // --- One structure ------------------------------------------------------------------

        internal sealed class Card : View
        {
            /// <summary>
            /// The list key from KeyOf. The card re-finds its record through it on every call, and
            /// Valid turns false once it no longer resolves.
            /// </summary>
            private readonly string _key;
            private static readonly string[] Modes = { "Anything", "Only these", "All except" };
            private const int InlineInputs = 10;

            internal Card(string key) => _key = key;

            /// <summary>
            /// Falls back to "Structure" once the record is gone.
            /// </summary>
            internal override string Title => Find(StructureViews.Colony, _key)?.Name ?? "Structure";
            internal override string Key => "Structure:" + _key;
            internal override Signal Watches => Signal.Jobs | Signal.Structures | Signal.Stock | Signal.Villagers;
            internal override int PinnedRows => 1;

            internal override bool Valid(Draw d) => Find(StructureViews.Colony, _key) != null;

            internal override string Subtitle(Draw d)
            {
                var record = Find(StructureViews.Colony, _key);
                if (record == null) return null;
                string status = StatusText(record.StatusIn(StructureViews.Colony));
                // Roles text, with " - " and the problem added only when StatusText gives one.
                return RolesText(record.Capabilities) + (status.Length > 0 ? " - " + status : string.Empty);
            }

            private static List<Role> Tabs(StructureRecord record)
            {
                // Roles always returns a fresh list, so appending About here does not change any
                // other caller's list. With About appended, tabs is never empty and tabs[0] is
                // always safe.
                var tabs = Roles(record.Capabilities);
                tabs.Add(Role.About);
                return tabs;
            }

            private static Role Current(Draw d, List<Role> tabs)
            {
                // The tab is remembered by its name under "tab" in the view state. A name this
                // record has no tab for falls back to the first tab. For example, "Bed" remembered
                // on a chest opens Storage.
                string remembered = d.State.Get("tab", null);
                foreach (var role in tabs) if (RoleNames[(int)role] == remembered) return role;
                return tabs[0];
            }

            internal override void Pinned(Draw d, Pane pane)
            {
                var record = Find(StructureViews.Colony, _key);
                // Nothing is pinned once the record is gone.
                if (record == null || !pane.Pinned(out var tabs, "tabs")) return;
                var modes = Tabs(record);
                var names = new string[modes.Count];
                for (int i = 0; i < modes.Count; i++) names[i] = RoleNames[(int)modes[i]];
                tabs.Segmented(names, modes.IndexOf(Current(d, modes)),
                    i => { d.State.Set("tab", names[i]); d.State.Page = 0; }, W.Fill, true, null, "tabs");
                var colony = StructureViews.Colony;
                bool pausedNow = !record.Settings.InService;
                tabs.Check(pausedNow, on => SetPaused(d, colony, record, on),
                    null, true, "Paused: villagers leave it alone. Everything it was told is kept for when it is resumed.", "paused");
                tabs.Label(FilterPaused, W.Of(Size.S), pausedNow ? Tone.Warn : Tone.Muted,
                    "Paused: villagers leave it alone. Everything it was told is kept for when it is resumed.");
            }

            private static void SetPaused(Draw d, Settlement colony, StructureRecord record, bool paused)
            {
                // Paused is stored as the inverse, InService. Everything else in the settings is
                // kept while paused.
                Change(colony, record, s => s.InService = !paused);
                d.Say(paused ? record.Name + " is paused - villagers leave it alone." : record.Name + " is back in use.", Tone.Body);
            }

            internal override void Draw(Draw d, Pane pane)
            {
                var colony = StructureViews.Colony;
                var record = Find(colony, _key);
                if (record == null) { pane.Empty("This structure is no longer registered."); return; }
                var status = record.StatusIn(colony);
                // The warnings come before the tabs so they show whatever tab is open.
                if (status == StructureStatus.NotFound)
                    pane.Warning(Guessing(status) ? "Not loaded here - it may still exist." : "Not found where it was - moved or destroyed.", Tone.Danger, null, null, "notfound");
                else if (status == StructureStatus.OutOfReach)
                    pane.Warning("Out of the Kolony's reach - villagers cannot use it.", Tone.Warn, null, null, "outofreach");
                // The paused warning carries its own Resume action, so the tab does not need to be
                // changed to resume.
                if (!record.Settings.InService)
                    pane.Warning("Paused - villagers leave it alone.", Tone.Warn, "Resume", () => SetPaused(d, colony, record, false), "paused");

                var tabs = Tabs(record);
                var current = Current(d, tabs);
                // A locked view says so at the top and is shown without controls.
                var locked = LockOf(current, record);
                if (FeatureGates.Locked(locked)) { LockedViews.Banner(pane, locked); pane.ReadOnly = true; }
                switch (current)
                {
                    case Role.Storage: DrawStorage(d, pane, colony, record); break;
                    case Role.Tending: DrawTending(d, pane, colony, record); break;
                    case Role.Crafting: DrawCrafting(d, pane, colony, record); break;
                    case Role.Bed: DrawBed(d, pane, colony, record); break;
                    case Role.Field: DrawField(d, pane, colony, record); break;
                    case Role.Flag: DrawFlag(d, pane, colony, record); break;
                    case Role.Boat: DrawBoat(d, pane, colony, record); break;
                    default: DrawAbout(d, pane, colony, record, status); break;
                }
                pane.ReadOnly = false;
                // F2 renames from any tab. The typed text goes through Rename, which ignores empty
                // or unchanged input.
                d.Hotkey(KeyCode.F2, () => d.Prompt("Rename", "A new name for " + record.Name, record.Name,
                    typed => Rename(d, colony, record, typed), "Rename"), false, "rename");
            }

            /// <summary>The locked feature a tab works through. A cooking station's tending tab
            /// is locked as cooking, any other as tending.</summary>
            private static Locked LockOf(Role role, StructureRecord record)
            {
                // Storage, Bed, About and any other role map to None, so those tabs are never
                // locked.
                switch (role)
                {
                    case Role.Tending: return ProcessingOptions.IsCookingStation(record.Prefab) ? Locked.Make : Locked.Tend;
                    case Role.Crafting: return Locked.Make;
                    case Role.Field: return Locked.Farm;
                    case Role.Flag: return Locked.WorkFlags;
                    case Role.Boat: return Locked.Boats;
                    default: return Locked.None;
                }
            }

            /// <summary>
            /// Only a NotFound seen by a client counts as guessing. With no network instance, or on
            /// the server, a missing piece is taken as really gone.
            /// </summary>
            private static bool Guessing(StructureStatus status) => status == StructureStatus.NotFound && ZNet.instance != null && !ZNet.instance.IsServer();

            private static void Rename(Draw d, Settlement colony, StructureRecord record, string typed)
            {
                // A null typed value is treated as empty. Surrounding spaces are trimmed before
                // comparing with the current name.
                string name = (typed ?? string.Empty).Trim();
                if (name.Length == 0 || name == record.Name) return;
                // A message is shown only when the rename goes through. A refused rename changes
                // nothing and says nothing here.
                if (ColonyOperations.RenameStructure(colony, record.Id, name))
                    d.Say("Renamed to " + name + ".", Tone.Good);
            }

            /// <summary>
            /// The About tab: the name, roles read from the piece, a status row only when not
            /// Ready, and the unregister buttons.
            /// </summary>
            private void DrawAbout(Draw d, Pane pane, Settlement colony, StructureRecord record, StructureStatus status)
            {
                if (pane.TryRow(out var name, null, 1))
                {
                    name.Caption("Name", null);
                    name.TextField(record.Name, typed => Rename(d, colony, record, typed), W.Fill, "A name", true, null, "name");
                }
                if (pane.TryRow(out var used, null, 1))
                {
                    used.Caption("Used as", "What the Kolony uses it for - storage, a work station, a bed, a boat - read from what it is.");
                    used.Label(StructureViews.RolesText(record.Capabilities), W.Fill);
                }
                if ((status) != StructureStatus.Ready && pane.TryRow(out var found, null, 1))
                {
                    found.Caption("Status", null);
                    found.Label(StatusText(status), W.Fill, StatusTone(status));
                }
                // Only pieces that can be work areas get the extra Take down button, and the note
                // below wording.
                bool flag = (record.Capabilities & StructureCapability.WorkArea) != 0;
                if (pane.TryRow(out var danger, "danger", 1))
                {
                    danger.Spacer(W.Fill);
                    // On a client that may only be missing the piece, the button reads "Unregister
                    // anyway".
                    danger.Danger(Guessing(status) ? "Unregister anyway" : "Unregister", W.Of(Size.L),
                        Unregister(d, colony, record, false), true, null, "unregister");
                    if (flag)
                        danger.Danger("Take down", W.Of(Size.L), Unregister(d, colony, record, true), true, null, "takedown");
                }
                pane.Paragraph(flag
                    ? "Unregistering forgets how it was set up; the piece stays where it is. Take down also removes the flag itself."
                    : "Unregistering forgets how it was set up; the piece stays where it is and can be registered again.",
                    2, Tone.Muted, "unregnote");
            }

            /// <summary>
            /// Builds a confirmed edit. takeDown also asks RemoveStructure to remove the flag
            /// itself. A false result from RemoveStructure is reported as refused, and After
            /// returns to the list.
            /// </summary>
            private static Edit Unregister(Draw d, Settlement colony, StructureRecord record, bool takeDown) => new Edit
            {
                Label = (takeDown ? "Take down " : "Unregister ") + record.Name,
                Confirm = Confirm.Dialog,
                ConfirmTitle = takeDown ? "Take down " + record.Name + "?" : "Unregister " + record.Name + "?",
                ConfirmText = takeDown
                    ? "The flag comes down and the Kolony forgets it. Jobs that worked there lose that place."
                    : "The Kolony forgets this and everything it was told - what it holds, feeds or makes, who sleeps there.",
                ConfirmLabel = takeDown ? "Take down" : "Unregister",
                Run = () => ColonyOperations.RemoveStructure(colony, record.Id, takeDown)
                    ? Result.Done(takeDown ? "Took down " + record.Name + "." : "Unregistered " + record.Name + ".")
                    : Result.Refused("It could not be unregistered."),
                After = () => d.Back(),
            };

            // --- Storage ----------------------------------------------------------------

            private void DrawStorage(Draw d, Pane pane, Settlement colony, StructureRecord record)
            {
                // The current mode's number drives both the segmented and which category list is
                // active.
                var settings = record.Settings;
                int mode = settings.StorageMode == StorageFilterMode.Only ? 1 : settings.StorageMode == StorageFilterMode.Except ? 2 : 0;
                if (pane.TryRow(out var modeRow, null, 1))
                {
                    modeRow.Caption("Holds", "Filters by item or whole type. Villagers file matching things here and tidy mismatches away.");
                    modeRow.Segmented(Modes, mode, i => Change(colony, record, s =>
                        s.StorageMode = i == 1 ? StorageFilterMode.Only : i == 2 ? StorageFilterMode.Except : StorageFilterMode.Anything), W.Fill, true, null, "mode");
                }
                // The accept list is active only in Only mode and the exclude list only in Except
                // mode. In Anything mode both are inactive.
                ListRow(d, pane, colony, record, true, mode == 1);
                ListRow(d, pane, colony, record, false, mode == 2);
                var inventory = StructureInventory.Read(record.Id);
                // Without a readable inventory there is nothing to list under "in no category", so
                // the tab ends after the filters.
                if (inventory == null) return;
                // What it holds that sits in no category, each name once.
                var loose = new SortedSet<string>(StringComparer.Ordinal);
                foreach (var item in inventory.GetAllItems())
                {
                    // Null items and items without a drop prefab are skipped. The name is the drop
                    // prefab's.
                    string name = item?.m_dropPrefab != null ? PrefabNames.Of(item.m_dropPrefab) : null;
                    if (!string.IsNullOrEmpty(name) && !ItemCategories.InAny(name)) loose.Add(name);
                }
                if (loose.Count == 0) return;
                pane.Section("In this chest, in no category");
                foreach (string item in loose)
                {
                    if (!pane.TryRow(out var row, "loose:" + item, 1)) continue;
                    row.Icon(ItemIcons.For(item));
                    row.Label(ItemCatalogue.Label(item), W.Fill);
                    // Each uncategorised item gets a button to file it into a category, so the
                    // chest's filters can then cover it.
                    ItemViews.CategoryButton(d, row, item, W.Of(Size.XL), "Add to a category ›");
                }
            }

            private void ListRow(Draw d, Pane pane, Settlement colony, StructureRecord record, bool accepts, bool active)
            {
                // Reads the list live from the record's settings, so the picker starts with what
                // is stored now.
                var kinds = accepts ? record.Settings.AcceptsKinds : record.Settings.ExcludesKinds;
                bool empty = kinds.Count == 0;
                // The list that is not in use is hidden when it is empty; with something in it,
                // it shows as kept.
                if (!active && empty) return;
                if (!pane.TryRow(out var row, accepts ? "accepts" : "excludes", 1)) return;
                row.Caption(accepts ? "Only these" : "All except", accepts
                    ? "Filters by item or whole type. Villagers file matching things here and tidy mismatches away."
                    : "The opposite filter: this chest refuses these, and anything already inside is carried elsewhere.");
                string summary = Picks.Summary(null, kinds, accepts ? "no categories yet - it holds nothing" : "nothing - it takes anything");
                // An active Only list that is empty warns, because the chest then holds nothing.
                // An inactive list is muted and marked "(kept, not in use)".
                row.Label(active ? summary : summary + "  (kept, not in use)", W.Fill, active ? (empty && accepts ? Tone.Warn : Tone.Body) : Tone.Muted);
                row.Button("Change ›", W.Of(Size.M), () => d.Open(Batch.CategoriesPicker(
                    accepts ? "Categories that belong here" : "Categories that never belong here",
                    (accepts ? "accepts:" : "excludes:") + _key, kinds,
                    chosen => Change(colony, record, s =>
                    {
                        if (accepts) s.AcceptsKinds = chosen; else s.ExcludesKinds = chosen;
                    }))), Look.Secondary, true, null, "change");
            }

            // --- Tending or eating ---------------------------------------------------------

            private void DrawTending(Draw d, Pane pane, Settlement colony, StructureRecord record)
            {
                // A cooking station is tested before a fire. A prefab that counts as both gets the
                // kitchen page, while Summary calls it a fire.
                if (ProcessingOptions.IsCookingStation(record.Prefab))
                {
                    DrawKitchen(d, pane, colony, record);
                    return;
                }
                if (ProcessingOptions.IsFire(record.Prefab))
                {
                    DrawFire(d, pane, colony, record);
                    return;
                }
                var outputs = ProcessingOptions.Outputs(record.Prefab);
                if (outputs.Count > 0 && pane.TryRow(out var madeHere, "madehere", 1))
                {
                    // Only products some Tend job lists are named here. A station nobody has asked
                    // for warns.
                    var listed = ListedHere(colony, JobKind.Tend, outputs);
                    madeHere.Caption("Made here by Tend", null);
                    madeHere.Label(listed.Count > 0 ? string.Join(", ", listed) : "nothing listed - add what it makes to a Tend job",
                        W.Fill, listed.Count > 0 ? Tone.Body : Tone.Warn,
                        "Products of your Tend jobs a station like this makes. Tenders use whichever is free.");
                }
                NowRow(pane, record);
                string fuel = ProcessingOptions.Fuel(record.Prefab);
                // The fuel row appears only for prefabs with a known fuel.
                if (fuel.Length > 0 && pane.TryRow(out var fuelRow, "fuel", 1))
                {
                    fuelRow.Caption("Fuel", null);
                    fuelRow.Icon(ItemIcons.For(fuel));
                    fuelRow.Label(ItemCatalogue.Label(fuel) + " - brought while it has something to work", W.Fill, Tone.Muted,
                        "Keep some back on the Stock list and it is never burnt below that.");
                }
                if (outputs.Count > 0)
                {
                    pane.Section("Makes");
                    // Each product gets a stock row linking to its entry on the items page.
                    foreach (string item in outputs)
                        StockRow(d, pane, colony, item);
                }
                JobsNote(d, pane, "tendnote", "What to make is listed on a Tend job; tenders load it, keep it fuelled and take what it makes into their bags.");
            }

            // An open fire makes nothing; its job is to stay lit, and how is set on the Tend
            // jobs. The row shows which of them keep fires lit.
            private void DrawFire(Draw d, Pane pane, Settlement colony, StructureRecord record)
            {
                // Collects the distinct fire modes among the Tend jobs. Only Always and AfterDark
                // count, and any other mode is left out. For example, two Always jobs and one
                // AfterDark job give "always, after dark - by Tend".
                var modes = new List<string>();
                foreach (var job in JobsIndex.Current(colony))
                {
                    if (job == null || job.Kind != JobKind.Tend) continue;
                    string mode = job.KeepFires == Jobs.Tend.FireMode.Always ? "always" : job.KeepFires == Jobs.Tend.FireMode.AfterDark ? "after dark" : null;
                    if (mode != null && !modes.Contains(mode)) modes.Add(mode);
                }
                if (pane.TryRow(out var litHere, "lit", 1))
                {
                    litHere.Caption("Kept lit", null);
                    litHere.Label(modes.Count > 0 ? string.Join(", ", modes) + " - by Tend" : "no Tend job keeps fires lit",
                        W.Fill, modes.Count > 0 ? Tone.Body : Tone.Muted,
                        "Set on a Tend job: Keep fires lit. Only fires in that job's places. Pause this one to leave it out.");
                }
                NowRow(pane, record);
                JobsNote(d, pane, "firenote", "Fires are kept lit by a Tend job's Keep fires lit, in their own fuel.");
            }

            // A cooking station cooks what the Make jobs list and burns what it is fed. Shows what
            // is cooked here and what it burns.
            private void DrawKitchen(Draw d, Pane pane, Settlement colony, StructureRecord record)
            {
                // The cooked-here row is left out when no Make job lists anything this station
                // cooks.
                var outputs = ProcessingOptions.Outputs(record.Prefab);
                var listed = ListedHere(colony, JobKind.Make, outputs);
                if (listed.Count > 0 && pane.TryRow(out var madeHere, "cookedhere", 1))
                {
                    madeHere.Caption("Cooked here by Make", null);
                    madeHere.Label(string.Join(", ", listed), W.Fill, Tone.Body, "Dishes on your Make jobs a station like this cooks. Cooks use whichever is free and lit.");
                }
                NowRow(pane, record);
                string fuel = ProcessingOptions.Fuel(record.Prefab);
                if (fuel.Length > 0 && pane.TryRow(out var fuelRow, "fuel", 1))
                {
                    fuelRow.Caption("Fuel", null);
                    fuelRow.Icon(ItemIcons.For(fuel));
                    fuelRow.Label(ItemCatalogue.Label(fuel) + " - brought while it cooks", W.Fill, Tone.Muted);
                }
                JobsNote(d, pane, "cooknote", "What to cook is listed on a Make job (Also cook); cooks light it, load it, and take the food off into their bags.");
            }

            // The products named on the jobs of the given kind - shared by the station row and
            // the kitchen row, which differ only in which job kind counts.
            private static List<string> ListedHere(Settlement colony, JobKind kind, List<string> outputs)
            {
                // Walks every current job of the given kind and keeps the labels of lines whose
                // item this station makes. Labels are kept once each, in job then line order. Null
                // jobs are skipped.
                var listed = new List<string>();
                foreach (var job in JobsIndex.Current(colony))
                {
                    if (job == null || job.Kind != kind) continue;
                    foreach (var line in job.Lines)
                    {
                        string label = ItemCatalogue.Label(line.Item);
                        if (outputs.Contains(line.Item) && !listed.Contains(label)) listed.Add(label);
                    }
                }
                return listed;
            }

            // What the station is doing right now, read off the game's own component.
            // "not loaded here" when the instance is not loaded.
            private static void NowRow(Pane pane, StructureRecord record)
            {
                // An empty answer hides the row; StationNow gives "not loaded here" when the piece
                // is not instantiated.
                string now = StationNow(record);
                if (now.Length == 0 || !pane.TryRow(out var row, "now", 1)) return;
                row.Caption("Now", null);
                row.Label(now, W.Fill, Tone.Muted);
            }

            private static string StationNow(StructureRecord record)
            {
                // The components are tried in a fixed order, and the first one found decides the
                // text. A piece with none of them gives an empty string.
                var instance = Records.Instance(record.Id);
                if (instance == null) return "not loaded here";
                var smelter = instance.GetComponentInChildren<Smelter>();
                if (smelter != null)
                {
                    // Fuel is shown only for smelters that use a fuel item. The current fuel is
                    // floored and the maximum rounded. For example, fuel 4.7 of 20 reads "fuel
                    // 4/20", and with 3 of 10 ore loaded the line starts "3/10 in".
                    string fuel = smelter.m_fuelItem != null ? string.Format(" · fuel {0}/{1}", Mathf.FloorToInt(smelter.GetFuel()), Mathf.RoundToInt(smelter.m_maxFuel)) : string.Empty;
                    int done = smelter.GetProcessedQueueSize();
                    // Finished output still waiting to be taken is added as " · N done, waiting".
                    return string.Format("{0}/{1} in{2}{3}", smelter.GetQueueSize(), smelter.m_maxOre, fuel, done > 0 ? string.Format(" · {0} done, waiting", done) : string.Empty);
                }
                var fermenter = instance.GetComponentInChildren<Fermenter>();
                // The fermenter's status value, lowercased.
                if (fermenter != null) return fermenter.GetStatus().ToString().ToLowerInvariant();
                var beehive = instance.GetComponentInChildren<Beehive>();
                if (beehive != null) return string.Format("honey {0}/{1} - taken by Tend once half full", beehive.GetHoneyLevel(), beehive.m_maxHoney);
                var sap = instance.GetComponentInChildren<SapCollector>();
                if (sap != null) return string.Format("sap {0}/{1} - taken by Tend once half full", sap.GetLevel(), sap.m_maxLevel);
                var kitchen = instance.GetComponentInChildren<CookingStation>();
                if (kitchen != null)
                {
                    int cooking = 0;
                    // Counts the slots that currently hold an item. For example, 2 of 3 slots
                    // holding food with fuel 5 of 10 reads "2/3 slots · fuel 5/10".
                    for (int i = 0; i < kitchen.m_slots.Length; i++)
                    {
                        kitchen.GetSlot(i, out string item, out _, out _, out _);
                        if (!string.IsNullOrEmpty(item)) cooking++;
                    }
                    string fuel = kitchen.m_useFuel ? string.Format(" · fuel {0}/{1}", Mathf.FloorToInt(kitchen.GetFuel()), kitchen.m_maxFuel) : string.Empty;
                    return string.Format("{0}/{1} slots{2}", cooking, kitchen.m_slots.Length, fuel);
                }
                var fireplace = instance.GetComponentInChildren<Fireplace>();
                if (fireplace != null && fireplace.m_nview != null && fireplace.m_nview.GetZDO() != null)
                {
                    // A fireplace's fuel is read from its ZDO. Zero or less reads "out".
                    float fuel = fireplace.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                    return fuel <= 0f ? "out" : string.Format("burning · fuel {0}/{1}", Mathf.FloorToInt(fuel), Mathf.RoundToInt(fireplace.m_maxFuel));
                }
                return string.Empty;
            }

            // The line that routes to the place where the rest is set up.
            private static void JobsNote(Draw d, Pane pane, string key, string text)
            {
                // Nothing is drawn if the pane declines the row. The button jumps to the jobs
                // page.
                if (!pane.TryRow(out var row, key, 1)) return;
                row.Label(text, W.Fill, Tone.Muted);
                row.Button("Jobs ›", W.Of(Size.M), () => d.Jump("jobs"), Look.Secondary, true, null, "jobs");
            }

            private static void StockRow(Draw d, Pane pane, Settlement colony, string item)
            {
                if (!pane.TryRow(out var row, "makes:" + item, 1)) return;
                row.Icon(ItemIcons.For(item));
                row.Label(ItemCatalogue.Label(item), W.Fill);
                // The Kolony's stock entry for the item, described at 45% of the row width.
                row.Label(ItemViews.Describe(colony, colony.State.StockFor(item)), W.Fr(0.45f), Tone.Muted);
                row.Button("Stock ›", W.Of(Size.M), () => d.Jump("items", ItemViews.StockKey(item)), Look.Secondary, true, null, "stock");
            }

            // --- Crafting ---------------------------------------------------------------

            private void DrawCrafting(Draw d, Pane pane, Settlement colony, StructureRecord record)
            {
                // The bench's level, read when it is near a player or a villager.
                int level = Jobs.Make.StationLevel.Of(record);
                // A negative level means the bench has not been read yet.
                if (pane.TryRow(out var levelRow, "level", 1))
                {
                    levelRow.Caption("Level", null);
                    levelRow.Label(level < 0 ? "not known yet - it is read when the bench is near a player or a villager"
                        : level.ToString(), W.Fill, level < 0 ? Tone.Muted : Tone.Body);
                }
                // What the Make jobs list that this kind of bench makes.
                var made = CraftCatalogue.ForStructure(record.Prefab);
                var madeHere = new List<string>();
                foreach (var job in JobsIndex.Current(colony))
                {
                    if (job == null || job.Kind != JobKind.Make) continue;
                    foreach (var line in job.Lines)
                    {
                        string label = ItemCatalogue.Label(line.Item);
                        if (made.Exists(option => option.Item == line.Item) && !madeHere.Contains(label)) madeHere.Add(label);
                    }
                }
                if (madeHere.Count > 0 && pane.TryRow(out var where, "madehere", 1))
                {
                    where.Caption("Made here by Make", null);
                    where.Label(string.Join(", ", madeHere), W.Fill, Tone.Body, "Lines of your Make jobs this kind of bench makes. Villagers use whichever bench is free.");
                }
                if (pane.TryRow(out var note, "makenote", 1))
                {
                    note.Label("What to make is set on a Make job: list the items, and villagers use whichever registered bench makes each.", W.Fill, Tone.Muted);
                    note.Button("Jobs ›", W.Of(Size.M), () => d.Jump("jobs"), Look.Secondary, true, null, "jobs");
                }
            }

            // --- Bed ----------------------------------------------------------------------

            private void DrawBed(Draw d, Pane pane, Settlement colony, StructureRecord record)
            {
                // The first option, "Nobody", has an empty id. Choosing it passes null to Assign
                // instead of a one-element list.
                var settings = record.Settings;
                if (pane.TryRow(out var row, null, 1))
                {
                    row.Caption("Sleeps here", null);
                    var beds = new List<Option> { new Option(string.Empty, "Nobody", null, null, null) };
                    foreach (var id in Assignment.Everyone(colony))
                        beds.Add(new Option(id.ToString(), VillagerRoster.Name(id), null, null, VillagerViews.Doing(id)));
                    Picks.OneOf(d, row, "Who sleeps here", "sleeper",
                        settings.HasSleeper ? VillagerRoster.Name(settings.Sleeper) : "Nobody", beds,
                        id => VillagerRoster.Assign(colony, record, !string.IsNullOrEmpty(id) ? new List<string> { id } : null));
                }
                pane.Paragraph("A villager with a bed sleeps in it at night and wakes rested. One villager to a bed.", 2, Tone.Muted, "bednote");
            }

            // --- Field ---------------------------------------------------------------------
            // What grows here, how big the field is, and what is in it now.

            private void DrawField(Draw d, Pane pane, Settlement colony, StructureRecord record)
            {
                // An empty sowing list means any crop a Farm job lists that grows here. Picking
                // crops sets the field aside for just those.
                var settings = record.Settings;
                if (pane.TryRow(out var sow, "grows", 1))
                {
                    var only = new List<string>();
                    foreach (var order in settings.Sowing) only.Add(order.Plant);
                    sow.Caption("Only these crops", "Empty: any crop a Farm job lists that grows here. Set: only these - a field set aside for flax.");
                    var summary = new List<string>();
                    foreach (string p in only) summary.Add(CropLabel(p));
                    sow.Label(summary.Count == 0 ? "any listed crop that grows here" : string.Join(", ", summary),
                        W.Fill, Tone.Muted);
                    sow.Button(only.Count == 0 ? "Set aside ›" : "Change ›", W.Of(Size.M), () => d.Open(new PickerView(
                        "Only these crops here", "crops:" + _key, Crops, id => new Option(id, CropLabel(id), null, null, null),
                        only, true, picked => Change(colony, record, s => ReconcileField(s, picked)), null, true, FilterAll)),
                        Look.Secondary, true, null, "crops");
                }

                var zdo = Records.Zdo(record.Id);
                var instance = Records.Instance(record.Id);
                var marker = instance != null ? instance.GetComponent<MarkerPiece>() : null;
                if (pane.TryRow(out var size, "size", 1))
                {
                    // The live marker's radius is preferred, then the radius stored on the ZDO,
                    // then 12 m when neither is available.
                    float now = marker != null ? marker.Radius : zdo != null ? Field.RadiusOf(zdo) : 12f;
                    size.Caption("Size", null);
                    // Ranges from 4 to 32 m in steps of 2. The slider is usable only with a loaded
                    // marker; without one the setter does nothing and the tooltip says to walk out
                    // to the field.
                    size.Slider(now, 4f, 32f, 2f, v => string.Format("{0:F0} m", v),
                        v => marker?.SetRadius(v), W.Fill, true, marker != null,
                        marker != null ? "How far from the marker it reaches" : "Walk out to the field to resize it.", "size");
                }

                // What is in the field right now, read where it is loaded.
                var survey = Jobs.Farm.FieldSurvey.Of(record);
                // The survey is read only where the field is loaded. A null survey hides the row.
                if (survey != null && pane.TryRow(out var now2, "fieldnow", 1))
                {
                    now2.Caption("Now", null);
                    // The biome prefix is left out when the survey found no biome.
                    string biome = survey.Biome == Heightmap.Biome.None ? string.Empty : survey.Biome + " · ";
                    int free = survey.FreeCount(Jobs.Farm.FarmRules.Pitch(0.5f));
                    int wontTake = survey.BadCount();
                    now2.Label(biome + survey.Plants + " growing · " + survey.Ripe.Count + " ripe · " + free + " free"
                        + (wontTake > 0 ? " · " + wontTake + " left alone" : string.Empty),
                        W.Fill, Tone.Body, "Free squares counted for small crops (carrots, turnips). Squares that would not take a plant, or could not be reached, are left alone ten minutes.");
                }

                if (pane.TryRow(out var notice, "farmnote", 1))
                {
                    notice.Label("What to grow is listed on a Farm job; farmers reap everything ripe here into their bags.", W.Fill, Tone.Muted);
                    notice.Button("Jobs ›", W.Of(Size.M), () => d.Jump("jobs"), Look.Secondary, true, null, "jobs");
                }
            }

            /// <summary>
            /// The card's crop label, for the list's Summary.
            /// </summary>
            internal static string CropName(string plant) => CropLabel(plant);

            private static string CropLabel(string plant)
            {
                var crop = Planting.Named(plant);
                // Falls back to the plant id when the crop is unknown or has no label.
                return crop != null && !string.IsNullOrEmpty(crop.Label) ? crop.Label : plant;
            }

            // What a crop costs, what it gives and how much room it needs, for the picker.
            private static string CropTip(string plant)
            {
                var crop = Planting.Named(plant);
                if (crop == null) return null;
                // For example, a crop needing 1 seed of a given item with a spacing of 0.5 reads
                // "Costs 1 x <seed>. ... Needs 0.5 m of room." A whole spacing of 2 prints as "2".
                string seeds = string.IsNullOrEmpty(crop.Seed) ? "nothing" : crop.SeedCount + " x " + ItemCatalogue.Label(crop.Seed);
                // Only the first yield is named. A crop with no yields reads "a tree, in time".
                string gives = crop.Yields.Count == 0 ? "a tree, in time" : ItemCatalogue.Label(crop.Yields[0]);
                return "Costs " + seeds + ". Gives " + gives + ". Needs " + crop.Spacing.ToString("0.##") + " m of room.";
            }

            internal static List<Option> Crops(string query)
            {
                var options = new List<Option>();
                foreach (var crop in Planting.All)
                {
                    // Crops without a prefab are skipped. The prefab's name is the option id that
                    // ends up in the sowing orders.
                    if (crop?.Prefab == null) continue;
                    string label = string.IsNullOrEmpty(crop.Label) ? crop.Prefab.name : crop.Label;
                    // Search matches the label or the prefab name.
                    if (!Picks.Match(query, label, crop.Prefab.name)) continue;
                    options.Add(new Option(crop.Prefab.name, label, null, crop.Seed, CropTip(crop.Prefab.name)));
                }
                return options;
            }

            // A new field order sows to fill; orders already there keep the mode they were given.
            private static void ReconcileField(StructureSettings settings, List<string> picked)
            {
                // Builds the new order list in the picked order. A plant already sown keeps its
                // existing order object and mode, a new plant gets a Fill order, and unpicked
                // plants are dropped. For example, with flax and barley sown, picking barley and
                // carrot keeps barley's order, adds carrot as Fill, and drops flax.
                var next = new List<FieldOrder>();
                foreach (string plant in picked)
                {
                    var existing = settings.Sowing.Find(o => o.Plant == plant);
                    next.Add(existing ?? new FieldOrder { Plant = plant, Mode = SowMode.Fill });
                }
                // The same list object is cleared and refilled rather than replaced.
                settings.Sowing.Clear();
                settings.Sowing.AddRange(next);
            }

            // --- Boat ---------------------------------------------------------------------

            private void DrawBoat(Draw d, Pane pane, Settlement colony, StructureRecord record)
            {
                var zdo = Records.Zdo(record.Id);
                // Without a ZDO there is no voyage plan, and the rows below fall back to "out of
                // sight" or "Go near her first."
                var plan = zdo != null ? Party.Voyages.Voyages.Read(zdo) : null;
                if (pane.TryRow(out var status, "status", 1))
                {
                    status.Caption("Doing", null);
                    status.Label(zdo == null ? "out of sight" : BoatStatus(record.Id),
                        W.Fill, plan != null && !string.IsNullOrEmpty(plan.Problem) ? Tone.Warn : Tone.Body);
                }
                if (plan != null && plan.Crew.Count > 0 && pane.TryRow(out var crew, "sailing", 1))
                {
                    var names = new List<string>();
                    // The helmsman is marked "(helm)" among the crew.
                    foreach (var id in plan.Crew) names.Add(VillagerRoster.Name(id) + (id == plan.Helmsman ? " (helm)" : string.Empty));
                    crew.Caption("Aboard", null);
                    crew.Label(string.Join(", ", names.ToArray()), W.Fill);
                }
                // The boat's home is one of the Kolony's moorings.
                var home = zdo != null ? Moorings.HomeOf(colony.State, zdo) : null;
                if (pane.TryRow(out var mooring, "mooring", 1))
                {
                    // Mooring here is allowed only when the boat is in sight and has no plan or an
                    // idle one, so it cannot be done while sailing.
                    bool free = zdo != null && (plan == null || plan.Phase == VoyagePhase.Idle);
                    mooring.Caption("Home mooring", "Where she belongs - a mooring of the Kolony's. Choose one, or make one where she lies now (and the way she faces).");
                    mooring.Label(home != null ? home.Name : "none", W.Fill, home != null ? Tone.Body : Tone.Muted);
                    // A null action leaves Change unusable when the boat is out of sight.
                    mooring.Button("Change ›", W.Of(Size.M), zdo != null ? () => d.Open(HomePicker(colony, record, home)) : (Action)null,
                        Look.Secondary, true, zdo != null ? "Choose her home among the Kolony's moorings." : "Go near her first.", "homepick");
                    mooring.Button("Moor here", W.Of(Size.M), free ? () =>
                        {
                            bool ok = Party.Voyages.VoyageOrders.MoorHere(colony, record.Id, out string why);
                            // The order's own explanation is shown whether it succeeds or not.
                            // Only the tone differs.
                            d.Say(why, ok ? (Tone)Tone.Good : Tone.Warn);
                        } : (Action)null, Look.Secondary, true,
                        free ? "Make where she lies now, and the way she faces, her home mooring. Bring her to rest where she should tie up first." : (zdo == null ? "Go near her first." : "Not while she is sailing."), "moorhere");
                }
                // The war banner row exists only behind the Party gate.
                if (FeatureGates.Party && pane.TryRow(out var banner, "warbanner", 1))
                {
                    bool up = Party.SeaWar.Banner(zdo);
                    banner.Caption("War banner", "Up: her crew fights any other Kolony's crew at sea, and they fight back. Down: crews leave each other be, unless the other flies one.");
                    banner.Label(zdo == null ? "out of sight" : up ? "raised - at war at sea" : "down", W.Fill, up ? Tone.Warn : Tone.Muted);
                    banner.Button(up ? "Lower" : "Raise", W.Of(Size.M), zdo != null ? () =>
                        {
                            // Asks for the opposite of the banner's current state.
                            bool ok = Party.Voyages.VoyageOrders.Banner(colony, record.Id, !up, out string why);
                            d.Say(why, ok ? (Tone)Tone.Good : Tone.Warn);
                        } : (Action)null, Look.Secondary, true, zdo != null ? null : "Go near her first.", "warbanner");
                }
                pane.Paragraph("Moorings and lanes are on the Waters tab. Stepping aboard brings your party with you (or Ctrl + ]); Ctrl+Shift + ] sends it ashore.",
                    1, Tone.Muted, "boatnote");
            }

            // The Kolony's moorings to choose her home among.
            private static PickerView HomePicker(Settlement colony, StructureRecord record, Mooring home)
            {
                // "-" is the id of the None option, and the picker starts on the current home or
                // on "-".
                return new PickerView("Her home mooring", "boathome:" + record.Id, query =>
                {
                    var options = new List<Option> { new Option("-", "None", null, null, null) };
                    foreach (var mooring in Moorings.Of(colony.State))
                        if (Picks.Match(query, mooring.Name)) options.Add(new Option(mooring.Id, mooring.Name, null, null, null));
                    return options;
                }, id =>
                {
                    var mooring = Moorings.Find(colony.State, id);
                    return new Option(id, mooring != null ? mooring.Name : "None", null, null, null);
                }, home != null ? new[] { home.Id } : new[] { "-" }, false,
                    chosen =>
                    {
                        // Choosing None, or confirming nothing, passes an empty id to SetHome. The
                        // reply is shown on the message line through Report.
                        string id = chosen.Count > 0 && chosen[0] != "-" ? chosen[0] : string.Empty;
                        bool ok = Party.Voyages.VoyageOrders.SetHome(colony, record.Id, id, out string why);
                        Jalnolor.Core.Report.Say(why);
                    }, null, false, FilterAll);
            }

            // --- Flag -----------------------------------------------------------------------

            private void DrawFlag(Draw d, Pane pane, Settlement colony, StructureRecord record)
            {
                // The flag's page: its reach and the jobs that name it.
                var zdo = Records.Zdo(record.Id);
                var instance = Records.Instance(record.Id);
                var marker = instance != null ? instance.GetComponent<MarkerPiece>() : null;
                if (pane.TryRow(out var reach, "reach", 1))
                {
                    // The live marker's radius is preferred, then the ZDO's, then the configured
                    // flag radius.
                    float now = marker != null ? marker.Radius : zdo != null ? WorkFlag.RadiusOf(zdo) : ModConfig.FlagRadius.Value;
                    reach.Caption("Reach", "The circle work happens in. Structures must stand inside it to be registered and used.");
                    // Ranges from 8 to 256 m in steps of 4. As with a field, the slider is usable
                    // only while the marker is loaded.
                    reach.Slider(now, 8f, 256f, 4f, v => string.Format("{0:F0} m", v),
                        v => marker?.SetRadius(v), W.Fill, true, marker != null,
                        marker != null ? "How far around the flag villagers work" : "Walk out to the flag to change its reach.", "reach");
                }
                var here = new List<string>();
                foreach (var job in JobsIndex.Current(colony))
                    if (job.Areas.Contains(record.PersistentId)) here.Add(job.Name);
                if (pane.TryRow(out var work, "jobs", 1))
                {
                    work.Caption("Jobs here", null);
                    work.Label(here.Count == 0 ? "none - a job works here once this flag is one of its places" : string.Join(", ", here.ToArray()),
                        W.Fill, here.Count == 0 ? Tone.Muted : Tone.Body);
                    work.Button("Jobs ›", W.Of(Size.M), () => d.Jump("jobs"), Look.Secondary, true, null, "jobs");
                }
                pane.Paragraph("A flag marks ground the Kolony works away from the hearth. Choose it as a place on a job to send that job here.",
                    2, Tone.Muted, "flagnote");
            }
        }

        // --- One not registered, seen nearby ------------------------------------------------

        internal sealed class NearbyCard : View
        {
            /// <summary>
            /// A nearby piece is identified only by its ZDOID. Nothing about it is stored before it
            /// is registered.
            /// </summary>
            private readonly ZDOID _id;

            internal NearbyCard(ZDOID id) => _id = id;

            internal override string Title
            {
                // Named from the live instance. "Nearby" is used once it is gone.
                get { var go = Records.Instance(_id); return go != null ? StructureRegistry.DisplayName(go) : "Nearby"; }
            }
            internal override string Key => "Nearby:" + _id;
            internal override Signal Watches => Signal.Structures;
            internal override string Subtitle(Draw d) => "not registered";

            internal override void Draw(Draw d, Pane pane)
            {
                var colony = StructureViews.Colony;
                var instance = Records.Instance(_id);
                // Nothing more is shown once the piece is gone.
                if (instance == null) { pane.Empty("It is no longer here."); return; }
                // Already registered? Never show a Register button for something that is already
                // the Kolony's piece.
                var held = GuiStructures.Of(colony).Find(r => r.Id == _id);
                if (held != null)
                {
                    pane.Empty("Already registered.");
                    // Jumps to the structures list with the All filter, so the record is not
                    // hidden by the current filter.
                    if (pane.TryRow(out var open, null, 1)) open.Button("Open it ›", W.Of(Size.L), () => d.Jump("structures", KeyOf(held), FilterAll), Look.Primary, true);
                    return;
                }
                // The capabilities are shown as the roles the piece would have once registered.
                StructureRegistry.TryCapabilities(instance, out var caps);
                if (pane.TryRow(out var what, null, 1))
                {
                    what.Caption("Would be", "What the Kolony uses it for - storage, a work station, a bed, a boat - read from what it is.");
                    what.Label(StructureViews.RolesText(caps), W.Fill);
                }
                if (pane.TryRow(out var act, null, 1))
                {
                    act.Spacer(W.Caption);
                    // Registering runs through the shared Register below, which then jumps to the
                    // new card or to the waiting view.
                    act.Button("Register to " + colony.State.Label, W.Of(Size.XL), () => Register(d, colony, _id), Look.Primary, true, null, "register");
                }
                pane.Paragraph("Once registered, villagers use it and it can be set up here: what it holds, feeds or makes.",
                    2, Tone.Muted, "note");
                // Registering from beyond the reach reads as a refusal without this.
                pane.Paragraph(Reach(colony), 2, Tone.Muted, "reach");
            }
        }

        internal sealed class Arriving : View
        {
            private readonly ZDOID _id;
            private readonly float _since = Time.unscaledTime;

            internal Arriving(ZDOID id) => _id = id;

            internal override string Title => "Registering...";
            internal override string Key => "Arriving:" + _id;
            internal override Signal Watches => Signal.Structures;
            /// <summary>
            /// LiveSeconds is 0.5, a cadence at which this view is drawn again, so the record's
            /// arrival and the timeout are noticed without another signal.
            /// </summary>
            internal override float LiveSeconds => 0.5f;

            internal override void Draw(Draw d, Pane pane)
            {
                var record = GuiStructures.Of(StructureViews.Colony).Find(r => r.Id == _id);
                // Once the record is there, selecting its key moves on to its own card.
                if (record != null) { d.Select(KeyOf(record)); pane.Empty("Registered."); return; }
                // Waits 10 seconds of unscaled time before reading as a refusal. The reason itself
                // is on the message line.
                pane.Empty(Time.unscaledTime - _since < 10f
                    ? "Waiting for the server to register it..."
                    : "Not registered - the server did not take it. Look at the message line for why.");
            }
        }

        // --- Registering and the reach --------------------------------------------------------

        private static void Register(Draw d, Settlement colony, ZDOID id)
        {
            // A piece no longer instantiated is reported and nothing else happens.
            var instance = Records.Instance(id);
            if (instance == null) { d.Say("It is no longer here.", Tone.Warn); return; }
            string name = StructureRegistry.DisplayName(instance);
            var outcome = ColonyOperations.Register(colony, instance);
            // The same success set as RegisterPicked: Registered, Moved, AlreadyHere and Asked.
            bool ok = outcome == RegisterOutcome.Registered || outcome == RegisterOutcome.Moved
                || outcome == RegisterOutcome.AlreadyHere || outcome == RegisterOutcome.Asked;
            d.Say(ColonyOperations.Explain(outcome, name, colony.State.Label), ok ? Tone.Good : Tone.Warn);
            // The cache is expired whatever the outcome, so the nearby list reflects the attempt.
            Forget();
            if (!ok) return;
            var record = GuiStructures.Of(colony).Find(r => r.Id == id);
            // Jumps to the record when it already exists, otherwise to the arriving key, whose
            // view waits for it. The All filter keeps it visible.
            d.Jump("structures", record != null ? KeyOf(record) : ArrivingKey(id), FilterAll);
        }

        /// <summary>The kind the batch has settled on, so the next picks must match it or be
        /// refused - a batch changes one kind of thing at a time.</summary>
        private static int SetKind(Settlement colony, ViewState state)
        {
            // The first picked key that still resolves decides the kind. -1 when no pick resolves.
            foreach (var key in state.Picked)
                if (Find(colony, key) is StructureRecord r) return StructurePicks.KindOf(r);
            return -1;
        }

        private static void Pick(Draw d, Settlement colony, string key, bool on)
        {
            // A key that no longer resolves is ignored.
            var record = Find(colony, key);
            if (record == null) return;
            // The pick rule is given the settled kind, this record's kind, whether the tick is
            // being removed, and the current pick count. Its answer decides the change or the
            // message.
            switch (Rules.PickSetRules.Toggle(SetKind(colony, d.State), StructurePicks.KindOf(record), !on, d.State.Picked.Count))
            {
                case Rules.PickAnswer.Removed: d.State.Picked.Remove(key); break;
                case Rules.PickAnswer.Added: d.State.Picked.Add(key); break;
                case Rules.PickAnswer.OtherKind:
                    // A refused record of another kind is named along with the settled kind.
                    d.Say(record.Name + " is not " + StructurePicks.KindWord(SetKind(colony, d.State)) + " - only one kind is changed together.", Tone.Warn);
                    return;
                case Rules.PickAnswer.NoKind:
                    d.Say(record.Name + " has nothing to change.", Tone.Warn);
                    return;
                case Rules.PickAnswer.Full:
                    // The size limit comes from the pick rule. The text states the number shown to
                    // the player.
                    d.Say("64 is as many as are changed together.", Tone.Warn);
                    return;
            }
            // Reached only when a pick was added or removed.
            AfterPick(d);
        }

        /// <summary>Ctrl+A: every structure the pane is showing, subject to the same rule - one
        /// kind, and as many as the pick set takes. Clearing what is already all picked.</summary>
        private static void PickAll(Draw d, Settlement colony, List<string> shown)
        {
            // Requires at least one shown key. Only shown keys are removed, so picks hidden by the
            // filter stay picked.
            bool allPicked = shown.Count > 0 && shown.TrueForAll(k => d.State.Picked.Contains(k));
            if (allPicked)
            {
                foreach (var k in shown) d.State.Picked.Remove(k);
                AfterPick(d);
                return;
            }
            int refused = 0;
            foreach (var k in shown)
            {
                var record = Find(colony, k);
                // Keys already picked or no longer found are skipped.
                if (record == null || d.State.Picked.Contains(k)) continue;
                // SetKind is asked again for each key, so the first key added settles the kind for
                // the keys after it. Every key the rule does not add is counted as refused.
                if (Rules.PickSetRules.Toggle(SetKind(colony, d.State), StructurePicks.KindOf(record), false, d.State.Picked.Count) == Rules.PickAnswer.Added)
                    d.State.Picked.Add(k);
                else refused++;
            }
            if (refused > 0) d.Say(refused + " of another kind left out - only one kind is changed together.", Tone.Muted);
            AfterPick(d);
        }

        /// <summary>
        /// Two or more picks show the batch. A single pick selects its key, which opens its card
        /// through DetailFor. No picks clears the detail pane.
        /// </summary>
        private static void AfterPick(Draw d)
        {
            if (d.State.Picked.Count > 1) d.Show(new Batch(d.State));
            else if (d.State.Picked.Count == 1) d.Select(new List<string>(d.State.Picked)[0]);
            else d.Show(null);
        }

        // --- Small pure answers -----------------------------------------------------------

        private static bool Shows(string filter, StructureRecord record, StructureStatus status)
        {
            // Each kind filter tests one capability bit. Problems means any status other than
            // Ready, and Paused means out of service. All, and the filters Draw hands off
            // elsewhere, fall through to true.
            switch (filter)
            {
                case FilterStorage: return (record.Capabilities & StructureCapability.Storage) != 0;
                case FilterTending: return (record.Capabilities & StructureCapability.Processing) != 0;
                case FilterCrafting: return (record.Capabilities & StructureCapability.Crafting) != 0;
                case FilterBeds: return (record.Capabilities & StructureCapability.Rest) != 0;
                case FilterFields: return (record.Capabilities & StructureCapability.Field) != 0;
                case FilterFlags: return (record.Capabilities & StructureCapability.WorkArea) != 0;
                case FilterProblems: return status != StructureStatus.Ready;
                case FilterPaused: return !record.Settings.InService;
                default: return true;
            }
        }

        /// <summary>
        /// Edits one record through the same operation the batch uses with a list of ids.
        /// </summary>
        private static void Change(Settlement colony, StructureRecord record, Action<StructureSettings> change) =>
            ColonyOperations.EditSettings(colony, record.Id, change);

        // --- Nearby structures -----------------------------------------------------------

        private static List<StructureRecord> _nearby = new List<StructureRecord>();
        /// <summary>
        /// Starting 10 seconds back means the very first call is always more than 2 seconds old and
        /// walks. Forget sets it back to the same value to expire the cache.
        /// </summary>
        private static float _nearbyAt = -10f;
        /// <summary>
        /// The cache belongs to one Kolony. Asking for another one walks afresh.
        /// </summary>
        private static ZDOID _nearbyFor = ZDOID.None;

        /// <summary>Structures near the hearth that this Kolony could register: not registered
        /// yet and held by no other Kolony. Walked at most once every two seconds.</summary>
        private static List<StructureRecord> NearbyList(Settlement colony)
        {
            // An invalid colony gets a fresh empty list and leaves the cache untouched.
            if (!colony.IsValid) return new List<StructureRecord>();
            // A repeat call for the same colony within 2 seconds returns the cached list object
            // itself, not a copy.
            if (_nearbyFor == colony.Id && Time.unscaledTime - _nearbyAt < 2f) return _nearby;
            var registered = new HashSet<ZDOID>();
            foreach (var record in GuiStructures.Of(colony)) registered.Add(record.Id);
            ZDOID here = colony.Id;
            // Keeps only registerable pieces that are not already this Kolony's and that no other
            // Kolony holds. The holder is read from each piece's ZDO.
            _nearby = StructureRegistry.FindRegisterable(colony)
                .FindAll(c => !registered.Contains(c.Id)
                    && !ColonyOperations.HeldByAnother(ColonyMembership.GetColony(Records.Zdo(c.Id)), here));
            // The cached list is sorted by name, ignoring case. DrawNearby re-sorts its grouped
            // copy by place first.
            _nearby.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            _nearbyAt = Time.unscaledTime;
            _nearbyFor = colony.Id;
            return _nearby;
        }

        /// <summary>
        /// Expires the nearby cache, so the next NearbyList call walks again.
        /// </summary>
        private static void Forget() => _nearbyAt = -10f;

        /// <summary>The reach note - how far from the hearth the Kolony reaches, and that each
        /// flag reaches further.</summary>
        private static string Reach(Settlement colony)
        {
            // Counts the Kolony's records that are work areas, to say how many flags extend its
            // reach.
            int flags = 0;
            foreach (var record in GuiStructures.Of(colony))
                if ((record.Capabilities & StructureCapability.WorkArea) != 0) flags++;
            // The radius is rounded. For example, 31.6 gives "32 m of the hearth", and with two
            // flags the note ends "around each of its 2 flag(s)."
            string hearth = Mathf.RoundToInt(colony.Radius) + " m of the hearth";
            return flags == 0
                ? "The Kolony reaches " + hearth + ". Plant a Kolony Flag to claim ground further out."
                : "The Kolony reaches " + hearth + ", and around each of its " + flags + " flag(s).";
        }
    }
}
