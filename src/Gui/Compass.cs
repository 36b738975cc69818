/*
 * Names the eight-point compass direction from one position to another, using only the horizontal
 * x–z plane.
 */
using System.Linq;
using UnityEngine;

namespace Jalnolor.Gui
{
    /// <summary>The eight-point bearing from one place to another (4.128).</summary>
    internal static class Compass
    {
        private static readonly string[] Winds = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

        internal static string Bearing(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            float deg = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            if (deg < 0f) deg += 360f;
            // Rounding near 360 gives 8, which wraps back to N: 350/45 rounds to 8.
            return Winds[(int)Mathf.Round(deg / 45f) % 8];
        }
    }
}
