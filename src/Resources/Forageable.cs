using System.Collections.Generic;
using UnityEngine;
using Jalnolor.Core;

namespace Jalnolor.Resources
{
    /// <summary>What a worker can pick off the ground by hand: every Pickable that gives something, and whether it grows
    /// back after the pick or is gone with it. Primed off the ZNetScene like every other index here.</summary>
    internal static class Forageable
    {
        private static readonly Dictionary<int, Entry> Known;
        /// <summary>
        /// One shared empty list is returned for every miss. It must stay empty, or every unindexed
        /// prefab would appear to give something.
        /// </summary>
        private static readonly List<string> Nothing;

        static Forageable()
        {
            Known = new Dictionary<int, Entry>();
            Nothing = new List<string>();
            // A wipe or a reconnect must not carry the last world's pickables.
            WorldScoped.OnReset(Known.Clear);
        }

        /// <summary>
        /// Readiness means non-empty. A world with nothing to pick rebuilds on each check.
        /// </summary>
        internal static bool IsReady => Known.Count > 0;

        /// <summary>The kind of a prefab by its hash; None when it was never indexed.</summary>
        internal static ForageKind Of(int prefabHash) => Known.TryGetValue(prefabHash, out Entry entry) ? entry.Kind : ForageKind.None;

        /// <summary>What one pick gives, the item first and then its extra drops, each once; empty when it was never
        /// indexed.</summary>
        internal static List<string> Yields(int prefabHash) => Known.TryGetValue(prefabHash, out Entry entry) ? entry.Yields : Nothing;

        internal static void Rebuild()
        {
            Known.Clear();
            if (ZNetScene.instance == null) return;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                ForageKind kind = Classify(prefab);
                if (kind == ForageKind.None) continue;
                Pickable pickable = prefab.GetComponent<Pickable>();
                List<string> yields = new List<string> { pickable.m_itemPrefab.name };
                // The extra drops follow the item, each name once, in table order.
                DropNames.Add(yields, pickable.m_extraDrops);
                Known[prefab.name.GetStableHashCode()] = new Entry { Kind = kind, Yields = yields };
            }
            Log.Info($"[forage] {Known.Count} pickable(s) indexed");
        }

        /// <summary>What the prefab is to the forager: a Pickable that gives an item, growing back when it has a time to
        /// do it in. Creatures and dropped items are never forage.</summary>
        internal static ForageKind Classify(GameObject prefab)
        {
            if (prefab == null) return ForageKind.None;
            if (prefab.GetComponent<Character>() != null || prefab.GetComponent<ItemDrop>() != null) return ForageKind.None;
            // The Pickable must sit on the root object, where a pick finds it.
            if (!prefab.TryGetComponent(out Pickable pickable) || pickable.m_itemPrefab == null) return ForageKind.None;
            return pickable.m_respawnTimeMinutes > 0f ? ForageKind.Regrows : ForageKind.Once;
        }

        private sealed class Entry
        {
            internal ForageKind Kind;
            internal List<string> Yields;
        }
    }
}
