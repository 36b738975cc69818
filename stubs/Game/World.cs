// Plain stand-in for the game's world and its messages (ZoneSystem, MessageHud), written from
// the plug-in's calls. The world is cut into square zones of 64 m; the ground is flat at 0, well
// above the water.
using System;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;
    public float m_waterLevel = -30f;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize),
            Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * c_ZoneSize, 0f, zone.y * c_ZoneSize);
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }

    public static MessageHud instance;

    /// <summary>The last message shown, for the host to read back.</summary>
    public string Last { get; private set; } = string.Empty;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showAtTop = false, bool priority = false)
    {
        Last = text;
        System.Console.WriteLine("[" + type + "] " + text);
    }
}
