// Plain stand-in for Jotunn's managers (NetworkManager, PrefabManager, PieceManager, ZoneManager,
// SynchronizationManager), written from the plug-in's calls. Prefabs and locations the plug-in
// makes are kept under an inactive container (so they never wake) and handed to the game's
// ZNetScene and ZoneSystem; the "vanilla ... available" events fire when the host says the
// world's own prefabs and locations are there (PrefabManager.VanillaReady, ZoneManager.VanillaLocationsReady).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class NetworkManager
    {
        private static NetworkManager _instance;
        private readonly List<CustomRPC> _rpcs = new List<CustomRPC>();

        public static NetworkManager Instance => _instance ??= new NetworkManager();

        /// <summary>A named RPC: the server's handler runs on the server, the client's on a client.</summary>
        public CustomRPC AddRPC(string name, Func<long, ZPackage, IEnumerator> serverReceive, Func<long, ZPackage, IEnumerator> clientReceive)
        {
            var rpc = _rpcs.FirstOrDefault(r => r.Name == name);
            if (rpc != null) return rpc;
            rpc = new CustomRPC(name, serverReceive, clientReceive);
            _rpcs.Add(rpc);
            rpc.Attach(ZRoutedRpc.instance);
            return rpc;
        }

        /// <summary>The game's routed RPCs are up: every custom RPC registers with them.</summary>
        internal static void Attach(ZRoutedRpc routed)
        {
            if (_instance == null) return;
            foreach (var rpc in _instance._rpcs) rpc.Attach(routed);
        }
    }

    public partial class PrefabManager
    {
        private static PrefabManager _instance;
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _container;

        public static PrefabManager Instance => _instance ??= new PrefabManager();

        /// <summary>Fired once the game's own prefabs can be looked up.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>The host: the world's prefabs are in ZNetScene and ObjectDB. The plug-in's prefabs join them.</summary>
        public static void VanillaReady()
        {
            OnVanillaPrefabsAvailable?.Invoke();
            Instance.RegisterToScene();
        }

        /// <summary>An inactive object that holds prefabs, so that they never wake.</summary>
        internal GameObject Container
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("_JotunnPrefabContainer");
                    _container.SetActive(false);
                }
                return _container;
            }
        }

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out var prefab) && prefab != null) return prefab;
            prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
            return prefab;
        }

        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null) return;
            _prefabs[prefab.name] = prefab;
            if (ZNetScene.instance != null) ZNetScene.instance.AddPrefab(prefab);
        }

        public GameObject CreateClonedPrefab(string name, string baseName) => CreateClonedPrefab(name, GetPrefab(baseName));

        /// <summary>A copy of a prefab under a new name, kept asleep in the container.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (prefab == null || string.IsNullOrEmpty(name)) return null;
            var clone = UnityEngine.Object.Instantiate(prefab, Container.transform);
            clone.name = name;
            return clone;
        }

        private void RegisterToScene()
        {
            if (ZNetScene.instance == null) return;
            foreach (var prefab in _prefabs.Values)
                if (prefab != null) ZNetScene.instance.AddPrefab(prefab);
        }
    }

    public partial class PieceManager
    {
        private static PieceManager _instance;
        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        public static PieceManager Instance => _instance ??= new PieceManager();

        /// <summary>A custom piece can be built: its prefab joins the world's prefabs.</summary>
        public void AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.IsValid() || _pieces.Contains(customPiece)) return;
            _pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
        }
    }

    public partial class ZoneManager
    {
        private static ZoneManager _instance;
        private readonly List<CustomLocation> _locations = new List<CustomLocation>();

        public static ZoneManager Instance => _instance ??= new ZoneManager();

        /// <summary>Fired once the world's own locations are known.</summary>
        public static event Action OnVanillaLocationsAvailable;

        /// <summary>The host: ZoneSystem is up with the world's locations. The plug-in's locations join them.</summary>
        public static void VanillaLocationsReady()
        {
            OnVanillaLocationsAvailable?.Invoke();
            foreach (var location in Instance._locations) Instance.Register(location);
        }

        /// <summary>An empty object, asleep, to build a location in.</summary>
        public GameObject CreateLocationContainer(string name)
        {
            var container = new GameObject(name);
            container.transform.SetParent(PrefabManager.Instance.Container.transform, false);
            return container;
        }

        public bool AddCustomLocation(CustomLocation customLocation)
        {
            if (customLocation == null || customLocation.Prefab == null) return false;
            if (_locations.Any(l => l.Name == customLocation.Name)) return false;
            _locations.Add(customLocation);
            Register(customLocation);
            return true;
        }

        /// <summary>A location of the world's (or a custom one) by name.</summary>
        public ZoneSystem.ZoneLocation GetZoneLocation(string name)
        {
            var known = ZoneSystem.instance != null ? ZoneSystem.instance.Locations.FirstOrDefault(l => l.m_prefabName == name) : null;
            return known ?? _locations.FirstOrDefault(l => l.Name == name)?.ZoneLocation;
        }

        private void Register(CustomLocation location)
        {
            location.ZoneLocation ??= new ZoneSystem.ZoneLocation { m_prefabName = location.Name, Prefab = location.Prefab };
            var zones = ZoneSystem.instance;
            if (zones != null && !zones.Locations.Contains(location.ZoneLocation)) zones.Locations.Add(location.ZoneLocation);
        }
    }

    public partial class SynchronizationManager
    {
        private static SynchronizationManager _instance;

        public static SynchronizationManager Instance => _instance ??= new SynchronizationManager();

        /// <summary>The player of this game runs the server, or is on its admin list.</summary>
        public bool PlayerIsAdmin =>
            ZNet.instance != null && (ZNet.instance.IsServer() || ZNet.instance.IsAdmin(Environment.MachineName));
    }
}
