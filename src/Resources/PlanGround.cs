using System.Collections.Generic;
using UnityEngine;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Jobs.Build;
using Jalnolor.Party;

namespace Jalnolor.Resources
{
    /// <summary>The blueprints the home can see, for the cultist's odd jobs — a thin kind test over GroundSweep.</summary>
    internal static class PlanGround
    {
        private static readonly GroundSweep Sweep;

        /// <summary>
        /// This is built the same way as the other grounds. It differs only in its readiness and
        /// its kind test.
        /// </summary>
        static PlanGround()
        {
            // There is no local index to prime, so fill does nothing. Whether a hash is a plan is
            // asked of PlanBuildBridge each time.
            Sweep = new GroundSweep(
                fill: () => { },
                // Ready as soon as the build module's seam is ready, even in a world that has no plan in it:
                // "no plans here" is learned from an EMPTY sweep, not from a sweep that never ran.
                ready: () => PlanBuildBridge.Ready,
                kind: hash => PlanBuildBridge.IsPlan(hash),
                alive: null);
            // A wipe or a reconnect must not leave the last world's blueprints in the sweep.
            WorldScoped.OnReset(Clear);
        }

        internal static void Clear() => Sweep.Clear();
        internal static List<ZDOID> Near(Colony colony) => Sweep.Near(colony);
        internal static void Expire(Colony colony) => Sweep.Expire(colony);
    }
}
