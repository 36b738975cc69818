// Plain stand-in for the game's main object, camera, input buttons and log (Game, GameCamera,
// ZInput, ZLog, StaticPhysics), written from the plug-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static bool m_noMap;

    /// <summary>What the world's drops are multiplied by; the host may change it.</summary>
    public float m_resourceRate = 1f;

    /// <summary>How many times the player's profile was saved, for the host to read.</summary>
    public int m_profileSaves;

    private bool _shuttingDown;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsShuttingDown() => _shuttingDown;

    /// <summary>Leaves the world the way the game does: shutting down, the player's profile saved.</summary>
    public void Shutdown()
    {
        _shuttingDown = true;
        SavePlayerProfile(true);
    }

    /// <summary>Saves the local player's profile (there is no file: the save is counted).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerProfile(bool setLogoutPoint)
    {
        if (Player.m_localPlayer != null) m_profileSaves++;
    }

    public int ScaleDrops(GameObject drop, int amount) => Mathf.Max(0, Mathf.RoundToInt(amount * m_resourceRate));
}

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;

    // The camera goes with the local player, at their head, while it is enabled.
    private void LateUpdate()
    {
        if (Player.m_localPlayer != null) transform.position = Player.m_localPlayer.transform.position + Vector3.up * 1.8f;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

/// <summary>The game's named buttons: held by the host for one frame.</summary>
public static partial class ZInput
{
    private static readonly Dictionary<string, int> Held = new Dictionary<string, int>();

    public static Vector3 pointerPosition;

    /// <summary>The host holds a button down for the next frame.</summary>
    public static void Press(string button) => Held[button] = Time.frameCount + 1;

    public static bool GetButton(string name) => Held.TryGetValue(name, out int frame) && frame == Time.frameCount;
    public static bool GetButtonDown(string name) => GetButton(name);

    /// <summary>There is no gamepad in the stand-in.</summary>
    public static bool IsGamepadActive() => false;

    /// <summary>The classic controls are the only ones.</summary>
    public static bool IsNonClassicFunctionality() => false;
}

public partial class ZLog
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Log(object o) => Debug.Log(o);
}

public partial class StaticPhysics : MonoBehaviour { }
