namespace Jalnolor.Jobs
{
    /// <summary>
    /// What a chest check makes of its filters — decided once, where the test suite can look at
    /// the answer.
    /// </summary>
    internal static class Filtering
    {
        /// <summary>
        /// What the Kolony makes of one container. The specific beats the general in both
        /// directions — a named pot in a general box holds the pots — and naming never
        /// forbids: with nothing to accept in any list, the chest is a chest.
        /// </summary>
        internal static bool Handles(bool excludedByName, bool namedItem,
                                              bool excludedByKind, bool namedKind, bool noFilters)
        {
            // The order matters: a name exclusion beats everything, then a named item, then a kind
            // exclusion, then a named kind. A chest with no filters takes anything.
            if (excludedByName) return false;
            if (namedItem) return true;
            if (excludedByKind) return false;
            if (namedKind) return true;
            return noFilters;
        }
    }
}
