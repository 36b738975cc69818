using System.Collections.Generic;
using UnityEngine;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Jobs.Build;
using Jalnolor.Party;

namespace Jalnolor.Resources
{
    /// <summary>The raising totems watching a home — the cultist's other kind of odd job. Shares GroundSweep with
    /// every other ground.</summary>
    internal static class TotemGround
    {
        private static readonly GroundSweep Sweep;

        static TotemGround()
        {
            // Nothing is primed locally. The kind test is a single compare against the totem hash
            // from PlanBuildBridge.
            Sweep = new GroundSweep(
                fill: () => { },
                // The sweep waits until the build module is present, rather than reading its absence as "no totems".
                ready: () => PlanBuildBridge.Present,
                kind: hash => hash == PlanBuildBridge.TotemHash,
                alive: null);
            // A wipe or a reconnect must not leave the last world's totems in the sweep.
            WorldScoped.OnReset(Clear);
        }

        internal static void Clear() => Sweep.Clear();
        internal static List<ZDOID> Near(Colony colony) => Sweep.Near(colony);
        internal static void Expire(Colony colony) => Sweep.Expire(colony);
    }
}
