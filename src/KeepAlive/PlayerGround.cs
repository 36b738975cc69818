/*
 * Keeps two zone sets that are rebuilt at the start of each local create-destroy pass and emptied
 * on world reset. Zones covers the area around this instance's reference position, unless it is
 * dedicated, and on a server also around every ready peer. PeerZones covers the peers alone.
 */
using System.Collections.Generic;
using UnityEngine;
using Jalnolor.Core;

namespace Jalnolor.KeepAlive
{
    internal static class PlayerGround
    {
        /// <summary>
        /// Added to the engine's near simulation distance; a distance of 4 zones gives a reach of
        /// 5.
        /// </summary>
        internal const int MarginZones = 1;

        private static readonly HashSet<Vector2s> Zones =
            new HashSet<Vector2s>();

        private static readonly HashSet<Vector2s> PeerZones =
            new HashSet<Vector2s>();

        static PlayerGround()
        {
            WorldScoped.OnReset(Clear);
        }

        internal static bool ContainsPeer(Vector3 point)
        {
            return PeerZones.Contains(ZoneSystem.GetZone(point));
        }

        internal static bool Contains(Vector2s zone)
        {
            return Zones.Contains(zone);
        }

        internal static bool Contains(Vector3 point)
        {
            return Zones.Contains(ZoneSystem.GetZone(point));
        }

        internal static void Rebuild()
        {
            Zones.Clear();
            PeerZones.Clear();
            if (ZNet.instance == null) return;

            // The engine's own reading of simulation distance, plus
            // the margin.
            int reach = ZNet.instance.GetSyncedSimulationDistance()
                .NearSimulationDistance + MarginZones;

            // A dedicated host has no player of its own, so only peers add ground there.
            if (!ZNet.instance.IsDedicated())
                Add(ZNet.instance.GetReferencePosition(), reach);

            // Clients stop here, so on a client PeerZones stays empty and ContainsPeer is always
            // false.
            if (!ZNet.instance.IsServer()) return;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || !peer.IsReady()) continue;
                Add(peer.GetRefPos(), reach);
                Add(PeerZones, peer.GetRefPos(), reach);
            }
        }

        private static void Add(Vector3 at, int reach)
        {
            Add(Zones, at, reach);
        }

        private static void Add(HashSet<Vector2s> into, Vector3 at,
            int reach)
        {
            ZoneRings.Add(into, at, reach);
        }

        internal static void Clear()
        {
            Zones.Clear();
            PeerZones.Clear();
        }
    }
}
