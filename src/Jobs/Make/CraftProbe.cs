using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Jobs.Make
{
    // One question answered one way everywhere: is this a bench a villager crafts at, and what
    // does the game say about its kind.
    internal static class CraftProbe
    {
        internal static bool TryFind(GameObject candidate, out CraftStation station)
        {
            station = default(CraftStation);
            // Characters and dropped items are never taken as benches.
            if (candidate == null || candidate.GetComponent<Character>() != null || candidate.GetComponent<ItemDrop>() != null)
                return false;

            if (!candidate.TryGetComponent(out ZNetView view) || !view.IsValid())
                return false;

            // Only a bench whose owning view is the candidate's own counts, so a child that
            // belongs to another networked object is not claimed.
            foreach (CraftingStation found in candidate.GetComponentsInChildren<CraftingStation>(true))
            {
                if (found == null || Records.OwnerView(found) != view) continue;
                station = new CraftStation(found);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Whether the prefab is an extension that raises a bench's level (a chopping block, a
        /// tanning rack) rather than a bench anything is made at.
        /// </summary>
        internal static bool Upgrades(GameObject prefab)
            => prefab != null && prefab.GetComponentInChildren<StationExtension>(true) != null;

        /// <summary>The name the game knows the prefab's bench by, the one its recipes name; empty for none.</summary>
        internal static string NameOfPrefab(GameObject prefab)
        {
            CraftingStation station = prefab != null ? prefab.GetComponentInChildren<CraftingStation>(true) : null;
            return station != null ? station.m_name : string.Empty;
        }

        /// <summary>Whether the prefab's bench also shows the recipes that ask for no bench.</summary>
        internal static bool ShowsBasic(GameObject prefab)
        {
            CraftingStation station = prefab != null ? prefab.GetComponentInChildren<CraftingStation>(true) : null;
            return station != null && station.m_showBasicRecipies;
        }
    }
}
