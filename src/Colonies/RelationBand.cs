namespace Jalnolor.Colonies
{
    /// <summary>
    /// A coarse attitude band read from a faction relation score. Data-only.
    /// </summary>
    internal enum RelationBand
    {
        /// <summary>
        /// Declared in ascending order, so comparisons like band &gt;= Friendly rely on this
        /// ordering.
        /// </summary>
        Hostile,
        Wary,
        Neutral,
        Friendly,
        Ally,
    }
}
