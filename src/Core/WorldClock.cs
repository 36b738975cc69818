namespace Jalnolor.Core
{
    // The world's time in seconds, or zero while there is no world.
    internal static class WorldClock
    {
        internal static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;

        /// <summary>
        /// With no world this gives 0, not the stamp's negation.
        /// </summary>
        internal static double Since(double stamp) => ZNet.instance == null ? 0d : Now - stamp;
    }
}
