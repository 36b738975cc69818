using System.Collections.Generic;
using Jalnolor.Core;

namespace Jalnolor.KeepAlive
{
    /// <summary>
    /// The zones kept loaded and simulated beyond the players' own ground, as the keep-alive
    /// driver last worked them out. The patches read them; only the driver writes them.
    /// </summary>
    internal static class KeepAliveZones
    {
        /// <summary>
        /// Replaced whole by each rebuild, never changed in place, so a patch walking it is
        /// never caught halfway through one.
        /// </summary>
        private static HashSet<Vector2s> _zones = new HashSet<Vector2s>();

        static KeepAliveZones()
        {
            WorldScoped.OnReset(Clear);
        }

        internal static bool IsEmpty
        {
            get { return _zones.Count == 0; }
        }

        internal static HashSet<Vector2s> All
        {
            get { return _zones; }
        }

        internal static bool Contains(Vector2s zone)
        {
            // The count test skips hashing when nothing is kept.
            return _zones.Count > 0 && _zones.Contains(zone);
        }

        /// <summary>
        /// Takes the driver's new set and hands back the old one for it to fill next time.
        /// </summary>
        internal static HashSet<Vector2s> Swap(HashSet<Vector2s> zones)
        {
            HashSet<Vector2s> old = _zones;
            _zones = zones ?? new HashSet<Vector2s>();
            return old;
        }

        internal static void Clear()
        {
            _zones.Clear();
        }
    }
}
