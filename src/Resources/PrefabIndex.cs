using System;
using System.Collections.Generic;
using UnityEngine;
using Jalnolor.Core;

namespace Jalnolor.Resources
{
    /// <summary>Prefabs of one trade primed off the ZNetScene: for each kept prefab its kind, the least tool tier
    /// that bites and the prefabs it pays out. Choppable and Mineable each keep one, with their own rules.</summary>
    internal sealed class PrefabIndex<TKind> where TKind : struct, Enum
    {
        private readonly Dictionary<int, Entry> _known = new Dictionary<int, Entry>();
        /// <summary>
        /// One shared empty list is returned for every miss. It must stay empty, or every unindexed
        /// prefab would appear to drop something.
        /// </summary>
        private static readonly List<string> Nothing = new List<string>();
        private readonly Func<GameObject, TKind> _classify;
        private readonly Func<GameObject, DropTable> _table;
        private readonly Func<GameObject, int> _tier;
        private readonly string _said;

        /// <summary><paramref name="said"/> is the log line once built, {0} its count.</summary>
        internal PrefabIndex(Func<GameObject, TKind> classify, Func<GameObject, DropTable> table, Func<GameObject, int> tier, string said)
        {
            _classify = classify;
            _table = table;
            _tier = tier;
            _said = said;
            // A wipe or a reconnect must not carry the last world's prefabs.
            WorldScoped.OnReset(_known.Clear);
        }

        /// <summary>
        /// Readiness means non-empty. A world with nothing of the trade rebuilds on each check.
        /// </summary>
        internal bool IsReady => _known.Count > 0;

        /// <summary>The kind of a prefab by its hash; None when it was never indexed.</summary>
        internal TKind Of(int prefabHash) => _known.TryGetValue(prefabHash, out Entry entry) ? entry.Kind : default;

        /// <summary>The prefabs one of them can pay out, in table order, each once; empty when it was never indexed.</summary>
        internal List<string> Yields(int prefabHash) => _known.TryGetValue(prefabHash, out Entry entry) ? entry.Yields : Nothing;

        /// <summary>The least tool tier that bites; 0 when the prefab was never indexed.</summary>
        internal int TierOf(int prefabHash) => _known.TryGetValue(prefabHash, out Entry entry) ? entry.Tier : 0;

        internal void Rebuild()
        {
            _known.Clear();
            if (ZNetScene.instance == null) return;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                TKind kind = _classify(prefab);
                if (EqualityComparer<TKind>.Default.Equals(kind, default)) continue;
                List<string> yields = new List<string>();
                DropNames.Add(yields, _table(prefab));
                _known[prefab.name.GetStableHashCode()] = new Entry { Kind = kind, Tier = _tier(prefab), Yields = yields };
            }
            Log.Info(string.Format(_said, _known.Count));
        }

        private sealed class Entry
        {
            internal TKind Kind;
            internal int Tier;
            internal List<string> Yields;
        }
    }
}
