using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Party;
using Jalnolor.Resources;
using Jalnolor.Ui;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Jalnolor.Gui
{
    /// <summary>
    /// Plotting a route, or a single spot, on the big map. Each click adds a turn, Backspace takes the
    /// last one back, Enter sends it and closing the map gives it up. A bar across the top of the screen
    /// names the route and says how far it goes, or what is wrong with it.
    ///
    /// The caller hands <see cref="Begin"/> what to do with the answer: what is wrong with a route, how
    /// far it is, and what to do once it is done.
    /// </summary>
    internal sealed class MapPick : MonoBehaviour
    {
        /// <summary>
        /// The turns plotted so far for the pick in hand. One shared list, so the overlay and the
        /// bar read the same points that Enter will hand back.
        /// </summary>
        static readonly List<Vector3> Points = new List<Vector3>();
        static readonly List<Vector3> LineScratch = new List<Vector3>();
        /// <summary>
        /// The pick in hand, or null when none is. Everything else in this class is read against
        /// it.
        /// </summary>
        static Request _now;

        // The frame the last pick ended.
        static int _endedFrame = -1;

        // A pick that has ended and waits to be handed back on a later frame.
        static Request _handBack;
        /// <summary>
        /// A copy of the points taken at the end, because Abandon clears the shared list before the
        /// callback runs.
        /// </summary>
        static List<Vector3> _handBackPoints;
        static bool _handBackFinished;

        // Where the mouse went down and where the last click was: a press that moved is a pan, and a
        // second click on the same spot soon after is not another turn.
        static Vector3 _downAt;
        static Vector3 _clickAt;
        /// <summary>
        /// Far enough in the past that the first click of a pick can never count as the second of a
        /// pair.
        /// </summary>
        static float _clickTime = -10f;
        const float ClickSlackPixels = 6f;
        const float DoubleClickSeconds = 0.35f;

        // Where the last click fell, before it was snapped.
        static Vector3 _clicked;

        // What is being plotted: where it starts, what is wrong with a route, how long it is, and what
        // to do with it once it is done.
        internal sealed class Request
        {
            internal Vector3 From;
            /// <summary>
            /// When set, the route is drawn on to this point after the last turn, and the rubber
            /// line to the pointer is left out.
            /// </summary>
            internal Vector3? Then;
            internal float Radius;
            internal List<Vector3> Points;
            internal bool MayBeEmpty;
            internal Func<List<Vector3>, string> Problem;
            internal Func<List<Vector3>, float> Metres;
            internal Action<List<Vector3>, bool> Done;
            internal string Title = "A route";
            internal string Verb = "Send";
            internal Color Tint = Color.white;
            internal bool Single;
            /// <summary>
            /// Snap places a click on a landing; SnapShifted does the same while Shift is held.
            /// When Snap is null, a click is taken just as it falls on the ground.
            /// </summary>
            internal Func<Vector3, Landing> Snap;
            internal Func<Vector3, Landing> SnapShifted;
            internal string Keys;
            /// <summary>
            /// Given the radius that [ or ] asks for, returns the radius to use, so the caller can
            /// hold it within its own bounds.
            /// </summary>
            internal Func<float, float> Resize;
        }

        // Where a clicked point really lands: at the water's edge or on a mooring rather than dead on the
        // map pin, and whether a turn is possible there at all.
        internal sealed class Landing
        {
            internal Vector3 At;
            internal Vector3 Sail;
            internal bool Ok;
            internal string Problem = string.Empty;
            internal string Label = string.Empty;
            internal string MooringId = string.Empty;
        }

        static GameObject _bar;
        static Text _title, _status, _keys;
        const float BarWidth = 720f, LineHeight = 24f, Padding = 12f, ButtonHeight = 30f;
        const float NoteSeconds = 3f;
        static string _note;
        static float _noteUntil;
        static string _problem;
        static float _metres;
        static int _begunFrame = -1;

        internal static float Radius => _now != null ? _now.Radius : 0f;

        /// <summary>
        /// Where the last snapped click landed, for the caller to read back.
        /// </summary>
        internal static Landing Landed { get; private set; }

        internal static void Register(GameObject host)
        {
            host.AddComponent<MapPick>();
            MapOverlay.Add(Draw);
            WorldScoped.OnReset(Abandon);
        }

        internal static bool Active => _now != null;
        /// <summary>
        /// True for the whole frame a pick ended on as well, so the Enter that finished the route
        /// is not also read by something else on that frame.
        /// </summary>
        internal static bool TakesEnter => _now != null || Time.frameCount == _endedFrame;
        /// <summary>
        /// Busy stays true until the callback has run on a later frame, so a new pick is not begun
        /// while one is still waiting to be handed back.
        /// </summary>
        internal static bool Busy => _now != null || _handBack != null;

        static void Judge()
        {
            // A null problem means the route may be sent. Both values are worked out again after
            // every change to the points.
            _problem = _now?.Problem?.Invoke(Points);
            _metres = _now?.Metres != null ? _now.Metres(Points) : 0f;
        }

        internal static bool Begin(Request request)
        {
            var minimap = Minimap.instance;
            if (request == null) return false;
            if (minimap == null || Player.m_localPlayer == null)
            {
                Report.Say("A route is plotted on the map, by a player in the world.");
                return false;
            }

            if (Game.m_noMap)
            {
                Report.Say("This world is played without a map, so a route cannot be plotted.");
                return false;
            }

            // Any pick already in hand is replaced, and its callback is never called.
            _now = request;
            _begunFrame = Time.frameCount;
            _clickTime = -10f;
            Points.Clear();
            Landed = null;
            if (request.Points != null) Points.AddRange(request.Points);
            _note = null;
            Judge();
            KolonyApp.Close();
            StartApp.Close();
            minimap.ShowPointOnMap(Points.Count > 0 ? Points[Points.Count - 1] : request.From);
            BuildBar(request);
            Log.Info("[map] plotting: " + request.Title);
            return true;
        }

        internal static void Clicked()
        {
            if (_now == null || Minimap.instance == null) return;
            // A route holds at most 32 turns. A single spot is cleared on each click, so the cap
            // does not apply to it.
            if (!_now.Single && Points.Count >= 32)
            {
                Note("That is as many turns as one route may have.");
                return;
            }

            var at = ZInput.pointerPosition;
            // A press that moved more than 6 pixels from where it went down was a drag to pan the
            // map, not a click.
            if ((at - _downAt).sqrMagnitude > ClickSlackPixels * ClickSlackPixels) return;                 // a pan
            if ((Time.unscaledTime - _clickTime) < DoubleClickSeconds &&
                (at - _clickAt).sqrMagnitude <= ClickSlackPixels * ClickSlackPixels) return;               // the second of a pair
            _clickAt = at;
            _clickTime = Time.unscaledTime;

            var clicked = Minimap.instance.ScreenToWorldPoint(at);
            // The map gives a point with no real height. This turns it into a point on the ground
            // at that x and z.
            var pinned = ExpeditionOrders.OnTheGround(clicked.x, clicked.z);

            // A single spot keeps only its latest pick, whether that pick lands or not.
            if (_now.Single) Points.Clear();
            if (_now.Snap != null)
            {
                _clicked = pinned;
                try
                {
                    // If the snap throws, the click is treated as landing nowhere rather than
                    // ending the pick.
                    Landed = _now.SnapShifted != null && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                        ? _now.SnapShifted(pinned) : _now.Snap(pinned);
                }
                catch (Exception error)
                {
                    Log.Warning("[map] a click could not be snapped: " + error.Message);
                    Landed = null;
                }

                if (Landed == null || !Landed.Ok)
                {
                    Note(Landed != null && Landed.Problem.Length > 0 ? Landed.Problem
                        : "Nowhere to land near there - try nearer the water.");
                    // A failed landing drops every point, so no earlier spot is left looking
                    // chosen while the note shows.
                    Landed = null;
                    Points.Clear();
                    Judge();
                    return;
                }

                pinned = Landed.At;
            }

            Points.Add(pinned);
            _note = null;
            Judge();
        }

        internal static void TakeBack()
        {
            if (_now == null || Points.Count == 0) return;
            Points.RemoveAt(Points.Count - 1);
            // Once the list is empty there is no landing left to show.
            if (Points.Count == 0) Landed = null;
            _note = null;
            Judge();
        }

        static void Note(string text)
        {
            _note = text;
            _noteUntil = Time.unscaledTime + NoteSeconds;
        }

        void Update()
        {
            // Runs before the null check on _now, so a callback waiting from an ended pick is
            // still handed back when no pick is in hand.
            if (_handBack != null && Time.frameCount > _endedFrame) HandBack();
            if (_now == null) return;

            var minimap = Minimap.instance;
            if (minimap == null || Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
            {
                Abandon();
                return;
            }

            // Kept on every frame so that Clicked can tell a pan from a click.
            if (Input.GetMouseButtonDown(0)) _downAt = ZInput.pointerPosition;

            // The press that opened the map must not count as the first turn, nor see the map mode
            // before it has changed.
            if (Time.frameCount == _begunFrame) return;            // the click that opened the map, again

            // The player closed the big map, so the pick is given up and the callback gets
            // finished = false.
            if (minimap.m_mode != Minimap.MapMode.Large) { End(false); return; }

            // While the player types in a text field, Enter, Backspace and the brackets belong to
            // that field.
            if (!Typing.Now())
            {
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                {
                    Finish();
                    return;
                }

                if (Input.GetKeyDown(KeyCode.Backspace)) TakeBack();

                if (_now.Resize != null)
                {
                    // Shift makes each bracket press step 16 metres instead of 4.
                    float step = (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) ? 16f : 4f;
                    if (Input.GetKeyDown(KeyCode.LeftBracket)) _now.Radius = _now.Resize(_now.Radius - step);
                    if (Input.GetKeyDown(KeyCode.RightBracket)) _now.Radius = _now.Resize(_now.Radius + step);
                }
            }

            Say();
        }

        static void Finish()
        {
            if (_now == null) return;
            if (Points.Count == 0 && !_now.MayBeEmpty)
            {
                Note(_now.Snap != null ? "Click the map where she should go first."
                    : "Click the map where they should go first.");
                return;
            }

            Judge();
            // The problem is worked out again just before sending, and while there is one the
            // route stays open.
            if (_problem != null) { Note(_problem); return; }
            End(true);
        }

        // The request is read out before Abandon clears it, and handed back a frame later from Update,
        // after the map has closed, so a callback that begins a new pick is not cleared by this one.
        static void End(bool finished)
        {
            var request = _now;
            var points = new List<Vector3>(Points);
            Abandon();
            // Set after Abandon, so that both TakesEnter and the frame check in Update use the
            // frame the pick ended on.
            _endedFrame = Time.frameCount;

            var minimap = Minimap.instance;
            if (minimap != null && minimap.m_mode == Minimap.MapMode.Large) minimap.SetMapMode(Minimap.MapMode.Small);

            _handBack = request;
            _handBackPoints = points;
            _handBackFinished = finished;
        }

        static void HandBack()
        {
            var request = _handBack;
            var points = _handBackPoints;
            _handBack = null;
            _handBackPoints = null;
            try
            {
                // A callback that throws is logged, so one bad caller cannot stop Update running
                // on later frames.
                request?.Done?.Invoke(points, _handBackFinished);
            }
            catch (Exception error)
            {
                Log.Warning("[map] a plotted route could not be handed back: " + error);
            }
        }

        static void Abandon()
        {
            _now = null;
            // The pending hand-back is cleared too. A world reset must not call back into a world
            // that is gone.
            _handBack = null;
            _handBackPoints = null;
            Points.Clear();
            Landed = null;
            if (_bar != null) UnityEngine.Object.Destroy(_bar);
            _bar = null;
        }

        static void Draw(MapOverlay map)
        {
            var request = _now;
            if (request == null) return;
            var colour = _problem == null ? request.Tint : new Color(0.95f, 0.4f, 0.35f);
            var faint = new Color(colour.r, colour.g, colour.b, 0.5f);

            // A radius pick shows only the area round its first point, with no path.
            if (request.Resize != null)
            {
                if (Points.Count > 0)
                {
                    map.Circle(Points[0], request.Radius, new Color(colour.r, colour.g, colour.b, 0.25f), true, 2f);
                    map.Circle(Points[0], request.Radius, colour, false, 3f);
                    map.Dot(Points[0], colour, Padding);
                }

                return;
            }

            LineScratch.Clear();
            LineScratch.Add(request.From);
            LineScratch.AddRange(Points);
            // Where the path ends: the last turn, or From when there are no turns.
            var last = LineScratch[LineScratch.Count - 1];

            map.Circle(request.From, request.Radius, faint, false, 2f);
            map.Path(LineScratch, colour, 4f);
            if (request.Then.HasValue)
            {
                map.Line(last, request.Then.Value, colour, 4f);
                map.Circle(request.Then.Value, request.Radius, faint, true, 2f);
            }
            else if (Points.Count > 0)
            {
                map.Circle(last, request.Radius, colour, true, 2f);
            }

            foreach (var point in Points) map.Dot(point, colour, Padding);

// Where the pin is, where she will land - and a dashed line between them, so a landing at the water's
// edge or on a mooring does not look as though the route was drawn to a spot she never stands on. Only
// where the two are more than a couple of metres apart.
            if (Landed != null && Utils.DistanceXZ(_clicked, Landed.At) > 2f)
            {
                var pinned = new Color(1f, 1f, 1f, 0.45f);
                map.Dot(_clicked, pinned, 8f);
                Dashed(map, _clicked, Landed.At, pinned);
            }

            if (Landed != null && Landed.MooringId.Length > 0)
                map.Circle(Landed.At, 6f, new Color(0.45f, 0.8f, 1f, 0.9f), false, 3f);

            // A rubber line runs from the last point to the pointer while another turn may still
            // be added.
            if (!request.Single && !request.Then.HasValue && Points.Count < 32)
            {
                map.Line(last, map.UnderPointer, new Color(colour.r, colour.g, colour.b, 0.3f), 2f);
            }
        }

        static void Dashed(MapOverlay map, Vector3 from, Vector3 to, Color colour)
        {
            var metres = Utils.DistanceXZ(from, to);
            // Each dash is at least 4 metres and at least about 6 pixels on screen, so dashes stay
            // visible when zoomed out.
            var segment = Mathf.Max(4f, 6f / Mathf.Max(0.0001f, map.PixelsPerMetre));
            // Gaps match the dashes. With 4-metre dashes, 20 metres gives ceil(20/8) = 3 dashes,
            // and the count never goes past 60.
            var dashes = Mathf.Clamp(Mathf.CeilToInt(metres / (segment * 2f)), 1, 60);
            for (int i = 0; i < dashes; i++)
            {
                // Dash i covers the fraction from 2i/2n to (2i+1)/2n of the way along. With n = 3
                // the dashes are 0–1/6, 1/3–1/2 and 2/3–5/6.
                var a = i * 2f / (dashes * 2f);
                var b = Mathf.Min(1f, (i * 2f + 1f) / (dashes * 2f));
                map.Line(Vector3.Lerp(from, to, a), Vector3.Lerp(from, to, b), colour, 2f);
            }
        }

        static void BuildBar(Request request)
        {
            if (_bar != null) UnityEngine.Object.Destroy(_bar);
            // Without Jotunn's GUI there is no bar, but the pick itself still works.
            if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null) return;

            float height = 132f;
            _bar = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -(Padding + height / 2f)),
                BarWidth, height, false);
            _bar.name = "JalnolorMapPick";

            float y = -Padding;
            _title = Line(_bar.transform, y, 20, GUIManager.Instance.ValheimOrange);
            _title.text = request.Title;
            y -= LineHeight;
            _status = Line(_bar.transform, y, 16, Color.white);
            y -= LineHeight;
            _keys = Line(_bar.transform, y, 14, Color.gray);
            _keys.text = request.Keys ?? "Click to add a turn - right-click or Backspace takes the last back - drag and scroll as always";
            y -= ButtonHeight;

            Button(_bar.transform, "Back (Esc)", -162f, y, 150f, () => End(false));
            if (!request.Single) Button(_bar.transform, "Take back", 0f, y, 150f, TakeBack);
            Button(_bar.transform, request.Verb + " (Enter)", 162f, y, 150f, Finish);
            Say();
        }

        static Text Line(Transform parent, float y, int size, Color colour)
        {
            var text = GUIManager.Instance.CreateText(string.Empty, parent,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, y - Padding),
                GUIManager.Instance.AveriaSerifBold, size, colour, true, Color.black,
                BarWidth - Padding * 2f, LineHeight, false).GetComponent<Text>();
            text.alignment = TextAnchor.MiddleCenter;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.raycastTarget = false;
            return text;
        }

        static void Button(Transform parent, string label, float x, float y, float width, Action pressed)
        {
            var go = GUIManager.Instance.CreateButton(label, parent,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(x, y - ButtonHeight / 2f), width, ButtonHeight);
            var button = go.GetComponent<UnityEngine.UI.Button>();
            // Buttons take no keyboard navigation, and focus is dropped on each press, so Enter is
            // not also taken by a button that still has focus.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(() =>
            {
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
                pressed();
            });
        }

        static void Say()
        {
            if (_status == null || _now == null) return;

            string text;
            var colour = Color.white;
            // A note shows for 3 s and wins over a problem. A problem shows only once there is at
            // least one point.
            if (_note != null && Time.unscaledTime < _noteUntil)
            {
                text = _note;
                colour = new Color(1f, 0.8f, 0.45f);
            }
            else if (_problem != null && Points.Count > 0)
            {
                text = _problem;
                colour = new Color(0.95f, 0.4f, 0.35f);
            }
            else if (_now.Snap != null)
            {
                text = Landed != null
                    ? Landed.Label + " - Enter to " + _now.Verb.ToLowerInvariant()
                    : "Click the map where she should go - she lands at the nearest shore or mooring.";
            }
            else if (Points.Count == 0)
            {
                text = _now.MayBeEmpty
                    ? "No turns: straight there. Click the map to go another way."
                    : "Click the map where they should go.";
            }
            else
            {
                text = ExpeditionWords.Trip(Points.Count, _metres) + " of walking";
            }

            // The text and colour are only written when they change, because this runs every
            // frame.
            if (_status.text != text) _status.text = text;
            if (_status.color != colour) _status.color = colour;
        }
    }

/// <summary>
/// Picking what a route gathers, from a searchable list of everything that can be gathered; each row
/// says how the thing is gathered, and the list can be narrowed by how and by biome.
/// </summary>
internal static class OrderEditor
{
    /// <summary>
    /// Draws the editor for a route's goods. A pick replaces them with the picked items, one of each,
    /// up to <paramref name="most"/>.
    /// </summary>
    internal static void Draw(
        Ui.Draw d, Ui.Pane pane, string key,
        List<RouteGood> goods, Action<List<RouteGood>> commit,
        string empty,
        Action<Ui.Pane, int> under = null, int most = 16)
    {
        var names = new List<string>(goods.Count);
        foreach (var good in goods) names.Add(good.Item);
        LineEditor.Draw(d, pane, key, names,
            picked => commit(Mixed(picked, most)),
            empty, Gathering, under, most);
    }

    internal static List<Ui.Kit.Option> Gatherable(string query)
    {
        var ids = new List<string>();
        Sources.Everything(ids);

        var rows = new List<Ui.Kit.Option>();
        foreach (var id in ids)
        {
            var name = ItemCatalogue.Label(id);
            if (!Picks.Match(query, name, id)) continue;
            rows.Add(ItemFacets.TagGathered(new Ui.Kit.Option(id, name, icon: id, detail: ItemFacets.HowWords(id))));
        }

        return rows;
    }

    static List<RouteGood> Mixed(List<string> picked, int most)
    {
        var goods = new List<RouteGood>();
        foreach (var id in picked)
        {
            // Past the limit, the rest of the picked items are dropped, and each one kept gets an
            // amount of 1.
            if (goods.Count >= most) break;
            goods.Add(new RouteGood { Item = id, Amount = 1 });
        }

        return goods;
    }

    internal static List<RouteGood> FromText(string text)
    {
        ExpeditionWire.TryGoods(
            text ?? string.Empty,
            16, out var parsed);
        var goods = new List<RouteGood>(parsed.Count);
        // The priority read from the text is dropped here, and ToText always writes it back as 0.
        foreach (var (item, amount, priority) in parsed)
            goods.Add(new RouteGood { Item = item, Amount = amount });
        return goods;
    }

    internal static string ToText(List<RouteGood> goods)
    {
        var parsed = new List<(string Item, int Amount, int Priority)>(goods.Count);
        foreach (var good in goods)
            parsed.Add((good.Item, good.Amount, 0));
        return ExpeditionWire.Goods(parsed);
    }

    // What there is to gather on a route, and how the picker words it.
    internal static readonly LineEditor.Words Gathering = new LineEditor.Words
    {
        Title = "What to gather",
        SearchName = "Found in the world",
        DropTip = "Do not gather this",
        Options = Gatherable,
        Describe = Party.OrderPlan.Describe,
        Facets = new[] { ItemFacets.How, ItemFacets.Biome },
    };
}
}
