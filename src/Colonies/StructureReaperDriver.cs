using Jalnolor.Core;
using Jalnolor.Jobs.Lines;
using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// A periodic sweep that finds the mod's structures someone else destroyed.
    /// </summary>
    /// <remarks>
    /// No per-structure driver on purpose: one driver, coarse cadence, and the registry is
    /// corrected the next time it is asked for anything anyway.
    /// </remarks>
    internal sealed class StructureReaperDriver : MonoBehaviour
    {
        private const float IntervalSeconds = 5f;

        internal static void Register(GameObject host)
        {
            host.AddComponent<StructureReaperDriver>();
        }

        private float _next;

        static StructureReaperDriver()
        {
            // Cleared on world reset, so each colony in a new world is tidied at least once.
            WorldScoped.OnReset(Tidied.Clear);
        }

        /// <summary>
        /// The structure and job revisions each colony had at its last tidy, so job areas
        /// are only dropped again when one of them has moved.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ZDOID, System.ValueTuple<int, int>> Tidied =
            new System.Collections.Generic.Dictionary<ZDOID, System.ValueTuple<int, int>>();

        private void Update()
        {
            // Only the server sweeps. Clients, and worlds still loading, do nothing.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;

            // These run every frame, ahead of the interval gate. Only the colony sweeps below
            // wait.
            StructureReaper.Listen();
            StructureReaper.TakeDestroyed();

            if (Time.time < _next) return;
            // The next run is timed from now, so a long stall does not cause back-to-back sweeps.
            // The first frame always sweeps.
            _next = Time.time + IntervalSeconds;

            foreach (var instance in Colony.Instances)
            {
                if (instance == null) continue;

                FlagConversion.Convert(instance);

                FieldUpkeep.Sweep(instance);

                StructureReaper.Sweep(instance);

                var revisions = (instance.State.StructuresRevision, instance.State.JobsRevision);
                // The pair is compared by value. A colony seen for the first time is always
                // tidied.
                if (!Tidied.TryGetValue(instance.Id, out var done) || done != revisions)
                {
                    instance.DropGoneJobAreas();

                    // Read again after the drop. If dropping moved a revision, the stored pair
                    // already includes it and the next pass does not repeat the work.
                    Tidied[instance.Id] = (instance.State.StructuresRevision, instance.State.JobsRevision);
                }

                QueueSweep.Sweep(instance);

                CategoryCleanup.Sweep(instance);

                JobUpkeep.Sweep(instance);

                Reachability.Audit(instance);
            }
        }
    }
}
