using System;
using System.Collections.Generic;
using UnityEngine;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Jobs.Build;
using Jalnolor.Party;

namespace Jalnolor.Resources
{
    /// <summary>What a worker can kill for a haul — characters whose own drop table pays something out. Foes.Huntable
    /// decides which characters count; this only remembers what each one pays out, primed off the ZNetScene like
    /// every other index here.</summary>
    internal static class Huntable
    {
        private static readonly Dictionary<int, List<string>> Drops;
        /// <summary>
        /// One shared empty list is returned for every miss. It must stay empty, or every unindexed
        /// prefab would appear to drop something.
        /// </summary>
        private static readonly List<string> Nothing;

        static Huntable()
        {
            Drops = new Dictionary<int, List<string>>();
            Nothing = new List<string>();
            // A wipe or a reconnect must not carry the last world's drop tables.
            WorldScoped.OnReset(Drops.Clear);
        }

        /// <summary>
        /// Readiness means non-empty. A world with no huntable animal that drops anything rebuilds
        /// on each check.
        /// </summary>
        internal static bool IsReady => Drops.Count > 0;

        /// <summary>The prefabs one animal's drop table can pay out, in table order, each once; empty when it was never indexed.</summary>
        internal static List<string> Yields(int prefabHash) => Drops.TryGetValue(prefabHash, out List<string> yields) ? yields : Nothing;

        internal static void Rebuild()
        {
            Drops.Clear();
            if (ZNetScene.instance == null) return;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                // The Character must sit on the root object. A character only in a child is not
                // indexed.
                if (prefab == null || !prefab.TryGetComponent<Character>(out Character character)) continue;
                if (!Foes.Huntable(character)) continue;
                if (!prefab.TryGetComponent<CharacterDrop>(out CharacterDrop drops) || drops.m_drops == null) continue;
                List<string> yields = new List<string>();
                foreach (CharacterDrop.Drop d in drops.m_drops)
                {
                    // Each drop name is kept once, in table order, at its first appearance.
                    if (d?.m_prefab == null || yields.Contains(d.m_prefab.name)) continue;
                    yields.Add(d.m_prefab.name);
                }
                // An animal with no named drops is not stored, so Yields gives the shared empty
                // list for it.
                if (yields.Count > 0) Drops[prefab.name.GetStableHashCode()] = yields;
            }
            Log.Info($"[hunt] {Drops.Count} animal(s) indexed");
        }
    }
}
