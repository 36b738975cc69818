using System.Collections;
using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Colonies
{
    // Removes villagers whose hearth no longer exists. OrphanRules decides;
    // a per-villager miss counter gives the hearth a few passes of patience
    // before anything is deleted, and a villager is rehomed when possible.
    internal static class VillagerReaper
    {
        private static readonly Dictionary<ZDOID, int> Misses = new Dictionary<ZDOID, int>();

        static VillagerReaper()
        {
            // Counters are keyed by ZDOID, so they are dropped on world reset rather than carried
            // into another world.
            WorldScoped.OnReset(Clear);
        }

        // One pass over the villager ZDOs, run by the driver on the host. Each
        // villager is assessed by OrphanRules from its persisted stamp, its
        // recorded hearth and its prior misses.
        internal static int Sweep(List<ZDO> villagers)
        {
            if (villagers == null || ZDOMan.instance == null) return 0;

            var reaped = 0;

            foreach (var zdo in villagers)
            {
                if (zdo == null || !zdo.IsValid()) continue;

                var id = zdo.m_uid;
                var persistentId = ColonyMembership.GetPersistentId(zdo);
                var colony = ColonyMembership.GetRawColony(zdo);
                var recordedHearth = ColonyMembership.GetColony(zdo);
                var hearthExists = IsAHearth(global::Jalnolor.Core.Records.Zdo(recordedHearth));
                Misses.TryGetValue(id, out var misses);

                var verdict = OrphanRules.Assess(
                    !string.IsNullOrEmpty(persistentId),
                    !colony.IsNone(),
                    hearthExists,
                    misses,
                    new VillagerState(zdo).InAParty);

                switch (verdict)
                {
                    case OrphanVerdict.Skip:
                        // Any Skip clears the counter, so only consecutive Wait passes add up
                        // toward a Reap.
                        Misses.Remove(id);
                        break;

                    case OrphanVerdict.Wait:
                        // Misses count passes, not seconds. At the 10 s driver interval, three
                        // Wait passes span about 30 s.
                        Misses[id] = misses + 1;
                        break;

                    case OrphanVerdict.Reap:
                        Misses.Remove(id);
                        // Rehoming comes before removal. A rehomed villager is neither reaped nor
                        // counted, and its miss counter is already cleared, so a later orphaning
                        // starts from zero.
                        if (KolonySorter.Rehome(zdo)) break;
                        Reap(zdo);
                        reaped++;
                        break;
                }
            }

            if (reaped > 0)
                Chatter.Say("[orphans]", reaped == 1
                    ? "A villager whose hearth is gone has perished."
                    : reaped + " villagers whose hearth is gone have perished.");

            return reaped;
        }

        private static bool IsAHearth(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid()) return false;
            var prefab = zdo.GetPrefab();
            return prefab == "Jalnolor_ColonyHearth".GetStableHashCode() || prefab == LegacyVillageCleanup.HearthHash;
        }

        // The single removal path. A villager's bag is dropped before the
        // villager goes: a loaded villager is destroyed through its instance,
        // a stored one by destroying its ZDO.
        private static void Reap(ZDO zdo)
        {
            // These are captured before the destroy because the log and JobMemory still need them
            // afterward.
            var id = zdo.m_uid;
            var name = new VillagerState(zdo).Name;
            Ownership.Edit(zdo);

            var instance = global::Jalnolor.Core.Records.Instance(id);
            if (instance != null)
            {
                VillagerLifecycle.DropLoadedBag(instance);
                ZNetScene.instance.Destroy(instance);
            }
            else
            {
                VillagerLifecycle.DropStoredBag(zdo, zdo.GetPosition());
                ZDOMan.instance.DestroyZDO(zdo);
            }

            JobMemory.ForgetAll(id);
            Log.Info("[orphans] villager '" + name + "' reaped - its colony no longer exists");
        }

        // ---------- cache ----------

        internal static void Clear() => Misses.Clear();
    }

    // Runs the sweep on the server every IntervalSeconds: a villager census
    // is taken first, and the sweep only runs when the census completed.
    internal sealed class VillagerReaperDriver : MonoBehaviour
    {
        private const float IntervalSeconds = 10f;

        private float _next;

        private bool _sweeping;

        internal static void Register(GameObject host) => host.AddComponent<VillagerReaperDriver>();

        private void Update()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return;

            // A census may span several frames, and the flag stops a second coroutine from
            // starting while one runs. _next is set before starting, so passes are spaced from
            // their start.
            if (_sweeping || Time.time < _next) return;
            _next = Time.time + IntervalSeconds;

            StartCoroutine(SweepWorld());
        }

        private IEnumerator SweepWorld()
        {
            _sweeping = true;
            // The finally clears the flag on yield break and on an exception, so the driver never
            // stays blocked.
            try
            {
                var census = new VillagerCensus(IntervalSeconds,
                    () => ZNet.instance != null && ZDOMan.instance != null,
                    "[orphans] villager scan");
                yield return census;
                // An unfinished census skips the whole pass, and counters stay as they were until
                // the next completed one.
                if (!census.Completed) yield break;

                VillagerReaper.Sweep(new List<ZDO>(census.Found));
            }
            finally { _sweeping = false; }
        }
    }
}
