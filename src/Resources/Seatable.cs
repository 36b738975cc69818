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
    /// <summary>What a worker may sit on — any Chair prefab on land. Beds and ship gear are left out: a bed has its
    /// own job, and a chair on a ship is not the Kolony's to hand out. The hash table is primed off the ZNetScene.</summary>
    internal static class Seatable
    {
        private static readonly HashSet<int> Seats;

        static Seatable()
        {
            Seats = new HashSet<int>();
            WorldScoped.OnReset(Clear);
        }

        /// <summary>
        /// Readiness means non-empty. A scene with no qualifying chair never turns ready, so each
        /// fill runs Rebuild again.
        /// </summary>
        internal static bool IsReady => Seats.Count > 0;

        internal static bool Of(int prefabHash) => Seats.Contains(prefabHash);

        /// <summary>Empties the index, for a wipe: the table is primed off the ZNetScene, so a stale one would answer
        /// for the previous world.</summary>
        internal static void Clear() => Seats.Clear();

        internal static void Rebuild()
        {
            // The set is cleared first so a rebuild never keeps the previous scene's hashes. With
            // no ZNetScene it stays empty and not ready.
            Seats.Clear();
            if (ZNetScene.instance == null) return;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                // The bed test looks at the root only. The chair and ship tests below search
                // children, including inactive ones.
                if (prefab.GetComponent<Bed>() != null) continue;
                Chair chair = prefab.GetComponentInChildren<Chair>(true);
                if (chair == null) continue;
                // A chair flagged as in a ship is dropped, and so is any prefab with a Ship
                // anywhere beneath it.
                if (chair.m_inShip || prefab.GetComponentInChildren<Ship>(true) != null) continue;
                // Entries are keyed by the stable hash of the prefab name, which is what Of is
                // asked with.
                Seats.Add(prefab.name.GetStableHashCode());
            }
        }

        /// <summary>The chair an instance carries, when it carries one.</summary>
        internal static Chair On(GameObject instance) => instance == null ? null : instance.GetComponentInChildren<Chair>(true);

        /// <summary>Every seat an instance exposes: some pieces have more than one.</summary>
        internal static Chair[] Places(GameObject instance) => instance == null ? new Chair[0] : instance.GetComponentsInChildren<Chair>(true);

        /// <summary>The one seat a job is heading for, by its index inside the instance; siblings are never this job's seat.</summary>
        internal static Chair Place(GameObject instance, int index)
        {
            Chair[] seats = Places(instance);
            // A negative or out-of-range index gives null instead of throwing. For example, index
            // 2 on a two-seat piece is null, and so is any index on a null instance.
            return index >= 0 && index < seats.Length ? seats[index] : null;
        }
    }

    /// <summary>The loose seats a worker may be told to sit in — a thin kind test over GroundSweep.</summary>
    internal static class SeatingGround
    {
        private static readonly GroundSweep Sweep;

        static SeatingGround()
        {
            Sweep = new GroundSweep(
                fill: () => { if (!Seatable.IsReady) Seatable.Rebuild(); },
                ready: () => Seatable.IsReady,
                kind: hash => Seatable.Of(hash),
                alive: null);
            // A wipe or a reconnect must not leave the last world's seats in the sweep.
            WorldScoped.OnReset(Clear);
        }

        internal static void Clear() => Sweep.Clear();
        internal static List<ZDOID> Near(Colony colony) => Sweep.Near(colony);
    }
}
