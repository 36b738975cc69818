using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Jalnolor.Party.Voyages;

// The chart the boat plans its own water by.
internal static class SeaChart
{
    internal const float ClearanceCap = 24f;   // no shallow cost beyond this, so mild water cannot dominate
    internal const float ClearanceWeight = 8f;
    internal const float HazardCost = 25f;     // a hazardous cell, spent once per cell the route crosses
    internal const float StraightSlack = 1f;   // multiple of a cell still called straight
    internal const float TightCost = 4f;
    internal const float ObstacleRadius = 1.5f;
    internal const float ObstacleMostRadius = 6f;
    private const double Day = 1800d;
    internal const float ApproachWeight = 4f;
    internal const int CoarseFactor = 16;

    // Distance from a floating cell to the nearest cell that does not float, capped.
    internal static float LandClearance(Func<int, int, bool> floats, int x, int z, float cell, float cap)
    {
        if (!floats(x, z)) return 0f;
        float found = cap;
        int reach = (int)Math.Ceiling(cap / cell);
        // Rings are walked outward, and the search stops once a ring's inner edge is past the best
        // distance already found.
        for (int ring = 1; ring <= reach + 1; ring++)
        {
            if ((ring - 0.5f) * cell >= found) break;
            for (int dx = -ring; dx <= ring; dx++)
                for (int dz = -ring; dz <= ring; dz++)
                {
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring) continue;
                    if (floats(x + dx, z + dz)) continue;
                    // The distance is measured centre to centre, less half a cell, which gives the
                    // distance to the near edge of the cell.
                    float distance = (float)Math.Sqrt(dx * dx + dz * dz) * cell - cell * 0.5f;
                    if (distance < found) found = distance;
                }
        }
        return Math.Max(0f, found);
    }

    // -1 is not water at all. Shallow, land within her beam, or an obstacle nearer
    // than she needs costs extra.
    internal static float Cost(float depth, float shallowest, float land, float obstacle, Hull hull)
    {
        // Draft and beam are hard limits. Anything past them is impassable, while tight water only
        // costs more.
        if (depth < SeaDepth.KeelLine(hull.Draft) || land < hull.HalfBeam) return -1f;
        float required = HullRules.Required(hull);
        // Distance is floored at 0.5 m, so 1/near stays bounded at 2.
        float near = Math.Max(Math.Min(land, obstacle), 0.5f);
        float cost = SeaDepth.ShallowCost(Math.Max(0f, shallowest))
                   + ClearanceWeight * Math.Max(0f, 1f / near - 1f / ClearanceCap);
        if (land < required) cost += TightCost;
        return obstacle < required ? cost + HazardCost : cost;
    }

    // Seen twice or more, an obstacle is kept ten days; otherwise two.
    internal static bool ObstacleKept(double sinceSeen, int times)
        => sinceSeen < (times >= 2 ? 10 : 2) * Day;

    internal static bool Straight(float cost, float land, float obstacle, Hull hull)
        => cost >= 0f && Math.Min(land, obstacle) >= HullRules.Required(hull) + StraightSlack;

    // Nearest passing cell in growing square rings, bounded by `most`.
    internal static bool Nearest(int x, int z, Func<int, int, bool> passes, int most,
        out int foundX, out int foundZ)
    {
        for (int radius = 0; radius <= most; radius++)
            for (int dx = -radius; dx <= radius; dx++)
                for (int dz = -radius; dz <= radius; dz++)
                {
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != radius) continue;
                    if (!passes(x + dx, z + dz)) continue;
                    foundX = x + dx;
                    foundZ = z + dz;
                    return true;
                }
        foundX = x; foundZ = z;
        return false;
    }

    // Keep a cell only where the line from the last kept one fails the pair test.
    // Ordered start..goal, goal kept, and never longer than the input.
    internal static List<(int, int)> Smooth(List<(int, int)> cells, Func<int, int, bool> passes)
    {
        var kept = new List<(int, int)>();
        if (cells == null || cells.Count == 0) return kept;
        kept.Add(cells[0]);
        int at = 0;
        // Starting at index 2 means neighbouring cells are never tested against each other. A
        // failed line keeps the cell just before it.
        for (int i = 2; i < cells.Count; i++)
        {
            if (Clear(cells[at], cells[i], passes)) continue;
            kept.Add(cells[i - 1]);
            at = i - 1;
        }
        if (cells.Count > 1) kept.Add(cells[cells.Count - 1]);
        return kept;
    }

    // Samples the line four times per cell and asks each rounded cell.
    internal static bool Clear((int, int) a, (int, int) b, Func<int, int, bool> passes)
    {
        int dx = b.Item1 - a.Item1, dz = b.Item2 - a.Item2;
        int steps = Math.Max(1, 4 * Math.Max(Math.Abs(dx), Math.Abs(dz)));
        // The end cells themselves are not sampled, so only the cells in between decide the
        // result.
        for (int i = 1; i < steps; i++)
        {
            double fraction = (double)i / steps;
            int x = (int)Math.Round(a.Item1 + dx * fraction);
            int z = (int)Math.Round(a.Item2 + dz * fraction);
            if (!passes(x, z)) return false;
        }
        return true;
    }

    // Land and hazards end the line, except within `beach` of the far end; otherwise
    // the cost grows with distance.
    internal static float Approach(float fx, float fz, float tx, float tz,
        Func<float, float, float> depthAt, Func<float, float, bool> hazard,
        float draft, float reach, float beach)
    {
        float dx = tx - fx, dz = tz - fz;
        float distance = (float)Math.Sqrt(dx * dx + dz * dz);
        if (distance > reach) return -1f;
        // Samples run every 2 m. The last `beach` metres are not checked, so a landing that ends
        // on a shore still counts.
        for (float at = 0f; at < distance - beach; at += 2f)
        {
            float x = fx + dx * at / Math.Max(distance, 0.001f);
            float z = fz + dz * at / Math.Max(distance, 0.001f);
            if (hazard != null && hazard(x, z)) return -1f;
            if (!SeaDepth.Floats(depthAt(x, z), draft)) return -1f;
        }
        return distance * ApproachWeight;
    }

    // Floor, so the negative branch is load-bearing: -1 must never map to 0.
    internal static int CoarseOf(int fine) => fine >= 0 ? fine / CoarseFactor : (fine + 1) / CoarseFactor - 1;

    internal static HashSet<long> Corridor(List<(int, int)> coarseRoute, int radius)
    {
        var keep = new HashSet<long>();
        if (coarseRoute == null) return keep;
        foreach (var cell in coarseRoute)
            for (int dx = -radius; dx <= radius; dx++)
                for (int dz = -radius; dz <= radius; dz++)
                    keep.Add(Key(cell.Item1 + dx, cell.Item2 + dz));
        return keep;
    }

    internal static bool InCorridor(HashSet<long> corridor, int x, int z)
        => corridor.Contains(Key(CoarseOf(x), CoarseOf(z)));

    /// <summary>
    /// The low part is cast to uint, so a negative z does not sign-extend over the x half.
    /// </summary>
    internal static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;
}
