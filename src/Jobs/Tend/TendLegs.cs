namespace Jalnolor.Jobs.Tend
{
    /// <summary>
    /// A leg is being entered when it differs from the one recorded.
    /// </summary>
    internal static class TendLegs
    {
        /// <summary>
        /// True whenever the leg changes, including the first tick after a reset.
        /// </summary>
        internal static bool Entering(TendState recorded, TendState leg) => recorded != leg;
    }
}
