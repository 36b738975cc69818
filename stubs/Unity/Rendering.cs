// Plain stand-in for UnityEngine's screen-side types (RectTransform, Rect, Canvas, Font, text
// measuring, textures, sprites, Screen, Cursor), written from the plug-in's calls. Nothing is
// drawn: these keep the values given so that they can be read back.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public partial struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public Vector2 position => new Vector2(x, y);
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 point) => point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    public sealed partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        /// <summary>The edge of the lower-left corner from the anchors, as Unity keeps it.</summary>
        public Vector2 offsetMin
        {
            get => anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
            set
            {
                var offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += new Vector2(offset.x * (1f - pivot.x), offset.y * (1f - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + new Vector2(sizeDelta.x * (1f - pivot.x), sizeDelta.y * (1f - pivot.y));
            set
            {
                var offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += new Vector2(offset.x * pivot.x, offset.y * pivot.y);
            }
        }

        /// <summary>The rectangle in local space: the parent's size between the anchors, plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                var parentSize = parent is RectTransform p ? p.rect.size : Vector2.zero;
                var w = parentSize.x * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                var h = parentSize.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var parentSize = parent is RectTransform p ? p.rect.size : Vector2.zero;
            sizeDelta = axis == Axis.Horizontal
                ? new Vector2(size - parentSize.x * (anchorMax.x - anchorMin.x), sizeDelta.y)
                : new Vector2(sizeDelta.x, size - parentSize.y * (anchorMax.y - anchorMin.y));
        }

        public enum Axis { Horizontal, Vertical }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    /// <summary>A face with a name. It carries the Latin, Greek and Cyrillic letters and the general
    /// punctuation, and none of the arrows, shapes and signs past them.</summary>
    public sealed partial class Font : Object
    {
        public Font(string name) => this.name = name;
        public bool HasCharacter(char c) => c < '\u2190';
    }

    public partial struct TextGenerationSettings
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public bool richText;
        public float scaleFactor;
        public float lineSpacing;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
        public TextAnchor textAnchor;
        public bool updateBounds;
    }

    /// <summary>Measures text plainly: each character half the font size wide, a tenth more in bold;
    /// rich-text tags take no room.</summary>
    public sealed partial class TextGenerator
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");

        public float GetPreferredWidth(string str, TextGenerationSettings settings) => Width(str, settings.fontSize, settings.fontStyle, settings.richText);

        internal static float Width(string str, int fontSize, FontStyle style, bool rich)
        {
            if (string.IsNullOrEmpty(str)) return 0f;
            if (rich) str = Tags.Replace(str, string.Empty);
            float per = fontSize * (style == FontStyle.Bold || style == FontStyle.BoldAndItalic ? 0.55f : 0.5f);
            return str.Length * per;
        }
    }

    public partial struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public partial class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed partial class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        /// <summary>
        /// Takes an array of any length. Unity reports an error when the count does not match width
        /// times height.
        /// </summary>
        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();
        /// <summary>
        /// Hands back the stored array itself, so writing to it changes the texture. Unity returns
        /// a fresh copy, and after Apply with makeNoLongerReadable it no longer gives the pixels
        /// back at all.
        /// </summary>
        public Color32[] GetPixels32() => _pixels;
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// Keeps only the texture and rect: the pivot and pixelsPerUnit are dropped, while a Unity
        /// sprite keeps both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect };
    }

    public static partial class Screen
    {
        /// <summary>
        /// Settable and fixed at 1920 by 1080 here. Unity's Screen.width and height are read-only
        /// and report the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static partial class Cursor
    {
        /// <summary>
        /// Starts false here; in Unity the cursor starts visible.
        /// </summary>
        public static bool visible { get; set; }
    }

    public static partial class GUIUtility
    {
        /// <summary>
        /// A plain string that starts empty, where Unity reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }
}
