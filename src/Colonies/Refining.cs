using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Party;
using UnityEngine;

namespace Jalnolor.Colonies {
    /// <summary>What a colony may refine in its own station - scanned from the world's loaded recipe data, nothing typed in.</summary>
    internal static class Refining {
        private static readonly HashSet<string> ProductSet = new HashSet<string>();
        private static readonly HashSet<string> FeedstockSet = new HashSet<string>();
        private static bool _built;

        static Refining() {
            WorldScoped.OnReset(Clear);
        }

        /// <summary>Whether an item is something a furnace makes - and so something the station refines here.</summary>
        internal static bool IsProduct(string prefabName) {
            EnsureBuilt();
            return !string.IsNullOrEmpty(prefabName) && ProductSet.Contains(prefabName);
        }

        /// <summary>Whether an item is something a furnace takes in - and so something a colony may send here.</summary>
        internal static bool IsFeedstock(string prefabName) {
            EnsureBuilt();
            return !string.IsNullOrEmpty(prefabName) && FeedstockSet.Contains(prefabName);
        }

        /// <summary>A new world scene lists different furnaces - so the sets are scanned again.</summary>
        internal static void Clear() {
            ProductSet.Clear();
            FeedstockSet.Clear();
            _built = false;
        }

        private static void EnsureBuilt() {
            // The scan runs once per world. If the scene is not loaded yet, the flag stays false
            // and the next call tries again.
            if (_built || ZNetScene.instance == null) {
                return;
            }
            _built = true;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs) {
                if (prefab == null) {
                    continue;
                }
                Smelter smelter = prefab.GetComponentInChildren<Smelter>(true);
                if (smelter == null || smelter.m_conversion == null) {
                    continue;
                }
                foreach (Smelter.ItemConversion row in smelter.m_conversion) {
                    if (row?.m_from == null || row.m_to == null) {
                        continue;
                    }
                    // Without shared item data on both sides the row cannot be judged.
                    if (row.m_from.m_itemData?.m_shared == null
                        || row.m_to.m_itemData?.m_shared == null) {
                        continue;
                    }
                    // Only items barred from portals - ores and their metals - count.
                    if (row.m_from.m_itemData.m_shared.m_teleportable
                        || row.m_to.m_itemData.m_shared.m_teleportable) {
                        continue;
                    }
                    FeedstockSet.Add(row.m_from.gameObject.name);
                    ProductSet.Add(row.m_to.gameObject.name);
                }
            }
        }
    }
}
