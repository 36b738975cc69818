using System.Collections.Generic;
using UnityEngine;
using Jalnolor.Core;

namespace Jalnolor.Resources
{
    /// <summary>Everything that plants from a seed, read off the ZNetScene: each Plant prefab with the seed its piece
    /// asks for, the forms it grows into, and what those forms give when picked. Built on first use, like the other
    /// indexes here.</summary>
    internal static class Planting
    {
        private static readonly List<Plantable> Plants;
        private static readonly Dictionary<int, Plantable> ByHash;
        private static readonly Dictionary<string, Plantable> ByName;
        /// <summary>
        /// Every grown form of every plant, so a crop standing in a field is known for what it is.
        /// </summary>
        private static readonly HashSet<int> GrownForms;

        static Planting()
        {
            Plants = new List<Plantable>();
            ByHash = new Dictionary<int, Plantable>();
            ByName = new Dictionary<string, Plantable>();
            GrownForms = new HashSet<int>();
            // A wipe or a reconnect must not carry the last world's plants.
            WorldScoped.OnReset(Clear);
        }

        /// <summary>
        /// Readiness means non-empty. A world with no plant rebuilds on each ask.
        /// </summary>
        private static bool IsReady => Plants.Count > 0;

        /// <summary>Every plant, in the scene's prefab order. The list is the index's own: read it, never change
        /// it.</summary>
        internal static List<Plantable> All
        {
            get
            {
                if (!IsReady) Rebuild();
                return Plants;
            }
        }

        /// <summary>The plant by its prefab name, or null.</summary>
        internal static Plantable Named(string name)
        {
            // A null or empty name returns null before any rebuild is triggered.
            if (string.IsNullOrEmpty(name)) return null;
            if (!IsReady) Rebuild();
            return ByName.TryGetValue(name, out Plantable plant) ? plant : null;
        }

        /// <summary>The plant a prefab hash is, as planted; null for anything else, its grown forms included.</summary>
        internal static Plantable Of(int prefabHash)
        {
            if (!IsReady) Rebuild();
            return ByHash.TryGetValue(prefabHash, out Plantable plant) ? plant : null;
        }

        /// <summary>Whether a prefab is a crop the farm plants: the planted form, or one it grows into.</summary>
        internal static bool IsPlantable(GameObject prefab)
        {
            if (prefab == null) return false;
            if (!IsReady) Rebuild();
            int hash = prefab.name.GetStableHashCode();
            return ByHash.ContainsKey(hash) || GrownForms.Contains(hash);
        }

        private static void Clear()
        {
            Plants.Clear();
            ByHash.Clear();
            ByName.Clear();
            GrownForms.Clear();
        }

        private static void Rebuild()
        {
            Clear();
            if (ZNetScene.instance == null) return;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                // The Plant must sit on the root object; it is what a sown sapling carries.
                if (prefab == null || !prefab.TryGetComponent(out Plant plant)) continue;
                Plantable plantable = new Plantable
                {
                    Prefab = prefab,
                    NeedsCultivated = plant.m_needCultivatedGround,
                    Biomes = plant.m_biome,
                    Spacing = plant.m_growRadius,
                };
                if (prefab.TryGetComponent(out Piece piece))
                {
                    if (!string.IsNullOrEmpty(piece.m_name))
                        plantable.Label = Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.m_name;
                    // The seed is the first thing the piece asks for; a plant with no requirement needs none.
                    Piece.Requirement seed = piece.m_resources != null && piece.m_resources.Length > 0 ? piece.m_resources[0] : null;
                    if (seed?.m_resItem != null)
                    {
                        plantable.Seed = seed.m_resItem.gameObject.name;
                        plantable.SeedCount = Mathf.Max(1, seed.m_amount);
                    }
                }
                if (plantable.Label.Length == 0) plantable.Label = prefab.name;
                foreach (GameObject grown in plant.m_grownPrefabs)
                {
                    if (grown == null) continue;
                    int form = grown.name.GetStableHashCode();
                    if (!plantable.Grown.Contains(form)) plantable.Grown.Add(form);
                    GrownForms.Add(form);
                    // What a grown form gives is what picking it gives. A form that is not picked, a tree, gives
                    // nothing here: it is felled, not harvested.
                    if (!grown.TryGetComponent(out Pickable pickable) || pickable.m_itemPrefab == null) continue;
                    if (!plantable.Yields.Contains(pickable.m_itemPrefab.name)) plantable.Yields.Add(pickable.m_itemPrefab.name);
                }
                Plants.Add(plantable);
                ByHash[prefab.name.GetStableHashCode()] = plantable;
                ByName[prefab.name] = plantable;
            }
            Log.Info($"[farm] {Plants.Count} plant(s) indexed");
        }
    }
}
