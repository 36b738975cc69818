using System.Collections.Generic;
using UnityEngine;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Jobs.Build;
using Jalnolor.Party;

namespace Jalnolor.Resources
{
    internal static class MiningGround
    {
        private static readonly GroundSweep Sweep;

        static MiningGround()
        {
            // The fill step rebuilds the Mineable index only when it is not ready, so repeated
            // sweeps do not walk the prefabs again. Any kind other than None counts as ground to
            // mine.
            Sweep = new GroundSweep(
                fill: () => { if (!Mineable.IsReady) Mineable.Rebuild(); },
                ready: () => Mineable.IsReady,
                kind: hash => Mineable.Of(hash) != MineKind.None,
                alive: null);
            // A wipe or a reconnect must not leave the last world's mining spots in the sweep.
            WorldScoped.OnReset(Clear);
        }

        /// <summary>The one radius every ordering path that works out of reach of the home uses — the sweep's own.</summary>
        internal static float SearchRadius => GroundSweep.SearchRadius;
        internal static void Clear() => Sweep.Clear();
        internal static List<ZDOID> Near(Colony colony) => Sweep.Near(colony);
    }
}
