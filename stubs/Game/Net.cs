// Plain stand-in for the game's network layer (ZNet, ZNetPeer, ZNetView, ZNetScene), written
// from the plug-in's calls. One process is the server and the local player's client at once:
// there are no remote peers unless the host adds them.
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public Vector3 m_refPos;
    public string m_playerName = string.Empty;
    public bool m_ready = true;

    public bool IsReady() => m_ready;
    public Vector3 GetRefPos() => m_refPos;
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
    internal static bool Server = true;
    private double _start;

    private void Awake()
    {
        instance = this;
        _start = UnityEngine.Time.timeAsDouble;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The main menu says whether the game hosts or joins a server (the game's own has more to say).</summary>
    public static void SetServer(bool server) => Server = server;

    public bool IsServer() => Server;
    public bool IsDedicated() => false;
    public static long GetUID() => ZDOMan.GetSessionID();
    public List<ZNetPeer> GetPeers() => _peers;
    public List<ZNetPeer> GetConnectedPeers() => _peers;
    public ZNetPeer GetPeer(long uid) => _peers.Find(p => p.m_uid == uid);
    public int GetNrOfPlayers() => _peers.Count + (Player.m_localPlayer != null ? 1 : 0);
    public double GetTimeSeconds() => _start + UnityEngine.Time.timeAsDouble;
    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
}

public partial class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;

    private void Awake()
    {
        // A copy of a live object brings its original's ZDO along: it gets one of its own.
        if (m_zdo != null && ZNetScene.instance != null && ZNetScene.instance.FindInstance(m_zdo) is ZNetView other && other != this)
            m_zdo = null;
        if (m_zdo == null && ZDOMan.instance != null && ZNetScene.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void ResetZDO() => m_zdo = null;
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> _named = new Dictionary<int, GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The host adds the game's prefabs by name.</summary>
    public void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        _named[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (_named.TryGetValue(hash, out var prefab) && prefab != null) return prefab;
        foreach (var p in m_prefabs)
        {
            if (p != null && p.name.GetStableHashCode() == hash) return _named[hash] = p;
        }
        return null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var v) && v != null ? v : null;
    public GameObject FindInstance(ZDOID id) => FindInstance(ZDOMan.instance?.GetZDO(id))?.gameObject;
    public bool HaveInstance(ZDO zdo) => FindInstance(zdo) != null;
}

public static partial class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>The prefab's name: the object's name without the clone suffix.</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        if (cut >= 0) name = name.Substring(0, cut);
        return name.TrimEnd();
    }
}
