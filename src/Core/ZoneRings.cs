using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Core
{
    // Square rings of zones around a centre zone.
    internal static class ZoneRings
    {
        // Adds the zones within that many rings and says how many were new.
        internal static int Add(HashSet<Vector2s> into, Vector2s centre, int rings)
        {
            var added = 0;
            // The square is 2·rings+1 zones on a side: 2 rings cover 25 zones, 0 rings just the
            // centre, and a negative count covers none.
            for (var dy = -rings; dy <= rings; dy++)
            {
                for (var dx = -rings; dx <= rings; dx++)
                {
                    // Zones already present are not counted, so the result is how much the set
                    // grew.
                    if (into.Add(new Vector2s(centre.x + dx, centre.y + dy))) added++;
                }
            }
            return added;
        }

        internal static int Add(HashSet<Vector2s> into, Vector3 at, int rings) => Add(into, ZoneSystem.GetZone(at), rings);

        // How many zones within that many rings the set lacks.
        internal static int Missing(HashSet<Vector2s> from, Vector2s centre, int rings)
        {
            var missing = 0;
            for (var dy = -rings; dy <= rings; dy++)
            {
                for (var dx = -rings; dx <= rings; dx++)
                {
                    if (!from.Contains(new Vector2s(centre.x + dx, centre.y + dy))) missing++;
                }
            }
            return missing;
        }
    }
}
