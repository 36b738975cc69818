/*
 * Once vanilla locations are available, builds a Jalnolor_Village location container holding one
 * instance of the NPC hearth prefab. It describes where and how often the world generator may
 * place the location, registers it with Jotunn's ZoneManager, then adjusts the game Location it
 * got back. The handler stays subscribed, so each later firing stops at the already-registered
 * check. The hearth prefab must already exist, or the location is not added.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Npc
{
    /// <summary>
    /// Registers the village as a world location holding the NPC hearth, so the world reserves
    /// ground for it. Registered at OnVanillaLocationsAvailable.
    /// </summary>
    internal static class NpcVillageLocation
    {
        /// <summary>
        /// The same string the seeder and commands search and reserve by.
        /// </summary>
        internal const string LocationName = "Jalnolor_Village";

        internal static void Register()
        {
            ZoneManager.OnVanillaLocationsAvailable += Create;
        }

        private static void Create()
        {
            if (ZoneManager.Instance.GetZoneLocation(LocationName) != null)
            {
                return; // already registered
            }

            GameObject container = ZoneManager.Instance.CreateLocationContainer(LocationName);
            if (container == null)
            {
                Log.Error("[npc] could not create the village location container");
                return;
            }

            // Looked up after the container exists, so a missing prefab leaves an empty container
            // behind.
            GameObject hearth = PrefabManager.Instance.GetPrefab(NpcHearthPrefab.PrefabName);
            if (hearth == null)
            {
                Log.Error("[npc] NPC hearth prefab missing - village location not built");
                return;
            }

            Object.Instantiate(hearth, container.transform);

            // Read once at registration; falls back to 6 like the seeder.
            int count = ModConfig.NpcColonyCount != null ? ModConfig.NpcColonyCount.Value : 6;

            var config = new LocationConfig
            {
                Biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest |
                        Heightmap.Biome.Plains,
                Quantity = count,

                ExteriorRadius = 16f,

                ClearArea = true,

                MaxTerrainDelta = 2.5f,

                MinDistance = ModConfig.NpcColonyMinDistance != null ? ModConfig.NpcColonyMinDistance.Value : 600f,
                MaxDistance = ModConfig.NpcColonyMaxDistance != null ? ModConfig.NpcColonyMaxDistance.Value : 9000f,

                // NPC villages keep their distance from each other.
                Group = "jalnolor_npc",
                MinDistanceFromSimilar = 1500f,

                IconPlaced = true,

                RandomRotation = true,
            };

            var custom = new CustomLocation(container, false, config);

            if (!ZoneManager.Instance.AddCustomLocation(custom))
            {
                Log.Error("[npc] the village location was refused by Jotunn");
                return;
            }

            // Set on the Location after it is added: building stays allowed inside it, the area is
            // cleared, and discovery shows the localized $jalnolor_village_found label.
            if (custom.Location != null)
            {
                custom.Location.m_noBuild = false;
                custom.Location.m_clearArea = true;
                custom.Location.m_discoverLabel = "$jalnolor_village_found";
            }

            Log.Info($"[npc] village location registered (quantity {count})");
        }
    }
}
