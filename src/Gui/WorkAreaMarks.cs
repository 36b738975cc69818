/*
 * WorkAreaMarks keeps a list of discs to paint on the map: Begin empties it, Hearth and Area add
 * to it, and the Draw callback that Register hands to MapOverlay paints whatever the list holds.
 * WorkAreaViews works on the current Kolony's work areas and fields. It lists them with a search
 * filter, opens a map pick to place a new disc or move an existing one, and builds a Card that
 * edits one area. Every edit goes through WorkAreaOrders by area id and reports the returned
 * message. The Card looks its area up again by id on every read, so an area removed elsewhere
 * shows as gone instead of stale.
 */
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using UnityEngine;
using UI = Jalnolor.Ui;

namespace Jalnolor.Gui
{
    /// <summary>
    /// The work areas of every Kolony, drawn on the map.  A work area in
    /// service is filled faintly and ringed; a field is filled green; a
    /// hearth's ground is a ring only; a paused one is drawn fainter.
    /// </summary>
    internal static class WorkAreaMarks
    {
        /// <summary>
        /// Hooks Draw into the map overlay and clears the marks when the world resets, so discs
        /// from one world never show in the next.
        /// </summary>
        internal static void Register()
        {
            MapOverlay.Add(Draw);
            WorldScoped.OnReset(Out.Clear);
        }

        /// <summary>
        /// Call this before adding a fresh set of marks; Hearth and Area only append, so skipping
        /// it piles new discs on the old ones.
        /// </summary>
        internal static void Begin() { Out.Clear(); }

        /// <summary>
        /// A hearth mark leaves Area, Field and Paused false, so Draw gives it only a 2-wide ring
        /// at 0.85 alpha, with no fill.
        /// </summary>
        internal static void Hearth(Vector3 where, float radius, Color tint)
        {
            Out.Add(new Shown { Centre = where, Radius = radius, Tint = tint });
        }

        /// <summary>
        /// Area and Field are opposites here, so each record becomes either a work area or a field
        /// mark; Paused is set when the area is out of service.
        /// </summary>
        internal static void Area(WorkAreaRecord area, Color tint)
        {
            Out.Add(new Shown { Centre = WorkAreas.CentreOf(area), Radius = area.Radius,
                Tint = tint, Area = !area.IsField, Field = area.IsField,
                Paused = !area.InService });
        }

        /// <summary>
        /// Traced cases: an in-service work area gets a fill at 0.12 alpha plus a 2.5-wide ring at
        /// 0.85; paused, it loses the fill and its ring drops to 0.35. A field gets a fixed green
        /// fill at 0.5 (0.3 when paused) and no ring at all.
        /// </summary>
        private static void Draw(MapOverlay map)
        {
            foreach (var a in Out)
            {
                float alpha = a.Paused ? 0.35f : 0.85f;
                var ring = new Color(a.Tint.r, a.Tint.g, a.Tint.b, alpha);
                if (a.Area && !a.Paused)
                    map.Circle(a.Centre, a.Radius, new Color(a.Tint.r, a.Tint.g, a.Tint.b, 0.12f), true, 2f);
                // Field fills ignore the tint and always use the same green, so fields look alike
                // whichever Kolony owns them.
                if (a.Field)
                    map.Circle(a.Centre, a.Radius, new Color(0.55f, 0.85f, 0.35f, a.Paused ? 0.3f : 0.5f), true, 2f);
                else
                    map.Circle(a.Centre, a.Radius, ring, false, a.Area ? 2.5f : 2f);
            }
        }

        /// <summary>
        /// Shared by the add methods and Draw; it holds its marks across draws until Begin or a
        /// world reset clears it.
        /// </summary>
        private static readonly List<Shown> Out = new List<Shown>();

        private struct Shown
        {
            internal Vector3 Centre;
            internal float Radius;
            internal Color Tint;
            internal bool Area;
            internal bool Field;
            internal bool Paused;
        }
    }

    /// <summary>
    /// The work areas a Kolony has outside its town - <c>area:</c> rows:
    /// list, card (rename, reach, pause, remove), moving one on the map, and
    /// placing one from + Work area.
    /// </summary>
    internal static class WorkAreaViews
    {
        /// <summary>
        /// List keys are this prefix plus the area id, and Card strips the same prefix to get the
        /// id back; Card's own Key is a separate string built with "Area:".
        /// </summary>
        internal const string KeyPrefix = "area:";

        internal static string KeyOf(WorkAreaRecord area) { return KeyPrefix + area.Id; }

        /// <summary>
        /// Read afresh on each access, so cards and map picks follow whichever Kolony the app shows
        /// now.
        /// </summary>
        private static Settlement Colony { get { return KolonyApp.Subject; } }

        /// <summary>
        /// Null-safe, ordinal and case-sensitive: "Area:12" is not a list key.
        /// </summary>
        internal static bool IsKey(string key) { return key != null && key.StartsWith(KeyPrefix, System.StringComparison.Ordinal); }

        /// <summary>
        /// An invalid settlement yields an empty list, so callers draw the "no work areas" state
        /// instead of failing.
        /// </summary>
        internal static List<WorkAreaRecord> Of(Settlement colony)
        {
            return colony.IsValid ? WorkAreas.Areas(colony.State) : new List<WorkAreaRecord>();
        }

        internal static void DrawList(UI.Draw d, UI.Pane pane, Settlement colony)
        {
            var areas = Of(colony);
            int shown = 0;
            foreach (var area in areas)
            {
                if (!Picks.Match(d.State.Search, area.Name)) continue;
                // Counts every search match, including rows TryListRow declines to draw, so the
                // "No work area matches." message depends only on the search.
                shown++;
                string key = KeyOf(area);
                UI.Row row;
                if (!pane.TryListRow(key, d.State.Selected == key, out row, () => d.Select(key))) continue;
                row.Label(area.Name, UI.Rules.W.Fill, UI.Tone.Body, null, TextAnchor.MiddleLeft, 16);
                row.Label(string.Format("{0} m", Mathf.RoundToInt(area.Radius)), UI.Rules.W.Of(UI.Rules.Size.S), UI.Tone.Muted, null, TextAnchor.MiddleLeft, 16);
                if (!area.InService)
                    row.Label("paused", UI.Rules.W.Of(UI.Rules.Size.M), UI.Tone.Muted, "Nobody works it until it is resumed", TextAnchor.MiddleLeft, 16);
            }
            // Zero areas at all and zero matches get different messages; the count label always
            // shows the full total, not the matches.
            if (areas.Count == 0)
                pane.Empty("No work areas yet - + Work area draws one on the map.");
            else if (shown == 0)
                pane.Empty("No work area matches.");
            pane.CountLabel = string.Format("{0} work area(s)", areas.Count);
        }

        internal static void DrawFieldList(UI.Draw d, UI.Pane pane, Settlement colony)
        {
            // Fields go through the same key scheme as work areas, so one Card serves both.
            var fields = colony.IsValid ? WorkAreas.Fields(colony.State) : new List<WorkAreaRecord>();
            int shown = 0;
            foreach (var field in fields)
            {
                if (!Picks.Match(d.State.Search, field.Name)) continue;
                shown++;
                string key = KeyOf(field);
                UI.Row row;
                if (!pane.TryListRow(key, d.State.Selected == key, out row, () => d.Select(key))) continue;
                row.Label(field.Name, UI.Rules.W.Fill, UI.Tone.Body, null, TextAnchor.MiddleLeft, 16);
                row.Label(Works(field), UI.Rules.W.Of(UI.Rules.Size.L), UI.Tone.Muted, null, TextAnchor.MiddleLeft, 16);
                if (!field.InService)
                    row.Label("paused", UI.Rules.W.Of(UI.Rules.Size.M), UI.Tone.Muted, "Villagers leave it alone until it is resumed",
                        TextAnchor.MiddleLeft, 16);
            }
            if (fields.Count == 0)
            {
                pane.Empty("No fields yet.");
                pane.Paragraph("Hoe a patch of ground, look at it and press Ctrl + the structure key - it becomes a field villagers sow and reap. Hoed ground you do not register is yours: villagers leave it alone.",
                    2, UI.Tone.Muted, "howto");
            }
            else if (shown == 0)
                pane.Empty("No field matches.");
            pane.CountLabel = string.Format("{0} field(s)", fields.Count);
        }

        /// <summary>
        /// Turns the two switches into words: Sow on and Reap off gives "sown only"; both off gives
        /// "left alone".
        /// </summary>
        private static string Works(WorkAreaRecord field)
        {
            if (field.Sow && field.Reap) return "sown and reaped";
            if (field.Sow) return "sown only";
            if (field.Reap) return "reaped only";
            return "left alone";
        }

        /// <summary>The + Work area flow: place the disc on the map.</summary>
        internal static void BeginNew(Settlement colony)
        {
            if (!colony.IsValid) return;
            // The pick starts at the local player when one exists, otherwise at the Kolony's
            // position.
            var from = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : colony.Where;
            var request = new MapPick.Request
            {
                Title = "A new work area for " + colony.State.Label,
                Verb = "Add",
                From = from,
                Single = true,
                Radius = 32f,
                Resize = WorkAreaRules.ClampRadius,
                Tint = SettlementPins.TintOf(colony.State),
                Keys = "Click: its centre - [ / ]: its reach (Shift: faster) - Enter adds it, Esc cancels",
                Problem = p => p.Count == 0 ? "Click where the area should be." : null,
                Metres = p => MapPick.Radius,
            };
            // Reads request.Radius when the pick finishes, so reach changed with [ / ] during the
            // pick is the one saved; a cancelled or empty pick adds nothing.
            request.Done = (points, finished) =>
            {
                if (!finished || points.Count == 0) return;
                string message;
                // The new area gets an empty name here; any naming is left to WorkAreaOrders.Add.
                WorkAreaOrders.Add(colony, points[0], request.Radius, string.Empty, out message);
                Report.Say(message);
            };
            MapPick.Begin(request);
        }

        /// <summary>The card's Move button: the same disc, its current size.</summary>
        internal static void BeginMove(Settlement colony, WorkAreaRecord area)
        {
            // The id and starting radius are kept instead of relying on the record, because the
            // callback runs later, after the pick.
            if (!colony.IsValid || area == null) return;
            string id = area.Id;
            float was = area.Radius;
            var request = new MapPick.Request
            {
                Title = "Move " + area.Name,
                Verb = "Move",
                From = WorkAreas.CentreOf(area),
                Points = new List<Vector3> { WorkAreas.CentreOf(area) },
                Single = true,
                Radius = area.Radius,
                Resize = WorkAreaRules.ClampRadius,
                Tint = SettlementPins.TintOf(colony.State),
                Keys = "Click: its new centre - [ / ]: its reach (Shift: faster) - Enter keeps it, Esc cancels",
                Problem = p => p.Count == 0 ? "Click where the area should be." : null,
                Metres = p => MapPick.Radius,
            };
            request.Done = (points, finished) =>
            {
                if (!finished || points.Count == 0) return;
                string message;
                WorkAreaOrders.Move(colony, id, points[0], out message);
                // Resizes only when the reach moved by more than half a metre: 32 to 32.4 keeps
                // the old size, 32 to 36 resizes. When it resizes, its message replaces the move
                // message, so only that one is reported.
                if (Mathf.Abs(request.Radius - was) > 0.5f)
                    WorkAreaOrders.Resize(colony, id, request.Radius, out message);
                Report.Say(message);
            };
            MapPick.Begin(request);
        }

        /// <summary>
        /// Matches on the area's Token, not its Id, and returns the names of every job whose Areas
        /// list holds it.
        /// </summary>
        private static List<string> UsedBy(Settlement colony, WorkAreaRecord area)
        {
            var jobs = new List<string>();
            foreach (var definition in colony.State.GetJobs())
                if (definition.Areas != null && definition.Areas.Contains(area.Token))
                    jobs.Add(definition.Name);
            return jobs;
        }

        internal sealed class Card : UI.View
        {
            private readonly string _id;
            /// <summary>
            /// Expects a key that starts with the list prefix, as KeyOf builds; a shorter string
            /// would make Substring throw.
            /// </summary>
            internal Card(string key) { _id = key.Substring(KeyPrefix.Length); }

            /// <summary>
            /// Null when the Kolony is invalid or the id no longer exists; Draw reads it once into
            /// a local so one draw sees one record.
            /// </summary>
            private WorkAreaRecord Area { get { return WorkAreaViews.Colony.IsValid ? WorkAreas.Find(WorkAreaViews.Colony.State, _id) : null; } }

            internal override string Title { get { return Area?.Name ?? "Work area"; } }
            internal override string Key { get { return "Area:" + _id; } }
            internal override UI.Signal Watches { get { return UI.Signal.Jobs | UI.Signal.Structures; } }
            /// <summary>
            /// Once the area is gone the card reports itself invalid.
            /// </summary>
            internal override bool Valid(UI.Draw d) { return Area != null; }

            /// <summary>
            /// Example: an in-service field of radius 12.4 reads "field - 12 m"; a paused work area
            /// of 40 reads "work area - 40 m - paused".
            /// </summary>
            internal override string Subtitle(UI.Draw d)
            {
                var area = Area;
                return area == null ? null : string.Format("{0} - {1} m", area.IsField ? "field" : "work area",
                    Mathf.RoundToInt(area.Radius)) + (area.InService ? string.Empty : " - paused");
            }

            internal override void Draw(UI.Draw d, UI.Pane pane)
            {
                var colony = WorkAreaViews.Colony;
                var area = Area;
                if (area == null)
                {
                    pane.Empty("That work area is gone.");
                    return;
                }
                // Callbacks below act on this id, so a later edit reaches whatever record then has
                // it.
                string id = area.Id;

                UI.Row row;
                if (pane.TryRow(out row, "name"))
                {
                    row.Caption("Name", null);
                    row.TextField(area.Name, typed =>
                    {
                        string name = (typed ?? string.Empty).Trim();
                        // The typed name is trimmed; blank input or the current name does nothing.
                        if (name.Length == 0 || name == area.Name) return;
                        string message;
                        WorkAreaOrders.Rename(colony, id, name, out message);
                        d.Say(message, UI.Tone.Good);
                    }, UI.Rules.W.Fill, null, true, null, "name:" + id);
                }

                if (pane.TryRow(out row, "reach"))
                {
                    bool field = area.IsField;
                    row.Caption(field ? "Size" : "Reach", field ? "How far from its centre the field reaches, in metres." :
                        "How far from its centre villagers work, in metres - drawn on the map.");
                    // Fields take 4 to 32 metres and other work areas 8 to 256. The resize message
                    // is discarded here, unlike the other edits.
                    row.Number(Mathf.RoundToInt(area.Radius), field ? 4 : 8, field ? 32 : 256,
                        v => { string message; WorkAreaOrders.Resize(colony, id, v, out message); },
                        UI.Rules.W.Of(UI.Rules.Size.L), field ? 1 : 4, true, null, "reach:" + id);
                    row.Label("m", UI.Rules.W.Fill, UI.Tone.Muted, null, TextAnchor.MiddleLeft, 16);
                }

                if (area.IsField)
                    DrawField(d, pane, colony, area);

                if (pane.TryRow(out row, "worked"))
                {
                    row.Caption("Worked", "Paused: no job works it and it is not the Kolony's ground until it is resumed.");
                    // Index 0 is Active and 1 is Paused, so choosing Paused sends Pause with true.
                    row.Segmented(new[] { "Active", "Paused" }, area.InService ? 0 : 1, i =>
                    {
                        string message;
                        WorkAreaOrders.Pause(colony, id, i == 1, out message);
                        d.Say(message, UI.Tone.Good);
                    }, UI.Rules.W.Fill, true, null, "worked:" + id);
                }

                if (pane.TryRow(out row, "where"))
                {
                    row.Caption("Where", null);
                    row.Label(string.Format("({0}, {1})", Mathf.RoundToInt(area.X), Mathf.RoundToInt(area.Z)),
                        UI.Rules.W.Fill, UI.Tone.Muted, null, TextAnchor.MiddleLeft, 16);
                    row.Button("Show on map", UI.Rules.W.Of(UI.Rules.Size.L), () => ExpeditionViews.ShowOnMap(WorkAreas.CentreOf(area)),
                        UI.Look.Secondary, true, null, "map");
                    // Only work areas get a Move button; fields can only be resized here.
                    if (!area.IsField)
                        row.Button("Move", UI.Rules.W.Of(UI.Rules.Size.M), () => WorkAreaViews.BeginMove(colony, area),
                            UI.Look.Secondary, true, null, "move");
                }

                // Jobs are looked up only for work areas; a field gets an empty list and no
                // "Worked by" row.
                var used = area.IsField ? new List<string>() : WorkAreaViews.UsedBy(colony, area);
                if (!area.IsField && pane.TryRow(out row, "used"))
                {
                    row.Caption("Worked by", "Jobs pick their places on the job's Places row.");
                    row.Label(used.Count == 0 ? "no job yet - choose it in a job's Places" : string.Join(", ", used.ToArray()),
                        UI.Rules.W.Fill, used.Count == 0 ? UI.Tone.Muted : UI.Tone.Body, null, TextAnchor.MiddleLeft, 16);
                }

                if (pane.TryRow(out row, "remove"))
                {
                    row.Spacer(UI.Rules.W.Caption);
                    // The button only opens a confirmation; Remove is sent only when the player
                    // confirms.
                    row.Button("Remove", UI.Rules.W.Of(UI.Rules.Size.M), () => d.Confirm("Remove " + area.Name, "The jobs that work it let it go. What stands in it stays registered.", "Remove", () =>
                    {
                        string message;
                        WorkAreaOrders.Remove(colony, id, out message);
                        d.Say(message, UI.Tone.Good);
                    }, UI.Look.Danger), UI.Look.Danger, true, null, "remove");
                }

                if (!area.IsField)
                    pane.Paragraph("Its ground is the Kolony's: what stands in it can be registered, and the jobs that name it work there.",
                        2, UI.Tone.Muted, "note");
                else
                    pane.Paragraph("Farm jobs sow and reap it as its switches say. Turn its ground back to grass and it goes by itself.",
                        2, UI.Tone.Muted, "note");
            }

            /// <summary>
            /// Position 0 is "On", which is why the sow and reap switches send i == 0 as the new
            /// value.
            /// </summary>
            private static readonly string[] OnOff = { "On", "Off" };

            /// <summary>Sow, reap, crops, and the field as it is now - the
            /// grower's own view of the patch (sowing and reaping in
            /// <c>Jalnolor/Jobs/Farm.cs</c>, writing here).</summary>
            private static void DrawField(UI.Draw d, UI.Pane pane, Settlement colony, WorkAreaRecord field)
            {
                string id = field.Id;
                UI.Row row;
                if (pane.TryRow(out row, "sow"))
                {
                    row.Caption("Villagers sow", "On: Farm jobs plant it with what they list (and hoe it, if they break new ground).");
                    row.Segmented(OnOff, field.Sow ? 0 : 1, i =>
                    {
                        string message;
                        WorkAreaOrders.Sow(colony, id, i == 0, out message);
                        d.Say(message, UI.Tone.Good);
                    }, UI.Rules.W.Fill, true, null, "sow:" + id);
                }
                if (pane.TryRow(out row, "reap"))
                {
                    row.Caption("Villagers reap", "On: Farm jobs harvest what is ripe in it and file it in the chests.");
                    row.Segmented(OnOff, field.Reap ? 0 : 1, i =>
                    {
                        string message;
                        WorkAreaOrders.Reap(colony, id, i == 0, out message);
                        d.Say(message, UI.Tone.Good);
                    }, UI.Rules.W.Fill, true, null, "reap:" + id);
                }
                if (pane.TryRow(out row, "grows"))
                {
                    // A copy of the field's crops goes to the picker as its current choice; an
                    // empty list means any listed crop that grows there.
                    var only = new List<string>(field.Crops);
                    var names = new List<string>();
                    foreach (var plant in only) names.Add(StructureViews.Card.CropName(plant));
                    row.Caption("Only these crops", "Empty: any crop a Farm job lists that grows here. Set: only these - a field set aside for flax.");
                    row.Label(names.Count == 0 ? "any listed crop that grows here" : string.Join(", ", names.ToArray()),
                        UI.Rules.W.Fill, UI.Tone.Muted, null, TextAnchor.MiddleLeft, 16);
                    row.Button(only.Count == 0 ? "Set aside ›" : "Change ›", UI.Rules.W.Of(UI.Rules.Size.M), () =>
                        d.Open(new UI.Kit.PickerView("Only these crops here", "fieldcrops:" + id,
                            StructureViews.Card.Crops, plant => new UI.Kit.Option(plant, StructureViews.Card.CropName(plant)),
                            only, true, picked =>
                        {
                            string message;
                            WorkAreaOrders.Crops(colony, id, picked, out message);
                            d.Say(message, UI.Tone.Good);
                        })), UI.Look.Secondary, true, null, "crops:" + id);
                }
                // The "Now" row appears only when a survey exists. With Biome None the prefix is
                // dropped, giving e.g. "5 growing - 2 ripe - 3 free" rather than "Meadows - 5
                // growing - 2 ripe - 3 free".
                var survey = global::Jalnolor.Jobs.Farm.FieldSurvey.Of(field);
                if (survey != null && pane.TryRow(out row, "fieldnow"))
                {
                    row.Caption("Now", null);
                    string biome = survey.Biome == Heightmap.Biome.None ? string.Empty : survey.Biome + " - ";
                    int free = survey.FreeCount(global::Jalnolor.Jobs.Farm.FarmRules.Pitch(0.5f));
                    row.Label(string.Format("{0}{1} growing - {2} ripe - {3} free", biome, survey.Plants, survey.Ripe.Count, free),
                        UI.Rules.W.Fill, UI.Tone.Body, null, TextAnchor.MiddleLeft, 16);
                }
            }
        }
    }
}
