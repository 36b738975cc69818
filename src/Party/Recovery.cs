namespace Jalnolor.Party
{
    /// <summary>
    /// How a nonswimmer in deep water gets back: SwimBack when a walkable spot
    /// is within swim distance, HaulOut when it isn't.
    /// </summary>
    internal enum Recovery
    {
        /// <summary>
        /// SwimBack is zero, so an unset Recovery means swimming back.
        /// </summary>
        SwimBack,
        HaulOut,
    }
}
