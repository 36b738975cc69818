using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Resources;

/// <summary>
/// <para>The ZNetScene sweep for chopping work, kept off the per-frame status
/// path.</para>
/// <para>
/// The sweep, the clock and the answer-nothing rule live in
/// <see cref="GroundSweep"/>; this is just what gets swept for.
/// </para>
/// </summary>
internal static class ChoppingGround
{
    private static readonly GroundSweep Sweep;

    static ChoppingGround()
    {
        Sweep = new GroundSweep(
            fill: () =>
            {
                // Rebuilt only when not ready, so a sweep never rebuilds a table already built.
                if (!Choppable.IsReady) Choppable.Rebuild();
            },
            ready: () => Choppable.IsReady,
            kind: hash => Choppable.Of(hash) != ChopKind.None,
            alive: null);

        // What was found in one world does not outlive it.
        WorldScoped.OnReset(Clear);
    }

    internal static float SearchRadius => GroundSweep.SearchRadius;

    internal static void Clear() => Sweep.Clear();

    internal static void Expire(Colony colony) => Sweep.Expire(colony);

    internal static List<ZDOID> Near(Colony colony) => Sweep.Near(colony);
}
