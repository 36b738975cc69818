/*
 * Waits until it is on a server with ZoneSystem and WorldGenerator up, then five seconds more, and
 * starts one seeding coroutine for the component's lifetime. The coroutine counts the village
 * locations the world already has and, for the shortfall against the configured count, walks
 * attempt numbers from 0 upward through NpcSeedRules.At. It keeps a spot only if its biome, height
 * and band pass, its zone is free and no character ZDO is near, then reserves it with
 * SpawnLocationMidGame. The same world seed gives the same sequence of attempts on every run.
 */
using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Npc
{
    /// <summary>
    /// Server-only. Once, when the world is up, works out how many NPC villages the world already
    /// holds and reserves the shortfall across the land. Computed spots are checked with the game
    /// and reserved through SpawnLocationMidGame. Every choice is computable on any machine from
    /// the world seed and the attempt number alone, so there is no list to store.
    /// </summary>
    internal sealed class NpcColonySeeder : MonoBehaviour
    {
        /// <summary>
        /// Spots closer than this plus 16 m, measured flat, to any character are skipped: 166 m, or
        /// 27556 squared.
        /// </summary>
        private const float ClearOfPlayers = 150f;
        private const int MaxAttempts = 400;

        /// <summary>
        /// Set before the coroutine starts, so Update never launches a second one, even when that
        /// one stops early.
        /// </summary>
        private bool _done;
        private float _startAt;

        internal static void Register(GameObject host)
            => host.AddComponent<NpcColonySeeder>();

        private void Update()
        {
            if (_done)
            {
                return;
            }

            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            if (ZoneSystem.instance == null || WorldGenerator.instance == null)
            {
                return;
            }

            // Zero means the delay is not armed yet; the first frame with all systems ready sets
            // it.
            if (_startAt == 0f)
            {
                _startAt = Time.time + 5f;
            }

            if (Time.time < _startAt)
            {
                return;
            }

            _done = true;

            StartCoroutine(Seed());
        }

        private IEnumerator Seed()
        {
            // Falls back to 6 when the config entry is absent; zero or less turns seeding off.
            int target = ModConfig.NpcColonyCount != null ? ModConfig.NpcColonyCount.Value : 6;

            if (target <= 0)
            {
                yield break;
            }

            var existing = new List<ZoneSystem.LocationInstance>();
            ZoneSystem.instance.FindLocations("Jalnolor_Village", ref existing);

            int have = existing.Count;
            if (have >= target)
            {
                Log.Info($"[npc] world already holds {have} village(s); none seeded");
                yield break;
            }

            int seed = WorldGenerator.instance.GetSeed();

            float min = ModConfig.NpcColonyMinDistance != null ? ModConfig.NpcColonyMinDistance.Value : 600f;
            float max = ModConfig.NpcColonyMaxDistance != null ? ModConfig.NpcColonyMaxDistance.Value : 9000f;
            Heightmap.Biome allowed = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest |
                                      Heightmap.Biome.Plains;

            int placed = 0;

            // Ends after 400 attempts or when the quota is met: target 6 with 2 existing stops
            // after 4 reservations.
            for (int n = 0; n < MaxAttempts && have + placed < target; n++)
            {
                if (ZNet.instance == null)
                {
                    yield break;
                }

                NpcSeedRules.Candidate spot = NpcSeedRules.At(seed, n, min, max);
                var point = new Vector3(spot.X, 0f, spot.Z);

                Heightmap.Biome biome = WorldGenerator.instance.GetBiome(spot.X, spot.Z, 0.02f, false);
                bool biomeOk = (biome & allowed) != 0;
                float height = WorldGenerator.instance.GetHeight(spot.X, spot.Z);
                // Terrain height above 30 is treated as land.
                bool onLand = height > 30f;

                if (!NpcSeedRules.Accepts(spot.DistanceFromCentre, min, max, biomeOk, onLand))
                {
                    continue;
                }

                point.y = height;

                if (!ZoneSystem.instance.CanSpawnLocationMidGame(point))
                {
                    continue; // its zone already holds a location
                }

                if (!ClearOfEveryone(point))
                {
                    continue; // somebody stands near here
                }

                // A refused reservation is not counted, and the loop goes on to the next attempt.
                if (ZoneSystem.instance.SpawnLocationMidGame("Jalnolor_Village", point, out Vector3 at))
                {
                    placed++;
                    Log.Info($"[npc] village seeded at ({at.x:F0}, {at.z:F0})");
                }

                // True at attempts 0, 8, 16 and so on; attempts rejected above continue before
                // reaching this line.
                if ((n & 7) == 0)
                {
                    yield return null;
                }
            }

            if (have + placed < target)
            {
                Log.Info($"[npc] seeded {placed} village(s); {target - have - placed} more had " +
                         "nowhere to go this pass");
            }
        }

        /// <summary>
        /// Flat XZ check against each ZDO that GetAllCharacterZDOS returns; a point exactly 166 m
        /// off counts as clear. Without ZNet nothing is checked.
        /// </summary>
        private static bool ClearOfEveryone(Vector3 point)
        {
            if (ZNet.instance == null)
            {
                return true;
            }

            float limit = ClearOfPlayers + 16f;
            float limitSq = limit * limit;

            foreach (ZDO character in ZNet.instance.GetAllCharacterZDOS())
            {
                Vector3 off = character.GetPosition();
                float dx = off.x - point.x;
                float dz = off.z - point.z;

                if (dx * dx + dz * dz < limitSq)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
