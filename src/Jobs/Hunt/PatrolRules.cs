using System;

namespace Jalnolor.Jobs.Hunt;

/// <summary>
/// The shape of a hunter's watch: where it walks next, and how far it may have
/// walked from its post. Pure: numbers in, choices out.
/// </summary>
internal static class PatrolRules
{
    /// <summary>Legs walked in one area before the next area comes up.</summary>
    internal const int LegsPerArea = 2;

    /// <summary>
    /// Which of the areas comes up for this leg - so each area is worked for its
    /// legs before moving on.
    /// </summary>
    internal static int AreaFor(int legs, int areas) =>
        areas <= 0 ? 0 : Math.Max(0, legs) / LegsPerArea % areas;

    /// <summary>Every area of the lap has had its turn.</summary>
    internal static bool LapDone(int legs, int areas) => legs >= LegsPerArea * Math.Max(1, areas);

    /// <summary>
    /// No ranged weapon, no quarry that stands, and some that runs.
    /// </summary>
    internal static bool BowOnly(bool ranged, int standers, int runners) =>
        !ranged && standers == 0 && runners > 0;

    /// <summary>
    /// Roamed at least <c>bound</c> from the post; a bound of zero or less never counts.
    /// </summary>
    internal static bool RoamedOut(float roamed, float bound) =>
        bound > 0f && roamed >= bound;

    /// <summary>
    /// Long enough since the last leg that the area has been left for a while
    /// (or none has been walked): a fresh roam is worth making.
    /// </summary>
    internal static bool FreshRoam(float sinceLastLeg, float gap) =>
        sinceLastLeg < 0f || sinceLastLeg > gap;

    /// <summary>The pause at a spot, drawn along a line between min and max.</summary>
    internal static float Pause(double roll, float min, float max)
    {
        float lo = Math.Min(min, max);
        float hi = Math.Max(min, max);
        // The roll is clamped to [0, 1], so the pause always falls between the two bounds, given
        // in either order.
        double unit = Math.Min(1, Math.Max(0, roll));
        return (float)(lo + ((hi - lo) * unit));
    }
}
