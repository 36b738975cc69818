using System;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;

namespace Jalnolor.Npc
{
    /// <summary>
    /// Turning a standing ruin into an NPC lord's home. The lord picks a ruin far enough from spawn and from
    /// every existing colony, and puts its hearth there; its people move in and start repairing.
    /// </summary>
    internal static class RuinClaims
    {
        /// <summary>
        /// Radius within which a ruin counts as already claimed.
        /// </summary>
        internal const float ClaimedWithin = 48f;

        /// <summary>Location prefabs a lord may claim.</summary>
        private static readonly string[] Hosts =
        {
            "NorthVillage", "WoodVillage", "WoodHouse", "WoodFarm",
            "Ruin1", "Ruin2", "StoneTowerRuins", "AbandonedLogCabin", "FortressRuins"
        };

        internal static bool IsHost(string locationName)
        {
            // A null or empty name matches no host.
            if (string.IsNullOrEmpty(locationName)) return false;
            foreach (string host in Hosts)
            {
                // Prefix match, case-insensitive, so numbered or suffixed variants of a host
                // prefab also count.
                if (locationName.StartsWith(host, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>How many NPC lords stand — a found village counts, whatever its origin.</summary>
        internal static int Standing()
        {
            int standing = 0;
            foreach (var zdo in ColonyRegistry.ValidColonies())
            {
                // Only NPC colonies count toward the lords standing; player colonies are skipped.
                if (new ColonyState(zdo).IsNpc) standing++;
            }
            return standing;
        }

        /// <summary>
        /// A standing ruin this lord could claim: of the right kind, at least half the minimum distance from
        /// spawn, and not within the minimum distance of any colony. The one nearest the world centre wins.
        /// </summary>
        internal static bool TryPick(out UnityEngine.Vector3 spot)
        {
            spot = UnityEngine.Vector3.zero;
            if (ZoneSystem.instance == null) return false;

            // With no config entry the minimum distance falls back to 300.
            float near = ModConfig.NpcColonyMinDistance != null ? ModConfig.NpcColonyMinDistance.Value : 300f;
            // Spawn only needs half the colony spacing, so with a minimum of 300 a ruin 150 from
            // spawn may still be picked.
            float floor = near * 0.5f;
            var existing = new List<UnityEngine.Vector3>();

            foreach (var village in ColonyRegistry.ValidColonies())
            {
                existing.Add(village.GetPosition());
            }
            float best = float.MaxValue;

            foreach (ZoneSystem.LocationInstance location in ZoneSystem.instance.GetLocationList())
            {
                if (location.m_location == null || !IsHost(location.m_location.m_prefabName)) continue;
                UnityEngine.Vector3 pos = location.m_position;

                // Spawn is taken as the world origin, and distance is measured on the ground plane
                // only.
                float fromSpawn = Utils.DistanceXZ(pos, UnityEngine.Vector3.zero);
                if (fromSpawn < floor) continue;
                bool crowded = false;
                foreach (UnityEngine.Vector3 village in existing)
                {
                    if (Utils.DistanceXZ(pos, village) < near) { crowded = true; break; }
                }
                if (crowded) continue;
                // Keeps the candidate nearest the world centre among those that pass; on a tie the
                // first one seen stays.
                if (fromSpawn >= best) continue;

                best = fromSpawn;
                spot = pos;
            }
            // False when no ruin passed every test, and spot is then left at zero.
            return best < float.MaxValue;
        }

        /// <summary>
        /// Settle at a ruin: put the NPC hearth there, on solid ground where there is some.
        /// </summary>
        internal static bool Claim(UnityEngine.Vector3 ruin)
        {
            if (ZNetScene.instance == null) return false;
            UnityEngine.GameObject hearth = ZNetScene.instance.GetPrefab("Jalnolor_NpcHearth");
            if (hearth == null) return false;

            UnityEngine.Vector3 point = ruin;
            // Falls back to the ruin's own height when no solid ground is found below it.
            if (ZoneSystem.instance.GetSolidHeight(point, out float ground, 1000)) point.y = ground;

            UnityEngine.Object.Instantiate(hearth, point, UnityEngine.Quaternion.identity);
            Log.Info($"[npc] claimed a ruin at ({ruin.x:0}, {ruin.z:0}) - "
                + "its people move in and start repairing");
            return true;
        }
    }
}
