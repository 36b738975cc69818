using System;
using System.Collections.Generic;

namespace Jalnolor.Party.Voyages
{
    // How a ship moves along her points and where she points, as plain numbers - no ZDO, no world.
    internal static class TimetableRules
    {
        // At most this much sailing is spent in one step, however long it took to get here.
        internal const float MostSeconds = 5f;
        // How near a point counts as reached.
        internal const float AtPoint = 0.5f;

        internal static int Advance(IList<(float x, float z)> points, int index, ref float x, ref float z,
            float seconds, Func<int, float> speedFor, ref float heading)
        {
            if (points == null || points.Count == 0) return index;
            // The step is clamped to 0 to 5 seconds, so a long stall cannot jump her over many
            // points.
            float left = Math.Max(0f, Math.Min(MostSeconds, seconds));
            index = Math.Max(0, index);
            while (index < points.Count && left > 0f)
            {
                // The speed floor of 0.1 keeps the division by speed finite.
                float speed = Math.Max(0.1f, speedFor != null ? speedFor(index) : 1f);
                float dx = points[index].x - x, dz = points[index].z - z;
                float distance = (float)Math.Sqrt(dx * dx + dz * dz);
                // A point within half a metre is passed without turning the bow, so she does not
                // spin on the spot.
                if (distance <= AtPoint) { index++; continue; }
                heading = Heading(dx, dz);
                float reach = speed * left;
                if (reach >= distance)
                {
                    x = points[index].x; z = points[index].z;
                    // Time not used reaching the point carries over to the next one; 10 metres
                    // left at speed 4 uses 2.5 seconds.
                    left -= distance / speed;
                    index++;
                }
                else { x += dx / distance * reach; z += dz / distance * reach; left = 0f; }
            }
            // Points the ship already stands on are passed as well.
            while (index < points.Count)
            {
                float dx = points[index].x - x, dz = points[index].z - z;
                if (dx * dx + dz * dz > AtPoint * AtPoint) break;
                index++;
            }
            return index;
        }

        // The bow's compass reading: north 0, east 90.
        internal static float Heading(float dx, float dz)
        {
            // Atan2 is taken as (dx, dz), so +z reads 0 and +x reads 90; west gives -90, which
            // becomes 270.
            float heading = (float)(Math.Atan2(dx, dz) * 180.0 / Math.PI);
            return heading < 0f ? heading + 360f : heading;
        }

        // The deck laid into the sea at the ship's compass heading.
        internal static (float x, float z) OnDeck(float shipX, float shipZ, float heading, float localX, float localZ)
        {
            double angle = heading * Math.PI / 180.0;
            float cos = (float)Math.Cos(angle), sin = (float)Math.Sin(angle);
            // A clockwise turn by the heading; at 90, deck (0, 1) lands 1 metre east of the ship.
            return (shipX + localX * cos + localZ * sin, shipZ - localX * sin + localZ * cos);
        }

        // Taking a spot in the sea back onto the deck - the inverse of OnDeck, at the same heading.
        internal static (float x, float z) DeckOf(float shipX, float shipZ, float heading, float worldX, float worldZ)
        {
            double angle = heading * Math.PI / 180.0;
            float cos = (float)Math.Cos(angle), sin = (float)Math.Sin(angle);
            float dx = worldX - shipX, dz = worldZ - shipZ;
            return (dx * cos - dz * sin, dx * sin + dz * cos);
        }
    }
}
