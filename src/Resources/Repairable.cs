using System.Collections.Generic;
using UnityEngine;
using Jalnolor.Core;

namespace Jalnolor.Resources
{
    /// <summary>What a worker may mend: every built piece that wears, with the station its repair is tied to and the
    /// health it is built with, primed off the ZNetScene like every other index here.</summary>
    internal static class Repairable
    {
        private static readonly Dictionary<int, Mendable> Known;
        /// <summary>
        /// The health each piece is built with, which its record's health is read against.
        /// </summary>
        private static readonly Dictionary<int, float> Built;

        static Repairable()
        {
            Known = new Dictionary<int, Mendable>();
            Built = new Dictionary<int, float>();
            // A wipe or a reconnect must not carry the last world's pieces.
            WorldScoped.OnReset(Clear);
        }

        /// <summary>
        /// Readiness means non-empty. A world with no piece that wears rebuilds on each check.
        /// </summary>
        internal static bool IsReady => Known.Count > 0;

        /// <summary>What mending a prefab calls for, or null when it is not something a worker mends.</summary>
        internal static Mendable Of(int prefabHash) => Known.TryGetValue(prefabHash, out Mendable mend) ? mend : null;

        /// <summary>Whether the piece a record stands for has worn below the given share of its built health. A record
        /// without health written has never been struck, and reads as whole.</summary>
        internal static bool Worn(ZDO zdo, float below)
        {
            if (zdo == null || !Built.TryGetValue(zdo.GetPrefab(), out float full) || full <= 0f) return false;
            return zdo.GetFloat(ZDOVars.s_health, full) < full * below;
        }

        private static void Clear()
        {
            Known.Clear();
            Built.Clear();
        }

        internal static void Rebuild()
        {
            Clear();
            if (ZNetScene.instance == null) return;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                // Only what somebody builds: a piece with a recipe, that wears. Ruins carry no recipe and are
                // the world's, not the Kolony's to keep up.
                if (!prefab.TryGetComponent(out WearNTear wear) || !prefab.TryGetComponent(out Piece piece)) continue;
                if (piece.m_resources == null || piece.m_resources.Length == 0) continue;
                int hash = prefab.name.GetStableHashCode();
                Known[hash] = new Mendable
                {
                    // One visit puts the piece back to its built health.
                    Full = 1f,
                    Station = piece.m_craftingStation != null ? piece.m_craftingStation.gameObject.name : string.Empty,
                };
                Built[hash] = wear.m_health;
            }
            Log.Info($"[repair] {Known.Count} piece(s) that wear indexed");
        }
    }
}
