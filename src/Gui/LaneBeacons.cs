using System.Collections.Generic;
using Jalnolor.Party.Voyages;
using UnityEngine;

namespace Jalnolor.Gui
{
    /// <summary>
    /// Lane beacons: one batched material, lines instead of triangles, and the known world drawn
    /// on the water - a sailor sounding a channel sees the route in the world it is sailing in,
    /// and never in the empty sky above it.
    /// </summary>
    internal sealed class LaneBeacons
    {
        internal static readonly Color DeepColor = new Color(0.44f, 0.88f, 0.54f);
        internal static readonly Color ShallowColor = new Color(1.0f, 0.75f, 0.30f);
        internal static readonly Color LandColor = new Color(1.0f, 0.36f, 0.36f);
        internal static readonly Color DoomedColor = new Color(1.0f, 0.25f, 0.25f);

        internal const float PostHeight = 6.0f;
        private const float RibbonLift = 0.35f;
        private const float RingLift = 0.20f;
        private const int RingSegments = 40;

        /// <summary>The loop and the bar under the foot, so a stake is found as easily as a lane.</summary>
        internal const float MooringRing = 4.0f;
        internal static readonly Color MooringColor = new Color(0.90f, 0.95f, 1.0f);
        internal static readonly Color HoverColor = new Color(1.0f, 0.90f, 0.30f);

        private readonly GameObject _root;
        private readonly Material _material;
        private readonly LineRenderer _ring;
        private readonly LineRenderer _arrow;
        private readonly LineRenderer _next;
        private readonly LineRenderer _highlight;
        private readonly List<LineRenderer> _ribbons = new List<LineRenderer>();
        private readonly List<LineRenderer> _posts = new List<LineRenderer>();
        private readonly List<LineRenderer> _moorings = new List<LineRenderer>();

        private static readonly Color[] Palette =
        {
            new Color(0.35f, 0.80f, 1.00f), new Color(1.00f, 0.82f, 0.30f),
            new Color(0.75f, 0.55f, 1.00f), new Color(0.50f, 1.00f, 0.60f),
            new Color(1.00f, 0.55f, 0.80f), new Color(0.40f, 1.00f, 0.95f),
        };

        /// <summary>The mark's own color, by the lane's place in the list.</summary>
        internal static Color ColorOf(int index) => Palette[index % Palette.Length];

        internal LaneBeacons()
        {
            _root = new GameObject("kk_chart_beacons");
            Object.DontDestroyOnLoad(_root);
            Shader shader = Shader.Find("Sprites/Default")
                         ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                         ?? Shader.Find("Hidden/Internal-Colored");
            // Queue 3100 draws after ordinary transparent geometry at 3000, so lines stay visible
            // over the water surface.
            _material = new Material(shader) { renderQueue = 3100 };

            _ring = Line("ring", 0.25f);
            _ring.loop = true; _ring.positionCount = RingSegments;
            _arrow = Line("arrow", 0.25f);
            _arrow.positionCount = 5;
            _next = Line("next", 0.35f);
            _next.positionCount = 2;
            _highlight = Line("highlight", 0.30f);
            _highlight.loop = true; _highlight.positionCount = RingSegments;

            // The root starts inactive; nothing shows until Show(true).
            _root.SetActive(false);
        }

        internal void Show(bool on) { if (_root != null && _root.activeSelf != on) _root.SetActive(on); }

        internal void Destroy()
        {
            if (_root != null) Object.Destroy(_root);
            if (_material != null) Object.Destroy(_material);
        }

        /// <summary>
        /// The known world at the feet: every lane as its marks joined, nothing when there are
        /// none. The marks are not drawn inside water - they rise above it, so a lane reads as
        /// what it is: a route made of buoys, not of ground. Zero vertices for a lane never
        /// sailed to.
        /// </summary>
        internal void Lanes(List<Lane> lanes, Lane doomed, Vector3 home, float reach, float water)
        {
            // The pulse swings between 0.30 and 1.00 (0.65 ± 0.35) four times a second; it reuses
            // RibbonLift only as its amplitude, so changing the lift changes the doomed lane's
            // flicker.
            float pulse = 0.65f + RibbonLift * Mathf.Sin(Time.unscaledTime * 8.0f);
            int used = 0, posts = 0;
            // Colours come from the index in the full list, not among nearby lanes, so a lane
            // keeps its colour while others move in and out of reach.
            for (int i = 0; i < lanes.Count; i++)
            {
                Lane lane = lanes[i];
                // A lane counts as near if any one of its marks is within reach, so a long lane
                // passing by is drawn whole.
                if (!Near(lane, home, reach)) continue;
                Color c = ReferenceEquals(lane, doomed) ? DoomedColor * pulse : ColorOf(i);
                // DoomedColor times pulse also scales alpha, so alpha is forced back to 1 for the
                // posts.
                c.a = 1.0f;

                // A single mark has no ribbon to draw but still gets its post below.
                if (lane.Points.Count >= 2)
                {
                    LineRenderer ribbon = Take(_ribbons, ref used, "ribbon", 1.1f);
                    ribbon.positionCount = lane.Points.Count;
                    for (int p = 0; p < lane.Points.Count; p++)
                        ribbon.SetPosition(p, new Vector3(lane.Points[p].Item1, water + RibbonLift, lane.Points[p].Item2));
                    Paint(ribbon, new Color(c.r, c.g, c.b, 0.8f), new Color(c.r, c.g, c.b, 0.8f));
                }

                // Posts come from their own pool and counter, separate from ribbons, so one lane
                // can take many posts but at most one ribbon.
                foreach ((float X, float Z) in lane.Points)
                {
                    // The pole reaches up from the water: two that cross in the sky say nothing.
                    LineRenderer post = Take(_posts, ref posts, "post", 0.35f);
                    post.positionCount = 2;
                    // The foot sits 0.3 below the surface so the pole does not look as if it
                    // floats on the water.
                    post.SetPosition(0, new Vector3(X, water - 0.3f, Z));
                    post.SetPosition(1, new Vector3(X, water + PostHeight, Z));
                    Paint(post, c, new Color(c.r, c.g, c.b, 0.25f));
                }
            }
            // Pooled lines beyond this frame's count are hidden, not destroyed, so they are reused
            // next frame without allocating; an empty list hides them all.
            for (int i = used; i < _ribbons.Count; i++) _ribbons[i].enabled = false;
            for (int i = posts; i < _posts.Count; i++) _posts[i].enabled = false;
        }

        /// <summary>
        /// Every saved berth at the feet, each as a loop and a bar along its heading - the same
        /// answer to "where can I take her" the chart gives.
        /// </summary>
        internal void Moorings(List<Mooring> moorings, Mooring hovered, Vector3 home,
                               float reach, float water)
        {
            int used = 0;
            foreach (Mooring mooring in moorings)
            {
                // Unlike lanes, a mooring is culled by its own point alone.
                if (Utils.DistanceXZ(mooring.Point, home) > reach) continue;
                Color c = ReferenceEquals(mooring, hovered) ? HoverColor : MooringColor;

                // Each mooring takes two entries from the same pool, a ring then an arrow, so loop
                // and positionCount are reset every frame, since a pooled line may have been the
                // other shape last time.
                LineRenderer ring = Take(_moorings, ref used, "mooring", 0.20f);
                ring.loop = true;
                ring.positionCount = RingSegments;
                for (int j = 0; j < RingSegments; j++)
                {
                    // With 40 segments each step is 9 degrees; loop closes the last point back to
                    // the first.
                    float a = j * Mathf.PI * 2.0f / RingSegments;
                    ring.SetPosition(j, new Vector3(
                        mooring.X + Mathf.Cos(a) * MooringRing, water + 0.2f,
                        mooring.Z + Mathf.Sin(a) * MooringRing));
                }
                Paint(ring, c, c);

                LineRenderer arrow = Take(_moorings, ref used, "mooringarrow", 0.30f);
                arrow.loop = false;
                Arrow(arrow, new Vector3(mooring.X, water + 0.2f, mooring.Z),
                      mooring.Heading, MooringRing);
                Paint(arrow, c, c);
            }
            for (int i = used; i < _moorings.Count; i++) _moorings[i].enabled = false;
        }

        /// <summary>
        /// The marked place gets a ring where the player stands, the way a chart lets an
        /// officer point at water with his eyes closed.
        /// </summary>
        internal void Highlight(bool shown, Vector3 at, float radius, Color color)
        {
            _highlight.enabled = shown;
            if (!shown) return;
            for (int j = 0; j < RingSegments; j++)
            {
                float a = j * Mathf.PI * 2.0f / RingSegments;
                _highlight.SetPosition(j, new Vector3(
                    at.x + Mathf.Cos(a) * radius, at.y + RingLift + 0.1f,
                    at.z + Mathf.Sin(a) * radius));
            }
            Paint(_highlight, color, color);
        }

        /// <summary>A bar with a head along a berth's heading, from just behind its centre.</summary>
        private static void Arrow(LineRenderer arrow, Vector3 c, float heading, float radius)
        {
            // Unity's yaw turns clockwise seen from above, so heading 0 points along +Z and 90
            // along +X.
            Vector3 fwd = Quaternion.Euler(0.0f, heading, 0.0f) * Vector3.forward;
            Vector3 right = Quaternion.Euler(0.0f, heading, 0.0f) * Vector3.right;
            // With radius 4 the bar runs from 2.4 behind the centre to 5.6 ahead, past the 4.0
            // ring.
            Vector3 tip = c + fwd * radius * 1.4f;
            arrow.positionCount = 5;
            arrow.SetPosition(0, c - fwd * radius * 0.6f);
            arrow.SetPosition(1, tip);
            arrow.SetPosition(2, tip - fwd * 1.2f + right * 0.9f);
            arrow.SetPosition(3, tip);
            arrow.SetPosition(4, tip - fwd * 1.2f - right * 0.9f);
        }

        /// <summary>
        /// Where the choice in a dialog points, in the colour of that choice. It stays whether or
        /// not the map is showing - the player has to know which mark they are about to move.
        /// </summary>
        internal void Aim(bool aimed, Vector3 at, float radius, Color color, float heading)
        {
            // Ring and arrow are shown or hidden together; when hidden, positions are left stale
            // and only repainted once aimed again.
            _ring.enabled = _arrow.enabled = aimed;
            if (!aimed) return;
            float y = at.y + RingLift;
            for (int j = 0; j < RingSegments; j++)
            {
                float a = j * Mathf.PI * 2.0f / RingSegments;
                _ring.SetPosition(j, new Vector3(at.x + Mathf.Cos(a) * radius, y,
                                                 at.z + Mathf.Sin(a) * radius));
            }
            Paint(_ring, color, color);

            // A bar with a head, built along the bearing.
            Vector3 fwd = Quaternion.Euler(0.0f, heading, 0.0f) * Vector3.forward;
            Vector3 right = Quaternion.Euler(0.0f, heading, 0.0f) * Vector3.right;
            Vector3 c = new Vector3(at.x, y, at.z);
            Vector3 tip = c + fwd * radius * 1.6f;
            _arrow.SetPosition(0, c - fwd * radius * 0.6f);
            _arrow.SetPosition(1, tip);
            _arrow.SetPosition(2, tip - fwd * 0.9f + right * 0.7f);
            _arrow.SetPosition(3, tip);
            _arrow.SetPosition(4, tip - fwd * 0.9f - right * 0.7f);
            Color snow = new Color(1.0f, 1.0f, 1.0f, 0.85f);
            Paint(_arrow, snow, snow);
        }

        /// <summary>
        /// A lane underway, drawn from where the ship is to where it is going: at that point there
        /// is nothing to sound under its own hull, so the one fact still worth showing is where
        /// the next patch of water is. A pulse runs along it - the line of march, not a fixture.
        /// </summary>
        internal void Next(bool shown, Vector3 from, Vector3 to, Color color)
        {
            _next.enabled = shown;
            if (!shown) return;
            _next.SetPosition(0, from + Vector3.up * RibbonLift);
            _next.SetPosition(1, to + Vector3.up * RibbonLift);
            // Repeat wraps 2*t into 0..1, so the start alpha climbs from 0.35 to 0.75 and jumps
            // back twice a second.
            float along = Mathf.Repeat(Time.unscaledTime * 2.0f, 1.0f);
            Paint(_next,
                new Color(color.r, color.g, color.b, 0.35f + 0.4f * along),
                new Color(color.r, color.g, color.b, 0.9f));
        }

        private static bool Near(Lane lane, Vector3 home, float reach)
        {
            foreach ((float HX, float HZ) in lane.Points)
            {
                float dx = HX - home.x, dz = HZ - home.z;
                // Distances are compared squared to avoid a square root per mark; a negative reach
                // still passes a mark exactly at home only if reach squared is 0 or more, as it
                // always is.
                if (dx * dx + dz * dz <= reach * reach) return true;
            }
            return false;
        }

        private LineRenderer Take(List<LineRenderer> pool, ref int used, string name, float width)
        {
            // The pool only grows, by one at a time, and new lines are created under the root so
            // they are destroyed with it.
            if (used == pool.Count) pool.Add(Line(name, width));
            LineRenderer line = pool[used++];
            line.enabled = true;
            return line;
        }

        private LineRenderer Line(string name, float width)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(_root.transform, false);
            LineRenderer line = child.AddComponent<LineRenderer>();
            // sharedMaterial keeps every line on one material so none gets its own instance copy;
            // per-line colour is done with vertex colours in Paint.
            line.sharedMaterial = _material;
            line.useWorldSpace = true;
            line.widthMultiplier = width;
            line.numCapVertices = 4;
            line.numCornerVertices = 4;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.enabled = false;
            return line;
        }

        private static void Paint(LineRenderer line, Color start, Color end)
        {
            line.startColor = start;
            line.endColor = end;
        }
    }
}
