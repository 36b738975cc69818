/*
 * Returns a random colony name from a fixed ten-name pool, and repeats can occur.
 */
using UnityEngine;

namespace Jalnolor.Colonies
{
    internal static class ColonyNames
    {
        private static readonly string[] Pool =
        {
            "Riverhold", "Stonemeet", "Ashfell", "Elderwatch", "Fairhaven",
            "Grimsby", "Oakrest", "Northgate", "Wolfden", "Mistvale"
        };

        /// <summary>
        /// Integer Range excludes its max, giving indices 0 to 9.
        /// </summary>
        internal static string Random() => Pool[UnityEngine.Random.Range(0, Pool.Length)];
    }
}
