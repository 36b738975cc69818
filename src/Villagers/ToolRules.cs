namespace Jalnolor.Villagers;

/// <summary>
/// How good a tool of one kind is, as a number.
/// </summary>
///
/// <remarks>
/// Tier before damage: a better tier of anything outweighs any damage on a
/// worse one.
/// </remarks>
internal static class ToolRules
{
    /// <summary>
    /// How close two sets of damage must be to be the same kind of thing.
    /// </summary>
    private const float SameDamage = 0.01f;

    /// <summary>
    /// How long one look up at the bench is charged as.
    /// </summary>
    internal const float UpgradeLookSeconds = 10f;

    /// <summary>
    /// How long "all are better" is believed for.
    /// </summary>
    internal const float UpgradeRetrySeconds = 60f;

    /// <summary>
    /// Whether one tool is better than another.
    /// </summary>
    internal static bool Better(int tier, float damage, int thanTier, float thanDamage)
    {
        // Same tier needs more than 0.01 extra damage to count as better, so near-equal tools
        // never swap back and forth.
        return tier > thanTier || tier == thanTier && damage > thanDamage + SameDamage;
    }

    /// <summary>
    /// Whether a bar is at least met, in the same sense.
    /// </summary>
    internal static bool AtLeast(int tier, float damage, int barTier, float barDamage)
    {
        // Met when the bar is not better than the tool, so equal tier and damage within 0.01 above
        // still counts.
        return !Better(barTier, barDamage, tier, damage);
    }

    /// <summary>
    /// Whether a carried tool is spare: not pinned, not in a party, not the
    /// weapon of choice and not kept.
    /// </summary>
    internal static bool Spare(
        bool pinned, bool inParty, bool weaponOfChoice, bool keeper)
    {
        // A tool is spare only when none of the four holds apply.
        return !pinned
            && !inParty
            && !weaponOfChoice
            && !keeper;
    }
}
