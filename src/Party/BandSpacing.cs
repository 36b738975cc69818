using Jalnolor.Jobs;
using Jalnolor.Villagers;

namespace Jalnolor.Party;

/// <summary>How far a party member keeps from the leader.</summary>
internal static class BandSpacing
{
    /// <summary>
    /// A member with no valid state or no band closeness falls back to the player's settings.
    /// </summary>
    internal static Spacing Of(VillagerState state)
        => state.IsValid && Bands.HasSpacing(state.Closeness)
            ? Bands.SpacingFor(state.Closeness)
            : Configured();

    /// <summary>
    /// Spacing built from the player's own settings rather than from a band's closeness.
    /// </summary>
    internal static Spacing Configured()
    {
        float work = ModConfig.PartyWorkRadius.Value;
        return new Spacing(
            work,
            Following.LeashFor(ModConfig.PartyLeashDistance.Value, work),
            ModConfig.PartyComfortDistance.Value,
            GleanerRules.StandOffFor(ModConfig.GleanerStandOff.Value, work),
            ModConfig.CampStandOff.Value);
    }
}
