using System;
using System.Collections.Generic;

namespace Jalnolor.Villagers
{
    // Which party gear a villager wants on her person, from what her jobs say.
    // Neutral names, so call sites read the same whichever check they're asking.
    //
    // Takes a KitFacts, collected once per query, so a gap check doesn't re-walk her
    // kit or her assignments.
    internal static class KitRules
    {
        internal static bool WantsTool(KitFacts kit, ToolKind tool) =>
            kit.Uses(tool);

        /// <summary>
        /// Hunting wants a weapon and a shield even with combat off.
        /// </summary>
        internal static bool WantsWeapon(KitFacts kit) => kit.CombatOn || kit.Hunts;
        internal static bool WantsShield(KitFacts kit) => kit.CombatOn || kit.Hunts;

        // A hunt shoots what it trails, the player's combat switch or not — so she's
        // kept in a bow either way.
        internal static bool WantsRanged(KitFacts kit) => kit.CombatOn || kit.Hunts;

        /// <summary>
        /// hasRanged defaults to true, so a caller that leaves it out never gets a bow gap.
        /// </summary>
        internal static string FirstGap(KitFacts kit,
            Func<ToolKind, bool> hasTool, bool hasWeapon, bool hasShield,
            bool hasRanged = true)
        {
            // Tools are checked in axe, pickaxe, hammer order, all before combat gear. The first
            // gap found is the one reported.
            foreach (KeyValuePair<ToolKind, string> candidate in Tools)
            {
                if (WantsTool(kit, candidate.Key) && !hasTool(candidate.Key)) return candidate.Value;
            }
            if (WantsWeapon(kit) && !hasWeapon) return "weapon";
            if (WantsRanged(kit) && !hasRanged) return "bow";
            if (WantsShield(kit) && !hasShield) return "shield";
            return string.Empty;
        }

        private static readonly KeyValuePair<ToolKind, string>[] Tools = {
            new KeyValuePair<ToolKind, string>(ToolKind.Axe, "axe"),
            new KeyValuePair<ToolKind, string>(ToolKind.Pickaxe, "pickaxe"),
            new KeyValuePair<ToolKind, string>(ToolKind.Hammer, "hammer"),
        };
    }
}
