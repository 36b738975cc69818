namespace Jalnolor.Jobs.Farm
{
    /// <summary>
    /// The farm loop's three states: Choosing, Approaching and Sowing.
    /// </summary>
    internal enum FarmState
    {
        /// <summary>
        /// Choosing is the default value, so a fresh loop starts by choosing.
        /// </summary>
        Choosing,
        Approaching,
        Sowing,
    }
}
