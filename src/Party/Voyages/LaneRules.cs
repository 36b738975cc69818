using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Party.Voyages;

/// <summary>Where a lane may run, as pure numbers: the rules an AI waypoint is checked against,
/// the bands of the chart the GRAPH is stored in, and the geometry turning waypoints into tiles.</summary>
internal static class LaneRules
{
    /// <summary>Far enough apart to be worth a mark; close enough to be one passage, not two.</summary>
    internal const float LinkMeters = 120f;
    /// <summary>Marking has to run, not dawdle.</summary>
    internal const double LinkSeconds = 180.0;

    /// <summary>
    /// What a sailor -knows- of a gap he has never sailed, priced against one he has: ahead of
    /// the open sea, so the open-sea FALLBACK is still there when he knows nothing of the lane
    /// - a path that works, never a map that traps him.
    /// </summary>
    internal const float TrustedCost = 0.05f;

    /// <summary>The THREE bands a chart tile is read as - the only place their edges exist.</summary>
    internal enum Footing { Land, Shallow, Deep }

    /// <summary>Which band a cell's depth falls in, given where the mapper agreed the keel-line falls.</summary>
    internal static Footing FootingOf(float depth, float keelLine)
    {
        // With a keelLine at or below 0.25, no depth is ever Shallow.
        if (depth < 0.25f) return Footing.Land;            // a bank
        if (depth < keelLine) return Footing.Shallow;      // wades, so the tile agrees with the way is said to
        return Footing.Deep;
    }

    /// <summary>
    /// Whether one more waypoint belongs to the lane being marked: only if marking is still open,
    /// close enough to the last, and soon enough after it - so a walk across to start a NEW lane
    /// can never quietly become a tail of this one.
    /// </summary>
    internal static bool Links(bool open, float metresFromLast, double secondsSinceLast)
        => open && metresFromLast <= LinkMeters && secondsSinceLast <= LinkSeconds;

    /// <summary>
    /// The chart tiles one LEG of a lane covers: every tile whose centre lies within
    /// <paramref name="halfWidth"/> (plus half a tile) of the straight line between the two
    /// waypoints, tagged with which lane and leg it is. Only cells not already claimed are
    /// recorded, so the first claim on a tile stands and the same lanes in the same order
    /// always give the same tags - a tile's OWNER is part of its meaning.
    /// </summary>
    internal static void LegCells(float ax, float az, float bx, float bz, float cell, float halfWidth,
        Dictionary<long, (int lane, int leg)> into, int lane, int leg)
    {
        // The box is widened by halfWidth, and every tile whose centre could pass the distance
        // test is visited.
        float minX = Math.Min(ax, bx) - halfWidth, maxX = Math.Max(ax, bx) + halfWidth;
        float minZ = Math.Min(az, bz) - halfWidth, maxZ = Math.Max(az, bz) + halfWidth;
        // Floor rather than truncation, so negative coordinates land in the right tile: -0.5 / 10
        // gives tile -1, not 0.
        int i0 = (int)Math.Floor(minX / cell), i1 = (int)Math.Floor(maxX / cell);
        int j0 = (int)Math.Floor(minZ / cell), j1 = (int)Math.Floor(maxZ / cell);
        for (int i = i0; i <= i1; i++)
        for (int j = j0; j <= j1; j++)
        {
            // The centre of the tile, tested against the leg itself - a corner-test would draw a
            // square tile where the lane bends, and a lane is one passage, not a row of boxes.
            float cx = (i + 0.5f) * cell, cz = (j + 0.5f) * cell;
            // The tolerance is half a tile beyond halfWidth. With cell 10 and halfWidth 5, tiles
            // with centres up to 10 m from the leg are taken.
            if (DistanceToLeg(cx, cz, ax, az, bx, bz) > halfWidth + cell * 0.5f) continue;
            long key = SeaChart.Key(i, j);
            if (into.ContainsKey(key)) continue;        // the earlier lane's claim stands - deterministic order
            into[key] = (lane, leg);
        }
    }

    /// <summary>How far a point is from the segment between two waypoints - the test that puts a
    /// chart tile on a lane, and so decides where a sailor is held to it.</summary>
    internal static float DistanceToLeg(float px, float pz, float ax, float az, float bx, float bz)
    {
        float dx = bx - ax, dz = bz - az;
        float len2 = dx * dx + dz * dz;
        // The projection is clamped to the segment, so points beyond an end measure to that
        // waypoint. A leg of near-zero length measures to its first point.
        float t = len2 > 1e-6f ? Math.Max(0f, Math.Min(1f, ((px - ax) * dx + (pz - az) * dz) / len2)) : 0f;
        float ex = px - (ax + dx * t), ez = pz - (az + dz * t);
        return (float)Math.Sqrt(ex * ex + ez * ez);
    }

    /// <summary>
    /// Which waypoint, if any, lies within <paramref name="reach"/> of a point - marking a point
    /// joins its nearby waypoint rather than crossing it with a stray thread.
    /// </summary>
    internal static int NearestMark(IList<(float x, float z)> points, float x, float z, float reach)
    {
        // Starting bestD at reach makes reach inclusive, and -1 comes back when nothing lies
        // within it.
        int best = -1;
        float bestD = reach;
        for (int i = 0; i < points.Count; i++)
        {
            float dx = points[i].x - x, dz = points[i].z - z;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            // Ties are not skipped, so among equally near marks the later index wins.
            if (d > bestD) continue;
            bestD = d; best = i;
        }
        return best;
    }

    /// <summary>
    /// Which LEG a point lies near - its FIRST waypoint's index, the thing a lane's leg is
    /// named by elsewhere - or <c>-1</c>. Nearest by the same distance the lane's own
    /// tiles are measured by.
    /// </summary>
    internal static int NearestLeg(IList<(float x, float z)> points, float x, float z, float reach)
    {
        int best = -1;
        float bestD = reach;
        // With fewer than two points there is no leg, and the result is -1.
        for (int i = 0; i + 1 < points.Count; i++)
        {
            float d = DistanceToLeg(x, z, points[i].x, points[i].z, points[i + 1].x, points[i + 1].z);
            if (d > bestD) continue;
            bestD = d; best = i;
        }
        return best;
    }

    /// <summary>
    /// The same course run the other way - for marking ON from a lane's START, which is
    /// marking on from the END of its reversal: nothing else in the lane's shape changes.
    /// </summary>
    internal static List<(float x, float z)> Reversed(IList<(float x, float z)> points)
    {
        var open = new List<(float x, float z)>(points.Count);
        for (int i = points.Count - 1; i >= 0; i--) open.Add(points[i]);
        return open;
    }

    /// <summary>
    /// The chart tiles of one course, read WITH their owners, in course order, as maximal runs a
    /// lane and the open sea each own: a run belongs to one lane, a leg of it, or to neither
    /// (<c>lane</c> -1 - the open sea). Pure, so it is testable off Unity.
    /// <paramref name="laneOf"/> is the tagging of the tiles.
    /// </summary>
    internal static List<Run> Runs(IList<(int i, int j)> cells, Func<int, int, (int lane, int leg)> laneOf)
    {
        var result = new List<Run>();
        for (int k = 0; k < cells.Count;)
        {
            // Every cell is looked up once here and once in the inner loop. An empty course gives
            // an empty list.
            var (lane, leg) = laneOf(cells[k].i, cells[k].j);
            var run = new Run { From = k, To = k, Lane = lane, FirstLeg = leg, LastLeg = leg };
            int j;
            for (j = k + 1; j < cells.Count; j++)
            {
                var (l2, leg2) = laneOf(cells[j].i, cells[j].j);
                // Runs split only when the lane changes, so one run may cross several legs of the
                // same lane. FirstLeg comes from its first cell and LastLeg from its last.
                if (l2 != lane) break;                 // run is a tributary, or open sea again
                run.To = j;
                // Open-sea runs keep the leg from their first cell, and that leg carries no
                // meaning.
                if (lane >= 0) run.LastLeg = leg2;
            }
            result.Add(run);
            // The next run starts at the cell that broke this one, so the runs cover every cell
            // exactly once.
            k = j;
        }
        return result;
    }

    /// <summary>The waypoints a run's stretch of a lane passes, in the order the vessel passes them -
    /// BACKWARD when it runs against the marking: a leg is a leg, whichever way it is being sailed.</summary>
    internal static List<(float x, float z)> Along(IList<(float x, float z)> lane, int firstLeg, int lastLeg)
    {
        var span = new List<(float x, float z)>();
        // Only the waypoints between the legs are given. With legs 1 to 3, the result is lane[2],
        // lane[3]; with legs 3 to 1, it is lane[3], lane[2]. Equal legs give an empty list.
        if (lastLeg >= firstLeg)
            for (int leg = firstLeg + 1; leg <= lastLeg; leg++) span.Add(lane[leg]);
        else
            for (int leg = firstLeg; leg > lastLeg; leg--) span.Add(lane[leg]);
        return span;
    }

    /// <summary>One maximal stretch of one course's tiles and the lane, if any, those tiles are on.</summary>
    internal struct Run
    {
        internal int From, To;
        internal int Lane;           // -1: open sea
        internal int FirstLeg, LastLeg;
        internal bool OnLane => Lane >= 0;
    }
}
