using System.Collections.Generic;
using UnityEngine;
namespace Jalnolor.Party.Voyages;
// The second chart. SeaChart draws coastlines from the world's own ocean test and
// therefore cannot see buildings: they are drawn on the land. The ship's hull can.
// So it is the boat that finds the plank under her channel.
internal static class LocalChart
{
    /// <summary>
    /// Shared buffer for the overlap query: at most 16 colliders per box are seen, and any past
    /// that are dropped without notice.
    /// </summary>
    static readonly Collider[] Overlaps = new Collider[16];
    static int _solidMask;
    /// <summary>
    /// Zero stands for "not looked up yet", so the layer lookup runs once and is then kept.
    /// </summary>
    static int SolidMask => _solidMask != 0 ? _solidMask
        : (_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece"));

    // Keep the heightmap that answered last.
    static Heightmap _last;
    static readonly List<Heightmap> Found = new List<Heightmap>();

    // The ground under a point.
    internal static bool Ground(Vector3 at, out float height)
    {
        height = 0f;
        // The cached heightmap is tried first because nearby samples along a route almost always
        // fall on the same tile.
        if (_last != null && !_last.IsDistantLod && _last.IsPointInside(at, 0f) && _last.GetWorldHeight(at, out height)) return true;
        // Found is a shared list, so it is cleared before each lookup to drop the last call's
        // results.
        Found.Clear();
        Heightmap.FindHeightmap(at, 0f, Found);
        foreach (var hm in Found)
        {
            // A distant LOD tile is skipped because its heights are too coarse to judge depth
            // under a keel.
            if (hm == null || hm.IsDistantLod || !hm.GetWorldHeight(at, out height)) continue;
            _last = hm;
            return true;
        }
        return false;
    }
    internal static bool Deep(Vector3 at, Hull hull, float water)
    {
        // Ground that cannot be read counts as deep, so an unloaded tile never blocks a route by
        // itself.
        if (!Ground(at, out var ground)) return true; // unknown
        return LocalPlanRules.Floats(water - ground, hull.Draft);
    }
    // Clearance at the sides, where a hull only needs LocalPlanRules.SideWater.
    internal static bool DeepSide(Vector3 at, float water)
    {
        if (!Ground(at, out var ground)) return true;
        return LocalPlanRules.SideFloats(water - ground);
    }
    // A collider at her keel line, not a ray down through her middle.
    // Ground is excluded first, as is her own hull.
    internal static Collider Solid(Ship self, Vector3 at, Vector3 heading, Hull hull, float water)
    {
        float keel = SeaDepth.KeelLine(hull.Draft);
        // The box is the keel slice widened 0.25 m each side and 1 m long each way. For a half
        // beam of 2 and a keel line of 1 the half extents are 2.25, 0.9, 1.
        var half = new Vector3(hull.HalfBeam + 0.25f, keel * 0.5f + 0.4f, 1f);
        // The box is centred half a keel below the surface and raised 0.1 m, so its top clears the
        // waterline by about half a metre.
        var centre = new Vector3(at.x, water - keel * 0.5f + 0.1f, at.z);
        // A near-zero heading cannot give a rotation, so an unrotated box is used instead.
        var rotation = heading.sqrMagnitude > 0.01f ? Quaternion.LookRotation(heading) : Quaternion.identity;
        int n = Physics.OverlapBoxNonAlloc(centre, half, Overlaps, rotation, SolidMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            var col = Overlaps[i];
            if (col == null || col is TerrainCollider) continue;
            if (col.GetComponentInParent<Heightmap>() != null) continue; // the ground
            if (self != null && col.GetComponentInParent<Ship>() == self) continue;
            // Another ship or a character is not terrain to route around.
            if (col.GetComponentInParent<Ship>() != null || col.GetComponentInParent<Character>() != null) continue;
            return col;
        }
        return null;
    }
    /// <summary>
    /// Walks from a to b one Step at a time. It returns the first spot where depth fails, or where
    /// a solid collider lies on a sample Solid checks, which is every SolidEvery-th one. solid
    /// tells the two cases apart.
    /// </summary>
    internal static bool Blocked(Ship self, Vector3 a, Vector3 b, Hull hull, float water,
        out Vector3 at, out bool solid)
    {
        at = b;
        solid = false;
        var flat = b - a;
        flat.y = 0f;
        float distance = flat.magnitude;
        // A leg shorter than a centimetre has no heading, so it counts as clear.
        if (distance < 0.01f) return false;
        var heading = flat / distance;
        // Sides are probed at 70% of the half beam, perpendicular to the heading in the horizontal
        // plane.
        var beam = new Vector3(heading.z, 0f, -heading.x) * (hull.HalfBeam * 0.7f);
        int steps = Mathf.FloorToInt(distance / LocalPlanRules.Step);
        for (int i = 0; i <= steps; i++)
        {
            var at0 = a + heading * (i * LocalPlanRules.Step);
            if (!Deep(at0, hull, water) || !DeepSide(at0 + beam, water) || !DeepSide(at0 - beam, water))
            {
                // A depth failure reports the sample point itself. A solid reports the nearest
                // point on the collider.
                at = at0; // depth owns it
                return true;
            }
            // The box query costs more than the depth reads, so it runs only on every second
            // metre.
            if (i % LocalPlanRules.SolidEvery != 0) continue;
            var hit = Solid(self, at0, heading, hull, water);
            if (hit != null) { at = hit.ClosestPoint(at0); solid = true; return true; }
        }
        return false;
    }
    // The nearest point around `near` a ship with the same rules could stand.
    // Expanding rings, because the first foot of deep ground past a pier is exactly
    // the one she may be asked to come to.
    internal static bool OpenNear(Ship self, Vector3 near, Hull hull, float water, out Vector3 spot)
    {
        spot = near;
        // Rings are searched at 0, 2, 4 and 6 m. The centre is tried once, then each ring gets 8
        // points, 45 degrees apart.
        for (float ring = 0f; ring <= 6f; ring += 2f)
        {
            int stops = ring <= 0f ? 1 : 8;
            for (int i = 0; i < stops; i++)
            {
                float angle = i * Mathf.PI * 2f / 8f;
                var at = near + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring;
                // Probes are taken along the world axes, not a heading, since no heading is known
                // here.
                var beam = new Vector3(hull.HalfBeam * 0.7f, 0f, 0f);
                var heading = new Vector3(0f, 0f, hull.HalfBeam * 0.7f);
                if (!Deep(at, hull, water) || !DeepSide(at + beam, water) || !DeepSide(at - beam, water)
                    || !DeepSide(at + heading, water) || !DeepSide(at - heading, water)) continue;
                if (Solid(self, at, Vector3.forward, hull, water) != null) continue;
                spot = at;
                return true;
            }
        }
        return false;
    }
    internal static bool Detour(Ship self, Vector3 from, Vector3 to, Hull hull, float water,
        out List<Vector3> path)
    {
        path = new List<Vector3>();
        const float cell = LocalPlanRules.Cell;
        var midway = (from + to) * 0.5f;
        // Only far enough to go round what is between them.
        float range = Mathf.Min(LocalPlanRules.Window, Utils.DistanceXZ(from, to) + 60f);
        int radius = Mathf.CeilToInt(range * 0.5f / cell);
        int ox = Mathf.FloorToInt(midway.x / cell) - radius;
        int oz = Mathf.FloorToInt(midway.z / cell) - radius;
        int size = radius * 2 + 1;
        // Cell answers are cached by key, because the search and Smooth both ask the same cells
        // many times.
        var open = new Dictionary<long, bool>();
        float radiusMetres = hull.HalfBeam * 0.9f;
        bool Open(int x, int z)
        {
            // Anything outside the window is closed, which keeps the search inside it.
            if (x < 0 || z < 0 || x >= size || z >= size) return false;
            long k = SeaChart.Key(x, z);
            if (open.TryGetValue(k, out var known)) return known;
            var at = new Vector3((ox + x + 0.5f) * cell, water, (oz + z + 0.5f) * cell);
            bool ok = Deep(at, hull, water) && DeepSide(at + new Vector3(radiusMetres, 0f, 0f), water)
                && DeepSide(at - new Vector3(radiusMetres, 0f, 0f), water)
                && DeepSide(at + new Vector3(0f, 0f, radiusMetres), water)
                && DeepSide(at - new Vector3(0f, 0f, radiusMetres), water)
                && !Physics.CheckSphere(new Vector3(at.x, water - 0.3f, at.z), radiusMetres, SolidMask, QueryTriggerInteraction.Ignore);
            open[k] = ok;
            return ok;
        }
        int sx = Mathf.FloorToInt(from.x / cell) - ox, sz = Mathf.FloorToInt(from.z / cell) - oz;
        int ex = Mathf.FloorToInt(to.x / cell) - ox, ez = Mathf.FloorToInt(to.z / cell) - oz;
        // A closed goal cell cannot be reached, so the search is not started.
        if (!Open(ex, ez)) return false;
        var search = new SeaSearch(sx, sz, ex, ez,
            (x, z) => Mathf.Abs(x - sx) <= 1 && Mathf.Abs(z - sz) <= 1 ? 0f : (Open(x, z) ? 0f : -1f),
            size * size);
        while (search.Step(512) == ChartState.Running) { }
        if (search.State != ChartState.Found) return false;
        foreach (var c in SeaChart.Smooth(search.Cells, Open))
            path.Add(new Vector3((ox + c.Item1 + 0.5f) * cell, water, (oz + c.Item2 + 0.5f) * cell));
        if (path.Count == 0) return false;
        // The last cell's centre is replaced by the exact target, so the path ends where it was
        // asked to.
        path[path.Count - 1] = new Vector3(to.x, water, to.z); // precision
        global::Jalnolor.Core.Log.Info($"[sail-diag] local detour from ({from.x:0},{from.z:0}) to ({to.x:0},{to.z:0}): "
            + $"{path.Count} points, {search.Expanded} of {size * size} cells");
        return true;
    }
}
