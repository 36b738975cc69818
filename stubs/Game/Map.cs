// Plain stand-in for the game's map (Minimap) and the uGUI RawImage its large map is drawn in,
// written from the plug-in's calls. Nothing is drawn: the map keeps its mode, its pins and what the
// player has explored, and converts between world, map and screen points for real. The whole map
// is m_textureSize texels of m_pixelSize metres, centred on the world's origin; the large map's
// image shows the part of it given by its uvRect.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    /// <summary>An image showing part of a texture (uvRect, in 0..1 of the texture).</summary>
    public partial class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }
}

public partial class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public partial class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public partial class LocationSpriteData
    {
        public string m_name;
        public Sprite m_icon;
    }

    public partial class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
    }

    public static Minimap instance;

    public MapMode m_mode = MapMode.None;
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;
    public float m_exploreRadius = 100f;
    public float m_removeRadius = 128f;

    /// <summary>The host gives the map's icons (placeholder art).</summary>
    public List<SpriteData> m_icons = new List<SpriteData>();
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();
    public readonly List<PinData> m_pins = new List<PinData>();

    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootLarge;

    private readonly HashSet<int> _explored = new HashSet<int>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        var image = new GameObject("map_large", typeof(RectTransform), typeof(RawImage));
        image.transform.SetParent(transform, false);
        var rect = image.GetComponent<RectTransform>();
        rect.sizeDelta = new Vector2(Screen.width, Screen.height);
        m_mapImageLarge = image.GetComponent<RawImage>();
        m_mapImageLarge.uvRect = new Rect(0.4f, 0.4f, 0.2f, 0.2f);
        var pins = new GameObject("pins_large", typeof(RectTransform));
        pins.transform.SetParent(image.transform, false);
        m_pinRootLarge = pins.GetComponent<RectTransform>();
        SetMapMode(MapMode.Small);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player != null) Explore(player.transform.position, m_exploreRadius);
        // The large map opens on where the player stands.
        if (Input.GetKeyDown(KeyCode.M))
        {
            if (m_mode != MapMode.Large && player != null) ShowPointOnMap(player.transform.position);
            else SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        }
        if (m_mode != MapMode.Large || InTextInput()) return;
        if (Input.GetMouseButtonDown(0)) OnMapLeftClick();
        if (Input.GetMouseButtonDown(1)) RemovePinUnderPointer();
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        if (m_mapImageLarge != null) m_mapImageLarge.gameObject.SetActive(mode == MapMode.Large);
    }

    /// <summary>Opens the large map centred on a point.</summary>
    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        WorldToMapPoint(point, out float mx, out float my);
        var uv = m_mapImageLarge.uvRect;
        m_mapImageLarge.uvRect = new Rect(mx - uv.width / 2f, my - uv.height / 2f, uv.width, uv.height);
    }

    // ------------------------------------------------------------------ points

    /// <summary>A world point as a point of the map texture (0..1 both ways).</summary>
    public void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        float size = m_textureSize * m_pixelSize;
        mx = p.x / size + 0.5f;
        my = p.z / size + 0.5f;
    }

    private Vector3 MapPointToWorld(float mx, float my)
    {
        float size = m_textureSize * m_pixelSize;
        return new Vector3((mx - 0.5f) * size, 0f, (my - 0.5f) * size);
    }

    /// <summary>A map point in the GUI pixels of an image showing the uv part of the map in a rect.</summary>
    public Vector2 MapPointToLocalGuiPos(float mx, float my, Rect uv, Rect rect)
    {
        float x = uv.width == 0f ? 0f : (mx - uv.xMin) / uv.width * rect.width;
        float y = uv.height == 0f ? 0f : (my - uv.yMin) / uv.height * rect.height;
        return new Vector2(x, y);
    }

    /// <summary>The world point under a screen point; the large map's image fills the screen.</summary>
    public Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        var uv = m_mapImageLarge.uvRect;
        var rect = m_mapImageLarge.rectTransform.rect;
        float mx = uv.xMin + (rect.width == 0f ? 0f : mousePos.x / rect.width) * uv.width;
        float my = uv.yMin + (rect.height == 0f ? 0f : mousePos.y / rect.height) * uv.height;
        return MapPointToWorld(mx, my);
    }

    // ------------------------------------------------------------------ fog

    /// <summary>Clears the fog in a circle around a point.</summary>
    private void Explore(Vector3 p, float radius)
    {
        WorldToMapPoint(p, out float mx, out float my);
        int cx = (int)(mx * m_textureSize), cy = (int)(my * m_textureSize);
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        for (int y = cy - r; y <= cy + r; y++)
        for (int x = cx - r; x <= cx + r; x++)
        {
            if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize) continue;
            var centre = MapPointToWorld((x + 0.5f) / m_textureSize, (y + 0.5f) / m_textureSize);
            if (Utils.DistanceXZ(centre, p) <= radius) _explored.Add(y * m_textureSize + x);
        }
    }

    public bool IsExplored(Vector3 worldPoint)
    {
        WorldToMapPoint(worldPoint, out float mx, out float my);
        int x = (int)(mx * m_textureSize), y = (int)(my * m_textureSize);
        return _explored.Contains(y * m_textureSize + x);
    }

    // ------------------------------------------------------------------ pins

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L,
        Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_name = name ?? string.Empty, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    private PinData PinUnderPointer()
    {
        var at = ScreenToWorldPoint(ZInput.pointerPosition);
        float reach = m_removeRadius * (m_mapImageLarge.uvRect.width * 2f);
        PinData best = null;
        float bestDistance = float.MaxValue;
        foreach (var pin in m_pins)
        {
            float d = Utils.DistanceXZ(pin.m_pos, at);
            if (d < reach && d < bestDistance)
            {
                best = pin;
                bestDistance = d;
            }
        }
        return best;
    }

    /// <summary>A click on the large map ticks the pin under the pointer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapLeftClick()
    {
        var pin = PinUnderPointer();
        if (pin != null) pin.m_checked = !pin.m_checked;
    }

    /// <summary>A double click on the large map puts a pin under the pointer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapDblClick()
    {
        AddPin(ScreenToWorldPoint(ZInput.pointerPosition), PinType.Icon0, string.Empty, true, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemovePinUnderPointer()
    {
        var pin = PinUnderPointer();
        if (pin != null) RemovePin(pin);
    }

    /// <summary>Whether the map's own text field (a pin's name) is being typed in; it has none here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InTextInput() => m_nameInput != null && m_nameInput.isFocused;

    private InputField m_nameInput;
}
