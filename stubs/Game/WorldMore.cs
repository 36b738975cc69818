// Plain stand-in for the game's world (ZoneSystem's zones, locations and keys, Heightmap,
// WorldGenerator, World, EnvMan) and a few small game types (ZDOVars, Utils, Chat,
// FejdStartup, FileHelpers, Splatform), written from the plug-in's calls. The world is one flat
// ground at height 0 of one biome (WorldGenerator.m_biome, the host may set it); zones load around
// the player, each with a flat heightmap tile; time of day runs from the network time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The game's names of the keyed values it keeps in ZDOs, as hashes.</summary>
public static partial class ZDOVars
{
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
    public static readonly int s_skinColor = "SkinColor".GetStableHashCode();
    public static readonly int s_hairColor = "HairColor".GetStableHashCode();
    public static readonly int s_hairItem = "HairItem".GetStableHashCode();
    public static readonly int s_beardItem = "BeardItem".GetStableHashCode();
    public static readonly int s_noHair = "NoHair".GetStableHashCode();
    public static readonly int s_noBeard = "NoBeard".GetStableHashCode();
    public static readonly int s_helmetItem = "HelmetItem".GetStableHashCode();
    public static readonly int s_chestItem = "ChestItem".GetStableHashCode();
    public static readonly int s_legItem = "LegItem".GetStableHashCode();
    public static readonly int s_shoulderItem = "ShoulderItem".GetStableHashCode();
    public static readonly int s_shoulderItemVariant = "ShoulderItemVariant".GetStableHashCode();
    public static readonly int s_utilityItem = "UtilityItem".GetStableHashCode();
    public static readonly int s_leftItem = "LeftItem".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
}

/// <summary>A world as saved: the host makes it as the world starts.</summary>
public partial class World
{
    public long m_uid;
    public int m_seed;
    public int m_worldGenVersion;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
}

public static partial class FileHelpers
{
    public enum FileSource { Local, Cloud }

    // No cloud storage is offered where the stand-in runs.
    private static bool s_cloudStorage;

    public static bool CloudStorageSupported
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => s_cloudStorage;
    }
}

namespace Splatform
{
    /// <summary>Who wrote something, on the player's platform; none here.</summary>
    public partial struct PlatformUserID { }
}

/// <summary>The shape of the world: flat ground at 0 of one biome.</summary>
public partial class WorldGenerator
{
    public static WorldGenerator instance;

    private readonly World _world;

    /// <summary>The biome of the whole ground; the host may set another.</summary>
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;

    public WorldGenerator(World world)
    {
        _world = world;
        instance = this;
    }

    public int GetSeed() => _world != null ? _world.m_seed : 0;

    public float GetHeight(float wx, float wy) => 0f;

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => m_biome;

    /// <summary>One biome has no edges: every point lies in the middle of it.</summary>
    public Heightmap.BiomeArea GetBiomeArea(Vector3 point) => Heightmap.BiomeArea.Median;

    public static bool IsAshlands(float x, float y) => instance != null && instance.GetBiome(x, y) == Heightmap.Biome.AshLands;
}

/// <summary>The ground of one loaded zone: a flat square tile at its height.</summary>
public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }

    public enum BiomeArea { Edge = 1, Median = 2 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;
    public bool m_isDistantLod;

    public bool IsDistantLod => m_isDistantLod;

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (var map in s_heightmaps)
            if (map != null && !map.m_isDistantLod && map.isActiveAndEnabled && map.IsPointInside(point)) return map;
        return null;
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (var map in s_heightmaps)
            if (map != null && map.isActiveAndEnabled && map.IsPointInside(point, radius)) heightmaps.Add(map);
    }

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        var c = transform.position;
        return point.x + radius >= c.x - half && point.x - radius <= c.x + half
            && point.z + radius >= c.z - half && point.z - radius <= c.z + half;
    }

    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = transform.position.y;
        return IsPointInside(worldPos);
    }

    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) =>
        WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point.x, point.z, oceanLevel, waterAlwaysOcean) : Biome.None;

    /// <summary>Lava is paint on the ground; the stand-in's ground is not painted.</summary>
    public bool IsLava(Vector3 worldPos, float lavaValue = 0.6f) => false;
}

/// <summary>A building left in the world (a location); the plug-in sets what it allows.</summary>
public partial class Location : MonoBehaviour
{
    public bool m_noBuild;
    public bool m_clearArea;
    public string m_discoverLabel = string.Empty;
}

public partial class ZoneSystem
{
    /// <summary>The zones around a player that are loaded and simulated, in rings.</summary>
    internal const int ActiveArea = 2;
    /// <summary>The rings beyond those whose objects are listed as distant.</summary>
    internal const int ActiveDistantArea = 1;
    private const float ZoneTTL = 4f;

    /// <summary>A loaded zone: its ground, and how long since it was last needed.</summary>
    public partial class ZoneData
    {
        public GameObject m_root;
        public float m_ttl;
    }

    /// <summary>A kind of location the world can hold (registered through Jotunn's ZoneManager).</summary>
    public partial class ZoneLocation
    {
        public string m_prefabName;
        internal GameObject Prefab;
    }

    /// <summary>A location reserved in a zone, placed once its zone loads.</summary>
    public partial struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    /// <summary>One sector of the data layer, for the set of those already walked.</summary>
    public readonly partial struct SectorIndex : IEquatable<SectorIndex>
    {
        private readonly int _x;
        private readonly int _y;

        internal SectorIndex(Vector2s sector)
        {
            _x = sector.x;
            _y = sector.y;
        }

        public bool Equals(SectorIndex other) => _x == other._x && _y == other._y;
        public override bool Equals(object obj) => obj is SectorIndex other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(_x, _y);
    }

    /// <summary>Vegetation the world places in a biome; the host lists it.</summary>
    public partial class ZoneVegetation
    {
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public bool m_enable = true;
    }

    public readonly Dictionary<Vector2s, ZoneData> m_zones = new Dictionary<Vector2s, ZoneData>();
    public readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();

    /// <summary>The prefab that runs a zone's spawning; the host may give one.</summary>
    public GameObject m_zoneCtrlPrefab;

    internal readonly List<ZoneLocation> Locations = new List<ZoneLocation>();
    private readonly Dictionary<string, string> _globalKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    private void Update()
    {
        if (ZNet.instance == null) return;
        foreach (var zone in m_zones.Values) zone.m_ttl += UnityEngine.Time.deltaTime;
        CreateLocalZones(ZNet.instance.GetReferencePosition());
        foreach (var old in m_zones.Where(z => z.Value.m_ttl > ZoneTTL).ToList())
        {
            if (old.Value.m_root != null) UnityEngine.Object.Destroy(old.Value.m_root);
            m_zones.Remove(old.Key);
        }
    }

    /// <summary>Keeps the zones around the player loaded; true when a zone was made (one a call).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CreateLocalZones(Vector3 playerPos)
    {
        var centre = GetZone(playerPos);
        bool created = false;
        for (int r = 0; r <= ActiveArea; r++)
        for (int y = centre.y - r; y <= centre.y + r; y++)
        for (int x = centre.x - r; x <= centre.x + r; x++)
        {
            if (Math.Max(Math.Abs(x - centre.x), Math.Abs(y - centre.y)) != r) continue;
            var zone = new Vector2s(x, y);
            if (m_zones.ContainsKey(zone)) PokeLocalZone(zone);
            else if (!created) created = PokeLocalZone(zone);
        }
        return created;
    }

    /// <summary>A zone is needed: a loaded one is kept, a missing one is made. True when made.</summary>
    internal bool PokeLocalZone(Vector2s zoneID)
    {
        if (m_zones.TryGetValue(zoneID, out var data))
        {
            data.m_ttl = 0f;
            return false;
        }
        var pos = GetZonePos(zoneID);
        pos.y = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(pos.x, pos.z) : 0f;
        var root = new GameObject("Zone " + zoneID, typeof(Heightmap));
        root.transform.position = pos;
        root.GetComponent<Heightmap>().m_width = (int)c_ZoneSize;
        // The ground is solid: the zone's terrain, a flat slab whose top is the surface.
        var ground = new GameObject("Terrain", typeof(TerrainCollider));
        ground.layer = LayerMask.NameToLayer("terrain");
        ground.transform.SetParent(root.transform, false);
        ground.transform.position = pos + new Vector3(-c_ZoneSize / 2f, -1f, -c_ZoneSize / 2f);
        ground.GetComponent<TerrainCollider>().terrainData = new TerrainData { size = new Vector3(c_ZoneSize, 1f, c_ZoneSize) };
        m_zones[zoneID] = new ZoneData { m_root = root };
        if (m_locationInstances.TryGetValue(zoneID, out var location) && !location.m_placed) PlaceLocation(zoneID, location);
        return true;
    }

    public bool IsZoneLoaded(Vector2s zoneID) => m_zones.ContainsKey(zoneID);
    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        var map = Heightmap.FindHeightmap(p);
        if (map != null) return map.GetWorldHeight(p, out height);
        height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
        return true;
    }

    public float GetGroundHeight(Vector3 p)
    {
        GetGroundHeight(p, out float height);
        return height;
    }

    /// <summary>The top of what is solid under a point: the ground, or something standing on it.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        float ground = GetGroundHeight(p);
        height = ground;
        var from = new Vector3(p.x, p.y + heightMargin, p.z);
        float reach = from.y - ground;
        if (reach > 0f)
        {
            foreach (var hit in Physics.RaycastAll(from, Vector3.down, reach))
            {
                if (hit.collider == null || hit.collider.isTrigger || hit.collider.attachedRigidbody != null) continue;
                height = Mathf.Max(ground, hit.point.y);
                break;
            }
        }
        return true;
    }

    /// <summary>Whether something is built on the ground at a point.</summary>
    public bool IsBlocked(Vector3 p)
    {
        var from = new Vector3(p.x, p.y + 2000f, p.z);
        foreach (var hit in Physics.RaycastAll(from, Vector3.down, 10000f))
            if (hit.collider != null && hit.collider.GetComponentInParent<Piece>() != null) return true;
        return false;
    }

    // ------------------------------------------------------------------ global keys

    /// <summary>Sets a key for the whole world; "name value" gives the key a value.</summary>
    public void SetGlobalKey(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        name = name.Trim();
        int space = name.IndexOf(' ');
        if (space < 0) _globalKeys[name] = string.Empty;
        else _globalKeys[name.Substring(0, space)] = name.Substring(space + 1).Trim();
    }

    public bool GetGlobalKey(string name) => !string.IsNullOrEmpty(name) && _globalKeys.ContainsKey(name.Trim());

    public bool GetGlobalKey(string name, out string value) => _globalKeys.TryGetValue(name ?? string.Empty, out value);

    // ------------------------------------------------------------------ locations

    public List<LocationInstance> GetLocationList() => m_locationInstances.Values.ToList();

    public void FindLocations(string name, ref List<LocationInstance> locations)
    {
        foreach (var instance in m_locationInstances.Values)
            if (instance.m_location != null && instance.m_location.m_prefabName == name) locations.Add(instance);
    }

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default;
        float best = float.MaxValue;
        foreach (var instance in m_locationInstances.Values)
        {
            if (instance.m_location == null || instance.m_location.m_prefabName != name) continue;
            float d = Vector3.Distance(instance.m_position, point);
            if (d >= best) continue;
            best = d;
            closest = instance;
        }
        return best < float.MaxValue;
    }

    /// <summary>A zone takes a new location while it holds none.</summary>
    public bool CanSpawnLocationMidGame(Vector3 point) => !m_locationInstances.ContainsKey(GetZone(point));

    /// <summary>
    /// Reserves a location of a known kind at a point (on the server): the reservation is placed
    /// when its zone loads, at once if it is loaded.
    /// </summary>
    public bool SpawnLocationMidGame(string name, Vector3 point, out Vector3 position)
    {
        position = point;
        var location = Locations.FirstOrDefault(l => l.m_prefabName == name);
        if (location == null || ZNet.instance == null || !ZNet.instance.IsServer() || !CanSpawnLocationMidGame(point)) return false;
        position.y = GetGroundHeight(point);
        var zone = GetZone(point);
        var instance = new LocationInstance { m_location = location, m_position = position };
        m_locationInstances[zone] = instance;
        if (IsZoneLoaded(zone)) PlaceLocation(zone, instance);
        return true;
    }

    // The location's objects are built where it stands, each as a networked object of its own.
    private void PlaceLocation(Vector2s zone, LocationInstance instance)
    {
        var prefab = instance.m_location.Prefab;
        if (prefab != null)
        {
            foreach (Transform child in prefab.transform)
            {
                var at = instance.m_position + child.localPosition;
                UnityEngine.Object.Instantiate(child.gameObject, at, child.localRotation);
            }
        }
        instance.m_placed = true;
        m_locationInstances[zone] = instance;
    }
}

/// <summary>The weather the world has now; the host names it.</summary>
public partial class EnvSetup
{
    public string m_name = string.Empty;
}

/// <summary>Time of day (from the network time) and weather.</summary>
public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    /// <summary>Seconds in a day; the host may set another length.</summary>
    public long m_dayLengthSec = 1200L;

    /// <summary>The weather now, the wind's direction and strength: the host sets them.</summary>
    public EnvSetup m_currentEnv;
    public Vector3 m_windDir = Vector3.forward;
    public float m_windIntensity;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : UnityEngine.Time.timeAsDouble;

    public int GetDay() => m_dayLengthSec > 0 ? (int)(Now / m_dayLengthSec) : 0;

    /// <summary>How far through the day: 0 midnight, 0.25 sunrise, 0.5 noon, 0.75 sunset.</summary>
    public float GetDayFraction() => m_dayLengthSec > 0 ? (float)(Now % m_dayLengthSec / m_dayLengthSec) : 0.5f;

    public static bool IsDay()
    {
        if (instance == null) return false;
        float f = instance.GetDayFraction();
        return f >= 0.25f && f <= 0.75f;
    }

    public static bool IsNight() => instance != null && !IsDay();

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public Vector3 GetWindDir() => m_windDir;
    public float GetWindIntensity() => m_windIntensity;

    /// <summary>The biome where the camera is (the player's, with no camera).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Heightmap.Biome GetBiome()
    {
        var camera = Utils.GetMainCamera();
        Vector3? at = camera != null ? camera.transform.position
            : Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : (Vector3?)null;
        if (at == null || WorldGenerator.instance == null) return Heightmap.Biome.None;
        return WorldGenerator.instance.GetBiome(at.Value);
    }
}

public partial class ZNet
{
    /// <summary>Sets the network time (the clock of the world's days) to this many seconds now.</summary>
    public void SetNetTime(double time) => _start = time - UnityEngine.Time.timeAsDouble;
}

public static partial class Utils
{
    public enum IterativeSearchType { Equal }

    public static Camera GetMainCamera() => Camera.main;

    /// <summary>The first child, at any depth, with this name.</summary>
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.Equal)
    {
        if (aParent == null) return null;
        foreach (Transform child in aParent)
        {
            if (child.name == aName) return child;
            var deeper = FindChild(child, aName, searchType);
            if (deeper != null) return deeper;
        }
        return null;
    }
}

public partial class Chat
{
    /// <summary>A line said by a character above its head.</summary>
    public partial class NpcText
    {
        public GameObject m_talker;
        public string m_topic;
        public string m_text;
        public float m_timeout;
    }

    /// <summary>The lines said now, while they show.</summary>
    public readonly List<NpcText> m_npcTexts = new List<NpcText>();

    private void Update() => m_npcTexts.RemoveAll(t => t.m_talker == null || UnityEngine.Time.time > t.m_timeout);

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        m_npcTexts.RemoveAll(t => t.m_talker == talker);
        m_npcTexts.Add(new NpcText { m_talker = talker, m_topic = topic, m_text = text, m_timeout = UnityEngine.Time.time + ttl });
        System.Console.WriteLine("[" + (talker != null ? talker.name : "?") + "] " + text);
    }
}

/// <summary>The main menu: it shows why a connection failed.</summary>
public partial class FejdStartup : MonoBehaviour
{
    public UnityEngine.UI.Text m_connectionFailedError;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowConnectError(ZNet.ConnectionStatus statusOverride = ZNet.ConnectionStatus.None)
    {
        var status = statusOverride != ZNet.ConnectionStatus.None ? statusOverride : ZNet.m_connectionStatus;
        if (m_connectionFailedError != null) m_connectionFailedError.text = status.ToString();
    }
}

public static partial class FileSourceHelper
{
    public static bool IsNotCloud(FileHelpers.FileSource source) => source != FileHelpers.FileSource.Cloud;
}
