using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jalnolor.Core
{
    // Finds loose drops on the ground by prefab.
    //
    // Returns null rather than a neighbour of another kind when nothing of the asked-for prefabs lies
    // within reach, so the caller can go on to its next ask.
    internal static class LooseItems
    {
        private static readonly Dictionary<string, List<ItemDrop>> ByPrefab;
        private static readonly Stack<List<ItemDrop>> Spare;
        private static int _frame;

        static LooseItems()
        {
            ByPrefab = new Dictionary<string, List<ItemDrop>>();
            Spare = new Stack<List<ItemDrop>>();
            // Minus one never matches a frame count, so the first ask always builds the index.
            _frame = -1; // a fresh instance indexes on its first answer
            WorldScoped.OnReset(Clear);
        }

        private static void Clear()
        {
            ByPrefab.Clear();
            // Lists still in ByPrefab were not pushed as spares, so after this a reset world
            // starts with no pooled lists.
            Spare.Clear();
            _frame = -1;
        }

        // Rebuilt once a frame; the lists are reused rather than allocated again.
        private static void Index()
        {
            int frame = Time.frameCount;
            if (_frame == frame) return;
            _frame = frame;

            foreach (List<ItemDrop> bucket in ByPrefab.Values)
            {
                bucket.Clear();
                // An emptied list goes back to the pool, so a name absent this frame does not keep
                // its list.
                Spare.Push(bucket);
            }
            ByPrefab.Clear();

            foreach (ItemDrop drop in ItemDrop.s_instances)
            {
                // A drop without a prefab cannot be looked up by name.
                if (drop == null || drop.m_itemData?.m_dropPrefab == null)
                {
                    continue;
                }
                string name = drop.m_itemData.m_dropPrefab.name;
                if (!ByPrefab.TryGetValue(name, out List<ItemDrop> bucket))
                {
                    // Drops are grouped by the prefab's name, which is the string the caller asks
                    // with.
                    ByPrefab[name] = bucket = Spare.Count > 0 ? Spare.Pop() : new List<ItemDrop>();
                }
                bucket.Add(drop);
            }
        }

        internal static ItemDrop Nearest(IList<string> prefabs, Vector3 near, float within)
        {
            if (prefabs == null || prefabs.Count == 0) return null;
            Index();

            ItemDrop best = null;
            // Starting the best distance at the reach means a drop exactly at the reach still
            // counts.
            float bestDistance = within;
            for (int i = 0; i < prefabs.Count; i++)
            {
                if (!ByPrefab.TryGetValue(prefabs[i], out List<ItemDrop> drops)) continue;
                for (int j = 0; j < drops.Count; j++)
                {
                    ItemDrop drop = drops[j];
                    if (drop == null) continue; // carried or given away

                    float distance = Vector3.Distance(near, drop.transform.position);
                    // The cheap distance test comes first; the component check runs only for a
                    // closer drop.
                    if (distance > bestDistance) continue;
                    // A drop whose network view is gone or invalid is skipped.
                    if (!drop.TryGetComponent(out ZNetView view) || !view.IsValid()) continue;
                    bestDistance = distance;
                    best = drop;
                }
            }
            return best;
        }
    }
}
