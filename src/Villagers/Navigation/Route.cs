using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Villagers.Navigation
{
    // The Route is the walking machinery: where a villager wants to be, where it
    // is allowed to stand, and the waypoints between. Asking the engine for a
    // path is a query against a live terrain the villager helps change, so the
    // route notices the world changed and asks again rather than walking the air.
    internal sealed class Route
    {
        internal enum Aimed { Same, Moved, New }

        internal Route(MonsterAI ai) { _ai = ai; }

        internal Vector3 Goal { get; private set; }                 // what the villager wants to be near
        internal Vector3 Standing { get; private set; }             // the ground spot we walk to
        internal bool Has { get; private set; }

        // Somewhere on the way that we must actually reach, short of the goal: a
        // staircase's end. The engine's path stops at the stair's foot, so planning
        // the climb's function must go through the apex, or it omits the climb.
        internal bool HasVia { get; private set; }
        private Vector3 _via;
        // The spot we route TO: the end on the way, until it is reached, then the goal.
        internal Vector3 PlanTo => HasVia ? _via : Standing;
        internal void Via(Vector3 point) { if (!Has) return; _via = point; HasVia = true; Plan(); }
        internal void ClearVia() { if (!HasVia) return; HasVia = false; if (Has) Plan(); }

        // True when the route reaches the standing spot itself; false when the
        // navigation mesh has no walk to it and the engine stopped at a near goal.
        internal bool Whole { get; private set; }

        private readonly MonsterAI _ai;
        private readonly List<Vector3> _corners = new List<Vector3>();
        private readonly List<NavLinks.Link> _hops = new List<NavLinks.Link>();
        private readonly List<bool> _hopUp = new List<bool>();
        private float _pendingSince;                                    // when a needed plan first ran out of budget
        internal bool Pending { get; private set; }                     // a plan is owed and missing
        internal float PendingFor => Pending ? Time.time - _pendingSince : 0f;
        private float _plannedAt = -99f;
        private Vector3 _plannedFor = new Vector3(float.MaxValue, 0, 0);

        internal int Next { get; private set; }
        internal int Replans { get; private set; }
        internal float SincePlanned => Time.time - _plannedAt;
        internal int Corners => _corners.Count;
        internal bool Ended => Has && Next >= _corners.Count;
        internal Vector3 Corner => Next < _corners.Count ? _corners[Next] : PlanTo;

        // The point `meters` ahead along the route, walked in order; false when
        // the route runs out before that (the sampled rungs read nothing).
        internal bool Along(Vector3 here, float meters, out Vector3 point)
        {
            // Starts at the villager so every early return hands back its own position as the
            // point.
            point = here;
            if (!Has || Ended || _corners.Count == 0) return false;
            var cur = here;
            float left = meters;
            float walked = 0f;
            for (int i = Next; i < _corners.Count && left > 0f; i++)
            {
                var nxt = _corners[i];
                // A corner more than a roof rise above or below the villager belongs to a later
                // stage of the climb, so the look ahead stops there.
                if (Mathf.Abs(nxt.y - here.y) > RouteRules.CornerRiseMeters) break;
                var d = Utils.DistanceXZ(cur, nxt);
                // A corner under a centimetre away is stepped onto without dividing by its tiny
                // length.
                if (d <= 0.01f) { cur = nxt; continue; }
                // Counts as found only with at least a metre walked: a point 0.4 m ahead with
                // nothing walked returns false.
                if (d >= left) { point = Vector3.Lerp(cur, nxt, left / d); return walked + left >= 1f; }
                walked += d; left -= d; cur = nxt;
            }
            point = cur;
            return walked >= 1f;
        }

        /// <summary>The link the villager is on, or is walking towards: its line and
        /// which way round it may be used. Null off a link.</summary>
        internal NavLinks.Link LinkAhead(out bool up, out bool traversing)
        {
            up = traversing = false;
            if (_hops.Count == 0) return null;
            // The hop behind Next is the leg the villager is on now, since Next moves past a
            // corner once it is reached.
            var i = Next - 1;
            // A link on the leg behind takes precedence over one on the leg ahead, so a climb
            // under way is reported as traversing.
            if (i >= 0 && i < _hops.Count && _hops[i] != null) { traversing = true; up = _hopUp[i]; return _hops[i]; }
            if (Next < _hops.Count && _hops[Next] != null) { up = _hopUp[Next]; return _hops[Next]; }
            return null;
        }

        /// <summary>On a stair-kind link now, or within a metre of its corner.</summary>
        internal bool OnStairLink(Vector3 here)
        {
            var l = LinkAhead(out _, out var traversing);
            return l != null && l.Kind == LinkKind.Stair && (traversing || Utils.DistanceXZ(here, Corner) <= 1f);
        }

        internal bool Crosses(Vector3 here, Bounds area)
        {
            if (!Has) return false;
            // The box grows 2 m sideways and 6 m up and down, so a route passing just over or
            // beside the area still counts.
            var box = area; box.Expand(new Vector3(2f, 6f, 2f));
            var from = here;
            // Runs one past the last corner so the final leg to PlanTo is tested too.
            for (int c = Next; c <= _corners.Count; c++)
            {
                var to = c < _corners.Count ? _corners[c] : PlanTo;
                float d = Vector3.Distance(from, to);
                // About one sample per metre, at least one step, so a short leg is tested at both
                // ends.
                int steps = Mathf.Max(1, Mathf.CeilToInt(d));
                for (int s = 0; s <= steps; s++) if (box.Contains(Vector3.Lerp(from, to, s / (float)steps))) return true;
                from = to;
            }
            return false;
        }

        internal void Clear()
        {
            Has = false;
            HasVia = false;
            Pending = false;
            _corners.Clear();
            _hops.Clear();
            _hopUp.Clear();
            // Replans resets here too, so the next Aim counts as a fresh start.
            Next = 0;
            Replans = 0;
        }

        // Re-aim at a goal. The standing spot is found again each time the goal is taken.
        internal Aimed Aim(Vector3 goal, float threshold)
        {
            var moved = Has ? Utils.DistanceXZ(goal, Goal) : float.MaxValue;
            // Same goal when it moved no farther than the threshold on the flat and less than 1.6
            // m in height.
            if (Has && !RouteRules.NewGoal(moved, threshold) && Mathf.Abs(goal.y - Goal.y) < 1.6f) return Aimed.Same;
            // A goal moving more than 3 m is fresh and skips the rate limit; a smaller move waits
            // half a second since the last plan.
            bool fresh = !Has || moved > 3f;
            if (!fresh && SincePlanned < 0.5f) return Aimed.Same;   // rate limit
            Goal = goal;
            Standing = Approach.Standing(_ai, goal);
            Has = true;
            HasVia = false;
            // Only a fresh goal resets the replan count; small moves keep it, so the stall ladder
            // keeps counting.
            if (fresh) Replans = 0;
            Plan();
            return fresh ? Aimed.New : Aimed.Moved;
        }

        internal void Replan()
        {
            if (!Has) return;
            Replans++;
            Plan();
        }

        internal void RetryPending()
        {
            if (Pending && Has) Plan();
        }

        private void Plan()
        {
            // Once a plan has waited too long it asks the frame budget for priority.
            var overdue = Pending && FrameBudgetRules.Overdue(Time.time - _pendingSince, 0f);
            if (!FrameBudget.Take(Budget.Plan, overdue))
            {
                // The first refusal sets the start time, so PendingFor measures from the first
                // miss and not from the latest.
                if (!Pending) _pendingSince = Time.time;
                Pending = true;
                // Old corners are dropped only when the target moved more than a metre from what
                // they were planned for; otherwise the villager keeps walking the old plan while
                // it waits.
                if (Vector3.Distance(_plannedFor, PlanTo) > 1f) { _corners.Clear(); _hops.Clear(); _hopUp.Clear(); Next = 0; Whole = false; }
                return;
            }
            // From here the plan counts as made, even if the engine is missing below, so it is not
            // retried every frame.
            Pending = false;
            _plannedFor = PlanTo;
            _plannedAt = Time.time;
            _corners.Clear();
            Next = 0;
            Whole = false;
            if (Pathfinding.instance == null || _ai == null) return;
            var from = _ai.transform.position;
            // Links are only matched for the one agent type, and only while some link is live.
            bool usingLink = NavLinks.LiveCount > 0 && (_ai).m_pathAgentType == (Pathfinding.AgentType)77;
            _hops.Clear();
            _hopUp.Clear();
            // Partial paths are allowed only when links are not in use; with links on, a partial
            // path fails and falls to the grid.
            bool ok = Pathfinding.instance.GetPath(from, PlanTo, _corners, (_ai).m_pathAgentType, false, !usingLink, false) && _corners.Count > 0;
            if (!ok)
            {
                _corners.Clear();
                // The grid planner fills the corners when the engine finds none.
                Grid.NavGrid.Planned(_ai, from, PlanTo, _corners, false);
            }
            else
            {
                if (usingLink)
                {
                    RouteCleaner.Clean(_corners, (_ai).m_pathAgentType);
                    // _hops and _hopUp hold one entry per leg, index i for the leg from corner i
                    // to corner i+1, which LinkAhead relies on.
                    for (int i = 0; i < _corners.Count - 1; i++)
                    {
                        _hops.Add(NavLinks.Match(_corners[i], _corners[i + 1], out var up));
                        _hopUp.Add(up);
                    }
                }
                // Whole when the last corner is within a metre of the target.
                Whole = Vector3.Distance(_corners[_corners.Count - 1], PlanTo) <= 1f;
                Grid.NavGrid.Planned(_ai, from, PlanTo, _corners, Whole);
                // The string-pull begins at the mover, so the first corner is
                // normally already behind it.
                while (Next < _corners.Count - 1 && Utils.DistanceXZ(_corners[Next], from) < 0.3f) Next++;
            }
        }

        // Walk past corners already reached, judged in the route plane. Two things
        // the plain radius got wrong: a corner that is really a level above or
        // below this villager's floor is not one, or a tall route is walked to
        // the wrong stage and a short one completes before its second stage
        // finds any ground; and an arc wider than the radius must be passed
        // through rather than stalled at, so a corner counts once the route has
        // turned onto the leg after it.
        internal void Advance(Vector3 here, float stalledSeconds = 0f)
        {
            // Passes as many corners as the rules allow in one call, so a fast walker does not
            // trail a corner per tick.
            while (Next < _corners.Count)
            {
                var c = _corners[Next];
                // NaN means there is no next leg to project onto, which CornerPassed reads as not
                // yet along it.
                float along = float.NaN;
                if (Next + 1 < _corners.Count)
                {
                    var leg = _corners[Next + 1] - c; leg.y = 0;
                    float len = leg.magnitude;
                    if (len > 0.01f) { var toHere = here - c; toHere.y = 0; along = Vector3.Dot(toHere, leg / len); }
                }
                // The rise is signed corner minus here; CornerPassed compares only its size.
                if (!RouteRules.CornerPassed(Utils.DistanceXZ(here, c), c.y - here.y, along, stalledSeconds)) break;
                Next++;
            }
        }

        // What is left to walk, in meters. Measured along the corners still
        // ahead, with the straight line as the floor, since a route round an
        // obstacle is longer than the line between its ends. Counting straight
        // lines meant a detour's own measurement said it had plenty of road left
        // while the villager had walked clean away from the goal.
        internal float Left(Vector3 here)
        {
            if (_corners.Count == 0) return Vector3.Distance(here, PlanTo);
            // Past every corner, only the straight line to the last corner is left.
            if (Next >= _corners.Count) return Vector3.Distance(here, _corners[_corners.Count - 1]);
            float n = Vector3.Distance(here, _corners[Next]);
            for (int i = Next; i < _corners.Count - 1; i++) n += Vector3.Distance(_corners[i], _corners[i + 1]);
            return n;
        }

        /// <summary>How far the villager is from the stretch of route it has left to walk:
        /// between the last corner passed and the next, in the floor plane. Zero before
        /// the first corner is passed and once the corners run out.</summary>
        internal float FromStretch(Vector3 here)
        {
            if (Next <= 0 || Next >= _corners.Count) return 0f;
            var a = _corners[Next - 1];
            var b = _corners[Next];
            // Here is a copy, so flattening it does not move the caller's position.
            a.y = b.y = here.y = 0f;                 // a corner carries the land's own height
            var seg = b - a;
            // A segment too short to project on is measured from its start.
            float t = seg.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(here - a, seg) / seg.sqrMagnitude) : 0f;
            return Vector3.Distance(here, a + seg * t);
        }

        // Where the feet are steered for the step about to be taken: a point
        // LookAheadMeters down the route from the villager, or the last corner
        // when the route runs out before that; the plan's end with no corners left.
        internal Vector3 Steer(Vector3 here)
        {
            if (_corners.Count == 0 || Next >= _corners.Count) return PlanTo;
            float ahead = RouteRules.LookAheadMeters;
            var from = here;
            for (int i = Next; i < _corners.Count; i++)
            {
                var c = _corners[i];
                float d = Utils.DistanceXZ(from, c);
                // Aims LookAheadMeters down the route: with 1.2 m to look and the next corner 0.5
                // m away, the aim is 0.7 m down the leg after it.
                if (d >= ahead)
                {
                    var dir = c - from; dir.y = 0f;
                    return from + dir.normalized * ahead;
                }
                ahead -= d;
                from = c;
            }
            // The route ran out short of the look ahead, so the last corner is the aim.
            return from;
        }
        // The leftover route in walking order, the point already reached first, as many
        // more as `meters` covers, sampled where each corner falls and corner-exact at
        // the end. The mark is measured down this, not the straight line to the goal, so
        // the corner the route turns it at is in the measure. Empty with no path.
        internal bool Ahead(Vector3 here, float meters, List<Vector3> into)
        {
            into.Clear();
            if (!Has || _corners.Count == 0 || Next >= _corners.Count) return false;
            into.Add(here);
            var from = here;
            float left = meters;
            // One past the last corner so the leg to PlanTo is covered.
            for (int i = Next; i <= _corners.Count && left > 0f; i++)
            {
                var to = i < _corners.Count ? _corners[i] : PlanTo;
                float d = Utils.DistanceXZ(from, to);
                if (d >= left)
                {
                    // A leg under a centimetre long takes its end without dividing by its length.
                    into.Add(d > 0.01f ? Vector3.Lerp(from, to, left / d) : to);
                    break;
                }
                into.Add(to);
                left -= d;
                from = to;
            }
            // The first entry is always the villager itself, so at least one more point is needed.
            return into.Count >= 2;
        }
    }

    /// <summary>The corners of the engine's route, reduced to the ones needed: a corner
    /// the mesh can walk straight past is dropped, so what is steered towards is what
    /// remains. A corner that ends a link keeps its place, since the traversal begins
    /// there.</summary>
    internal static class RouteCleaner
    {
        /// <summary>
        /// Shared scratch list, so Clean is not reentrant and must run on one thread.
        /// </summary>
        private static readonly List<Vector3> Kept = new List<Vector3>();

        internal static void Clean(List<Vector3> corners, Pathfinding.AgentType agent)
        {
            // With two corners or fewer there is nothing between them to drop.
            if (corners == null || corners.Count <= 2 || Pathfinding.instance == null) return;
            var filter = new UnityEngine.AI.NavMeshQueryFilter { agentTypeID = Pathfinding.instance.GetSettings(agent).m_build.agentTypeID, areaMask = -1 };
            Kept.Clear();
            Kept.Add(corners[0]);
            int s = 0;
            // Each step moves s forward by at least one, so the loop ends on the last corner,
            // which is always kept.
            while (s < corners.Count - 1)
            {
                s = RouteCleanRules.Next(s, corners.Count, (a, b) => UnityEngine.AI.NavMesh.Raycast(corners[a], corners[b], out _, filter),
                                         i => NavLinks.IsEnd(corners[i]));
                Kept.Add(corners[s]);
            }
            corners.Clear();
            corners.AddRange(Kept);
        }
    }

    /// <summary>The walk's thresholds. Flat distance only decided passing, so a corner
    /// on the floor below had the history walked on top of it counted as reached, moving
    /// the place the villager was heading out from under it. The per-tick decisions live
    /// here where a game test can set their truth tables.</summary>
    internal static class RouteRules
    {
        internal const float CornerMeters = 0.6f;              // a corner within this, on the same floor, is reached
        internal const float CornerRiseMeters = 1.6f;          // one roof rise, stairs rise up to about 1.2, a path up about one. A tall corner is a later stage's, walked to when reached not when glimpsed
        internal const float LookAheadMeters = 1.2f;         // aim this far down the route, not at the corner
        internal const float OffRouteMeters = 1.5f;
        internal const float ProgressMeters = 0.75f;          // legal burst between polls; no jump this clean
        internal const float NewGoalMeters = 1.0f;
        internal const float ReplanSeconds = 0.5f;
        internal const float NearCornerMeters = 1.2f;         // a stalled step counts pending this close to a corner
        internal const float NearCornerStallSeconds = 1.5f;   // ...stalled this long, with the route done with the corner's excuse
        internal const float SlideProbeMeters = 0.6f;         // the push raycast; standing contact is this half

        /// <summary>Whether a corner has been walked past. Never one on another floor; near
        /// enough on the same floor; a little farther after a stall; and past an arc wider
        /// than the reach once the villager is already along the next leg.</summary>
        internal static bool CornerPassed(float flat, float rise, float alongNext, float stalledSeconds = 0f)
        {
            // A corner on another floor is never passed, however near it is on the flat.
            if (System.Math.Abs(rise) > CornerRiseMeters) return false;
            if (flat <= CornerMeters) return true;
            if (stalledSeconds >= NearCornerStallSeconds && flat <= NearCornerMeters) return true;
            // Past an arc up to four reaches wide, 2.4 m, once the villager is already along the
            // next leg.
            return !float.IsNaN(alongNext) && alongNext > 0f && flat <= CornerMeters * 4f;
        }
        internal const float SlideAboveMeters = 0.6f;         // gaps below this heard as flat land nudge the heading off course
        internal const float SlideAfterSeconds = 0.5f;        // ...and only after this long against it: a doorway being walked through also sends a wall-down raycast, and bending then is what put the villager past its mark in a doorway

        /// <summary>Bends the heading along a hit's surface when the way runs into it, judged by
        /// the way (in, components), the hit normal, into destinations; the way unchanged when
        /// it points away or the remainder would be the length of the gap.</summary>
        internal static void Slide(float wayX, float wayZ, float normalX, float normalZ, out float x, out float z)
        {
            x = wayX; z = wayZ;
            // Negative when the way runs into the surface; zero or positive means it points along
            // or away, and the way is left alone.
            float into = wayX * normalX + wayZ * normalZ;
            if (into >= 0f) return;
            // Takes off the part of the way that goes into the surface and keeps the part along
            // it.
            float rx = wayX - normalX * into, rz = wayZ - normalZ * into;
            float m = (float)System.Math.Sqrt(rx * rx + rz * rz);
            // Head-on into a wall leaves under 0.2 of the way, too short a direction to steer by,
            // so the way stays.
            if (m < 0.2f) return;
            x = rx / m; z = rz / m;
        }

        /// <summary>A villager having left its route: farther than OffRouteMeters from the
        /// stretch it has left to walk.</summary>
        internal static bool OffRoute(float fromStretch) => fromStretch > OffRouteMeters;

        internal static bool Progressed(float bestLeft, float leftNow, float movedSinceMark)
            => leftNow <= bestLeft - ProgressMeters || movedSinceMark >= 1.125f;
        internal static bool NewGoal(float moved, float threshold)
            => moved > (threshold > 0f ? threshold : NewGoalMeters);
    }

    internal static class StairEndpointRules
    {
        internal const float SampleStep = 0.25f;
        internal const float MinRise = 0.75f;                  // a straight rising run must be at least this high
        internal const float LadderMinRise = 1f;               // one to climb, below this the wall walk reaches it alone
        internal const float MaxRise = 6f;                     // a stairwell, not a climb
        internal const float OutwardMeters = 0.6f;
        internal const float FloorSlack = 0.5f;
        internal const float MinHitShare = 0.6f;               // hits across the run it measured
        internal const float Backslide = 0.05f;
        internal const float MaxBackslideShare = 0.1f;
        internal const int MinSamples = 3;
        internal const float LadderUseMargin = 0.25f;          // a foot nearer the base than standing distance still needs the climb
        internal const float MatchXZ = 0.4f;                   // a walked endpoint is the watched one, moved slightly
        internal const float MatchY = 0.6f;
        internal const float SnapRadius = 0.75f;               // a craft's stair pieces sit this far from where their geometry reads
        internal const float SnapSlackY = 0.45f;               // a foot below the nav floor reads past this height
        internal const float StairCost = 1f;                   // climbing is preferred to jumping where both arrive (a parapet)
        internal const float LadderCost = 3f;
        internal const float RetrySeconds = 3f;                // an area that finds nothing yet may later
        internal const float ReachMeters = 64f;                // the engine's own agent reach

        /// <summary>The watching gives up on a link it has failed to use: a piece left in a
        /// packed place no creature can reach would otherwise be walked along forever,
        /// while its village is the one that must be served.</summary>
        internal const float SuspendAfterSeconds = 8f;
        internal const float SuspendSeconds = 120f;

        /// <summary>Turns the two axes' footprints and the floor under each into the span a
        /// staircase covers, or the reason there is none. A span needs a straight rise, one
        /// way, between MinRise and MaxRise.</summary>
        internal static Span Choose(float[] forward, float forwardFirstT, float[] right, float rightFirstT, float step)
        {
            var fwd = Axis(forward, forwardFirstT, step, 0);
            var rgt = Axis(right, rightFirstT, step, 1);
            // The axis with the larger rise wins when both are valid; a tie goes to forward.
            var best = !fwd.Valid ? rgt : !rgt.Valid ? fwd : Mathf.Abs(fwd.Rise) >= Mathf.Abs(rgt.Rise) ? fwd : rgt;
            if (!best.Valid) return best;
            if (Mathf.Abs(best.Rise) < MinRise) return new Span { Why = $"no straight rise (best {Mathf.Abs(best.Rise):0.0} m)" };
            if (Mathf.Abs(best.Rise) > MaxRise) return new Span { Why = $"rise {Mathf.Abs(best.Rise):0.0} m is more than a stair" };
            return best;
        }

        private static Span Axis(float[] h, float firstT, float step, int axis)
        {
            if (h == null || h.Length == 0) return new Span { Why = "no surface" };
            int first = -1, last = -1, hits = 0;
            for (int i = 0; i < h.Length; i++)
            {
                if (float.IsNaN(h[i])) continue;
                if (first < 0) first = i;
                last = i;
                hits++;
            }
            if (hits < MinSamples) return new Span { Why = "too few hits" };
            // Hits must cover at least 60% of the samples from first hit to last: 5 hits over 10
            // slots fails.
            if (hits < MinHitShare * (last - first + 1)) return new Span { Why = "too few hits" };
            float rise = h[last] - h[first];
            int ascend = rise >= 0f ? 1 : -1;
            int backslides = 0, measured = 0;
            float prev = h[first];
            for (int i = first + 1; i <= last; i++)
            {
                if (float.IsNaN(h[i])) continue;
                measured++;
                // A step back against the rise of more than 5 cm counts as a backslide.
                if ((h[i] - prev) * ascend < -Backslide) backslides++;
                prev = h[i];
            }
            // More than one backslide in ten measured steps means the run is not one straight
            // rise.
            if (measured > 0 && backslides > MaxBackslideShare * measured)
                return new Span { Why = "no straight rise (it turns back on itself)" };
            int lo = ascend > 0 ? first : last, hi = ascend > 0 ? last : first;
            // Sign pushes each end outward by OutwardMeters along whichever way the samples run
            // from low to high.
            int sign = hi > lo ? 1 : -1;
            return new Span
            {
                Valid = true, Axis = axis,
                TLow = firstT + lo * step - sign * OutwardMeters, THigh = firstT + hi * step + sign * OutwardMeters,
                HLow = h[lo], HHigh = h[hi], Rise = Mathf.Abs(rise)
            };
        }

        // A hit more than this far from the expected floor means the hit is on a surface
        // above the run (eaves, a deck), not the ground under it.
        internal static bool FloorAgrees(float hitY, float expectedY) => Mathf.Abs(hitY - expectedY) <= FloorSlack;

        // A ladder is used from its own base, climbed to stand at the top: a short rung is
        // missed, and one blocking the way only when the way has to pass beneath the
        // climbing arc, which standing distance from the base allows.
        internal static bool LadderUsable(float rise, float baseToPivot, float useDistance)
            => rise >= LadderMinRise && baseToPivot < useDistance - LadderUseMargin;

        // Endpoints agree within rounding, flat and in height.
        internal static bool Matches(float dxz, float dy) => dxz <= MatchXZ && dy <= MatchY;

        internal struct Span
        {
            internal bool Valid;
            internal int Axis;          // 0 forward, 1 right
            internal float TLow, THigh;
            internal float HLow, HHigh;
            internal float Rise;
            internal string Why;
        }
    }

    /// <summary>The pull between corners, judged against the mesh the route was
    /// decided on. A corner the mesh cannot reach past from the start is kept.
    /// <paramref name="anchor"/> keeps a corner that ends a link, whose geometry the
    /// mesh does not hold.</summary>
    internal static class RouteCleanRules
    {
        internal static int Next(int start, int count, System.Func<int, int, bool> blocked, System.Func<int, bool> anchor)
        {
            // Reaches as far as the mesh allows from start; the last corner still clear is kept.
            for (int e = start + 2; e < count; e++)
            {
                // A link end stops the pull, since the mesh holds no geometry across the link.
                if (anchor(e - 1)) return e - 1;
                if (blocked(start, e)) return e - 1;
            }
            // Nothing blocked, so the pull reaches straight to the last corner.
            return count - 1;
        }
    }
    internal static class StallRules
    {
        internal const float InPlaceMeters = 1.5f;
        internal const float WedgedOnGroundSeconds = 25f;   // an on-ground creature still, for this long, in a place it is being asked to move
        internal const int MaxHopsPerSpot = 2;              // automated hops one villager may make at one place before it waits for a person
        internal const float PaceMeters = 8.0f;              // over at least PaceSeconds, progress this much is pacing
        internal const float PacingSeconds = 45f;
        internal const float ReplanAfter = 2.5f;
        internal const float DoorAfter = 4f;
        internal const float StepUpAfter = 5f;
        internal const float SidestepAfter = 7f;
        internal const float SnapAfter = 12f;
        internal const float GiveUpAfter = 20f;

        internal static bool Wedged(float inPlaceSeconds, bool askedToMove, bool arrivedRecently)
            => askedToMove && !arrivedRecently && inPlaceSeconds >= WedgedOnGroundSeconds;
        internal static bool MayHop(int hopsHere) => hopsHere < MaxHopsPerSpot;
        internal static bool Pacing(float pacingSeconds, bool askedToMove, bool arrivedRecently, float goalMeters)
            => askedToMove && !arrivedRecently && goalMeters > 10f && pacingSeconds >= PacingSeconds;
        internal static float After(Rung rung)
        {
            switch (rung)
            {
                case Rung.Replan: return 2.5f;
                case Rung.Door: return 4.0f;
                case Rung.StepUp: return 5.0f;
                case Rung.Sidestep: return 7.0f;
                case Rung.Snap: return 12f;
                case Rung.GiveUp: return 20f;
                default: return 0f;
            }
        }
        internal static bool StepsUp(bool onStairLink) => !onStairLink;
        internal static Rung Next(Rung done, float stalledSeconds)
        {
            // GiveUp is the last rung; nothing follows it.
            if (done >= Rung.GiveUp) return Rung.None;
            var r = done + 1;
            // Rungs are tried in order, one per call, each only once the stall has lasted its
            // After time.
            return stalledSeconds >= After(r) ? r : Rung.None;
        }

        // A short detour off a spot the villager has stood still in, far from its goal.
        internal const float DetourAfterSeconds = 1.5f;     // stop short of the wander retarget (three seconds)
        internal const float DetourCooldownSeconds = 3f;
        internal const float DetourMeters = 2.5f;
        internal const float DetourSeconds = 2.5f;
        internal static bool Detours(float inPlaceSeconds, float sinceLastDetour, bool farFromGoal)
            => farFromGoal && inPlaceSeconds >= DetourAfterSeconds && sinceLastDetour >= DetourCooldownSeconds;
        internal enum Rung { None, Replan, Door, StepUp, Sidestep, Snap, GiveUp }
    }
}
