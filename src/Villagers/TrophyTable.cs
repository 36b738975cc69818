using System.Collections.Generic;

namespace Jalnolor.Villagers;

/// <summary>
/// What each kind of trophy is worth, in experience toward the skill its
/// creature is practice of.
/// </summary>
internal static class TrophyTable
{
    /// <summary>The tier of a boss.</summary>
    internal const int Boss = 0;

    /// <summary>
    /// Keys are exact prefab names, compared case-sensitively; bosses map to 0, the same value as
    /// Boss.
    /// </summary>
    private static readonly Dictionary<string, int> Tiers = new Dictionary<string, int>
    {
        // Tier 1.
        { "TrophyBoar", 1 }, { "TrophyDeer", 1 }, { "TrophyNeck", 1 },
        { "TrophyGreydwarf", 1 },

        // Tier 2.
        { "TrophyGreydwarfBrute", 2 }, { "TrophyGreydwarfShaman", 2 },
        { "TrophyTroll", 2 }, { "TrophySkeleton", 2 }, { "TrophySkeletonPoison", 2 },
        { "TrophyGhost", 2 }, { "TrophyFrostTroll", 2 },

        // Tier 3.
        { "TrophyDraugr", 3 }, { "TrophyDraugrElite", 3 }, { "TrophyBlob", 3 },
        { "TrophyLeech", 3 }, { "TrophySurtling", 3 }, { "TrophyWraith", 3 },
        { "TrophyAbomination", 3 }, { "TrophyKvastur", 3 },

        // Tier 4.
        { "TrophyWolf", 4 }, { "TrophyFenring", 4 }, { "TrophyDrake", 4 },
        { "TrophySGolem", 4 }, { "TrophyUlv", 4 }, { "TrophyCultist", 4 },
        { "TrophyHatchling", 4 },

        // Tier 5.
        { "TrophyGoblin", 5 }, { "TrophyGoblinBrute", 5 },
        { "TrophyGoblinShaman", 5 }, { "TrophyDeathsquito", 5 },
        { "TrophyGrowth", 5 }, { "TrophyLox", 5 },

        // Tier 6.
        { "TrophySeeker", 6 }, { "TrophySeekerBrute", 6 }, { "TrophyTick", 6 },
        { "TrophyGjall", 6 }, { "TrophyDvergr", 6 }, { "TrophyHare", 6 },

        // Tier 7.
        { "TrophyCharredMelee", 7 }, { "TrophyCharredArcher", 7 },
        { "TrophyCharredMage", 7 }, { "TrophyFallenValkyrie", 7 },
        { "TrophyMorgen", 7 }, { "TrophyAsksvin", 7 }, { "TrophyVolture", 7 },
        { "TrophyBonemawSerpent", 7 },

        // Bosses.
        { "TrophyEikthyr", Boss }, { "TrophyTheElder", Boss }, { "TrophyBonemass", Boss },
        { "TrophyDragonQueen", Boss }, { "TrophyGoblinKing", Boss },
        { "TrophySeekerQueen", Boss }, { "TrophyFader", Boss },
    };

    /// <summary>
    /// Any name starting with "Trophy" counts, even one not in the table; such trophies are treated
    /// as tier 1.
    /// </summary>
    internal static bool IsTrophy(string prefab) =>
        !string.IsNullOrEmpty(prefab)
        && (Tiers.ContainsKey(prefab) || prefab.StartsWith("Trophy", System.StringComparison.Ordinal));

    /// <summary>The tier of a trophy, or 0 for a boss.</summary>
    internal static int Tier(string prefab)
    {
        int tier;
        // A null or unlisted name gives tier 1, never Boss, so only listed bosses earn the boss
        // value.
        return prefab != null && Tiers.TryGetValue(prefab, out tier) ? tier : 1;
    }

    /// <summary>What a trophy is worth, in whatever its table is in.</summary>
    internal static double Xp(string prefab, IList<double> perTier, double boss)
    {
        int tier = Tier(prefab);
        if (tier == Boss) return boss;
        // perTier is indexed by tier itself, so index 0 is never read for a trophy; tier 7 needs
        // at least eight entries. A short or null list gives 0.
        return perTier != null && tier < perTier.Count ? perTier[tier] : 0;
    }
}
