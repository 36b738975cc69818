using System;
using Jalnolor.Colonies;

namespace Jalnolor.Jobs.Make
{
    /// <summary>
    /// The arithmetic for crafting and upgrading to a quality, engine-free: the level
    /// a line targets, the materials one step asks for, the station level an item
    /// needs, and the cap on a station's level, in the integer domain
    /// ItemData.m_quality uses.
    /// </summary>
    internal static class UpgradeRules
    {
        /// <summary>
        /// Station levels above this count as this level.
        /// </summary>
        internal const int HighestLevel = 4;

        /// <summary>The level a line targets, never above what the item can carry.</summary>
        internal static int Clamp(int target, int maxQuality) => Math.Max(1, Math.Min(target, Math.Max(1, maxQuality)));

        /// <summary>Whether one piece is below the level a line targets.</summary>
        internal static bool Below(int quality, int target, int maxQuality) => quality < Clamp(target, maxQuality);

        /// <summary>The amount of a material for one step: the base amount at quality 1, else the per-level amount for each level above 1.</summary>
        internal static int Amount(int amount, int amountPerLevel, int quality) =>
            quality <= 1 ? amount : (quality - 1) * amountPerLevel;

        /// <summary>
        /// The station level an item needs to be made at `quality`: the recipe's own
        /// floor (at least 1), plus one per quality level above 1.
        /// </summary>
        internal static int LevelFor(int minStationLevel, int quality) => Math.Max(1, minStationLevel) + Math.Max(0, quality - 1);

        /// <summary>Whether a station of one level can do a job asking `needed`, its level
        /// counted at most as HighestLevel.</summary>
        internal static bool LevelOk(int stationLevel, int needed) => Math.Min(stationLevel, HighestLevel) >= needed;
    }
}
