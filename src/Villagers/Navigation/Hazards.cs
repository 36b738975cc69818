using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Villagers.Navigation;

/// <summary>What on a spot makes it unsafe or unsuitable for a villager.</summary>
internal static class Hazards
{
        /// <summary>Outdoors only: a tunnel under the heightmap would read as molten too.</summary>
        internal static bool LavaAt(Vector3 p)
        {
                if (Floors.Indoors(p.y)) return false;

                Heightmap map = Heightmap.FindHeightmap(p);
                return map != null && map.IsLava(p, 0.6f);
        }

        /// <summary>Whether something built or solid lies under the spot.</summary>
        internal static bool Supported(Vector3 p) => Physics.Raycast(p + Vector3.up * 1.1f,
                Vector3.down, 1.9f, GroundMasks.Support, QueryTriggerInteraction.Ignore);

        /// <summary>
        /// Starting at -100 makes the first call always read the biome.
        /// </summary>
        private static float _ashTime = -100f;
        private static Vector3 _ashAt;
        private static bool _ash;

        /// <summary>Indoors the biome is not read; the answer is kept for a short while nearby.</summary>
        internal static bool AshlandsNear(Vector3 here)
        {
                // One cached answer for 2 s within 32 m; a spot just across a biome edge can get
                // the old answer.
                if (Time.time - _ashTime < 2f && Utils.DistanceXZ(here, _ashAt) < 32f) return _ash;

                _ashTime = Time.time;
                _ashAt = here;
                _ash = !Floors.Indoors(here.y) && WorldGenerator.instance != null &&
                       WorldGenerator.instance.GetBiome(here) == Heightmap.Biome.AshLands;
                return _ash;
        }

        /// <summary>How deep the water over the ground is - zero indoors and on land.</summary>
        internal static float WaterDepth(Vector3 p, float groundY)
        {
                if (Floors.Indoors(p.y) || ZoneSystem.instance == null) return 0f;
                // Example: water level 30 and ground at 28.5 give a depth of 1.5; ground above
                // water gives 0.
                return Mathf.Max(0f, ZoneSystem.instance.m_waterLevel - groundY);
        }

        /// <summary>Whether the goal itself is under water.</summary>
        internal static bool GoalWet(Vector3 goal)
        {
                if (Floors.Indoors(goal.y) || ZoneSystem.instance == null) return false;
                // The goal counts as wet only 0.3 m below water level, and only if a ground height
                // was found.
                return ZoneSystem.instance.GetGroundHeight(goal, out float ground) &&
                       ground < ZoneSystem.instance.m_waterLevel - 0.3f;
        }
}
