using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Jobs;
using UnityEngine;

namespace Jalnolor.Colonies
{
    // Keeps the filters of a colony's stores and jobs from naming categories that no longer exist.
    internal static class CategoryCleanup
    {
        // Bumped whenever categories change; each colony is swept once per change, on the host.
        private static int _revision = 1;
        private static readonly Dictionary<ZDOID, int> Swept = new Dictionary<ZDOID, int>();

        static CategoryCleanup()
        {
            // The marks are cleared when a world is left, so every colony is swept afresh in the
            // next one.
            WorldScoped.OnReset(Swept.Clear);
        }

        // Categories changed: the next look at any colony checks it again.
        internal static void Due() => _revision++;

        internal static void Sweep(Colony colony)
        {
            if (colony == null || !colony.State.IsValid) return;
            // Clients never sweep. Only the host rewrites the filters.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (Swept.TryGetValue(colony.Id, out var done) && done == _revision) return;
            // The mark is set before sweeping, so a colony is swept at most once per revision.
            Swept[colony.Id] = _revision;

            System.Func<int, bool> exists = ItemCategories.Exists;
            var changed = false;
            var structures = colony.State.GetStructures();
            foreach (var structure in structures)
            {
                if (structure?.Settings == null) continue;
                changed |= CategoryRules.Strip(structure.Settings.AcceptsKinds, exists);
                changed |= CategoryRules.Strip(structure.Settings.ExcludesKinds, exists);
            }
            // Structures are written back only when something was stripped, so an unchanged colony
            // is not rewritten.
            if (changed) colony.State.SetStructures(structures);

            var jobs = colony.State.GetJobs();
            var jobChanged = false;
            foreach (var job in jobs)
            {
                if (job == null) continue;
                jobChanged |= CategoryRules.Strip(job.Kinds, exists);
                jobChanged |= CategoryRules.Strip(job.ExcludesKinds, exists);
            }
            // Jobs are written back on their own flag, apart from the structures.
            if (jobChanged) colony.State.SetJobs(jobs);
            if (changed || jobChanged) Log.Info($"[categories] {colony.State.Name}: filters let go of categories that no longer exist");
        }
    }
}
