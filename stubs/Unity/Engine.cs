// Plain stand-in for UnityEngine's camera, rendering, IMGUI and engine-side types (Camera,
// Renderer, LineRenderer, Material, Shader, Mesh, MeshFilter, GUI, GUIStyle, ColorUtility,
// ImageConversion, ScreenCapture, SystemInfo, Animator, yield instructions, Vector3Int, Vector4,
// UnityEngine.Rendering), written from the plug-in's calls. Nothing is drawn: these keep the
// values they are given, and the little maths they do (projection, colour to hex, PNG) is real.
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4 }
}

namespace UnityEngine
{
    /// <summary>A view into the world. Camera.main is the first enabled camera on a live object
    /// tagged "MainCamera", or null when the host has made none.</summary>
    public partial class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => Screen.height == 0 ? 1f : (float)Screen.width / Screen.height;

        public static Camera main
        {
            get
            {
                foreach (var camera in PlayerLoop.Live<Camera>(false))
                    if (camera.CompareTag("MainCamera")) return camera;
                return null;
            }
        }

        /// <summary>Pixels from the lower-left corner, and z the distance in front of the camera
        /// (negative behind it), by a perspective projection with the vertical field of view.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float half = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = local.z;
            float depth = Math.Abs(z) < 1e-6f ? 1e-6f : z;
            float x = pixelWidth * 0.5f + local.x / (depth * half * aspect) * pixelWidth * 0.5f;
            float y = pixelHeight * 0.5f + local.y / (depth * half) * pixelHeight * 0.5f;
            return new Vector3(x, y, z);
        }
    }

    public partial class Shader : Object
    {
        /// <summary>Engine shaders are there by name; nothing is compiled.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public partial class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
    }

    /// <summary>A mesh with no vertices: only its local bounds, which a MeshCollider is seen as.</summary>
    public partial class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>A renderer keeps one material; reading <c>material</c> makes no copy.</summary>
    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material material
        {
            get => sharedMaterial;
            set => sharedMaterial = value;
        }
    }

    public partial class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[2];

        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        /// <summary>Growing keeps the points there are; new ones start at zero.</summary>
        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index >= 0 && index < _positions.Length) _positions[index] = position;
        }

        public Vector3 GetPosition(int index) => _positions[index];
    }

    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public partial class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode { get; set; }
    }

    public partial class AsyncOperation : YieldInstruction
    {
        /// <summary>Work done at once: the operation is finished when it is handed back.</summary>
        public bool isDone => true;
    }

    /// <summary>Resumes the coroutine on the next frame.</summary>
    public sealed partial class WaitForEndOfFrame : YieldInstruction
    {
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _until;

        public WaitForSecondsRealtime(float time) => _until = Time.realtimeSinceStartup + time;

        public override bool keepWaiting => Time.realtimeSinceStartup < _until;
    }

    public partial struct Vector3Int : IEquatable<Vector3Int>
    {
        public int x;
        public int y;
        public int z;

        public Vector3Int(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3Int RoundToInt(Vector3 v) => new Vector3Int(Mathf.RoundToInt(v.x), Mathf.RoundToInt(v.y), Mathf.RoundToInt(v.z));
        public static bool operator ==(Vector3Int a, Vector3Int b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3Int a, Vector3Int b) => !(a == b);

        public bool Equals(Vector3Int other) => this == other;
        public override bool Equals(object obj) => obj is Vector3Int v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public partial struct Vector4 : IEquatable<Vector4>
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }


        public bool Equals(Vector4 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w);
        public override bool Equals(object obj) => obj is Vector4 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2}, {3:F2})", x, y, z, w);
    }

    // ---------------------------------------------------------------------- IMGUI

    public partial class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            richText = other.richText;
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
    }

    public partial class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
    }

    /// <summary>Immediate-mode drawing: there is no screen, so a call draws nothing.</summary>
    public static partial class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Box(Rect position, string text, GUIStyle style) { }
    }

    public static partial class ColorUtility
    {
        /// <summary>"RRGGBB" in upper-case hex, each channel clamped to 0..1 and rounded to a byte.</summary>
        public static string ToHtmlStringRGB(Color color) => Hex(color.r) + Hex(color.g) + Hex(color.b);

        private static string Hex(float channel) => ((int)Math.Round(Mathf.Clamp01(channel) * 255f)).ToString("X2", CultureInfo.InvariantCulture);
    }

    public static partial class ScreenCapture
    {
        /// <summary>Nothing is drawn, so the screen reads back blank at its size.</summary>
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
    }

    public static partial class ImageConversion
    {
        /// <summary>A real PNG (8-bit RGBA) of the texture's pixels; Unity's rows run bottom-up,
        /// a PNG's top-down.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var pixels = tex.GetPixels32() ?? new Color32[w * h];
            var raw = new byte[(w * 4 + 1) * h];
            int k = 0;
            for (int row = h - 1; row >= 0; row--)
            {
                raw[k++] = 0;
                for (int x = 0; x < w; x++)
                {
                    var p = pixels[row * w + x];
                    raw[k++] = p.r;
                    raw[k++] = p.g;
                    raw[k++] = p.b;
                    raw[k++] = p.a;
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new byte[13];
            BigEndian(header, 0, (uint)w);
            BigEndian(header, 4, (uint)h);
            header[8] = 8;
            header[9] = 6;
            Chunk(png, "IHDR", header);
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void Chunk(Stream to, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            to.Write(head, 0, 8);
            to.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFFu;
            for (int i = 4; i < 8; i++) crc = Crc(crc, head[i]);
            foreach (var b in data) crc = Crc(crc, b);
            var tail = new byte[4];
            BigEndian(tail, 0, crc ^ 0xFFFFFFFFu);
            to.Write(tail, 0, 4);
        }

        private static uint Crc(uint crc, byte b)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            return crc;
        }

        private static void BigEndian(byte[] to, int at, uint value)
        {
            to[at] = (byte)(value >> 24);
            to[at + 1] = (byte)(value >> 16);
            to[at + 2] = (byte)(value >> 8);
            to[at + 3] = (byte)value;
        }
    }

    public static partial class SystemInfo
    {
        /// <summary>No graphics device: the stand-in draws nothing. A host may set another.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
    }
}
