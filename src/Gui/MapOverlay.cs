using System;
using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;
using UnityEngine.UI;

namespace Jalnolor.Gui
{
    /// <summary>Draws on the big world map. The map is an image and a rectangle on it; this lets another feature put marks and lines on that image, in world terms.</summary>
    internal sealed class MapOverlay : MonoBehaviour
    {
        private RectTransform _root;
        /// <summary>
        /// Shapes from index _used on are hidden after the drawers run, so a shape not drawn this
        /// frame vanishes without being destroyed.
        /// </summary>
        private int _used;                  // how many of the shapes are in use this frame
        private Sprite _disc;
        private Rect _uv;
        private Rect _rect;
        private float _pixelsPerMetre;

        internal static void Register(GameObject host) => host.AddComponent<MapOverlay>();

        /// <summary>Other features call this once at start: a function the overlay will run while the big map is open, with the overlay to draw into.</summary>
        internal static void Add(Action<MapOverlay> drawer)
        {
            if (drawer != null) Drawers.Add(drawer);
        }

        private readonly List<Image> _pool = new List<Image>();
        /// <summary>
        /// Static, so drawers added before the component exists are kept; nothing removes them.
        /// </summary>
        private static readonly List<Action<MapOverlay>> Drawers = new List<Action<MapOverlay>>();

        private void LateUpdate()
        {
            Minimap map = Minimap.instance;
            // Everything is hidden unless the large map is open with its image and pin root in
            // place.
            if (map == null || map.m_mode != Minimap.MapMode.Large || map.m_mapImageLarge == null || map.m_pinRootLarge == null)
            {
                if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
                return;
            }
            // The game can rebuild the map UI; a root no longer under the pin root is rebuilt, and
            // the pool cleared with it.
            if (_root == null || _root.parent != map.m_pinRootLarge) Build(map);
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);

            // The drawers work in the image's own GUI pixels; keep the numbers they need once, not once each.
            _uv = map.m_mapImageLarge.uvRect;
            _rect = map.m_mapImageLarge.rectTransform.rect;
            // Metres across the shown part of the image; uvRect.width shrinks as the player zooms
            // in, so this grows. With width 0.5, 256 texels at 12 m each, that is 1536 m, and on a
            // 768-pixel image one metre is 0.5 pixels.
            float textured = _uv.width * map.m_textureSize * map.m_pixelSize;       // world metres the image covers
            // Zero when the image covers nothing, so Circle then treats every radius as too small.
            _pixelsPerMetre = textured > 0f ? _rect.width / textured : 0f;

            _used = 0;
            foreach (Action<MapOverlay> drawer in Drawers)
            {
                // One drawer throwing is reported and skipped, so the others still draw this
                // frame.
                try { drawer(this); }
                catch (Exception e) { Chatter.Warn("[map] overlay", "[map] a shape could not be drawn: " + e.Message); }
            }
            for (int i = _used; i < _pool.Count; i++)
                if (_pool[i].gameObject.activeSelf) _pool[i].gameObject.SetActive(false);
        }

        private void Build(Minimap map)
        {
            _pool.Clear();
            GameObject go = new GameObject("JalnolorOverlay", typeof(RectTransform));
            _root = (RectTransform)go.transform;
            _root.SetParent(map.m_pinRootLarge, false);
            _root.anchorMin = Vector2.zero;
            _root.anchorMax = Vector2.one;
            _root.offsetMin = Vector2.zero;
            _root.offsetMax = Vector2.zero;
            // First sibling under the pin root draws first, so shapes sit behind the pins.
            _root.SetAsFirstSibling();          // behind the pins, which are what the player points at
        }

        /// <summary>Pixels on the big map for every metre in the world, so a drawer can turn a biome's extent into marks.</summary>
        internal float PixelsPerMetre => _pixelsPerMetre;

        /// <summary>The world point under the mouse, for a page that acts where the player points.</summary>
        internal Vector3 UnderPointer => Minimap.instance.ScreenToWorldPoint(ZInput.pointerPosition);

        /// <summary>A line between two world points on the map. Lines wholly off one side of the image are skipped.</summary>
        internal void Line(Vector3 from, Vector3 to, Color colour, float width = 3f)
        {
            Vector2 a = ToGui(from), b = ToGui(to);
            if (!Shown(a, b)) return;
            Vector2 d = b - a;
            float length = d.magnitude;
            // Under half a pixel the bar has no direction worth drawing.
            if (length < 0.5f) return;
            Image bar = Next(null);
            RectTransform rt = bar.rectTransform;
            bar.color = colour;
            rt.sizeDelta = new Vector2(length, width);
            rt.anchoredPosition = (a + b) * 0.5f;
            rt.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
        }

        /// <summary>A path, joined segment by segment.</summary>
        internal void Path(IReadOnlyList<Vector3> points, Color colour, float width = 3f)
        {
            if (points == null) return;
            for (int i = 1; i < points.Count; i++)
                Line(points[i - 1], points[i], colour, width);
        }

        /// <summary>A dot on a world point, at a fixed pixel size so it still reads at the map's zoom.</summary>
        internal void Dot(Vector3 where, Color colour, float pixels = 10f)
        {
            Vector2 g = ToGui(where);
            if (!Shown(g, g)) return;
            Disc(g, pixels, colour);
        }

        /// <summary>A circle on a world point. Small ones - a few metres on a big map - are one dot, because segments that short join into nothing.</summary>
        internal void Circle(Vector3 centre, float radius, Color colour, bool filled = true, float width = 2f)
        {
            Vector2 c = ToGui(centre);
            // Uses the scale worked out in the last LateUpdate, so drawing outside LateUpdate uses
            // stale numbers.
            float r = radius * _pixelsPerMetre;

            // Too small to see as a ring on this map: a filled dot stands for it.
            if (r < 2f) { Dot(centre, colour, 4f); return; }
            // Skips a ring whose bounding box lies wholly off the image.
            if (c.x + r < 0f || c.x - r > _rect.width || c.y + r < 0f || c.y - r > _rect.height) return;

            // The fill is the same colour at 16% of its alpha, so the ring stays the stronger
            // mark.
            if (filled) Disc(c, r * 2f, new Color(colour.r, colour.g, colour.b, colour.a * 0.16f));
            // About one segment per 3 pixels of radius, held between 16 and 64; a 90-pixel radius
            // gives 30.
            int segments = Mathf.Clamp(Mathf.RoundToInt(r / 3f), 16, 64);
            Vector2 last = c + new Vector2(r, 0f);
            for (int i = 1; i <= segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                Vector2 next = c + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * r;
                Segment(last, next, colour, width);
                last = next;
            }
        }

        private void Segment(Vector2 a, Vector2 b, Color colour, float width)
        {
            if (!Shown(a, b)) return;
            Vector2 d = b - a;
            Image bar = Next(null);
            RectTransform rt = bar.rectTransform;
            bar.color = colour;
            // Rotated bars leave a wedge at each joint; half a width more length closes it.
            rt.sizeDelta = new Vector2(d.magnitude + width * 0.5f, width);   // a touch long, so the ends overlap and no gap shows
            rt.anchoredPosition = (a + b) * 0.5f;
            rt.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
        }

        private void Disc(Vector2 at, float pixels, Color colour)
        {
            Image dot = Next(RoundSprite());
            RectTransform rt = dot.rectTransform;
            dot.color = colour;
            rt.sizeDelta = new Vector2(pixels, pixels);
            rt.anchoredPosition = at;
            rt.localRotation = Quaternion.identity;
        }

        private bool Shown(Vector2 a, Vector2 b)
        {
            // Only a pair wholly past one edge is off; a line that crosses the image from two
            // sides is still drawn.
            return !((a.x < 0f && b.x < 0f) || (a.y < 0f && b.y < 0f) || (a.x > _rect.width && b.x > _rect.width) || (a.y > _rect.height && b.y > _rect.height));
        }

        private Vector2 ToGui(Vector3 world)
        {
            Minimap.instance.WorldToMapPoint(world, out float px, out float py);
            return Minimap.instance.MapPointToLocalGuiPos(px, py, _uv, _rect);
        }

        private Image Next(Sprite sprite)
        {
            Image img;
            if (_used < _pool.Count) img = _pool[_used];
            else
            {
                GameObject go = new GameObject("shape", typeof(RectTransform));
                go.transform.SetParent(_root, false);
                img = go.AddComponent<Image>();
                // Shapes never take clicks, so the pins and map under them stay clickable.
                img.raycastTarget = false;
                RectTransform rt = img.rectTransform;
                // Anchored at the bottom-left corner, so anchoredPosition is in the same image
                // pixels that MapPointToLocalGuiPos returns.
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.zero;
                rt.pivot = new Vector2(0.5f, 0.5f);
                _pool.Add(img);
            }
            _used++;
            // Bars use no sprite and discs the round one; a pooled image can be either, so the
            // sprite is reset on every use.
            if (img.sprite != sprite) img.sprite = sprite;
            if (!img.gameObject.activeSelf) img.gameObject.SetActive(true);
            return img;
        }

        /// <summary>One texture, used for every filled circle on the map: a 64-pixel disc with a soft edge, stretched to size, so circles draw round at any zoom without any per-point cost.</summary>
        private Sprite RoundSprite()
        {
            if (_disc != null) return _disc;
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "_Jalnolor map disc" };
            tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[64 * 64];
            // The middle of a 64-pixel grid falls between pixels 31 and 32.
            float centre = 31.5f;
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float d = Mathf.Sqrt((x - centre) * (x - centre) + (y - centre) * (y - centre));
                    // Opaque inside a radius of 30.5 and fading to clear over the last pixel,
                    // which gives the soft edge; corners are clamped to 0.
                    byte alpha = (byte)(Mathf.Clamp01(centre - d) * 255f);
                    pixels[y * 64 + x] = new Color32(255, 255, 255, alpha);
                }
            tex.SetPixels32(pixels);
            tex.Apply();
            _disc = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            return _disc;
        }
    }
}
