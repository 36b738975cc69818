/*
 * Declares two plain data structs for hunting: a timed loot spot with its drop list, and the
 * conditions that bear on a spawn. Neither holds behaviour, and their fields default to zero,
 * false and null.
 */
using System.Collections.Generic;

namespace Jalnolor.Jobs.Hunt
{
    internal struct LootSite
    {
        internal float X;
        internal float Y;
        internal float Z;
        internal float Until;
        /// <summary>
        /// A reference field: a default LootSite has null Drops, and copying the struct copies only
        /// the reference, so both copies share one list.
        /// </summary>
        internal List<string> Drops;
    }

    internal struct SpawnFacts
    {
        internal bool Enabled;
        internal int Biomes;
        internal int BiomeAreas;
        internal bool LavaOnly;
        internal bool AtDay;
        internal bool AtNight;
        internal float MinAltitude;
        internal float MaxAltitude;
        internal bool NeedsKey;
        internal bool HasKey;
        internal bool NeedsEvent;
        internal bool EnvironmentOk;
        internal bool AtSea;
        internal bool IsGame;
    }
}
