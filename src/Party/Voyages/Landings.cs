using System;
using Jalnolor.Colonies;
using Jalnolor.Gui;
using UnityEngine;

namespace Jalnolor.Party.Voyages;

/// <summary>Where a click meets the shore, as pure numbers over a height function.</summary>
internal static class LandingRules
{
    /// <summary>How far from a click a shore is looked for.</summary>
    internal const float Reach = 150f;
    /// <summary>
    /// Ring spacing, and also the arc spacing between samples on each ring, so a search covers
    /// about every 4 m out to Reach.
    /// </summary>
    private const float Step = 4f;
    /// <summary>How far off the shore, toward the water, a vessel is sent to.</summary>
    internal const float Offing = 8f;

    /// <summary>
    /// Land and Water leave a band from 0.5 below to 0.3 above the water level that is neither, so
    /// a sample there is never taken as shore or as sea.
    /// </summary>
    internal static bool Land(float height, float water) => height > water + 0.3f;
    internal static bool Water(float height, float water) => height < water - 0.5f;

    /// <summary>
    /// The shore nearest a click (<paramref name="lx"/>, <paramref name="lz"/>) and the point
    /// just off it on the water (<paramref name="ox"/>, <paramref name="oz"/>).
    /// </summary>
    internal static bool Snap(float x, float z, Func<float, float, float> height, float water,
        out float lx, out float lz, out float ox, out float oz)
    {
        // When Coast fails, the shore and sail points are left at the click, so callers get sane
        // outputs alongside false.
        if (!Coast(x, z, height, water, out lx, out lz, out float wx, out float wz))
        {
            ox = lx;
            oz = lz;
            return false;
        }
        // The sail point lies toward the water point, at most Offing from the shore. With water 20
        // m off, scale is 8/20 = 0.4, so the vessel is sent 8 m out. Closer water is used as
        // found, and an almost coincident point leaves sail on the shore.
        float dx = wx - lx, dz = wz - lz;
        float len = (float)Math.Sqrt(dx * dx + dz * dz);
        float scale = len > 0.01f ? Math.Min(Offing, len) / len : 0f;
        ox = lx + dx * scale;
        oz = lz + dz * scale;
        return true;
    }

    /// <summary>
    /// Same search, for callers that only want the shore.
    /// </summary>
    internal static bool Snap(float x, float z, Func<float, float, float> height, float water,
        out float lx, out float lz)
        => Snap(x, z, height, water, out lx, out lz, out _, out _);

    private static bool Coast(float x, float z, Func<float, float, float> height, float water,
        out float lx, out float lz, out float wx, out float wz)
    {
        lx = x; lz = z;
        wx = x; wz = z;
        // A click off land keeps the click as the water point, so the offing is measured from the
        // nearest land back toward the click.
        if (!Land(height(x, z), water))
            return Nearest(x, z, (px, pz) => Land(height(px, pz), water), out lx, out lz);

        // A click on land needs water within Reach; otherwise there is no shore to report.
        if (!Nearest(x, z, (px, pz) => Water(height(px, pz), water), out wx, out wz)) return false;

        // From the water back toward the click: the first land met is the shore.
        float dx = x - wx, dz = z - wz;
        float len = (float)Math.Sqrt(dx * dx + dz * dz);
        // Steps of 2 m from the water toward the click, so the shore found is accurate to about 2
        // m.
        for (float t = 0f; t <= len; t += 2f)
        {
            float px = wx + dx * t / len, pz = wz + dz * t / len;
            if (Land(height(px, pz), water))
            {
                lx = px;
                lz = pz;
                return true;
            }
        }
        // Reached only if every sample up to the click sits in the neither band, which leaves the
        // click itself as the shore.
        lx = x;
        lz = z;
        return true;
    }

    /// <summary>Rings outward from the point, a step apart, until one holds a wanted spot.</summary>
    private static bool Nearest(float x, float z, Func<float, float, bool> wanted, out float fx, out float fz)
    {
        // Rings are tried from the smallest, so the first hit lies in the nearest ring that has
        // one. Within a ring, the order runs from the +x direction, so the hit need not be the
        // very closest.
        for (float r = Step; r <= Reach; r += Step)
        {
            // The number of samples grows with the ring, keeping them about Step apart: 7 at r =
            // 4, and 236 at r = 150.
            int count = (int)Math.Ceiling(r * Math.PI * 2d / Step);
            for (int k = 0; k < count; k++)
            {
                double angle = k * Math.PI * 2d / count;
                float px = x + (float)Math.Cos(angle) * r;
                float pz = z + (float)Math.Sin(angle) * r;
                if (wanted(px, pz))
                {
                    fx = px;
                    fz = pz;
                    return true;
                }
            }
        }
        fx = x;
        fz = z;
        return false;
    }
}

/// <summary>
/// Where a voyage intending to <c>target</c> may actually end up, worked out at the clicking rather
/// than discovered by trying it: a mooring near the click, else the nearest shore, with the point
/// just off it on the water to sail to.
/// </summary>
internal static class Landings
{
    /// <summary>A click is a point: the nearest mooring, else the nearest point sea meets land AT.</summary>
    internal static MapPick.Landing For(Settlement kolony, Vector3 click)
    {
        // A mooring within 60 m wins over any shore, and the sail point is then the mooring
        // itself.
        var quay = kolony.IsValid ? Moorings.Near(kolony.State, click, 60f) : null;
        if (quay != null)
            return new MapPick.Landing { At = quay.Point, Sail = quay.Point,
                Label = "Mooring: " + quay.Name, MooringId = quay.Id, Ok = true };

        var world = WorldGenerator.instance;
        // The height function is not available until the world generator exists.
        if (world is null) return new MapPick.Landing { Problem = "The world's shape is not known here yet." };
        if (!LandingRules.Snap(click.x, click.z, (x, z) => world.GetHeight(x, z), WorldChart.Water,
                out float lx, out float lz, out float ox, out float oz))
            return new MapPick.Landing { Problem = "No shore within " + LandingRules.Reach +
                " m of there - click nearer the water." };

        var at = new Vector3(lx, WorldChart.Water, lz);
        var sail = new Vector3(ox, WorldChart.Water, oz);
        float gap = Utils.DistanceXZ(at, click);
        // A shore closer than Offing is reported as the clicked spot; farther ones get a distance
        // and bearing from the click.
        string label = gap < LandingRules.Offing
            ? "Landing: the shore you clicked"
            : $"Landing: shore {gap:0} m {Compass(at - click)} of your click";
        return new MapPick.Landing { At = at, Sail = sail, Label = label, Ok = true };
    }

    /// <summary>
    /// On the sea itself: anywhere out there, for circling or waiting - not to moor at.
    /// And it SAYS so when there is no sea to be on.
    /// </summary>
    internal static MapPick.Landing OnWater(Vector3 click)
    {
        var world = WorldGenerator.instance;
        if (world is null) return new MapPick.Landing { Problem = "The world's shape is not known here yet." };

        var mark = new Vector3(click.x, WorldChart.Water, click.z);
        // Only points clearly below the water count as water; the band near the surface is refused
        // along with land.
        if (!LandingRules.Water(world.GetHeight(click.x, click.z), WorldChart.Water))
            return new MapPick.Landing { Problem = "That is land - Shift+click on the water, or "
                + "click without Shift for the nearest shore." };
        return new MapPick.Landing { At = mark, Sail = mark, Label = "On the water, where you clicked", Ok = true };
    }

    /// <summary>Eight points of the compass for the bearing of the shore off the click.</summary>
    internal static string Compass(Vector3 direction)
    {
        // Atan2(x, z) measures from +z, so +z reads as north and +x as east.
        float angle = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;   // 0 = north, 90 = east
        if (angle < 0f) angle += 360f;
        string[] points = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
        // The modulo folds 360° back onto north. For example, 350° / 45 = 7.8 rounds to 8, and 8 %
        // 8 = 0.
        return points[Mathf.RoundToInt(angle / 45f) % 8];
    }
}
