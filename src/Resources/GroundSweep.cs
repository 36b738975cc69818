using System;
using System.Collections.Generic;
using UnityEngine;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;

namespace Jalnolor.Resources
{
    /// <summary>The cached sweep of a Kolony's ground for one kind of thing: every record within
    /// <see cref="SearchRadius"/> of a hearth whose prefab the kind test takes, nearest first. The records are read from
    /// the data layer, not the loaded objects, so ground kept alive with only some of its objects loaded still answers.
    /// Each hearth's answer is kept for a while; a sweep takes a share of the frame's budget, and while the index behind
    /// the kind test is not ready the sweep answers nothing.</summary>
    internal sealed class GroundSweep
    {
        /// <summary>How far from the hearth the ground is swept.</summary>
        internal const float SearchRadius = 128f;

        /// <summary>How long one hearth's answer stands before the ground is swept again.</summary>
        private const float KeepSeconds = 10f;

        /// <summary>
        /// Interiors sit far above the world; nothing up there is the Kolony's ground.
        /// </summary>
        private const float InteriorFloor = 3000f;

        /// <summary>
        /// The one answer for nothing. It must stay empty, since every caller may be handed it.
        /// </summary>
        private static readonly List<ZDOID> Nothing = new List<ZDOID>();

        // Shared by every sweep; sweeps only run on the main thread, one at a time.
        private static readonly HashSet<Vector2s> Zones = new HashSet<Vector2s>();
        private static readonly HashSet<ZoneSystem.SectorIndex> Visited = new HashSet<ZoneSystem.SectorIndex>();
        private static readonly List<ZDO> Buffer = new List<ZDO>();
        private static readonly List<KeyValuePair<float, ZDOID>> Ranked = new List<KeyValuePair<float, ZDOID>>();

        private readonly Action _fill;
        private readonly Func<bool> _ready;
        private readonly Func<int, bool> _kind;
        private readonly Func<ZDO, bool> _alive;
        private readonly Dictionary<ZDOID, Swept> _swept = new Dictionary<ZDOID, Swept>();

        /// <summary>
        /// <paramref name="fill"/> primes the index the kind test reads, <paramref name="ready"/> says whether it may be
        /// believed, <paramref name="kind"/> takes a prefab hash, and <paramref name="alive"/>, when given, takes or
        /// leaves each record of that kind on every sweep.
        /// </summary>
        internal GroundSweep(Action fill, Func<bool> ready, Func<int, bool> kind, Func<ZDO, bool> alive)
        {
            _fill = fill;
            _ready = ready;
            _kind = kind;
            _alive = alive;
        }

        /// <summary>How far a job of this kind may find its work: the sweep's radius for a job that sweeps the ground,
        /// 0 for one that does not.</summary>
        internal static float RadiusFor(JobKind kind)
        {
            // A kind read from an old save may be one the table no longer knows; that one sweeps nothing.
            if (!JobKindTable.Known(kind)) return 0f;
            return JobKindTable.Of(kind).SweepsGround ? SearchRadius : 0f;
        }

        /// <summary>What the ground around this hearth holds of the kind, nearest the hearth first. The list is the
        /// sweep's own: read it, never change it.</summary>
        internal List<ZDOID> Near(Colony colony)
        {
            if (colony == null) return Nothing;
            _swept.TryGetValue(colony.Id, out Swept last);
            float now = Time.time;
            // A standing answer is handed back as it is, with no look at the index.
            if (last != null && now < last.Due) return last.Ids;

            _fill();
            // The answer-nothing rule: an index that is not ready would read as bare ground.
            if (!_ready()) return Nothing;
            if (ZDOMan.instance == null) return last != null ? last.Ids : Nothing;

            // A hearth never swept, or one whose answer has stood far too long, takes its sweep this frame
            // whatever the budget says.
            bool overdue = last == null || FrameBudgetRules.Overdue(now - last.Due, KeepSeconds);
            if (!FrameBudget.Take(Budget.Sweep, overdue)) return last != null ? last.Ids : Nothing;

            if (last == null) _swept[colony.Id] = last = new Swept();
            last.Ids = Sweep(colony.transform.position);
            last.Due = now + KeepSeconds;
            return last.Ids;
        }

        /// <summary>Drops one hearth's answer, so the next ask sweeps its ground again - after the ground changed under
        /// a job's hands.</summary>
        internal void Expire(Colony colony)
        {
            if (colony != null) _swept.Remove(colony.Id);
        }

        /// <summary>Drops every answer.</summary>
        internal void Clear() => _swept.Clear();

        private List<ZDOID> Sweep(Vector3 centre)
        {
            Ranked.Clear();
            Zones.Clear();
            new Circle(centre, SearchRadius).ZonesInto(Zones, SearchRadius);
            // One visited set across the zones, so a sector is read once however many zones touch it.
            Visited.Clear();
            foreach (Vector2s zone in Zones)
            {
                Buffer.Clear();
                ZDOMan.instance.FindObjects(zone, Buffer, Visited);
                foreach (ZDO zdo in Buffer)
                {
                    if (zdo == null || !zdo.IsValid()) continue;
                    // The kind test first: it is one hash lookup, and it turns away nearly everything.
                    if (!_kind(zdo.GetPrefab())) continue;
                    Vector3 at = zdo.GetPosition();
                    if (at.y > InteriorFloor) continue;
                    float distance = Utils.DistanceXZ(at, centre);
                    if (distance > SearchRadius) continue;
                    // The alive test is read on every sweep, so what it reads may change between sweeps.
                    if (_alive != null && !_alive(zdo)) continue;
                    Ranked.Add(new KeyValuePair<float, ZDOID>(distance, zdo.m_uid));
                }
            }
            Ranked.Sort((a, b) => a.Key.CompareTo(b.Key));
            List<ZDOID> found = new List<ZDOID>(Ranked.Count);
            foreach (KeyValuePair<float, ZDOID> one in Ranked) found.Add(one.Value);
            Ranked.Clear();
            Buffer.Clear();
            return found;
        }

        /// <summary>
        /// One hearth's answer and the time it stands until. Each sweep makes a new list, so a caller still walking the
        /// last one is never changed under.
        /// </summary>
        private sealed class Swept
        {
            internal List<ZDOID> Ids = Nothing;
            internal float Due;
        }
    }
}
