using Jalnolor.Colonies;

namespace Jalnolor.Npc
{
    /// <summary>
    /// Disposition, decided once per zone by hashing the zone index with the world seed - the same
    /// trick NpcSeedRules uses for placement, for the same reason: any machine reaches the same
    /// verdict with nothing to store, and a restart cannot reroll one.
    /// </summary>
    internal static class NpcRules
    {
        /// <summary>
        /// The zone at world position (zoneX, zoneY). Two in five zones are Friendly, two Wary and
        /// one Hostile.
        /// </summary>
        internal static NpcDisposition Roll(int worldSeed, int zoneX, int zoneY)
        {
            // A different mix of the two zone coordinates than NpcSeedRules uses, so the hostility
            // map does not follow the village map.
            int mix = worldSeed + zoneX * 4271 + zoneY * 9187;
            // Mix of the seed and zone coordinates; unchecked int overflow wraps, which is fine
            // since only the bits are hashed.
            uint h = (uint)mix;
            h ^= h >> 16;
            h *= 0x7feb352du;
            h ^= h >> 15;

            // Remainder 0–1 Friendly, 2–3 Wary, 4 Hostile: the two-two-one split.
            switch (h % 5)
            {
                case 0:
                case 1:
                    return NpcDisposition.Friendly;
                case 2:
                case 3:
                    return NpcDisposition.Wary;
                default:
                    return NpcDisposition.Hostile;
            }
        }

        /// <summary>Hostile becomes Wary unless hostile villages are enabled.</summary>
        internal static NpcDisposition Effective(NpcDisposition rolled, bool hostileEnabled)
            => rolled == NpcDisposition.Hostile && !hostileEnabled ? NpcDisposition.Wary : rolled;
    }
}
