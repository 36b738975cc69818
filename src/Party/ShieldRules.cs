namespace Jalnolor.Party
{
    /// <summary>
    /// The shield's draw decision, free of engine types, so it is testable across CI. The shield is held only when all
    /// three hold at once: the wielder is armed, the armed weapon is one-handed, and a shield is owned.
    /// </summary>
    internal static class ShieldRules
    {
        /// <summary>
        /// True only when all three are true.
        /// </summary>
        internal static bool Draw(bool armed, bool weaponOneHanded, bool shieldOwned) => armed && weaponOneHanded && shieldOwned;
    }
}
