// Plain stand-in for Jotunn's configs and entities (LocationConfig, PieceConfig, CustomLocation,
// CustomPiece, CustomRPC), written from the plug-in's calls. A custom RPC goes through the game's
// routed RPCs: in this one process, what is sent to this peer or to everybody reaches the handler
// at once (the server's handler on the server, the client's on a client).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>Where and how often the world places a custom location.</summary>
    public partial class LocationConfig
    {
        public Heightmap.Biome Biome { get; set; }
        public int Quantity { get; set; }
        public float ExteriorRadius { get; set; }
        public bool ClearArea { get; set; }
        public float MaxTerrainDelta { get; set; }
        public float MinDistance { get; set; }
        public float MaxDistance { get; set; }
        public string Group { get; set; } = string.Empty;
        public float MinDistanceFromSimilar { get; set; }
        public bool IconPlaced { get; set; }
        public bool RandomRotation { get; set; }
    }

    /// <summary>How a custom piece is built; the plug-in passes one through.</summary>
    public partial class PieceConfig { }
}

namespace Jotunn.Entities
{
    using Jotunn.Configs;
    using Jotunn.Managers;

    /// <summary>A location made from a prefab (its children are what it builds).</summary>
    public partial class CustomLocation
    {
        public CustomLocation(GameObject exteriorPrefab, bool fixReference, LocationConfig locationConfig)
        {
            Prefab = exteriorPrefab;
            Name = exteriorPrefab != null ? exteriorPrefab.name : string.Empty;
            LocationConfig = locationConfig ?? new LocationConfig();
            if (exteriorPrefab != null)
                Location = exteriorPrefab.GetComponent<Location>() ?? exteriorPrefab.AddComponent<Location>();
        }

        public GameObject Prefab { get; }
        public string Name { get; }
        public LocationConfig LocationConfig { get; }
        public Location Location { get; }
        public ZoneSystem.ZoneLocation ZoneLocation { get; internal set; }
    }

    /// <summary>A piece cloned from a base piece of the game under a new name.</summary>
    public partial class CustomPiece
    {
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PieceConfig = pieceConfig;
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            Piece = PiecePrefab != null ? PiecePrefab.GetComponent<Piece>() : null;
            if (Piece != null) pieceConfig?.Apply(Piece);
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig PieceConfig { get; }

        /// <summary>A piece is valid with a prefab that carries a Piece.</summary>
        public bool IsValid() => PiecePrefab != null && Piece != null;
    }

    /// <summary>A named RPC of the plug-in's: packages to a peer, handlers that read them as coroutines.</summary>
    public partial class CustomRPC
    {
        // Jotunn's send limits; the plug-in sets them. Nothing waits in a queue in one process.
        private static int MaximumSendQueueSize = 10 * 1024 * 1024;
        private static float Timeout = 30f;

        private readonly Func<long, ZPackage, IEnumerator> _onServerReceive;
        private readonly Func<long, ZPackage, IEnumerator> _onClientReceive;
        private ZRoutedRpc _registeredWith;

        internal CustomRPC(string name, Func<long, ZPackage, IEnumerator> serverReceive, Func<long, ZPackage, IEnumerator> clientReceive)
        {
            Name = name;
            _onServerReceive = serverReceive;
            _onClientReceive = clientReceive;
        }

        public string Name { get; }

        internal void Attach(ZRoutedRpc routed)
        {
            if (routed == null || _registeredWith == routed) return;
            routed.Register<ZPackage>(Name, Receive);
            _registeredWith = routed;
        }

        /// <summary>Sends a package to one peer (0: everybody).</summary>
        public void SendPackage(long target, ZPackage package)
        {
            if (ZRoutedRpc.instance == null || package == null) return;
            Attach(ZRoutedRpc.instance);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, Name, new ZPackage(package.GetArray()));
        }

        /// <summary>Sends a package to each of these peers.</summary>
        public void SendPackage(List<ZNetPeer> peers, ZPackage package)
        {
            if (peers == null) return;
            foreach (var peer in peers)
                if (peer != null) SendPackage(peer.m_uid, package);
        }

        private void Receive(long sender, ZPackage package)
        {
            var handler = ZNet.instance != null && ZNet.instance.IsServer() ? _onServerReceive : _onClientReceive;
            if (handler == null) return;
            var routine = handler(sender, package);
            if (routine == null) return;
            if (ZNet.instance != null) ZNet.instance.StartCoroutine(routine);
            else while (routine.MoveNext()) { }
        }
    }
}

namespace Jotunn.Extensions
{
    // The plug-in names this namespace; it calls none of Jotunn's extensions.
    public static partial class GameObjectExtensions { }
}

namespace Jotunn.Utils
{
    // The plug-in names this namespace; it calls none of Jotunn's helpers.
    public static partial class ModQuery { }
}

namespace Jotunn.GUI
{
    // The plug-in names this namespace; it calls none of Jotunn's GUI types.
    public partial class ColorPicker { }
}
