/*
 * Builds the NPC hearth prefab once, when vanilla prefabs become available. It clones the first
 * piece in BaseCandidates the game has, strips its PrivateArea, adds a Colony if absent and
 * registers the result under PrefabName, the name NpcVillageLocation looks up.
 */
using Jotunn.Managers;
using Jalnolor.Colonies;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Npc
{
    /// <summary>
    /// The NPC colony heart, cloned from the first base piece the game has, with any ward removed
    /// and a Colony added.
    /// </summary>
    internal static class NpcHearthPrefab
    {
        internal const string PrefabName = "Jalnolor_NpcHearth";

        // Tried in order; the first one the game has is cloned.
        private static readonly string[] BaseCandidates = { "guard_stone", "piece_banner02", "itemstand" };

        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribes first, so any later firing of the event does not clone a second copy.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;

            string baseName = FindBase();
            if (baseName == null)
            {
                Log.Error("No usable base piece found - NPC hearth not registered.");
                return;
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, baseName);
            if (prefab == null)
            {
                Log.Error($"'{PrefabName}' could not be cloned from '{baseName}'.");
                return;
            }

            if (prefab.TryGetComponent(out PrivateArea area))
            {
                // Removed at once, so the registered prefab has no PrivateArea left.
                Object.DestroyImmediate(area, true);
            }

            if (prefab.GetComponent<Colony>() == null)
            {
                prefab.AddComponent<Colony>();
            }

            PrefabManager.Instance.AddPrefab(prefab);
            Log.Info($"Registered prefab '{PrefabName}' (cloned from '{baseName}')");
        }

        /// <summary>
        /// Returns the first name PrefabManager can resolve, or null when none of the three exists.
        /// </summary>
        private static string FindBase()
        {
            foreach (string candidate in BaseCandidates)
            {
                if (PrefabManager.Instance.GetPrefab(candidate) != null)
                {
                    return candidate;
                }

                Log.Debug($"Base piece '{candidate}' not found, trying next");
            }

            return null;
        }
    }
}
