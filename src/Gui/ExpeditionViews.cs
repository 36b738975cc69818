/*
 * Lets the player send a colony's parties out on expeditions, start goods routes between two
 * bases, and watch, recall or re-plot them once they are away. Expeditions and routes are both
 * expedition records. A route is any record whose goal carries goods, and its two ends are found
 * by matching the record's start and last route point to the nearest base. The Send and NewRoute
 * views keep every choice as strings in the ViewState and parse them again on each draw and on
 * each click, so their buttons act on what the state holds at that moment. Map picks go through
 * MapPick, and each pick's Done callback reopens the app before it saves or sends anything; the
 * actual orders go through ExpeditionOrders, whose reply text is shown through Draw.Say.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Net;
using Jalnolor.Party;
using Jalnolor.Ui;
using Jalnolor.Ui.Kit;
using Jalnolor.Ui.Rules;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Gui
{
    /// <summary>
    /// The player's side of expeditions - scouting, gathering, patrolling and guarding walks -
    /// and of routes, which carry goods from one base to another. Both travel as the same record:
    /// an expedition is drawn on its party's card, a route on a card of its own.
    ///
    /// The views work on the open page's colony; the functions they share take the colony
    /// explicitly.
    /// </summary>
    internal static class ExpeditionViews
    {
        /// <summary>
        /// The goal picked on the Send page is stored as a position in this array, so the order
        /// here decides which goal a saved index means and which segment GoalNames labels. Routes
        /// do not choose from it; NewRoute sends with the Supply goal.
        /// </summary>
        private static readonly ExpeditionGoal[] Goals =
        {
            ExpeditionGoal.Scout, ExpeditionGoal.Gather, ExpeditionGoal.Patrol, ExpeditionGoal.Guard,
        };

        /// <summary>
        /// A route row's selection key is this prefix followed by the record id, and RouteCard
        /// strips it off again by length, so "route:" + "r12" opens the card for "r12".
        /// </summary>
        internal const string RouteKey = "route:";
        /// <summary>
        /// Index 1 maps to PickUpAll being true and index 0 to false, both when the segment is
        /// drawn and when a click sets it.
        /// </summary>
        private static readonly string[] PickUpNames = { "Listed items", "Everything" };

        /// <summary>
        /// Read on every access, so a view always draws the settlement the app currently has as its
        /// subject.
        /// </summary>
        private static Settlement Colony => KolonyApp.Subject;

        internal static bool Enabled => Expeditions.Enabled;

        /// <summary>
        /// Finds the expedition a party is on by scanning the colony's records for a matching Band.
        /// Null means the party is home, which is how Send and NewRoute decide whether a party is
        /// free. It also returns null for an invalid colony or an empty band id.
        /// </summary>
        internal static ExpeditionRecord OutOf(Settlement colony, string band)
        {
            if (!colony.IsValid || string.IsNullOrEmpty(band)) return null;

            foreach (ExpeditionRecord record in Expeditions.Of(colony.State))
                if (record.Band == band) return record;
            return null;
        }

        /// <summary>Every route the colony runs - the expeditions that carry goods.</summary>
        internal static List<ExpeditionRecord> Routes(Settlement colony)
        {
            // An invalid colony gives an empty list rather than null, so callers can count and
            // loop over the result without checking.
            var result = new List<ExpeditionRecord>();
            if (!colony.IsValid) return result;

            // Any goal whose table entry carries goods counts as a route here, not only the goal
            // that NewRoute sends with.
            foreach (ExpeditionRecord record in Expeditions.Of(colony.State))
                if (ExpeditionGoalTable.Of(record.Goal).CarriesGoods)
                    result.Add(record);
            return result;
        }

        /// <summary>The base a route leaves from - the one standing where it was sent from.</summary>
        internal static Settlement HomeOf(ExpeditionRecord record) => BaseAt(record.Start);

        /// <summary>The base it carries its goods to.</summary>
        internal static Settlement FarOf(ExpeditionRecord record) => record.Route.Count > 0
            ? BaseAt(record.Route[record.Route.Count - 1])
            : default(Settlement);

        /// <summary>
        /// Picks the base closest to a point on the ground plane, but only within a cutoff of 8.
        /// With bases 3 and 6 away, the 3 wins. A point 10 away from every base gives the default
        /// Settlement, which is invalid, so BaseName shows "a base that is gone".
        /// </summary>
        private static Settlement BaseAt(Vector3 where)
        {
            Settlement nearest = default(Settlement);
            // The cutoff doubles as the best distance so far. Because the test is "greater than",
            // a base exactly as close as the current best replaces it, so the later one wins a
            // tie.
            float best = 8f;
            foreach (Settlement settlement in KolonyViews.Bases())
            {
                float distance = Utils.DistanceXZ(settlement.Where, where);
                if (distance > best) continue;
                best = distance;
                nearest = settlement;
            }
            return nearest;
        }

        /// <summary>
        /// Lets a route whose end base can no longer be matched still print a readable line,
        /// instead of reading the label of an invalid settlement.
        /// </summary>
        private static string BaseName(Settlement home) => home.IsValid ? home.State.BaseLabel : "a base that is gone";

        /// <summary>Where the party is doing something right now - the zone, since they are never put in one place.</summary>
        internal static Vector3 Where(ExpeditionRecord record)
        {
            Vector3 at;
            // Only the zone's centre is wanted here; the position ZoneOf also hands out is
            // dropped.
            return Expeditions.ZoneOf(record, out at).Centre;
        }

        /// <summary>
        /// The whole planned path of the record, flattened and measured by the shared rules, is
        /// used as the trip length for progress text and the trip bar.
        /// </summary>
        private static float Length(ExpeditionRecord record) => ExpeditionRules.Length(record.FlatPath());

        internal static string Doing(ExpeditionRecord record)
        {
            // The wording depends on goal, phase, whether they are camping and whether they were
            // called home, so a recalled party reads differently from one on its way out.
            return ExpeditionWords.Doing(record.Goal, record.Phase, record.Camping, record.CalledHome);
        }

        /// <summary>The one line about what an expedition is at, and how far along it is.</summary>
        internal static string Line(ExpeditionRecord record)
        {
            // Doing has to return at least one character, because its first one is upper-cased
            // here to start the line.
            string doing = Doing(record);
            string started = char.ToUpperInvariant(doing[0]) + doing.Substring(1);

            // Progress is added only while the party is moving and not camped. Otherwise the
            // capitalised activity stands alone, because a distance along the path means nothing
            // while they rest or work in one place.
            return record.Travelling && !record.Camping
                ? started + " - " + ExpeditionWords.Progress(Expeditions.ProgressOf(record), Length(record))
                : started;
        }

        /// <summary>A finding by its name - the ore a scout reports is the table's token for a deposit.</summary>
        internal static string FindLabel(string label)
        {
            string item;
            // If the find's label is a deposit token, the table hands back the ore item and the
            // catalogue's label for that item is shown. Any other label is shown as it was
            // recorded.
            return FindTable.IsOre(label, out item) ? ItemCatalogue.Label(item) : label;
        }

        /// <summary>
        /// Joins amount and item label per good. Two goods of 50 and 20 give "50 &lt;label&gt;, 20
        /// &lt;label&gt;", and an empty list gives "nothing".
        /// </summary>
        private static string GoodsText(List<RouteGood> goods)
        {
            var parts = new List<string>();
            foreach (RouteGood good in goods) parts.Add(good.Amount + " " + ItemCatalogue.Label(good.Item));
            return parts.Count == 0 ? "nothing" : string.Join(", ", parts.ToArray());
        }

        /// <summary>How many of a party live at one base and are free - the ones that would go if it were sent from there.</summary>
        private static int Going(BandRecord band, Settlement home)
        {
            // Counts a party's members who would actually leave from a given base. A loaded
            // villager is read from its ZDO, and one that is not loaded here is read from the
            // roster's last glimpse of it.
            var here = 0;

            foreach (string id in band.Members)
            {
                ZDOID zdoid = BandRoster.Resolve(id);
                ZDO zdo = Records.Zdo(zdoid);
                if (zdo != null)
                {
                    // A loaded member counts when its colony membership matches this base's id and
                    // it is not already in a party.
                    if (ColonyMembership.GetColony(zdo) == home.Id && !new VillagerState(zdo).InAParty) here++;
                    // Once the ZDO has answered, the glimpse path is skipped, so a member is never
                    // counted twice.
                    continue;
                }

                VillagerGlimpse glimpse = BandRoster.Seen(id);
                // Without a ZDO, a member counts only if a glimpse exists, it follows nobody
                // (Follows is 0) and it has no expedition id. A member that was never seen is left
                // out.
                if (glimpse == null || glimpse.Follows != 0 || glimpse.Expedition.Length > 0) continue;
                ColonyGlimpse colony = ColonyMirror.HomeOf(glimpse.Id);
                // The glimpse's home comes from the colony mirror; a missing mirror entry means
                // that member is not counted.
                if (colony != null && colony.Uid == home.Id) here++;
            }
            return here;
        }

        private static float Number(ViewState state, string key, float otherwise)
        {
            // Reads a number the view stored as text, always in invariant culture. A missing key
            // reaches TryParse as null and fails, so the fallback is used. "48" gives 48, and
            // "abc" gives the fallback.
            return float.TryParse(state.Get(key, null), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : otherwise;
        }

        private static List<Vector3> RouteIn(ViewState state, string key = "route")
        {
            var route = new List<Vector3>();
            // The route is stored as flat x, z pairs, at most 32 values. If the text cannot be
            // read, the route is empty, which the Send page treats as "plot a route first".
            if (!ExpeditionWire.TryPoints(state.Get(key, string.Empty), 32, out List<float> flat)) return route;
            // Stepping by two while i + 1 is still in range turns [10, 20, 30, 40] into two ground
            // points; a trailing odd value is dropped.
            for (var i = 0; i + 1 < flat.Count; i += 2) route.Add(ExpeditionOrders.OnTheGround(flat[i], flat[i + 1]));
            return route;
        }

        /// <summary>Ground journey in metres, over a plot being built up (the base it starts at, and where it ends, if given).</summary>
        private static float Metres(Vector3 from, List<Vector3> route, Vector3? then = null)
        {
            // The measured path is the start point, then each plotted point, then the optional
            // end. For a route that end is the far hearth, so the last leg counts even when no
            // turns were plotted.
            var all = new List<Vector3> { from };
            all.AddRange(route);
            if (then.HasValue) all.Add(then.Value);
            return ExpeditionRules.Length(ExpeditionRecord.Flat(all));
        }

        /// <summary>The base the picker chose, checked still there; the open one while it is not.</summary>
        private static Settlement Chosen(ViewState state, string key, List<Settlement> bases, Settlement otherwise)
        {
            string id = state.Get(key, null);
            // List.Find gives the default Settlement when no base's id matches, and that default
            // is invalid, so a stored base that has since disappeared falls back instead of being
            // used.
            Settlement chosen = id == null ? default(Settlement) : bases.Find(b => b.Id.ToString() == id);
            return chosen.IsValid ? chosen : otherwise;
        }

        private static List<Option> BaseOptions(List<Settlement> bases, Func<Settlement, bool> include,
            Func<Settlement, string> detail = null)
        {
            // A null include keeps every base, and a null detail leaves the option without its
            // extra line.
            var options = new List<Option>();
            foreach (Settlement b in bases)
            {
                if (include != null && !include(b)) continue;
                options.Add(new Option(b.Id.ToString(), b.State.BaseLabel, null, null, detail != null ? detail(b) : null));
            }
            return options;
        }

        /// <summary>Point the map at where something is: shut the kolony app down, the way every place in it opens the map.</summary>
        internal static void ShowOnMap(Vector3 where)
        {
            // In a world played without a map there is nothing to point at, so the player gets a
            // message and the app stays open.
            if (Minimap.instance == null || Game.m_noMap)
            {
                Report.Say("This world is played without a map.");
                return;
            }
            // The app is closed before the map is told to show the point.
            KolonyApp.Close();
            Minimap.instance.ShowPointOnMap(where);
        }

        // One expedition - the engine's, which a colony keeps its own rows on, or a route, which is the
        // colony's own. They share the record, the order and the pin; the words about them, what is
        // offered for them and what recalling them means do not, so each is told apart where it is
        // drawn. The callers pass the colony in: these draw the one they were handed.

        /// <summary>An expedition's way out of its own card, for the whole time it is away - one row under the party's line, when the party is there to be watched.</summary>
        internal static void PinnedAway(Draw d, Row row, Settlement colony, ExpeditionRecord record)
        {
            // The line fills the row, so the Watch and Call home buttons sit to its right.
            row.Label(Line(record), W.Fill, Tone.Accent);

            ZDOID who; string whoName;
            // Watch is offered only when some member can be handed to the camera; otherwise the
            // row carries just the line and Call home.
            if (FirstMember(colony, record, out who, out whoName))
                row.Button("Watch", W.Of(Size.M), () => Watch(colony, record, who, whoName), Look.Secondary, true,
                    "Follow the party with the camera - Tab steps between them, Escape comes back", "watch");

            CallHome(d, row, colony, record, Look.Primary);
        }

        private static void CallHome(Draw d, Row row, Settlement colony, ExpeditionRecord record, Look look)
        {
            // The button is always drawn. When recall is not allowed its action is null, and it
            // shows "Already called home" as its reason.
            bool may = ExpeditionRules.MayRecall(record.Phase, record.Recalled);
            row.Button("Call home", W.Of(Size.L), may ? (Action)(() => Recall(d, colony, record)) : null, look, true,
                may ? "They turn for home from wherever they are, and do not set out again" : "Already called home", "recall");
        }

        private static void Recall(Draw d, Settlement colony, ExpeditionRecord record)
        {
            string words;
            // The order returns its own words whether it worked or not, and success only decides
            // the tone they are shown in.
            bool done = ExpeditionOrders.Recall(colony, record.Id, out words);
            d.Say(words, done ? Tone.Good : Tone.Danger);
        }

        /// <summary>One expedition's own way of being shown where it is - the page it was opened to as much as its own card.</summary>
        internal static void DrawAway(Draw d, Pane pane, Settlement colony, ExpeditionRecord record, bool callHome = false)
        {
            // A goods-carrying record is headed as a route. Anything else is headed with its
            // goal's name in lower case, for example "Out on its own - scout".
            ExpeditionGoalFacts facts = ExpeditionGoalTable.Of(record.Goal);
            pane.Section(facts.CarriesGoods ? "On a route" : "Out on its own - " + facts.Name.ToLowerInvariant());

            Row where;
            // For a route this row reads "<goods> from <base> to <base>". For an expedition it
            // names only the base it left from.
            if (pane.TryRow(out where, "away:from"))
            {
                where.Caption(facts.CarriesGoods ? "Carries" : "From");
                where.Label(facts.CarriesGoods
                    ? GoodsText(record.Goods) + " from " + BaseName(HomeOf(record)) + " to " + BaseName(FarOf(record))
                    : BaseName(HomeOf(record)), W.Fill);
            }

            Row trip;
            if (pane.TryRow(out trip, "away:trip"))
            {
                // The bar is drawn only while they travel and the path has length, so the progress
                // is never divided by zero. A progress of 150 on a 600 path fills a quarter, and
                // Clamp01 keeps an overshoot at full.
                float length = Length(record);
                trip.Caption("Trip", "How far along this leg of its trip the party's zone is. It waits for anyone left behind.");
                if (record.Travelling && length > 0f)
                {
                    float progress = Expeditions.ProgressOf(record);
                    trip.Bar(Mathf.Clamp01(progress / length), ExpeditionWords.Progress(progress, length), W.Fill,
                        Tone.Accent, null, "bar");
                }
                else trip.Label(Line(record), W.Fill);
            }

            Row days;
            if (pane.TryRow(out days, "away:days"))
            {
                days.Caption("Out for", "A party is called home by itself after this many days out (Settings, Expeditions).");
                // A party still outbound with no finished trip shows "not set out yet" instead of
                // a day count.
                days.Label(record.Phase == ExpeditionPhase.Outbound && record.Trips == 0
                    ? "not set out yet"
                    : ExpeditionWords.Days(Expeditions.DaysAway(record), Expeditions.MostDaysOf(record)), W.Fill);
            }

            // The order block, its members and its log appear only for records that carry orders.
            if (record.Orders) DrawOrder(d, pane, colony, record);

            if (record.Found.Count > 0)
            {
                Row found;
                if (pane.TryRow(out found, "away:found"))
                {
                    // Several finds of the same deposit share one display name, so each name is
                    // listed once, in the order it was first found.
                    var names = new List<string>();
                    foreach (ExpeditionFind f in record.Found)
                    {
                        string name = FindLabel(f.Label);
                        if (!names.Contains(name)) names.Add(name);
                    }
                    found.Caption("Found", "Marked on your map as they pass.");
                    found.Label(string.Join(", ", names.ToArray()), W.Fill);
                }
            }

            Row actions;
            if (pane.TryRow(out actions, "away:acts"))
            {
                // When re-plotting is refused, the reason differs by goal. A goal that ends at a
                // base runs between two fixed bases, and any other goal is already heading home.
                bool reroute = ExpeditionRules.MayReroute(facts, record.Phase, record.Recalled);
                actions.Spacer(W.Fill);
                // Call home is added here only when the caller asks, because the pinned row from
                // PinnedAway already carries its own.
                if (callHome) CallHome(d, actions, colony, record, Look.Secondary);
                actions.Button("Show on map", W.Of(Size.L), () => ShowOnMap(Where(record)), Look.Secondary, true, null, "map");
                actions.Button("New route ›", W.Of(Size.L), reroute ? (Action)(() => Replot(d, colony, record)) : null, Look.Secondary, true,
                    reroute ? "Plot a new route from where they are now" : facts.EndsAtBase ? "A route runs between its two bases" : "They are on their way home",
                    "reroute");
            }

            ZDOID who; string whoName;
            // The W key watches the party, under the same test as the Watch button, so it does
            // nothing extra when no member can be watched.
            if (FirstMember(colony, record, out who, out whoName))
                d.Hotkey(KeyCode.W, () => Watch(colony, record, who, whoName), false, "watch");
        }

        /// <summary>What one part of the order brought home - nothing until something came back.</summary>
        private static void Brought(Pane pane, ExpeditionRecord record, int line)
        {
            // Shows the amount only when something came back. The row key uses the item of that
            // order line, so the line index has to lie within Goods.
            int brought = record.BroughtOf(line);
            Row row;
            if (brought <= 0 || !pane.TryRow(out row, "away:brought:" + record.Goods[line].Item)) return;
            row.Spacer(W.Caption);
            row.Label(string.Format("{0} brought home", brought), W.Fill, Tone.Good);
        }

        /// <summary>What the party is at now: the order's words, what each part of it brought home, who is out and the trip so far.</summary>
        private static void DrawOrder(Draw d, Pane pane, Settlement colony, ExpeditionRecord record)
        {
            Row why;
            if (!string.IsNullOrEmpty(record.Why) && pane.TryRow(out why, "away:why"))
            {
                why.Caption("Now");
                // On a later trip the reason is prefixed with the trip count: Trips 2 and "cutting
                // wood" read "Trip 2: cutting wood".
                why.Label(record.Trips > 0 ? "Trip " + record.Trips + ": " + record.Why : record.Why, W.Fill);
            }

            // The order can be edited and the pick-up mode set only until the party is recalled.
            // After that the goods are listed read-only, still with what each brought home.
            if (!record.Recalled)
            {
                // The callbacks run on a later click and send their changes by expedition id, so
                // they keep the id rather than relying on the record drawn this frame.
                string id = record.Id;
                OrderEditor.Draw(d, pane, "away:order:" + id, record.Goods,
                    goods =>
                    {
                        string words;
                        bool done = ExpeditionOrders.ChangeOrder(colony, id, goods, out words);
                        d.Say(words, done ? Tone.Good : Tone.Danger);
                    },
                    "Nothing - they come home.",
                    (p, i) => Brought(p, record, i));

                Row pickup;
                if (pane.TryRow(out pickup, "away:pickup:" + id))
                {
                    pickup.Caption("Picks up", "Listed items: only what they were sent for is picked up off the ground. Everything: all that lies loose where they work - fish, bones, what a tree drops besides its log.");
                    pickup.Segmented(PickUpNames, record.PickUpAll ? 1 : 0,
                        i => { string words; bool done = ExpeditionOrders.SetPickUp(colony, id, i == 1, out words); d.Say(words, done ? Tone.Good : Tone.Danger); },
                        W.Fill, true, null, "away:pickup:" + id);
                }
            }
            else
                for (int i = 0; i < record.Goods.Count; i++)
                {
                    // Read-only form of the order: icon, label and the plan's description of each
                    // item, followed by what it brought home.
                    string item = record.Goods[i].Item;
                    Row row;
                    if (!pane.TryRow(out row, "away:order:" + item)) continue;
                    row.Icon(Jalnolor.Ui.Kit.ItemIcons.For(item));
                    row.Label(ItemCatalogue.Label(item), W.Fill, Tone.Body, OrderPlan.Describe(item));
                    row.Label(OrderPlan.Describe(item), W.Of(Size.XL), Tone.Muted);
                    Brought(pane, record, i);
                }

            // The band may hold members who are home. Only those whose state or glimpse names this
            // expedition are listed, and a band that no longer exists lists no one.
            BandRecord band = BandRoster.Find(colony, record.Band);
            if (band != null)
                foreach (string member in band.Members)
                {
                    ZDOID zdoid = BandRoster.Resolve(member);
                    ZDO zdo = Records.Zdo(zdoid);

                    string name; string doing;
                    // A loaded member is read from its ZDO, and one that is not loaded here from
                    // the roster's glimpse. A member that fits neither is skipped.
                    if (zdo != null)
                    {
                        var state = new VillagerState(zdo);
                        if (state.Expedition != record.Id) continue;

                        name = state.Name;
                        Villager villager = Villager.ById(zdoid);
                        // A live villager's published activity is preferred, and the ZDO's stored
                        // activity is used when there is no live instance.
                        doing = villager != null ? villager.PublishedActivity : Villager.ActivityOf(zdo);
                    }
                    else
                    {
                        VillagerGlimpse seen = BandRoster.Seen(member);
                        if (seen == null || seen.Expedition != record.Id) continue;
                        name = seen.Name;
                        doing = seen.Doing;
                    }

                    Row memberRow;
                    if (!pane.TryRow(out memberRow, "away:member:" + member)) continue;
                    memberRow.Label(name, W.Of(Size.L));
                    memberRow.Label(string.IsNullOrEmpty(doing) ? "-" : doing, W.Fill, Tone.Muted);
                }

            if (record.Log.Count > 0)
            {
                pane.Section("The trip so far");
                // Shows at most the last six log lines, newest first. With 10 lines, first is 4
                // and the loop runs from 9 down to 4; with 3 lines it runs from 2 to 0.
                int first = Math.Max(0, record.Log.Count - 6);
                for (int at = record.Log.Count - 1; at >= first; at--)
                {
                    ExpeditionLine line = record.Log[at];
                    Row logRow;
                    if (!pane.TryRow(out logRow, "away:log:" + at)) continue;
                    // The day is shown to one decimal, for example "day 3.5".
                    logRow.Label("day " + line.Day.ToString("0.0"), W.Of(Size.S), Tone.Muted);
                    logRow.Label(line.Text, W.Fill);
                }
            }
        }

        private static void Watch(Settlement colony, ExpeditionRecord record, ZDOID who, string name)
        {
            BandRecord band = BandRoster.Find(colony, record.Band);
            // If the band still exists the camera gets every member, so Tab can step between them.
            // Without a band it watches the one villager.
            bool started = band != null
                ? WatchCamera.WatchParty(who, name, band.Members)
                : WatchCamera.Watch(who, name);
            // The app closes only when the camera actually started, so a refused watch leaves the
            // page as it was.
            if (started) KolonyApp.Close();
        }

        /// <summary>Someone of a party to hand the camera to - one standing here, or failing that one still out there.</summary>
        private static bool FirstMember(Settlement colony, ExpeditionRecord record, out ZDOID who, out string name)
        {
            // The outputs are set first, so a false return always comes with an empty id and no
            // name.
            who = ZDOID.None;
            name = null;

            // When the mirror is in use, the first mirrored villager on this expedition that
            // parses to an id and can be watched is returned.
            if (ColonyMirror.InUse) // party members away, whose ZDOs are not here
            {
                foreach (VillagerGlimpse seen in ColonyMirror.PeopleOf(colony.State.KolonyId))
                {
                    if (seen.Expedition != record.Id) continue;
                    ZDOID zdoid = ColonyMirror.Parse(seen.Id);
                    if (zdoid.IsNone() || !WatchCamera.CanWatch(zdoid)) continue;
                    who = zdoid;
                    name = seen.Name;
                    return true;
                }
                return false;
            }

            // Otherwise the members are taken from the expedition system's ZDOs, and the first one
            // the camera can watch is returned.
            var members = new List<ZDO>();
            Expeditions.Members(colony.State, record.Id, members);
            foreach (ZDO zdo in members)
            {
                if (!WatchCamera.CanWatch(zdo.m_uid)) continue;
                who = zdo.m_uid;
                name = new VillagerState(zdo).Name;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A new route for a party that is out: it starts where they are now - or where they were
        /// sent from, if they have not set out - and map picking reopens the app when it is done.
        /// </summary>
        private static void Replot(Draw d, Settlement colony, ExpeditionRecord record)
        {
            // A party still outbound has not left yet, so its new route starts from where it was
            // sent. Any other phase starts from the centre of its current zone.
            Vector3 from = record.Phase == ExpeditionPhase.Outbound ? record.Start : Where(record);
            string id = record.Id;

            // Problem and Metres are measured from the same origin, so the map's warnings and
            // lengths match what Reroute will be given.
            MapPick.Begin(new MapPick.Request
            {
                Title = "A new route for " + record.Name,
                Verb = "Set route",
                From = from,
                Radius = record.Radius,
                Tint = SettlementPins.TintOf(colony.State),
                Problem = points => ExpeditionOrders.Problem(from, points),
                Metres = points => Metres(from, points),
                Done = (points, finished) =>
                {
                    // The app is reopened before checking whether the pick finished, so a
                    // cancelled pick still comes back to the card without changing the route.
                    KolonyApp.Reopen();
                    if (!finished) return;
                    string words;
                    bool done = ExpeditionOrders.Reroute(colony, id, points, out words);
                    d.Say(words, done ? Tone.Good : Tone.Danger);
                },
            });
        }

        /// <summary>
        /// Names are built in the order of Goals, so the selected segment index is the same index
        /// stored under "goal".
        /// </summary>
        private static string[] GoalNames()
        {
            var names = new string[Goals.Length];
            for (var i = 0; i < Goals.Length; i++) names[i] = ExpeditionGoalTable.Of(Goals[i]).Name;
            return names;
        }

        /// <summary>
        /// The routes page's pinned row: what a route is, with the way to start another.
        /// </summary>
        internal static void PinnedRoutes(Draw d, Pane pane)
        {
            Row row;
            if (!pane.Pinned(out row, "routes")) return;

            // A route needs two ends, so with one base the button stays disabled and its tooltip
            // says to place a second hearth.
            bool any = KolonyViews.Bases().Count > 1;
            row.Label("Parties that carry goods from one base to another.", W.Fill, Tone.Muted);
            row.Button("+ New route", W.Of(Size.L), any ? (Action)(() => d.Open(new NewRoute())) : null, Look.Primary, true,
                any ? "Choose two bases, what to carry and who carries it" : "A route runs between two bases - place a second hearth first.", "newroute");
        }

        /// <summary>The colony's routes, one row each; a row opens its route's card.</summary>
        internal static void DrawRoutes(Draw d, Pane pane)
        {
            Settlement colony = Colony;
            List<ExpeditionRecord> routes = Routes(colony);
            foreach (ExpeditionRecord route in routes)
            {
                string key = RouteKey + route.Id;
                Row row;
                // Each row's key is RouteKey plus the record id, and it is highlighted when that
                // key is the selection. Clicking it selects the key, which opens the route's card.
                if (!pane.TryListRow(key, d.State.Selected == key, out row, () => d.Select(key), false, null)) continue;
                row.Label(BaseName(HomeOf(route)) + " to " + BaseName(FarOf(route)), W.Fill, Tone.Body, "Carries " + GoodsText(route.Goods));
                row.Label(Doing(route), W.Of(Size.M), Tone.Accent);
            }

            if (routes.Count == 0)
                pane.Empty(KolonyViews.Bases().Count > 1
                    ? "No routes yet. A route has a party carry goods from one base to another, again and again."
                    : "A route carries goods between two bases. Place a second Kolony Hearth to open another base.");
            // One route reads "1 route", and any other count, zero included, is pluralised.
            pane.CountLabel = routes.Count == 1 ? "1 route" : routes.Count + " routes";
        }

        // Sending a party out.

        /// <summary>
        /// Send one of the colony's own parties out. The view holds no state: the party and the
        /// zone it would be sent with are read each draw and kept in the view state, so a click that
        /// relaunches the app - picking a place on the map - costs nothing and the page comes back
        /// as it was left.
        /// </summary>
        internal sealed class Send : View
        {
            /// <summary>
            /// Index 1 stores "1" under "repeat", which Go reads as looping until the days run out.
            /// </summary>
            private static readonly string[] TripNames = { "Once through", "Loop until the days are up" };

            private readonly string _band;

            internal Send(string band) => _band = band;

            private BandRecord Find() => BandRoster.Find(Colony, _band);

            internal override string Title => "Send " + (Find()?.Name ?? "a party") + " out";
            internal override string Key => "Send:" + _band;
            internal override Signal Watches => Signal.Colony | Signal.Jobs | Signal.Parties | Signal.Villagers;

            /// <summary>
            /// The view is valid only while its party exists and is home. Once the send goes
            /// through, the party is out and the view is no longer valid.
            /// </summary>
            internal override bool Valid(Draw d) => Find() != null && OutOf(Colony, _band) == null;

            internal override void Draw(Draw d, Pane pane)
            {
                Settlement colony = Colony;
                BandRecord band = Find();
                // Draw checks the same conditions again, because the party may be gone or already
                // out by the time this draw runs.
                if (band == null || OutOf(colony, _band) != null)
                {
                    pane.Empty(band == null ? "That party is gone." : band.Name + " is out - its card says where.");
                    return;
                }

                ViewState state = d.State;

                List<Settlement> bases = KolonyViews.Bases();
                // Without a stored base, or when the stored one has gone, the party leaves from
                // the open colony.
                Settlement home = Chosen(state, "from", bases, colony);

                // The stored goal index is clamped into the array, so a missing value gives the
                // first goal, Scout. "7" gives the last, Guard, and "2.9" is cut to 2, Patrol.
                ExpeditionGoal goal = Goals[Mathf.Clamp((int)Number(state, "goal", 0), 0, Goals.Length - 1)];
                ExpeditionGoalFacts facts = ExpeditionGoalTable.Of(goal);
                // The stored radius, or the configured one when none is stored, is held to the
                // slider's range of 24 to 96.
                float radius = Mathf.Clamp(Number(state, "radius", ModConfig.ExpeditionRadius.Value), 24f, 96f);
                bool gather = goal == ExpeditionGoal.Gather;
                bool repeat = state.Get("repeat", null) == "1";
                List<Vector3> route = RouteIn(state);
                // The count is taken at the chosen base, not the open colony, because only members
                // living where they leave from go.
                int going = Going(band, home);
                List<RouteGood> gathering = OrderEditor.FromText(state.Get("gather", string.Empty));

                pane.Paragraph("They go on their own and keep together inside their zone. They rest at a fire they pitch, fight what attacks them, and cannot be killed while away.",
                    2, Tone.Muted, "what");

                Row fromRow;
                if (pane.TryRow(out fromRow, "from"))
                {
                    // The count is put into words: 1 gives "1 goes", 3 gives "3 go", and 0 gives a
                    // sentence saying nobody there is free.
                    string parties = going == 0 ? "nobody of this party lives there and is free" : going + (going == 1 ? " goes" : " go");
                    fromRow.Caption("From", "The base they set out from and come home to. Only the members who live there go.");

                    if (bases.Count > 1)
                    {
                        fromRow.Label(home.State.BaseLabel + " - " + parties, W.Fill, going == 0 ? Tone.Danger : Tone.Body);
                        // The base can be changed only when there is more than one. Picking a new
                        // one also clears the stored route, which was plotted from the old base
                        // and would be measured from the wrong start.
                        fromRow.Button("Change ›", W.Of(Size.M), () => d.Open(new PickerView("Send from", "sendfrom:" + _band,
                        query => BaseOptions(bases, b => Picks.Match(query, b.State.BaseLabel),
                            b => Going(band, b) + " of the party live there, free"),
                        id => new Option(id, BaseName(bases.Find(b => b.Id.ToString() == id)), null, null, null),
                        null, false,
                        chosen => { if (chosen.Count > 0) { state.Set("from", chosen[0]); state.Set("route", string.Empty); } },
                        null, false, "Bases")),
                        Look.Secondary, true, null, "from");
                    }
                    else fromRow.Label(home.State.BaseLabel + " - " + parties, W.Fill, going == 0 ? Tone.Danger : Tone.Body);
                }

                Row goalRow;
                if (pane.TryRow(out goalRow, "goal"))
                {
                    goalRow.Caption("To");
                    // The chosen index is stored in invariant culture, which is how the goal is
                    // read back through Number.
                    goalRow.Segmented(GoalNames(), Array.IndexOf(Goals, goal), i => state.Set("goal", i.ToString(CultureInfo.InvariantCulture)), W.Fill, true, null, "goal");
                }
                pane.Paragraph(ExpeditionWords.About(goal), 2, Tone.Muted, "about");

                // Only a gathering party gets an order editor, and its goods are stored as text
                // under "gather".
                if (gather)
                {
                    pane.Section("What to gather");
                    OrderEditor.Draw(d, pane, "gatherorder", gathering, goods => state.Set("gather", OrderEditor.ToText(goods)), "Nothing yet - choose what they bring back.");
                }

                Row zone;
                if (pane.TryRow(out zone, "zone"))
                {
                    zone.Caption("Zone", "How far from its middle the party may spread. A wider zone finds and gathers more, and keeps more ground alive on the server.");
                    // The slider moves in steps of 8 and stores its value rounded to a whole
                    // number.
                    zone.Slider(radius, 24f, 96f, 8f,
                        v => v.ToString("0") + " m", v => state.Set("radius", v.ToString("0", CultureInfo.InvariantCulture)), W.Fill, true, true, null, "radius");
                }

                // A gathering party works its route once or loops it for a number of days; the
                // others may be told to set out again once they are home.
                if (gather)
                {
                    Row trips;
                    if (pane.TryRow(out trips, "trips"))
                    {
                        trips.Caption("Route", "Once through: they work every point in turn and come home. Loop: round the route again and again until their days are up or you call them. Either way, full bags go home to unload and come back to where they were.");
                        trips.Segmented(TripNames, repeat ? 1 : 0, i => state.Set("repeat", i == 1 ? "1" : "0"), W.Fill, true, null, "trips");
                    }

                    float ceiling = ModConfig.ExpeditionMaxDays.Value;
                    // Days out defaults to the configured ceiling and is held between half a day
                    // and that ceiling.
                    float days = Mathf.Clamp(Number(state, "days", ceiling), 0.5f, ceiling);
                    Row duration;
                    if (pane.TryRow(out duration, "days"))
                    {
                        duration.Caption("Days out", "All their trips together. They come home when these are up.");
                        // The slider's top is kept at least 0.5, so a ceiling set below half a day
                        // still leaves a usable range. The label reads "1 day" for exactly one
                        // and, for example, "1.5 days" otherwise.
                        duration.Slider(days, 0.5f, Mathf.Max(0.5f, ceiling),
                            0.5f, v => v == 1 ? "1 day" : v.ToString("0.#") + " days",
                            v => state.Set("days", v.ToString("0.#", CultureInfo.InvariantCulture)), W.Fill, true, true, null, "days");
                    }
                }
                else if (ExpeditionRules.MayRepeat(facts) && pane.TryRow(out Row again, "repeat"))
                {
                    again.Caption("Again");
                    again.Check(repeat, on => state.Set("repeat", on ? "1" : "0"), "Set out again once they are home", true, null, "repeat");
                }

                // The route is checked only once it has points; an empty route is covered by its
                // own message below.
                string problem = route.Count == 0 ? null : ExpeditionOrders.Problem(home.Where, route);
                if (pane.TryRow(out Row plot, "route"))
                {
                    plot.Caption("Route", gather ? "Click the map to add each point. They gather at each in turn, moving on when it is worked out, and round the route again." : "Click the map to add each turn; the last is where they are going.");
                    // For gathering with several points, the label gives the point count and the
                    // distance to the last point. Otherwise the shared trip wording is used.
                    plot.Label(gather && route.Count > 1
                        ? route.Count + " points to gather at, " + Metres(home.Where, route).ToString("0") + " m to the last"
                        : ExpeditionWords.Trip(route.Count, Metres(home.Where, route)), W.Fill, route.Count == 0 ? Tone.Muted : Tone.Body);
                    plot.Button(route.Count == 0 ? "Plot on map ›" : "Plot again ›", W.Of(Size.L), () => Plot(d, state, colony, home, band, radius, route), route.Count == 0 ? Look.Primary : Look.Secondary, true, null, "plot");
                }

                // Full returns text when the colony can send no more parties, and null otherwise.
                // It blocks both pages.
                string full = ExpeditionOrders.Full(colony);
                if (problem != null) pane.Warning(problem, Tone.Warn, null, null, "problem");
                if (full != null) pane.Warning(full, Tone.Warn, null, null, "full");

                if (pane.TryRow(out Row send, "send"))
                {
                    // Sending needs a route with no problem, at least one free member at that
                    // base, room for another party, and goods to gather if the goal is Gather.
                    bool can = route.Count > 0 && problem == null && going > 0 && full == null
                        && (!gather || gathering.Count > 0);
                    // The first failing reason wins, in this order: full, no gather goods, no
                    // route, nobody free, route problem. With no route and nothing chosen to
                    // gather, the reason is "Plot a route first", because the gather reason needs
                    // a route to exist.
                    string blocked = can ? null
                        : full != null ? full
                        : gather && gathering.Count == 0 && route.Count > 0 ? "Choose what to gather"
                        : route.Count == 0 ? "Plot a route first"
                        : going == 0 ? "Nobody of this party can go from that base" : problem;

                    send.Spacer(W.Fill);
                    send.Button("Send", W.Of(Size.XL), can ? (Action)(() => Go(d, state)) : null, Look.Primary, true, blocked, "send");
                }
            }

            // Plot the route on the map; finishing the pick sends them at once.
            private void Plot(Draw d, ViewState state, Settlement colony, Settlement home, BandRecord band, float radius, List<Vector3> route)
            {
                // The pick is measured from the chosen base, the same origin Draw uses for the
                // route's problem and length.
                Vector3 from = home.Where;
                MapPick.Begin(new MapPick.Request
                {
                    Title = "A route for " + band.Name + ", from " + home.State.BaseLabel,
                    Verb = "Send",
                    From = from,
                    Radius = radius,
                    Points = route,
                    Tint = SettlementPins.TintOf(colony.State),
                    Problem = points => ExpeditionOrders.Problem(from, points),
                    Metres = points => Metres(from, points),
                    Done = (points, finished) =>
                    {
                        // The picked points are saved before the app reopens, so the page comes
                        // back showing them. A finished pick sends at once through Go, which reads
                        // them back from the state.
                        state.Set("route", ExpeditionWire.Points(ExpeditionRecord.Flat(points)));
                        KolonyApp.Reopen();
                        if (finished) Go(d, state);
                    },
                });
            }

            /// <summary>
            /// Go parses the state again rather than reusing Draw's values, so it acts on what is
            /// stored when it runs.
            /// </summary>
            private void Go(Draw d, ViewState state)
            {
                Settlement colony = Colony;
                BandRecord band = Find();
                if (band == null) return;

                Settlement home = Chosen(state, "from", KolonyViews.Bases(), colony);
                ExpeditionGoal goal = Goals[Mathf.Clamp((int)Number(state, "goal", 0), 0, Goals.Length - 1)];
                float radius = Number(state, "radius", ModConfig.ExpeditionRadius.Value);
                // The gathering fields are only read for a gathering party - a scout or a guard
                // ignores what was typed into them.
                bool gather = goal == ExpeditionGoal.Gather;
                // A party that is not gathering sends no gather goods and zero days.
                List<RouteGood> gathering = null;
                float days = 0f;
                if (gather)
                {
                    gathering = OrderEditor.FromText(state.Get("gather", string.Empty));
                    days = Mathf.Clamp(Number(state, "days", ModConfig.ExpeditionMaxDays.Value), 0.5f, ModConfig.ExpeditionMaxDays.Value);
                }
                bool repeat = state.Get("repeat", null) == "1";

                // The default ZDOID takes the place where a route passes its far base.
                bool done = ExpeditionOrders.Send(home, band, RouteIn(state), goal, radius, repeat,
                    out string words, default(ZDOID), gathering, days);
                d.Say(words, done ? Tone.Good : Tone.Danger);
            }
        }

        /// <summary>
        /// A route, on its own card - what it carries, where it runs and who carries it. The
        /// words about one are the route's, not an expedition's.
        /// </summary>
        internal sealed class RouteCard : View
        {
            private readonly string _id;

            /// <summary>
            /// The key has to begin with RouteKey. "route:r12" leaves the id "r12".
            /// </summary>
            internal RouteCard(string key) => _id = key.Substring(RouteKey.Length);

            /// <summary>
            /// The record is looked up in the open colony's state, so the card finds nothing once
            /// that colony no longer holds it.
            /// </summary>
            private ExpeditionRecord Find() => Expeditions.Find(Colony.State, _id);

            internal override string Title => "Route";
            internal override string Key => "Route:" + _id;
            internal override Signal Watches => Signal.Colony | Signal.Parties | Signal.Stock | Signal.Villagers;
            internal override float LiveSeconds => 2f;
            internal override bool Valid(Draw d) => Find() != null;

            internal override string Subtitle(Draw d)
            {
                ExpeditionRecord route = Find();
                return route == null ? null : BaseName(HomeOf(route)) + " to " + BaseName(FarOf(route));
            }

            internal override int PinnedRows => 1;

            internal override void Pinned(Draw d, Pane pane)
            {
                ExpeditionRecord route = Find();
                if (route == null || !pane.Pinned(out Row row, "state")) return;

                // Once recall is no longer allowed, the route is treated as ending. Its line reads
                // "Ending - " plus what it is doing, and the End button is disabled.
                bool ending = !ExpeditionRules.MayRecall(route.Phase, route.Recalled);
                // The id and name are kept for the Run callback, which may run after this draw,
                // for example once a confirm dialog is answered.
                string id = route.Id, name = route.Name;
                row.Label(ending ? "Ending - " + Doing(route) : Line(route), W.Fill, Tone.Accent);
                // The safety rule for ending a route decides whether ending asks through a dialog
                // or a second press.
                row.Danger("End route", W.Of(Size.L),
                    new Edit
                    {
                        Label = "End the route",
                        Confirm = Rules.SafetyRules.For(Rules.Risky.EndRoute, false) == Rules.Guard.Dialog ? Ui.Confirm.Dialog : Ui.Confirm.TwoPress,
                        ArmedLabel = "End it?",
                        ConfirmTitle = "End this route?",
                        ConfirmText = "Its party comes home with what it carries and does not set out again. A route cannot be brought back - you would start another.",
                        ConfirmLabel = "End route",
                        Run = () =>
                        {
                            string words;
                            bool done = ExpeditionOrders.Recall(Colony, id, out words);
                            // A refused recall returns the order's own words. When colony commands
                            // must ask first, the result is reported as asked rather than done.
                            if (!done) return Result.Refused(words);
                            return ColonyCommands.MustAsk
                                ? Result.Asked(words)
                                : Result.Done(name + " comes home, and the route ends.");
                        },
                    },
                    !ending, ending ? "Its party is coming home, and will not set out again" : "Its party comes home with what it carries, and does not set out again", "end");
            }

            internal override void Draw(Draw d, Pane pane)
            {
                ExpeditionRecord route = Find();
                if (route == null) { pane.Empty("That route has ended."); return; }

                Settlement home = HomeOf(route), far = FarOf(route);
                Row from;
                if (pane.TryRow(out from, "from")) { from.Caption("From"); from.Label(BaseName(home), W.Fill); }
                Row to;
                if (pane.TryRow(out to, "to")) { to.Caption("To"); to.Label(BaseName(far), W.Fill); }

                Row party;
                if (pane.TryRow(out party, "party"))
                {
                    party.Caption("Carried by");
                    party.Label(route.Name, W.Fill);
                    // Selects the carrying party's own id, which brings up that party's card.
                    party.Button("Party ›", W.Of(Size.M), () => d.Select(route.Band), Look.Secondary, true, null, "party");
                }

                pane.Section("Carries");
                foreach (RouteGood good in route.Goods)
                {
                    Row row;
                    if (!pane.TryRow(out row, "good:" + good.Item)) continue;
                    // When the far base can be found, its current stock is added. Amount 50,
                    // KeepThere 200 and 120 held read "50 a trip, while there are fewer than 200,
                    // 120 there now".
                    string there = far.IsValid ? ", " + Stock.Held(far, good.Item) + " there now" : string.Empty;
                    row.Icon(Jalnolor.Ui.Kit.ItemIcons.For(good.Item));
                    row.Label(ItemCatalogue.Label(good.Item), W.Fill);
                    row.Label(good.KeepThere > 0
                        ? string.Format("{0} a trip, while there are fewer than {1}{2}", good.Amount, good.KeepThere, there)
                        : string.Format("{0} a trip{1}", good.Amount, there), W.FillBy(2f), Tone.Muted);
                }
                pane.Paragraph("It takes nothing its base keeps back, and waits at home while there is nothing to carry. To change what it carries, end it and start another.",
                    2, Tone.Muted, "note");

                Row acts;
                if (pane.TryRow(out acts, "acts"))
                {
                    acts.Spacer(W.Fill);
                    acts.Button("Show on map", W.Of(Size.L), () => ShowOnMap(Where(route)), Look.Secondary, true, null, "map");
                }
            }
        }

        /// <summary>
        /// Start a route. The view keeps what has been chosen in the ViewState and reads it each
        /// time it draws.
        /// </summary>
        internal sealed class NewRoute : View
        {
            /// <summary>What a newly chosen item carries each trip.</summary>
            private const int UsualAmount = 50;

            /// <summary>The width of a number box in the route's table - the header over them has to be the same width, or it drifts off them.</summary>
            private static readonly W NumberWidth = W.Px(154f);

            /// <summary>The party it was started with - the view goes when it sends, so this keeps its page open on the result.</summary>
            private string _started;

            internal override string Title => "New route";
            internal override string Key => "NewRoute";
            internal override Signal Watches => Signal.Colony | Signal.Parties | Signal.Stock | Signal.Villagers;

            /// <summary>
            /// Before a start, the view is always valid. After Start succeeds, it stays valid only
            /// until the party it sent shows up as out.
            /// </summary>
            internal override bool Valid(Draw d) => _started == null || OutOf(Colony, _started) == null;

            /// <summary>What the route carries, in the order the list types it.</summary>
            private static List<(string, int, int)> GoodsIn(ViewState state)
            {
                // Each tuple is item, amount per trip and the minimum kept at the far base, at
                // most 16 entries. Start maps them to RouteGood in that order.
                ExpeditionWire.TryGoods(state.Get("goods", string.Empty), 16, out List<(string, int, int)> goods);
                return goods;
            }

            private static void Write(ViewState state, List<(string, int, int)> goods) => state.Set("goods", ExpeditionWire.Goods(goods));

            internal override void Draw(Draw d, Pane pane)
            {
                Settlement colony = Colony;
                ViewState state = d.State;
                List<Settlement> bases = KolonyViews.Bases();
                // A route needs two distinct bases, so with fewer the page shows only the empty
                // message.
                if (bases.Count < 2)
                {
                    pane.Empty("A route runs between two bases. Place a second Kolony Hearth to open another base.");
                    return;
                }

                Settlement near = Chosen(state, "from", bases, colony);
                // The far base falls back to the first base that is not the near one.
                Settlement far = Chosen(state, "to", bases, bases.Find(b => b.Id != near.Id));
                // If the stored far base equals the near one, for example after the near base was
                // changed to it, the first other base is used instead. From A with to A becomes
                // from A, to B.
                if (far.Id == near.Id) far = bases.Find(b => b.Id != near.Id);

                List<(string, int, int)> goods = GoodsIn(state);
                List<BandRecord> bands = BandRoster.Of(colony);
                BandRecord band = bands.Find(b => b.Id == state.Get("band", null));
                // A stored party that has since gone out is treated as not chosen.
                if (band != null && OutOf(colony, band.Id) != null) band = null;
                List<Vector3> through = RouteIn(state, "through");

                pane.Paragraph("A party carries goods from one base to another, and goes again while there is more to carry. It takes nothing a base keeps back.", 2, Tone.Muted, "what");

                Row fromRow;
                if (pane.TryRow(out fromRow, "from"))
                {
                    fromRow.Caption("From");
                    // Changing either end also clears the plotted way, because its turns were
                    // plotted between the old bases.
                    Picks.OneOf(d, fromRow, "Carry from", "routefrom", near.State.BaseLabel,
                        BaseOptions(bases, null), id => { state.Set("from", id); state.Set("through", string.Empty); });
                }

                Row toRow;
                if (pane.TryRow(out toRow, "to"))
                {
                    // The near id is copied for the filter, so the far picker never offers the
                    // base the route starts from.
                    ZDOID nearId = near.Id;
                    toRow.Caption("To");
                    Picks.OneOf(d, toRow, "Carry to", "routeto", far.State.BaseLabel,
                        BaseOptions(bases, b => b.Id != nearId), id => { state.Set("to", id); state.Set("through", string.Empty); });
                }

                pane.Section("Carries");
                // The header is drawn only when there are goods, and it shares NumberWidth with
                // the number boxes so the columns line up.
                if (goods.Count > 0 && pane.TryRow(out Row head, "goodshead"))
                {
                    head.Label("Item", W.Fill, Tone.Muted);
                    head.Label("Each trip", NumberWidth, Tone.Muted);
                    head.Label("Only while fewer there", NumberWidth, Tone.Muted, "Carry only while the far base holds fewer than this. 0 carries whatever it holds.");
                    head.Spacer(W.Of(Size.XS));
                }
                for (var at = 0; at < goods.Count; at++)
                {
                    (string item, int amount, int keep) = goods[at];
                    // The loop index is copied, so each row's callbacks change their own line
                    // rather than the loop's last value.
                    int at2 = at;
                    if (!pane.TryRow(out Row row, "good:" + item)) continue;

                    row.Icon(Jalnolor.Ui.Kit.ItemIcons.For(item));
                    row.Label(string.Format("{0} ({1} here)", ItemCatalogue.Label(item), Stock.Held(near, item)), W.Fill);
                    // Amount per trip runs from 1 to 999 and the kept minimum from 0 to 9999. Each
                    // edit rewrites its line with the other value as drawn.
                    row.Number(amount, 1, 999, v => Change(state, at2, v, keep), null, 10, true, null, "amount");
                    row.Number(keep, 0, 9999, v => Change(state, at2, amount, v), null, UsualAmount, true,
                        "Carry only while the far base holds fewer than this. 0 carries whatever it holds.", "keep");
                    // Removal reads the goods from the state again and checks the index, so a list
                    // that shrank since this draw is not indexed past its end.
                    row.Button("✕", W.Of(Size.XS), () => { List<(string, int, int)> all = GoodsIn(state); if (at2 < all.Count) all.RemoveAt(at2); Write(state, all); }, Look.Flat, true, "Do not carry this", "drop");
                }
                if (pane.TryRow(out Row addRow, "addgoods"))
                {
                    var chosen = new List<string>();
                    // The items already carried are handed to the picker as its preselection.
                    foreach ((string good, int _, int _) in goods) chosen.Add(good);

                    addRow.Label(goods.Count == 0 ? "Nothing yet." : goods.Count == 1 ? "1 thing." : goods.Count + " things.", W.Fill, Tone.Muted);
                    // The picker starts on what the near base stores, with all items as a second
                    // source. Its result replaces the list through Keep.
                    addRow.Button("Choose items ›", W.Of(Size.XL), () => d.Open(new PickerView(
                        "What the route carries", "routegoods",
                        query => Stored(near, query), Picks.Describe, chosen, true,
                        picked => Write(state, Keep(GoodsIn(state), picked)),
                        new[] { new PickerSource("All items", Picks.Items, null) }, true,
                        "Stored there", "Nothing is stored at that base - look under All items.")),
                        goods.Count == 0 ? Look.Primary : Look.Secondary, true, null, "choose");
                }

                pane.Section("Carried by");
                if (pane.TryRow(out Row bandRow, "band"))
                {
                    bandRow.Caption("Party", "A party that is home. Its members who live at the base the route starts from carry it.");
                    // The party label also shows how many of that party live at the near base and
                    // are free.
                    Picks.OneOf(d, bandRow, "Which party carries it", "routeband", band == null ? "Choose a party" : band.Name + " - " + Going(band, near) + " live at " + near.State.BaseLabel + ", free",
                        BandOptions(colony, bands, near), id => state.Set("band", id));
                }

                Vector3 end = far.Where;
                if (pane.TryRow(out Row way, "through"))
                {
                    way.Caption("Way", "Straight from one hearth to the other, unless you plot turns for it to take - round a lake, along a road.");
                    // With no turns plotted, the distance is straight from hearth to hearth;
                    // otherwise the trip wording is used with the turn count.
                    way.Label(through.Count == 0
                        ? "Straight there, " + Metres(near.Where, through, end).ToString("0") + " m"
                        : ExpeditionWords.Trip(through.Count, Metres(near.Where, through, end)), W.Fill);
                    way.Button("Plot the way ›", W.Of(Size.L), () => Plot(state, colony, near, far, through), Look.Secondary, true, null, "plot");
                }

                // The way is checked including the last leg into the far hearth, which is the leg
                // Way adds.
                string wayProblem = Way(near.Where, through, end);
                string full = ExpeditionOrders.Full(colony);
                if (wayProblem != null) pane.Warning(wayProblem, Tone.Warn, null, null, "wayproblem");
                if (full != null) pane.Warning(full, Tone.Warn, null, null, "full");

                // No party means nobody going. The first reason wins, in this order: full, way
                // problem, no goods, no party, nobody free.
                int goingOut = band == null ? 0 : Going(band, near);
                string blocked = full ?? wayProblem
                    ?? (goods.Count == 0 ? "Choose what it carries"
                        : band == null ? "Choose a party to carry it"
                        : goingOut == 0 ? "Nobody of " + band.Name + " lives at " + near.State.BaseLabel + " and is free"
                        : null);

                if (pane.TryRow(out Row start, "start"))
                {
                    start.Spacer(W.Fill);
                    start.Button("Start route", W.Of(Size.XL), blocked == null ? (Action)(() => Start(d, state)) : null,
                        Look.Primary, true, blocked, "start");
                }
            }

            /// <summary>
            /// Writes one line's amount and minimum back into the state. An index past the end,
            /// from a line removed since the draw, leaves the state as it is.
            /// </summary>
            private static void Change(ViewState state, int at, int amount, int keep)
            {
                List<(string, int, int)> goods = GoodsIn(state);
                if (at >= goods.Count) return;
                goods[at] = (goods[at].Item1, amount, keep);
                Write(state, goods);
            }

            /// <summary>
            /// What the picker left: the rows it still had keep their amounts, and the ones it
            /// brought in start at 50 a trip with no minimum kept at the far base.
            /// </summary>
            private static List<(string, int, int)> Keep(List<(string, int, int)> before, List<string> picked)
            {
                // The new list follows the picker's order and stops at 16. With a before of
                // [(wood, 80, 0)] and a pick of [wood, stone], the result is [(wood, 80, 0),
                // (stone, 50, 0)].
                var goods = new List<(string, int, int)>();
                foreach (string item in picked)
                {
                    if (goods.Count >= 16) break;
                    int had = before.FindIndex(g => g.Item1 == item);
                    goods.Add(had >= 0 ? before[had] : (item, UsualAmount, 0));
                }
                return goods;
            }

            private static List<Option> Stored(Settlement home, string query)
            {
                var items = new List<string>();
                // When the mirror is in use and holds stock for that base, its item list is used;
                // otherwise the base's stock is read directly.
                ColonyGlimpse held = ColonyMirror.InUse ? ColonyMirror.Colony(home.Id) : null;
                if (held?.Held != null) items.AddRange(held.Held.Keys); else items.AddRange(Stock.AllHeld(home).Keys);
                // Items are sorted by their shown label, ignoring case, not by their ids.
                items.Sort((a, b) => String.Compare(ItemCatalogue.Label(a), ItemCatalogue.Label(b), StringComparison.OrdinalIgnoreCase));

                List<Option> options = Picks.FromList(items, query, ItemCatalogue.Label, true);
                // The count shown in each option's detail is always read through Stock.Held,
                // whichever list supplied the items.
                foreach (Option option in options) option.Detail = Stock.Held(home, option.Id) + " stored";
                return options;
            }

            private static List<Option> BandOptions(Settlement colony, List<BandRecord> bands, Settlement near)
            {
                var options = new List<Option>();
                foreach (BandRecord band in bands)
                {
                    // A party that is out, or that has nobody free at the near base, is listed but
                    // disabled, with the reason as its detail.
                    bool out_ = OutOf(colony, band.Id) != null;
                    int going = Going(band, near);
                    options.Add(new Option(band.Id, band.Name, null, null, out_ ? "out already" : going == 0 ? "nobody lives at that base, free" : going + " live at that base, free")
                    { Enabled = !out_ && going > 0 });
                }
                return options;
            }

            /// <summary>The way between the two, turn by turn. Returns to this page when it is finished.</summary>
            private static void Plot(ViewState state, Settlement colony, Settlement near, Settlement far, List<Vector3> through)
            {
                Vector3 from = near.Where, end = far.Where;
                // The pick runs from the near hearth to the far one and may finish with no turns
                // at all, which means straight there.
                MapPick.Begin(new MapPick.Request
                {
                    Title = "The way from " + near.State.BaseLabel + " to " + far.State.BaseLabel,
                    Verb = "Done",
                    From = from,
                    Then = end,
                    Radius = ModConfig.ExpeditionRadius.Value,
                    Points = through,
                    MayBeEmpty = true,
                    Tint = SettlementPins.TintOf(colony.State),
                    Problem = points => Way(from, points, end),
                    Metres = points => Metres(from, points, end),
                    Done = (points, finished) =>
                    {
                        // The points are saved whether or not the pick finished, and the app
                        // reopens on this page.
                        state.Set("through", ExpeditionWire.Points(ExpeditionRecord.Flat(points)));
                        KolonyApp.Reopen();
                    },
                });
            }

            private static string Way(Vector3 from, List<Vector3> through, Vector3 end)
            {
                // The far hearth is added as the last point, so the problem check covers the final
                // leg into it as well.
                var path = new List<Vector3>(through) { end };
                return ExpeditionOrders.Problem(from, path);
            }

            private void Start(Draw d, ViewState state)
            {
                Settlement colony = Colony;
                List<Settlement> bases = KolonyViews.Bases();
                // The ends are resolved exactly as Draw resolves them, so the route started
                // matches the one shown.
                Settlement near = Chosen(state, "from", bases, colony);
                Settlement far = Chosen(state, "to", bases, bases.Find(b => b.Id != near.Id));
                if (far.Id == near.Id) far = bases.Find(b => b.Id != near.Id);
                BandRecord band = BandRoster.Find(colony, state.Get("band", null));
                // Without a party, or without a far base distinct from the near one, nothing is
                // sent.
                if (band == null || !far.IsValid || far.Id == near.Id) return;

                var goods = new List<RouteGood>();
                foreach ((string item, int taken, int keep) in GoodsIn(state))
                    goods.Add(new RouteGood { Item = item, Amount = taken, KeepThere = keep });

                // A route is sent with the Supply goal, the configured radius, repeat on, the far
                // base's id and no day limit.
                bool done = ExpeditionOrders.Send(near, band, RouteIn(state, "through"), ExpeditionGoal.Supply,
                    ModConfig.ExpeditionRadius.Value, true, out string words, far.Id, goods, 0f);
                d.Say(words, done ? Tone.Good : Tone.Danger);
                // On success the party is remembered, which ends the view's validity once that
                // party is out.
                if (done) _started = band.Id;
            }
        }
    }
}
