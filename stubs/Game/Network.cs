// Plain stand-in for the game's network layer, written from the plug-in's calls: RPCs (ZRpc,
// ZRoutedRpc, per-object RPCs on ZNetView), peers and their sync lists (ZNet, ZNetPeer,
// ZDOMan.ZDOPeer), sectors of the data layer, and ZNetScene building objects for the ZDOs of the
// active area. One process is the server and the local player's client at once: messages to the
// local peer (or to everybody) reach the registered handlers at once, messages to a peer that the
// host connected go down that peer's socket, and nothing goes over a real network.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

// The game is built publicized for the plug-in: it calls a few members that are not public in the
// game (ZoneSystem.PokeLocalZone) and finds them by reflection as non-public too.
[assembly: InternalsVisibleTo("Jalnolor")]

/// <summary>What the game's sync sends around: how far from a player objects are simulated, in zones.</summary>
public partial struct SimulationDistance
{
    public int NearSimulationDistance;

    public SimulationDistance(int nearSimulationDistance) => NearSimulationDistance = nearSimulationDistance;
}

/// <summary>One end of a connection.</summary>
public partial interface ISocket
{
    bool IsConnected();
    string GetHostName();
    void Send(ZPackage pkg);
    void Close();
}

/// <summary>
/// A connection inside the process, for the host (a test) that plays a remote peer: what one end
/// sends, the other end's ZRpc receives at once.
/// </summary>
public partial class LocalSocket : ISocket
{
    private readonly string _hostName;
    private LocalSocket _other;
    private bool _connected = true;

    internal ZRpc Rpc;

    public LocalSocket(string hostName) => _hostName = hostName ?? string.Empty;

    /// <summary>Two ends of one connection; each end names the machine at the other end.</summary>
    public static void Pair(string hostA, string hostB, out LocalSocket a, out LocalSocket b)
    {
        a = new LocalSocket(hostB);
        b = new LocalSocket(hostA);
        a._other = b;
        b._other = a;
    }

    public bool IsConnected() => _connected && _other != null && _other._connected;
    public string GetHostName() => _hostName;

    public void Send(ZPackage pkg)
    {
        if (!IsConnected()) return;
        _other.Rpc?.Receive(new ZPackage(pkg.GetArray()));
    }

    public void Close() => _connected = false;
}

/// <summary>RPCs over one connection: a method is called by name on the other end, its arguments packed.</summary>
public partial class ZRpc
{
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> _functions = new Dictionary<int, Action<ZRpc, ZPackage>>();
    private readonly ISocket _socket;

    public ZRpc(ISocket socket)
    {
        _socket = socket;
        if (socket is LocalSocket local) local.Rpc = this;
    }

    public ISocket GetSocket() => _socket;

    public void Register(string name, Action<ZRpc> f) =>
        _functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc);

    public void Register<T>(string name, Action<ZRpc, T> f) =>
        _functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, (T)Read(pkg, typeof(T)));

    public void Register<T, U>(string name, Action<ZRpc, T, U> f) =>
        _functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, (T)Read(pkg, typeof(T)), (U)Read(pkg, typeof(U)));

    public void Unregister(string name) => _functions.Remove(name.GetStableHashCode());

    /// <summary>Calls the method on the other end: the name's hash, then the arguments, go down the socket.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        if (_socket == null || !_socket.IsConnected()) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        Serialize(parameters, pkg);
        _socket.Send(pkg);
    }

    internal void Receive(ZPackage pkg)
    {
        int hash = pkg.ReadInt();
        if (_functions.TryGetValue(hash, out var f)) f(this, pkg);
    }

    // ------------------------------------------------------------------ packing

    // Arguments of a type the package cannot hold (a host object such as HitData) travel beside
    // the bytes, by number: they never leave the process.
    private static readonly Dictionary<int, object> Carried = new Dictionary<int, object>();
    private static int _nextCarried;

    internal static void Serialize(object[] parameters, ZPackage pkg)
    {
        foreach (var p in parameters ?? Array.Empty<object>()) Write(pkg, p);
    }

    internal static void Write(ZPackage pkg, object p)
    {
        switch (p)
        {
            case int v: pkg.Write(v); break;
            case uint v: pkg.Write(v); break;
            case long v: pkg.Write(v); break;
            case float v: pkg.Write(v); break;
            case double v: pkg.Write(v); break;
            case bool v: pkg.Write(v); break;
            case byte v: pkg.Write(v); break;
            case string v: pkg.Write(v); break;
            case byte[] v: pkg.Write(v); break;
            case ZPackage v: pkg.Write(v); break;
            case Vector3 v: pkg.Write(v); break;
            case Quaternion v: pkg.Write(v); break;
            case ZDOID v: pkg.Write(v); break;
            case List<string> v:
                pkg.Write(v.Count);
                foreach (var s in v) pkg.Write(s);
                break;
            default:
                int key = ++_nextCarried;
                Carried[key] = p;
                pkg.Write(key);
                break;
        }
    }

    internal static object Read(ZPackage pkg, Type type)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(byte)) return pkg.ReadByte();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(List<string>))
        {
            int n = pkg.ReadInt();
            var list = new List<string>(n);
            for (int i = 0; i < n; i++) list.Add(pkg.ReadString());
            return list;
        }
        int key = pkg.ReadInt();
        Carried.Remove(key, out var value);
        return value;
    }
}

/// <summary>
/// RPCs routed through the server to a peer (or to everybody), either to a method registered by
/// name or to a method of one object's ZNetView.
/// </summary>
public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;

    private readonly bool _server;
    private readonly Dictionary<int, Action<long, ZPackage>> _functions = new Dictionary<int, Action<long, ZPackage>>();
    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
    private long _nextMsgId;

    public ZRoutedRpc(bool server)
    {
        _server = server;
        instance = this;
        Jotunn.Managers.NetworkManager.Attach(this);
    }

    /// <summary>A routed call as it travels: who sent it, to whom, to which object and method.</summary>
    public partial class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    private static long Self => ZDOMan.GetSessionID();

    public long GetServerPeerID()
    {
        if (_server) return Self;
        return _peers.Count > 0 ? _peers[0].m_uid : 0L;
    }

    public void AddPeer(ZNetPeer peer)
    {
        if (_peers.Contains(peer)) return;
        _peers.Add(peer);
        peer.m_rpc?.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    public void RemovePeer(ZNetPeer peer)
    {
        _peers.Remove(peer);
        peer.m_rpc?.Unregister("RoutedRPC");
    }

    public void Register(string name, Action<long> f) =>
        _functions[name.GetStableHashCode()] = (sender, pkg) => f(sender);

    public void Register<T>(string name, Action<long, T> f) =>
        _functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, (T)ZRpc.Read(pkg, typeof(T)));

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        _functions[name.GetStableHashCode()] = (sender, pkg) =>
            f(sender, (T)ZRpc.Read(pkg, typeof(T)), (U)ZRpc.Read(pkg, typeof(U)));

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        _functions[name.GetStableHashCode()] = (sender, pkg) =>
            f(sender, (T)ZRpc.Read(pkg, typeof(T)), (U)ZRpc.Read(pkg, typeof(U)), (V)ZRpc.Read(pkg, typeof(V)));

    /// <summary>Calls a method registered by name, on the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>Calls a method on a peer (Everybody: on every peer, this one too), on one object or by name.</summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = Self + ++_nextMsgId,
            m_senderPeerID = Self,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode(),
        };
        ZRpc.Serialize(parameters, data.m_parameters);
        Route(data, null);
    }

    /// <summary>A routed call that came in over a peer's connection.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        Route(data, rpc);
    }

    // The server hands a call on to its target peer (or to every peer but the one it came from);
    // a client sends its own calls to the server. The call runs here when it is meant for here.
    private void Route(RoutedRPCData data, ZRpc from)
    {
        long target = data.m_targetPeerID;
        if (target != Self)
        {
            foreach (var peer in _peers.ToList())
            {
                if (peer.m_rpc == null || peer.m_rpc == from || !peer.IsReady()) continue;
                bool onward = _server ? target == Everybody || target == peer.m_uid : from == null;
                if (!onward) continue;
                var pkg = new ZPackage();
                data.Serialize(pkg);
                peer.m_rpc.Invoke("RoutedRPC", pkg);
            }
        }
        if (target == Everybody || target == Self) HandleRoutedRPC(data);
    }

    private void HandleRoutedRPC(RoutedRPCData data)
    {
        var args = new ZPackage(data.m_parameters.GetArray());
        if (data.m_targetZDO.IsNone())
        {
            if (_functions.TryGetValue(data.m_methodHash, out var f)) f(data.m_senderPeerID, args);
            return;
        }
        var target = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(data.m_targetZDO) : null;
        var view = target != null ? target.GetComponent<ZNetView>() : null;
        if (view != null) view.HandleRoutedRPC(data.m_methodHash, data.m_senderPeerID, args);
    }
}

public partial class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;

    public ZNetPeer() { }

    /// <summary>A peer on a connection; the host names it and gives its uid.</summary>
    public ZNetPeer(ISocket socket, long uid, string playerName)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_uid = uid;
        m_playerName = playerName ?? string.Empty;
    }
}

public partial class ZNet
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected }

    /// <summary>A player in the world as the player list shows them.</summary>
    public partial struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    public static ConnectionStatus m_connectionStatus = ConnectionStatus.None;

    /// <summary>The world being played; the host sets it as the world starts.</summary>
    public static World World { get; set; }

    /// <summary>Host names of the server's admins.</summary>
    public readonly List<string> m_adminList = new List<string>();

    /// <summary>When the world was last saved, in game seconds (-1 never).</summary>
    public double LastSave { get; private set; } = -1d;

    private void Update() => ZDOMan.instance?.Update(UnityEngine.Time.deltaTime);

    public World GetWorld() => World;

    public DateTime GetTime() => new DateTime((long)(GetTimeSeconds() * TimeSpan.TicksPerSecond));

    public SimulationDistance GetSyncedSimulationDistance() => new SimulationDistance(ZoneSystem.ActiveArea);

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    public ZNetPeer GetServerPeer() => IsServer() ? null : _peers.FirstOrDefault();

    /// <summary>The local player and every connected player, with their characters.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        var local = Player.m_localPlayer;
        if (local != null)
        {
            var view = local.GetComponent<ZNetView>();
            list.Add(new PlayerInfo
            {
                m_name = local.GetPlayerName(),
                m_characterID = view != null && view.GetZDO() != null ? view.GetZDO().m_uid : ZDOID.None,
            });
        }
        foreach (var peer in _peers)
            if (peer.IsReady()) list.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_characterID });
        return list;
    }

    /// <summary>The ZDOs of every player's character.</summary>
    public List<ZDO> GetAllCharacterZDOS()
    {
        var list = new List<ZDO>();
        if (ZDOMan.instance == null) return list;
        foreach (var info in GetPlayerList())
        {
            var zdo = ZDOMan.instance.GetZDO(info.m_characterID);
            if (zdo != null) list.Add(zdo);
        }
        return list;
    }

    /// <summary>A peer has connected: it joins the peers, the routed RPCs and the sync.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        if (!_peers.Contains(peer)) _peers.Add(peer);
        ZRoutedRpc.instance?.AddPeer(peer);
        ZDOMan.instance?.AddPeer(peer);
        if (IsServer()) m_connectionStatus = ConnectionStatus.Connected;
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (peer == null) return;
        _peers.Remove(peer);
        ZRoutedRpc.instance?.RemovePeer(peer);
        ZDOMan.instance?.RemovePeer(peer);
        peer.m_socket?.Close();
    }

    /// <summary>The world is saved: the stand-in keeps its data in memory and notes the time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        LastSave = GetTimeSeconds();
        System.Console.WriteLine("World saved");
    }
}

public partial class ZDOMan
{
    /// <summary>A peer as the sync sees it: which ZDOs it was sent, and when.</summary>
    public partial class ZDOPeer
    {
        public ZNetPeer m_peer;
        public readonly Dictionary<ZDOID, PeerZDOInfo> m_zdos = new Dictionary<ZDOID, PeerZDOInfo>();

        public partial class PeerZDOInfo
        {
            public uint m_dataRevision;
            public float m_syncTime;

            public PeerZDOInfo(uint dataRevision, float syncTime)
            {
                m_dataRevision = dataRevision;
                m_syncTime = syncTime;
            }
        }

        public bool ShouldSend(ZDO zdo) =>
            !m_zdos.TryGetValue(zdo.m_uid, out var info) || zdo.DataRevision > info.m_dataRevision;
    }

    private const float SendInterval = 0.05f;
    private const float ReleaseInterval = 2f;
    private const int SendPerPass = 10;

    private readonly List<ZDOPeer> _zdoPeers = new List<ZDOPeer>();
    private readonly Dictionary<Vector2s, List<ZDO>> _sectors = new Dictionary<Vector2s, List<ZDO>>();
    private readonly Dictionary<ZDO, Vector2s> _sectorOf = new Dictionary<ZDO, Vector2s>();
    private readonly HashSet<ZDOID> _clientChanged = new HashSet<ZDOID>();
    private readonly List<ZDO> _tempNear = new List<ZDO>();
    private readonly List<ZDO> _tempDistant = new List<ZDO>();
    private int _sectorsFrame = -1;
    private float _sendTimer;
    private float _releaseTimer;

    public void AddPeer(ZNetPeer netPeer)
    {
        if (_zdoPeers.Any(p => p.m_peer == netPeer)) return;
        _zdoPeers.Add(new ZDOPeer { m_peer = netPeer });
    }

    public void RemovePeer(ZNetPeer netPeer) => _zdoPeers.RemoveAll(p => p.m_peer == netPeer);

    /// <summary>One step of the data layer: send to the peers, and now and then sort out who owns what.</summary>
    public void Update(float dt)
    {
        _sendTimer += dt;
        if (_sendTimer >= SendInterval)
        {
            _sendTimer = 0f;
            foreach (var peer in _zdoPeers.ToList()) SendZDOs(peer);
            // A client's changes go out with the pass; the peers here are sent what changed anyway.
            _clientChanged.Clear();
        }
        ReleaseZDOS(dt);
    }

    private void SendZDOs(ZDOPeer peer)
    {
        if (peer.m_peer == null || !peer.m_peer.IsReady()) return;
        var toSync = new List<ZDO>();
        CreateSyncList(peer, toSync);
        // Nothing goes over a wire: what is sent is what the peer is noted to hold.
        foreach (var zdo in toSync.Take(SendPerPass))
            peer.m_zdos[zdo.m_uid] = new ZDOPeer.PeerZDOInfo(zdo.DataRevision, UnityEngine.Time.time);
    }

    /// <summary>What a peer should be sent now: the changed ZDOs of its area, nearest and longest-waiting first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateSyncList(ZDOPeer peer, List<ZDO> toSync)
    {
        var refPos = peer.m_peer.GetRefPos();
        var zone = ZoneSystem.GetZone(refPos);
        _tempNear.Clear();
        _tempDistant.Clear();
        FindSectorObjects(zone, new SimulationDistance(ZoneSystem.ActiveArea), _tempNear, _tempDistant);
        foreach (var zdo in _tempNear)
            if (zdo != null && zdo.IsValid() && peer.ShouldSend(zdo)) toSync.Add(zdo);
        ServerSortSendZDOS(toSync, refPos, peer);
        foreach (var zdo in _tempDistant)
            if (zdo != null && zdo.IsValid() && peer.ShouldSend(zdo)) toSync.Add(zdo);
    }

    /// <summary>Sorts by distance to the peer less 1.5 m for every second since the object was last sent.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerSortSendZDOS(List<ZDO> objects, Vector3 refPos, ZDOPeer peer)
    {
        float now = UnityEngine.Time.time;
        foreach (var zdo in objects)
        {
            float waited = peer.m_zdos.TryGetValue(zdo.m_uid, out var info) ? Mathf.Clamp(now - info.m_syncTime, 0f, 100f) : 100f;
            zdo.m_tempSortValue = Vector3.Distance(zdo.GetPosition(), refPos) - waited * 1.5f;
        }
        objects.Sort(ServerSendCompare);
    }

    public static int ServerSendCompare(ZDO x, ZDO y) => x.m_tempSortValue.CompareTo(y.m_tempSortValue);

    // ------------------------------------------------------------------ sectors

    /// <summary>A ZDO has come into a sector (made there, or moved across a zone border).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToSector(ZDO zdo, Vector2s sector)
    {
        if (_sectorOf.TryGetValue(zdo, out var was))
        {
            if (was == sector) return;
            if (_sectors.TryGetValue(was, out var old)) old.Remove(zdo);
        }
        _sectorOf[zdo] = sector;
        if (!_sectors.TryGetValue(sector, out var list)) _sectors[sector] = list = new List<ZDO>();
        list.Add(zdo);
    }

    // The sectors follow the ZDOs: once a frame, new, moved and destroyed ones are put right.
    private void RefreshSectors()
    {
        if (_sectorsFrame == UnityEngine.Time.frameCount) return;
        _sectorsFrame = UnityEngine.Time.frameCount;
        foreach (var gone in _sectorOf.Keys.Where(z => !z.IsValid()).ToList())
        {
            if (_sectors.TryGetValue(_sectorOf[gone], out var list)) list.Remove(gone);
            _sectorOf.Remove(gone);
        }
        foreach (var zdo in All.ToList())
        {
            var sector = ZoneSystem.GetZone(zdo.GetPosition());
            if (!_sectorOf.TryGetValue(zdo, out var was) || was != sector) AddToSector(zdo, sector);
        }
    }

    /// <summary>The ZDOs of one sector, each sector once per visited set.</summary>
    public void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited)
    {
        RefreshSectors();
        if (visited != null && !visited.Add(new ZoneSystem.SectorIndex(sector))) return;
        if (_sectors.TryGetValue(sector, out var list)) objects.AddRange(list.Where(z => z.IsValid()));
    }

    /// <summary>The ZDOs near a sector (the simulated area) and those in the ring just beyond it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindSectorObjects(Vector2s sector, SimulationDistance simulationDistance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        int near = simulationDistance.NearSimulationDistance;
        int far = near + ZoneSystem.ActiveDistantArea;
        var visited = new HashSet<ZoneSystem.SectorIndex>();
        for (int r = 0; r <= far; r++)
        {
            var into = r <= near ? sectorObjects : distantSectorObjects;
            if (into == null) continue;
            for (int y = sector.y - r; y <= sector.y + r; y++)
            for (int x = sector.x - r; x <= sector.x + r; x++)
            {
                if (Math.Max(Math.Abs(x - sector.x), Math.Abs(y - sector.y)) != r) continue;
                FindObjects(new Vector2s(x, y), into, visited);
            }
        }
    }

    // ------------------------------------------------------------------ ownership

    /// <summary>Now and then: each player takes the unowned objects around them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseZDOS(float dt)
    {
        _releaseTimer += dt;
        if (_releaseTimer < ReleaseInterval) return;
        _releaseTimer = 0f;
        if (ZNet.instance == null) return;
        ReleaseNearbyZDOS(ZNet.instance.GetReferencePosition(), GetSessionID());
        foreach (var peer in _zdoPeers.ToList())
            if (peer.m_peer != null && peer.m_peer.IsReady()) ReleaseNearbyZDOS(peer.m_peer.GetRefPos(), peer.m_peer.m_uid);
    }

    /// <summary>Around a player: what they own outside their area is let go, what nobody present owns is theirs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        var zone = ZoneSystem.GetZone(refPosition);
        _tempNear.Clear();
        FindSectorObjects(zone, new SimulationDistance(ZoneSystem.ActiveArea), _tempNear, null);
        foreach (var zdo in _tempNear.ToList())
        {
            if (zdo == null || !zdo.IsValid() || !zdo.Persistent) continue;
            if (zdo.GetOwner() == uid)
            {
                if (!ZNetScene.InActiveArea(zdo.GetPosition(), zone)) zdo.SetOwner(0L);
            }
            else if (!zdo.HasOwner() || !Present(zdo.GetOwner()))
            {
                zdo.SetOwner(uid);
            }
        }
    }

    private bool Present(long uid) =>
        uid == GetSessionID() || _zdoPeers.Any(p => p.m_peer != null && p.m_peer.m_uid == uid);

    /// <summary>A ZDO was changed here and should go out to the others.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClientChanged(ZDOID id) => _clientChanged.Add(id);
}

public partial class ZNetView
{
    public const long Everybody = 0L;

    private Dictionary<int, Action<long, ZPackage>> _functions;
    private ZNetView _functionsOf;

    // Each object has its own methods: a copy made from a prefab starts with none.
    private Dictionary<int, Action<long, ZPackage>> Functions
    {
        get
        {
            if (_functions == null || !ReferenceEquals(_functionsOf, this))
            {
                _functions = new Dictionary<int, Action<long, ZPackage>>();
                _functionsOf = this;
            }
            return _functions;
        }
    }

    public void Register(string name, Action<long> f) =>
        Functions[name.GetStableHashCode()] = (sender, pkg) => f(sender);

    public void Register<T>(string name, Action<long, T> f) =>
        Functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, (T)ZRpc.Read(pkg, typeof(T)));

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        Functions[name.GetStableHashCode()] = (sender, pkg) =>
            f(sender, (T)ZRpc.Read(pkg, typeof(T)), (U)ZRpc.Read(pkg, typeof(U)));

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        Functions[name.GetStableHashCode()] = (sender, pkg) =>
            f(sender, (T)ZRpc.Read(pkg, typeof(T)), (U)ZRpc.Read(pkg, typeof(U)), (V)ZRpc.Read(pkg, typeof(V)));

    public void Unregister(string name) => Functions.Remove(name.GetStableHashCode());

    /// <summary>Calls a method of this object on its owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    /// <summary>Calls a method of this object on a peer (Everybody: on every peer, this one too).</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
            return;
        }
        // Without routing there is only this peer.
        if (targetID != Everybody && targetID != ZDOMan.GetSessionID()) return;
        var pkg = new ZPackage();
        ZRpc.Serialize(parameters, pkg);
        HandleRoutedRPC(method.GetStableHashCode(), ZDOMan.GetSessionID(), new ZPackage(pkg.GetArray()));
    }

    private bool _placed;
    private Vector3 _placedAt;
    private Quaternion _placedRot;

    // An object that moves carries its ZDO along (as the game's transform sync does for its owner);
    // a ZDO moved by hand leaves a still object where it stands.
    private void LateUpdate() => SyncToZDO();

    internal void SyncToZDO()
    {
        if (!IsOwner()) return;
        var t = transform;
        if (_placed && t.position == _placedAt && t.rotation == _placedRot) return;
        _placed = true;
        _placedAt = t.position;
        _placedRot = t.rotation;
        m_zdo.SetPosition(_placedAt);
        m_zdo.SetRotation(_placedRot);
    }

    internal void HandleRoutedRPC(int methodHash, long sender, ZPackage args)
    {
        if (Functions.TryGetValue(methodHash, out var f)) f(sender, args);
    }
}

public partial class ZNetScene
{
    /// <summary>The live object of each ZDO that has one here.</summary>
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private readonly List<ZDO> _near = new List<ZDO>();
    private readonly List<ZDO> _distant = new List<ZDO>();
    private GameObject _spawnHolder;

    private void Update()
    {
        if (ZNet.instance != null && ZDOMan.instance != null) CreateDestroyObjects();
    }

    /// <summary>
    /// Builds objects for the ZDOs of the area around the player that have none, and takes away
    /// the objects whose ZDOs are gone or no longer listed (their ZDOs stay).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateDestroyObjects()
    {
        var views = PlayerLoop.Live<ZNetView>(false).ToList();
        foreach (var view in views) view.SyncToZDO();
        var zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        _near.Clear();
        _distant.Clear();
        ZDOMan.instance.FindSectorObjects(zone, ZNet.instance.GetSyncedSimulationDistance(), _near, _distant);
        foreach (var zdo in _near)
            if (zdo != null && zdo.IsValid() && FindInstance(zdo) == null) CreateObject(zdo);
        RemoveObjects(new HashSet<ZDO>(_near.Concat(_distant)), views);
    }

    private void RemoveObjects(HashSet<ZDO> listed, List<ZNetView> views)
    {
        foreach (var gone in m_instances.Where(p => p.Value == null).Select(p => p.Key).ToList()) m_instances.Remove(gone);
        var prefabs = new HashSet<GameObject>(m_prefabs);
        foreach (var view in views)
        {
            var zdo = view.GetZDO();
            if (zdo == null || view.Destroyed || prefabs.Contains(view.gameObject)) continue;
            bool unload = !zdo.IsValid();
            // Unloaded only when the object can be built again from its prefab; the local player stays.
            if (!unload && !listed.Contains(zdo) && GetPrefab(zdo.GetPrefab()) != null
                && (Player.m_localPlayer == null || view.gameObject != Player.m_localPlayer.gameObject))
                unload = true;
            if (!unload)
            {
                m_instances[zdo] = view;
                continue;
            }
            Forget(zdo);
            view.ResetZDO();
            UnityEngine.Object.Destroy(view.gameObject);
        }
    }

    private void Forget(ZDO zdo)
    {
        RemoveInstance(zdo);
        m_instances.Remove(zdo);
    }

    /// <summary>An object for a ZDO of a known prefab, where and as the ZDO says, tied to it.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        if (_spawnHolder == null)
        {
            _spawnHolder = new GameObject("_ZNetSceneSpawn");
            _spawnHolder.SetActive(false);
        }
        // Made under an inactive holder so that its ZNetView wakes with the ZDO already set.
        var go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation(), _spawnHolder.transform);
        var view = go.GetComponent<ZNetView>();
        if (view != null)
        {
            view.m_zdo = zdo;
            AddInstance(zdo, view);
            m_instances[zdo] = view;
        }
        go.transform.SetParent(null, true);
        if (!go.activeSelf) go.SetActive(true);
        return go;
    }

    /// <summary>Takes an object out of the world for good: its ZDO goes too.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            var zdo = view.GetZDO();
            view.ResetZDO();
            Forget(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Whether a point lies in the active area (the simulated zones) around a centre zone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InActiveArea(Vector3 point, Vector2s centerZone)
    {
        var zone = ZoneSystem.GetZone(point);
        return Math.Abs(zone.x - centerZone.x) <= ZoneSystem.ActiveArea && Math.Abs(zone.y - centerZone.y) <= ZoneSystem.ActiveArea;
    }
}

public partial class MessageHud
{
    private ZRoutedRpc _routed;

    // Registers with the routed RPCs of the world now running (the game does so as it starts).
    private void Update()
    {
        if (ZRoutedRpc.instance == null || _routed == ZRoutedRpc.instance) return;
        _routed = ZRoutedRpc.instance;
        _routed.Register<int, string>("ShowMessage", RPC_ShowMessage);
    }

    /// <summary>A message sent from another peer (or the server) for this player's screen.</summary>
    public void RPC_ShowMessage(long sender, int type, string text) => ShowMessage((MessageType)type, text);
}
