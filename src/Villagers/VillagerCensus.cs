using System;
using System.Collections;
using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Villagers;

/// <summary>
/// Every villager prefab in the world, gathered by a scan that runs across several frames.
/// </summary>
/// <remarks>
/// The last complete pass is kept for every caller and handed back whole while it is
/// younger than the caller's limit; it is cleared when the world resets.
/// </remarks>
internal sealed class VillagerCensus : IEnumerator
{
    // What the last COMPLETE pass found. A pass that never finished leaves the older
    // answer in place.
    private static readonly List<ZDO> Latest = new();
    private static float _takenAt = float.NegativeInfinity;

    /// <summary>the census's scan, or none when a recent answer was reused</summary>
    private readonly PrefabScan _scan;
    private readonly List<ZDO> _own;

    static VillagerCensus() => WorldScoped.OnReset(Clear);

    internal static void Clear()
    {
        Latest.Clear();
        _takenAt = float.NegativeInfinity;
    }

    /// <param name="maxAgeSeconds">an earlier answer no older than this is handed back whole</param>
    internal VillagerCensus(float maxAgeSeconds, Func<bool> alive, string what)
    {
        // A pass completed within maxAgeSeconds is reused: this census finishes at once, runs no
        // scan, and Found returns Latest. _takenAt starts at negative infinity, so the first
        // census always scans.
        if (Time.time - _takenAt <= maxAgeSeconds) { Completed = true; return; }

        _own = new List<ZDO>();
        _scan = new PrefabScan("Jalnolor_Villager", _own, alive, what, null);
    }

    internal bool Completed { get; private set; }

    /// <summary>the last complete census, whole (empty until this one completes)</summary>
    internal IReadOnlyList<ZDO> Found
        => Completed ? (IReadOnlyList<ZDO>)Latest : Array.Empty<ZDO>();

    /// <summary>
    /// Yielding null lets a coroutine driving this census wait a frame between steps.
    /// </summary>
    public object Current => null;

    public bool MoveNext()
    {
        // A reused census has no scan and ends immediately.
        if (Completed || _scan == null) return false;
        if (_scan.MoveNext()) return true;

        // A scan that stops without completing leaves Latest and _takenAt untouched and this
        // census incomplete, so its Found stays empty.
        if (_scan.Completed)
        {
            // Latest is replaced only once the pass is whole, so no caller ever sees a partial
            // list.
            Latest.Clear();
            Latest.AddRange(_own);
            _takenAt = Time.time;
            Completed = true;
        }

        return false;
    }

    /// <summary>
    /// Nothing to rewind; a census cannot be run again, so make a new one.
    /// </summary>
    public void Reset() { }
}
