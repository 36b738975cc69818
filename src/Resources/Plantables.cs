using System.Collections.Generic;
using UnityEngine;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Jobs.Build;
using Jalnolor.Party;

namespace Jalnolor.Resources
{
    /// <summary>What plants from a seed — a crop, a tree, a bush, a shrub: the seed to hold, what it yields, what it
    /// grows into, whether it needs cultivated soil, the biomes it may go in and how far apart it stands.</summary>
    internal sealed class Plantable
    {
        internal GameObject Prefab;
        /// <summary>
        /// Label and Seed start empty rather than null.
        /// </summary>
        internal string Label = "";
        internal string Seed = "";
        /// <summary>
        /// SeedCount defaults to one seed per planting. Spacing below likewise defaults to 1.
        /// </summary>
        internal int SeedCount = 1;
        internal readonly List<string> Yields = new List<string>();
        internal readonly List<int> Grown = new List<int>();
        internal bool NeedsCultivated;
        /// <summary>
        /// Biomes is a flag set. It stays None until biomes are assigned, and a check against it
        /// matches nothing until then.
        /// </summary>
        internal Heightmap.Biome Biomes;
        internal float Spacing = 1f;
    }

    /// <summary>What a repair calls for. <c>Full</c> is what one visit leaves the health at; <c>Station</c> is the
    /// station it is tied to.</summary>
    internal sealed class Mendable
    {
        /// <summary>
        /// Full defaults to 1, and Station defaults to empty rather than null.
        /// </summary>
        internal float Full = 1f;
        internal string Station = "";
    }

    /// <summary>The worn pieces a worker may be sent to repair — a thin kind test over GroundSweep.</summary>
    internal static class RepairGround
    {
        // Read by every sweep, so a change at runtime takes effect on the next one.
        internal static float Below = 1f;
        private static readonly GroundSweep Sweep;

        static RepairGround()
        {
            // This is the only ground here with an alive test. A repairable kind is swept only
            // while Repairable.Worn says it is below the current Below. The lambda reads Below on
            // each call.
            Sweep = new GroundSweep(
                fill: () => { if (!Repairable.IsReady) Repairable.Rebuild(); },
                ready: () => Repairable.IsReady,
                kind: hash => Repairable.Of(hash) != null,
                alive: zdo => Repairable.Worn(zdo, Below));
            // A wipe or a reconnect must not leave the last world's worn pieces in the sweep.
            WorldScoped.OnReset(Clear);
        }

        internal static float SearchRadius => GroundSweep.SearchRadius;
        internal static void Clear() => Sweep.Clear();
        internal static List<ZDOID> Near(Colony colony) => Sweep.Near(colony);
    }
}
