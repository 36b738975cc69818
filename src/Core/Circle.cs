using UnityEngine;

namespace Jalnolor.Core
{
    /// <summary>
    /// A worksite reach, reading the same on the ground and on the books.
    /// </summary>
    internal readonly struct Circle
    {
        internal Circle(Vector3 centre, float radius)
        {
            Centre = centre;
            Radius = radius;
        }

        internal Vector3 Centre { get; }
        internal float Radius { get; }

        // The rule is CircleRules'. This is the thin Unity layer above it.
        internal bool Contains(Vector3 point) =>
            CircleRules.Contains(Centre.x, Centre.z, Radius, point.x, point.z);

        // Never narrower than the given radius.
        internal Circle NoNarrowerThan(float radius) => new Circle(Centre, Mathf.Max(Radius, radius));

        /// <summary>
        /// Every zone any point of which lies within the reach of the centre.
        /// </summary>
        internal void ZonesInto(System.Collections.Generic.ICollection<Vector2s> into, float reach)
        {
            // Uses the `reach` argument, not Radius. lo and hi bound the square around the centre,
            // and the loop then drops that box's corner zones the circle misses.
            Vector2s lo = ZoneSystem.GetZone(Centre - new Vector3(reach, 0f, reach));
            Vector2s hi = ZoneSystem.GetZone(Centre + new Vector3(reach, 0f, reach));
            for (int z = lo.y; z <= hi.y; ++z)
            {
                for (int x = lo.x; x <= hi.x; ++x)
                {
                    // A zone is touched if ANY of its points is within the
                    // reach, not only its centre.
                    if (!CircleRules.TouchesZone(Centre.x - x * 64f, Centre.z - z * 64f, reach))
                        continue;
                    // Adds to what `into` already holds and clears nothing.
                    into.Add(new Vector2s(x, z));
                }
            }
        }
    }

    internal static class CircleRules
    {
        internal const float ZoneSize = 64f;

        internal static bool Contains(float centreX, float centreZ, float radius, float pointX, float pointZ)
        {
            float dx = pointX - centreX;
            float dz = pointZ - centreZ;
            // Squares are compared, so no square root is needed. A point exactly on the rim counts
            // as inside.
            return dx * dx + dz * dz <= radius * radius;
        }

        // Measured to the nearest point of the zone's square, not to its centre.
        internal static bool TouchesZone(float dx, float dz, float reach)
        {
            // Distance from the zone centre is cut by half a side. A point inside the square gives
            // 0, which any reach of 0 or more touches.
            float nx = System.Math.Max(System.Math.Abs(dx) - ZoneSize * 0.5f, 0f);
            float nz = System.Math.Max(System.Math.Abs(dz) - ZoneSize * 0.5f, 0f);
            return nx * nx + nz * nz <= reach * reach;
        }
    }
}
