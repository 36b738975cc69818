using System;

namespace Jalnolor.Core
{
    // Tells whether two heights are on the same floor.
    //
    // Interiors are placed high above the terrain, so two points close in X/Z may still be on different floors.
    // Routing in this mod runs in 2D, so anything that pairs or routes characters asks here first.
    internal static class Floors
    {
        // The height above which a point belongs to an interior.
        internal const float InteriorFloor = 3000f;

        // The most two heights inside interiors may differ and still count as one floor.
        internal const float InteriorSpan = 40f;

        // A point at or below `InteriorFloor` belongs to the terrain & a point above it to an interior.
        internal static bool Indoors(float y) => y > InteriorFloor;

        // True when both heights are on the same side of the line & no further than a span apart indoors.
        internal static bool Same(float y, float otherY)
        {
            // A height of exactly 3000 counts as terrain.
            bool indoors = Indoors(y);
            if (indoors != Indoors(otherY)) return false;
            // Terrain heights always match each other; indoors, 3010 and 3050 match, 3010 and 3051
            // do not.
            return !indoors || Math.Abs(y - otherY) <= InteriorSpan;
        }
    }
}
