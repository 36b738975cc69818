namespace Jalnolor.Colonies
{
    /// <summary>Which placements the hearth may refuse - the Prime Directive's refusals, phrased as data.</summary>
    internal static class PlacementRules
    {
        /// <summary>Single colony is the player's choice; taking the ground back waits out a failed-war cooldown.</summary>
        /// <remarks>
        /// An active cooldown refuses first; otherwise single-colony mode refuses once a colony exists.
        /// </remarks>
        internal static PlacementVerdict CanPlaceHearth(
            bool singleColonyOn, int existingColonies, bool cooldownActive)
        {
            // The cooldown is checked first, so during a cooldown the player sees that reason even
            // in single-colony mode with a colony present.
            return cooldownActive
                ? PlacementVerdict.RefusedCooldown
                : (singleColonyOn && existingColonies >= 1)
                    ? PlacementVerdict.RefusedExists
                    : PlacementVerdict.Allow;
        }
    }
}
