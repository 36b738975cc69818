using System.Collections.Generic;
using UnityEngine;
using Jalnolor.Colonies;
using Jalnolor.Core;

namespace Jalnolor.Resources
{
    /// <summary>What burns as a fire a station can stand over - any prefab carrying a Fireplace. The hash table is
    /// primed off the ZNetScene.</summary>
    internal static class Hearthable
    {
        private static readonly HashSet<int> Fires;

        static Hearthable()
        {
            Fires = new HashSet<int>();
            WorldScoped.OnReset(Clear);
        }

        /// <summary>
        /// Readiness means non-empty. A scene with no fire never turns ready, so each fill runs
        /// Rebuild again.
        /// </summary>
        internal static bool IsReady => Fires.Count > 0;

        internal static bool Of(int prefabHash) => Fires.Contains(prefabHash);

        /// <summary>Empties the index, for a wipe: the table is primed off the ZNetScene, so a stale one would answer
        /// for the previous world.</summary>
        internal static void Clear() => Fires.Clear();

        internal static void Rebuild()
        {
            // The set is cleared first so a rebuild never keeps the previous scene's hashes.
            Fires.Clear();
            if (ZNetScene.instance == null) return;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                // The fire may sit on a child, as it does on pieces built around one.
                if (prefab == null || prefab.GetComponentInChildren<Fireplace>(true) == null) continue;
                Fires.Add(prefab.name.GetStableHashCode());
            }
        }

        /// <summary>The fire an instance carries, when it carries one.</summary>
        internal static Fireplace On(GameObject instance) => instance == null ? null : instance.GetComponentInChildren<Fireplace>(true);
    }

    /// <summary>The fires on a Kolony's ground, for the stations that cook over them - a thin kind test over
    /// GroundSweep.</summary>
    internal static class HearthGround
    {
        private static readonly GroundSweep Sweep;

        static HearthGround()
        {
            Sweep = new GroundSweep(
                fill: () => { if (!Hearthable.IsReady) Hearthable.Rebuild(); },
                ready: () => Hearthable.IsReady,
                kind: hash => Hearthable.Of(hash),
                alive: null);
            // A wipe or a reconnect must not leave the last world's fires in the sweep.
            WorldScoped.OnReset(Clear);
        }

        internal static void Clear() => Sweep.Clear();
        internal static List<ZDOID> Near(Colony colony) => Sweep.Near(colony);
    }
}
