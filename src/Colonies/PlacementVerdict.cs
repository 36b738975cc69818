namespace Jalnolor.Colonies
{
    /// <summary>
    /// The outcome of a placement check: allowed, refused because one already
    /// exists, or refused while a cooldown runs. Data-only.
    /// </summary>
    internal enum PlacementVerdict
    {
        /// <summary>
        /// Allow is the default value, so an unset verdict reads as allowed.
        /// </summary>
        Allow,
        RefusedExists,
        RefusedCooldown,
    }
}
