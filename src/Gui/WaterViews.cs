/*
 * Lists the Kolony's marked waters, its moorings and lanes, and lets the player rename, show,
 * edit, extend or remove each. The tab draws moorings first, then lanes, and gives each row a key
 * made of a kind prefix and the record's id; DetailFor splits that key back to open the matching
 * card. Cards keep only the id and look the record up again through KolonyApp.Subject on every
 * read, so a rename or removal made elsewhere shows on the next draw. Every change goes through
 * VoyageOrders, and its message reaches the player through d.Say or a Ui.Result.
 */
using System;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Party;
using Jalnolor.Party.Voyages;
using Jalnolor.Ui;

namespace Jalnolor.Gui
{
    /// <summary>The waters - the tribe's moorings and lanes, the marked
    /// water its boats are trusted to use, as the Waters tab lists them and
    /// as a card says each.</summary>
    internal static class WaterViews
    {
        /// <summary>
        /// Both kinds share one selection key space, so the prefix tells them apart: "m:4" selects
        /// mooring 4 and "l:4" selects lane 4, even though the ids are equal.
        /// </summary>
        private const string MooringKey = "m:", LaneKey = "l:";
        /// <summary>
        /// Read again on every use, so a view follows whichever settlement the app currently has as
        /// its subject.
        /// </summary>
        private static Settlement Colony => KolonyApp.Subject;

        /// <summary>How many waters the Kolony has marked, since a Kolony
        /// with none has nothing to look at under the tab.</summary>
        internal static string Badge(Draw d)
        {
            Settlement colony = Colony;
            // With no valid settlement the badge is null, the same as when nothing is marked.
            if (!colony.IsValid) return null;
            // Counts both kinds together: for example, 2 moorings and 1 lane give "3"; 0 of each
            // gives null rather than "0".
            int marked = Moorings.Of(colony.State).Count
                + Lanes.Of(colony.State).Count;
            return marked > 0 ? marked.ToString() : null;
        }

        // -- Light helpers shared by the views -------------------------------

        /// <summary>The names of the boats whose home mooring this one is.</summary>
        private static List<string> HomeOf(Settlement colony, Mooring mooring)
        {
            List<string> boats = new List<string>();
            // A mooring that names no boat returns at once without scanning the boats.
            if (string.IsNullOrEmpty(mooring.Boat)) return boats;
            foreach (StructureRecord ship in SettlementIndex.Boats(colony))
            {
                ZDO zdo = Core.Records.Zdo(ship.Id);
                // A boat counts when its persistent reference equals the mooring's Boat value;
                // records whose ZDO comes back null are skipped.
                if (zdo != null && Core.PersistentZdoReference.Get(zdo) == mooring.Boat)
                    boats.Add(ship.Name);
            }
            return boats;
        }

        /// <summary>
        /// Returns -1 when there is no local player, and Far turns any negative value into an empty
        /// string. Otherwise Far gives, for example, 850 as "850 m from you" and 1530 as "1.5 km
        /// from you".
        /// </summary>
        private static float FromYou(float x, float z) =>
            Player.m_localPlayer != null ? Utils.DistanceXZ(
                Player.m_localPlayer.transform.position,
                new UnityEngine.Vector3(x, 0f, z)) : -1f;

        /// <summary>Distance away, in the player's words.</summary>
        private static string Far(float metres) => metres < 0f ? string.Empty
            : metres < 1000f ? string.Format("{0:0} m from you", metres)
            : string.Format("{0:0.0} km from you", metres / 1000f);

        /// <summary>The marking keys - said on the Waters tab and the cards.</summary>
        private static string Keys()
        {
            // Both keys are built from the configured hotkey's text, so the Shift variant always
            // matches it.
            string key = ModConfig.LaneMarkHotkey.Value.ToString();
            return key + " marks the way where your boat is; Shift+" + key
                + " opens the chart camera to mark, place moorings (M) and edit.";
        }

        /// <summary>The Waters tab: moorings first - where boats belong -
        /// then the lanes.</summary>
        internal sealed class List : Ui.ListView
        {
            internal override string Title => "Waters";
            internal override string Key => "Waters";
            internal override Ui.Signal Watches => Ui.Signal.Colony;
            internal override float LiveSeconds => 2f;

            internal override void Draw(Draw d, Ui.Pane pane)
            {
                Settlement colony = WaterViews.Colony;
                // Without a valid settlement the tab draws nothing at all, not even the section
                // headings.
                if (!colony.IsValid) return;
                List<global::Jalnolor.Party.Voyages.Mooring> moorings = Moorings.Of(colony.State);
                List<Lane> lanes = Lanes.Of(colony.State);
                int shown = 0;

                pane.Section("Moorings");
                foreach (global::Jalnolor.Party.Voyages.Mooring mooring in moorings)
                {
                    // The search filter runs before counting, so shown counts matches, including
                    // rows that TryListRow then declines to draw.
                    if (!Picks.Match(d.State.Search, mooring.Name)) continue;
                    shown++;
                    string key = MooringKey + mooring.Id;
                    Ui.Row row;
                    // A false result skips drawing the row, but it has already been counted in
                    // shown.
                    if (!pane.TryListRow(key, d.State.Selected == key, out row, () => d.Select(key))) continue;
                    List<string> home = HomeOf(colony, mooring);
                    row.Label(mooring.Name, Ui.Rules.W.Fill, Ui.Tone.Body);
                    row.Label(home.Count > 0
                        ? "home of " + string.Join(", ", home.ToArray()) : "any boat",
                        Ui.Rules.W.Fr(0.4f), Ui.Tone.Muted);
                }
                // The empty note checks the whole list, not the filtered one, so a search that
                // hides every mooring shows no note.
                if (moorings.Count == 0)
                    pane.Empty("No moorings yet - Moor here on a boat's card, or M in the chart camera.");

                pane.Section("Lanes");
                foreach (Lane lane in lanes)
                {
                    if (!Picks.Match(d.State.Search, lane.Name)) continue;
                    shown++;
                    string key = LaneKey + lane.Id;
                    Ui.Row row;
                    if (!pane.TryListRow(key, d.State.Selected == key, out row, () => d.Select(key))) continue;
                    row.Label(lane.Name, Ui.Rules.W.Fill, Ui.Tone.Body);
                    row.Label(string.Format("{0} marks, {1:0} m",
                        lane.Points.Count, lane.Length), Ui.Rules.W.Fr(0.4f), Ui.Tone.Muted);
                }
                // The hint for an empty lane list reuses the marking keys sentence.
                if (lanes.Count == 0) pane.Empty("No lanes yet - " + WaterViews.Keys());

                // When no row is filtered out the label splits the count by kind; otherwise 2
                // matches out of 3 moorings and 2 lanes read "2 of 5".
                int total = moorings.Count + lanes.Count;
                pane.CountLabel = shown == total
                    ? string.Format("{0} moorings, {1} lanes", moorings.Count, lanes.Count)
                    : string.Format("{0} of {1}", shown, total);
            }

            /// <summary>
            /// Any key not starting with "l:" is treated as a mooring, and the two-character prefix
            /// is cut off either way.
            /// </summary>
            internal override Ui.View DetailFor(Draw d, string key) =>
                key.StartsWith(LaneKey, StringComparison.Ordinal)
                    ? (Ui.View)new LaneCard(key.Substring(LaneKey.Length))
                    : new MooringCard(key.Substring(MooringKey.Length));

            internal override Ui.View Overview(Draw d) => new Ui.Lambda(
                "Waters", "WatersOverview", (dd, pane) =>
                    pane.Paragraph("Moorings are where boats belong and berth; lanes "
                        + "are passages you marked that every route of the Kolony's "
                        + "boats trusts and follows. " + WaterViews.Keys(),
                        3, Ui.Tone.Muted));
        }

        /// <summary>One mooring: what it is and where, the boats whose home
        /// it is - and rename, show, edit and remove.</summary>
        internal sealed class MooringCard : Ui.View
        {
            private readonly string _id;
            /// <summary>
            /// Time of opening, taken from unscaled time so the grace window runs even when the
            /// game's time scale changes.
            /// </summary>
            private readonly float _since = UnityEngine.Time.unscaledTime;

            internal MooringCard(string id) => _id = id;

            private Mooring Find()
            {
                Settlement colony = WaterViews.Colony;
                return colony.IsValid ? Moorings.Find(colony.State, _id) : null;
            }

            /// <summary>
            /// Falls back to a plain title while the mooring cannot be found, for example during
            /// the grace window.
            /// </summary>
            internal override string Title => Find()?.Name ?? "Mooring";
            internal override string Key => "Mooring:" + _id;
            internal override Ui.Signal Watches => Ui.Signal.Colony;
            internal override float LiveSeconds => 2f;

            /// <summary>While the mooring exists, and for a short grace after
            /// the card opens.</summary>
            internal override bool Valid(Draw d) => Find() != null
                || UnityEngine.Time.unscaledTime - _since < 10f;

            internal override void Draw(Draw d, Ui.Pane pane)
            {
                Settlement colony = WaterViews.Colony;
                global::Jalnolor.Party.Voyages.Mooring mooring = Find();
                // During the grace window Find can return null, and the card then draws nothing.
                if (mooring == null) return;
                // The id is captured so the rename and remove callbacks address the mooring by id
                // rather than by the object read on this draw.
                string id = mooring.Id;

                Ui.Row name;
                if (pane.TryRow(out name, "name"))
                {
                    name.Caption("Name");
                    name.TextField(mooring.Name, text =>
                    {
                        // Empty text and the unchanged name are ignored, so no rename order is
                        // sent for them.
                        if (string.IsNullOrEmpty(text) || text == mooring.Name) return;
                        string said;
                        bool ok = VoyageOrders.RenameMooring(colony, id, text, out said);
                        d.Say(said, ok ? Ui.Tone.Good : Ui.Tone.Warn);
                    }, Ui.Rules.W.Fill, tip: "What the map and the tiller call it. Type to rename.", key: "rename");
                }
                Ui.Row place;
                if (pane.TryRow(out place, "where"))
                {
                    place.Caption("Where");
                    // When there is no local player Far returns empty text, and the label then
                    // starts with ", facing".
                    place.Label(string.Format("{0}, facing {1:0}°",
                        WaterViews.Far(FromYou(mooring.X, mooring.Z)), mooring.Heading),
                        Ui.Rules.W.Fill, Ui.Tone.Body);
                }
                List<string> home = HomeOf(colony, mooring);
                Ui.Row boats;
                if (pane.TryRow(out boats, "home"))
                {
                    boats.Caption("Home of", "The boats whose home mooring this is - set on a boat's card.");
                    boats.Label(home.Count > 0 ? string.Join(", ", home.ToArray()) : "no boat - any may berth here",
                        Ui.Rules.W.Fill, home.Count > 0 ? Ui.Tone.Body : Ui.Tone.Muted);
                }
                Ui.Row acts;
                if (pane.TryRow(out acts, "acts"))
                {
                    acts.Button("Show on map", Ui.Rules.W.Of(Ui.Rules.Size.L), () => ExpeditionViews.ShowOnMap(mooring.Point),
                        Ui.Look.Secondary, key: "map");
                    acts.Button("Edit in chart camera", Ui.Rules.W.Of(Ui.Rules.Size.L), () => ChartCamera.FlyTo(mooring.Point),
                        Ui.Look.Secondary, tip: "Fly the chart camera over it: drag to move it, scroll to turn it, Delete to remove it.",
                        key: "edit");
                    acts.Spacer(Ui.Rules.W.Fill);
                    // Two-press confirmation: the first press arms the button and shows "Remove?",
                    // and the second runs the order, whose message becomes a Done or Refused
                    // result.
                    acts.Danger("Remove", Ui.Rules.W.Of(Ui.Rules.Size.M), new Ui.Edit
                    {
                        Label = "Remove the mooring " + mooring.Name,
                        Confirm = Ui.Confirm.TwoPress,
                        ArmedLabel = "Remove?",
                        Run = () =>
                        {
                            string said;
                            return VoyageOrders.RemoveMooring(colony, id, out said)
                                ? Ui.Result.Done(said) : Ui.Result.Refused(said);
                        }
                    }, key: "remove", tip: "Forget this mooring. A boat whose home it was has none.");
                }
            }
        }

        /// <summary>One lane: what it is and where, its length - and rename,
        /// show, edit, extend and remove.</summary>
        internal sealed class LaneCard : Ui.View
        {
            private readonly string _id;
            private readonly float _since = UnityEngine.Time.unscaledTime;

            internal LaneCard(string id) => _id = id;

            private Lane Find()
            {
                Settlement colony = WaterViews.Colony;
                return colony.IsValid ? Lanes.Find(colony.State, _id) : null;
            }

            internal override string Title => Find()?.Name ?? "Lane";
            internal override string Key => "Lane:" + _id;
            internal override Ui.Signal Watches => Ui.Signal.Colony;
            internal override float LiveSeconds => 2f;
            /// <summary>
            /// Same rule as the mooring card: valid while the lane exists, or for 10 seconds after
            /// the card opens.
            /// </summary>
            internal override bool Valid(Draw d) => Find() != null
                || UnityEngine.Time.unscaledTime - _since < 10f;

            internal override void Draw(Draw d, Ui.Pane pane)
            {
                Settlement colony = WaterViews.Colony;
                Lane lane = Find();
                if (lane == null) return;
                // The ends are read as the first and last points, so this expects at least one
                // point; a lane of one point has the same start and end.
                string id = lane.Id;
                (float X, float Z) start = lane.Points[0];
                (float X, float Z) end = lane.Points[lane.Points.Count - 1];

                Ui.Row name;
                if (pane.TryRow(out name, "name"))
                {
                    name.Caption("Name");
                    name.TextField(lane.Name, text =>
                    {
                        if (string.IsNullOrEmpty(text) || text == lane.Name) return;
                        string said;
                        bool ok = VoyageOrders.RenameLane(colony, id, text, out said);
                        d.Say(said, ok ? Ui.Tone.Good : Ui.Tone.Warn);
                    }, Ui.Rules.W.Fill, tip: "A lane's name. Type to rename.", key: "rename");
                }
                Ui.Row size;
                if (pane.TryRow(out size, "size"))
                {
                    size.Caption("Marks");
                    // For example, an open lane reads "4 marks, 350 m - starts 1.2 km from you -
                    // being drawn".
                    size.Label(string.Format("{0} marks, {1:0} m - starts {2}", lane.Points.Count,
                        lane.Length, WaterViews.Far(FromYou(start.X, start.Z))) + (lane.Open ? " - being drawn" : string.Empty),
                        Ui.Rules.W.Fill, Ui.Tone.Body);
                }
                // Its two ends, at water level.
                UnityEngine.Vector3 a = new UnityEngine.Vector3(start.X, WorldChart.Water, start.Z);
                // Both ends are placed at WorldChart.Water height; showing and editing fly to the
                // start, while extending flies to whichever end is chosen.
                UnityEngine.Vector3 b = new UnityEngine.Vector3(end.X, WorldChart.Water, end.Z);
                Ui.Row acts;
                if (pane.TryRow(out acts, "acts"))
                {
                    acts.Button("Show on map", Ui.Rules.W.Of(Ui.Rules.Size.L), () => ExpeditionViews.ShowOnMap(a),
                        Ui.Look.Secondary, key: "map");
                    acts.Button("Edit in chart camera", Ui.Rules.W.Of(Ui.Rules.Size.L), () => ChartCamera.FlyTo(a),
                        Ui.Look.Secondary, tip: "Fly the chart camera over it: drag a mark to move it, Delete one to take it out, Ctrl+click on the line to add one.",
                        key: "edit");
                    acts.Spacer(Ui.Rules.W.Fill);
                    acts.Danger("Remove", Ui.Rules.W.Of(Ui.Rules.Size.M), new Ui.Edit
                    {
                        Label = "Remove the lane " + lane.Name,
                        Confirm = Ui.Confirm.TwoPress,
                        ArmedLabel = "Remove?",
                        Run = () =>
                        {
                            string said;
                            return VoyageOrders.RemoveLane(colony, id, out said)
                                ? Ui.Result.Done(said) : Ui.Result.Refused(said);
                        }
                    }, key: "remove", tip: "Forget this lane. Routes chart the water there from the map again.");
                }
                Ui.Row extend;
                if (pane.TryRow(out extend, "extend"))
                {
                    // The 120 m in this caption is a fixed number written here, not a value read
                    // from the extend order.
                    extend.Caption("Extend", "Go on marking this lane - your next marks join it, each within "
                        + string.Format("{0:0} m of the last. Opens the chart camera at that end.", 120f));
                    // "From its end" passes fromStart as false with the end point b; "From its
                    // start" passes true with the start point a.
                    extend.Button("From its end", Ui.Rules.W.Of(Ui.Rules.Size.L), () => Extend(d, colony, id, false, b),
                        Ui.Look.Secondary, key: "extendend");
                    extend.Button("From its start", Ui.Rules.W.Of(Ui.Rules.Size.L), () => Extend(d, colony, id, true, a),
                        Ui.Look.Secondary, key: "extendstart");
                    extend.Spacer(Ui.Rules.W.Fill);
                }
            }

            private static void Extend(Draw d, Settlement colony, string id,
                bool fromStart, UnityEngine.Vector3 at)
            {
                string said;
                // The camera moves only when the order succeeds; a refused order reports its
                // message and leaves the camera where it is.
                bool ok = VoyageOrders.ExtendLane(colony, id, fromStart, out said);
                d.Say(said, ok ? Ui.Tone.Good : Ui.Tone.Warn);
                if (ok) ChartCamera.FlyTo(at);
            }
        }
    }
}
