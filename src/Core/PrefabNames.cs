using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Core
{
    // Every scan for a prefab asks for it by name, and the game's lookup strips the clone
    // suffix on every call. The same prefab is asked about afterwards by the same identity,
    // so each name and hash is worked out once.
    internal static class PrefabNames
    {
        // One entry per prefab ever asked about. When the bound is reached the cache is
        // cleared wholesale and filled again.
        private const int Most = 8192;

        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        private static readonly Dictionary<int, int> Hashes = new Dictionary<int, int>();

        internal static string Of(GameObject prefab)
        {
            // The key is the prefab's instance id, so different prefabs that share a name are
            // cached apart.
            var key = prefab.GetInstanceID();
            if (Names.TryGetValue(key, out var name)) return name;
            name = Utils.GetPrefabName(prefab);
            // The cache is cleared only before a new key is added, so it never holds more than
            // 8192 entries.
            if (Names.Count >= Most) Names.Clear();
            Names[key] = name;
            return name;
        }

        internal static int HashOf(GameObject prefab)
        {
            var key = prefab.GetInstanceID();
            if (Hashes.TryGetValue(key, out var hash)) return hash;
            // This goes through Of, so the name cache fills as well.
            hash = Of(prefab).GetStableHashCode();
            if (Hashes.Count >= Most) Hashes.Clear();
            Hashes[key] = hash;
            return hash;
        }
    }
}
