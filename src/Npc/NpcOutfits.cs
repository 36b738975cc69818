/*
 * Six-row candidate tables of item prefab names, one row per land tier, for chest, legs, helmet,
 * weapon, axe and pickaxe, plus two tools every villager gets. Row turns a LandTier into a row by
 * its integer value, clamped to the first or last row. Pick turns a roll into one entry, so
 * NpcOutfitter can spread villagers across a row with consecutive rolls. The names are not checked
 * against the game here.
 */
namespace Jalnolor.Npc
{
    /// <summary>
    /// What an NPC village owns, by the land it stands on. Pure: a wrong prefab name is nothing
    /// but a log line, since NpcOutfitter checks each name against the live game.
    /// </summary>
    internal static class NpcOutfits
    {
        // One row per LandTier, in its order.
        private static readonly string[][] Chests =
        {
            new[] { "ArmorRagsChest", "ArmorLeatherChest" },
            new[] { "ArmorLeatherChest", "ArmorTrollLeatherChest", "ArmorBronzeChest" },
            new[] { "ArmorBronzeChest", "ArmorIronChest", "ArmorTrollLeatherChest" },
            new[] { "ArmorIronChest", "ArmorWolfChest" },
            new[] { "ArmorWolfChest", "ArmorPaddedCuirass" },
            new[] { "ArmorPaddedCuirass", "ArmorCarapaceChest" },
        };

        private static readonly string[][] Legs =
        {
            new[] { "ArmorRagsLegs", "ArmorLeatherLegs" },
            new[] { "ArmorLeatherLegs", "ArmorTrollLeatherLegs", "ArmorBronzeLegs" },
            new[] { "ArmorBronzeLegs", "ArmorIronLegs", "ArmorTrollLeatherLegs" },
            new[] { "ArmorIronLegs", "ArmorWolfLegs" },
            new[] { "ArmorWolfLegs", "ArmorPaddedGreaves" },
            new[] { "ArmorPaddedGreaves", "ArmorCarapaceLegs" },
        };

        // Meadows villagers go bareheaded.
        private static readonly string[][] Helmets =
        {
            new string[0],
            new[] { "HelmetLeather", "HelmetTrollLeather", "HelmetBronze" },
            new[] { "HelmetBronze", "HelmetIron" },
            new[] { "HelmetIron", "HelmetDrake" },
            new[] { "HelmetDrake", "HelmetPadded" },
            new[] { "HelmetPadded", "HelmetCarapace" },
        };

        /// <summary>
        /// Every row holds four weapons, and some names recur in neighbouring tiers.
        /// </summary>
        private static readonly string[][] Weapons =
        {
            new[] { "Club", "AxeStone", "SpearFlint", "KnifeFlint" },
            new[] { "AxeFlint", "SpearFlint", "MaceBronze", "SwordBronze" },
            new[] { "SwordBronze", "MaceBronze", "SpearBronze", "SwordIron" },
            new[] { "SwordIron", "MaceIron", "AxeIron", "SpearWolfFang" },
            new[] { "SwordSilver", "MaceSilver", "SpearWolfFang", "SwordBlackmetal" },
            new[] { "SwordBlackmetal", "AxeBlackMetal", "MaceNeedle", "AtgeirBlackmetal" },
        };

        // Work tools: an axe and a pick for each tier.
        private static readonly string[][] Axes =
        {
            new[] { "AxeStone", "AxeFlint" },
            new[] { "AxeFlint", "AxeBronze" },
            new[] { "AxeBronze", "AxeIron" },
            new[] { "AxeIron" },
            new[] { "AxeIron", "AxeBlackMetal" },
            new[] { "AxeBlackMetal" },
        };

        /// <summary>
        /// Antler and bronze repeat in the first two rows, so the two lowest tiers share one
        /// pickaxe choice.
        /// </summary>
        private static readonly string[][] Picks =
        {
            new[] { "PickaxeAntler", "PickaxeBronze" },
            new[] { "PickaxeAntler", "PickaxeBronze" },
            new[] { "PickaxeBronze", "PickaxeIron" },
            new[] { "PickaxeIron" },
            new[] { "PickaxeIron", "PickaxeBlackMetal" },
            new[] { "PickaxeBlackMetal" },
        };

        /// <summary>
        /// Added to every kit unchanged, whatever the tier.
        /// </summary>
        internal static readonly string[] PlainTools = { "Hammer", "Cultivator" };

        /// <summary>
        /// Each returns the row array itself, not a copy.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyList<string> ChestCandidates(LandTier tier) => Row(Chests, tier);
        internal static System.Collections.Generic.IReadOnlyList<string> LegCandidates(LandTier tier) => Row(Legs, tier);
        internal static System.Collections.Generic.IReadOnlyList<string> HelmetCandidates(LandTier tier) => Row(Helmets, tier);
        internal static System.Collections.Generic.IReadOnlyList<string> WeaponCandidates(LandTier tier) => Row(Weapons, tier);
        internal static System.Collections.Generic.IReadOnlyList<string> AxeCandidates(LandTier tier) => Row(Axes, tier);
        internal static System.Collections.Generic.IReadOnlyList<string> PickCandidates(LandTier tier) => Row(Picks, tier);

        /// <summary>
        /// A null or empty row gives an empty string, which NpcOutfitter skips; the Meadows helmet
        /// row is empty. Negative rolls, as hash codes can be, wrap: roll -7 over 4 entries gives
        /// -3, then 1.
        /// </summary>
        internal static string Pick(System.Collections.Generic.IReadOnlyList<string> candidates, int roll)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return string.Empty;
            }

            int index = roll % candidates.Count;
            if (index < 0)
            {
                index += candidates.Count;
            }

            return candidates[index];
        }

        /// <summary>
        /// Out-of-range tiers clamp rather than throw: a value of 7 against six rows reads row 5,
        /// and -1 reads row 0.
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<string> Row(string[][] table, LandTier tier)
        {
            int index = (int)tier;
            if (index < 0)
            {
                index = 0;
            }
            if (index >= table.Length)
            {
                index = table.Length - 1;
            }

            return table[index];
        }
    }
}
