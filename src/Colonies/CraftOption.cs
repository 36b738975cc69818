namespace Jalnolor.Colonies
{
    /// <summary>One thing a colony can be asked to craft or upgrade, and where.</summary>
    internal sealed class CraftOption
    {
        internal bool UpgradeOnly;
        /// <summary>
        /// Strings start empty rather than null, so readers need no null check.
        /// </summary>
        internal string Item = string.Empty;
        internal string Display = string.Empty;
        internal int Amount = 1;
        internal int MinLevel = 1;
        internal string Station = string.Empty;
    }
}
