namespace Jalnolor.Villagers.Navigation
{
    /// <summary>How long each burst of a rescue carries a stuck walker before it is looked at again.</summary>
    internal static class Rescue
    {
        /// <summary>The first burst's length.</summary>
        internal const float FirstSeconds = 4f;

        /// <summary>No burst runs longer than this.</summary>
        internal const float MostSeconds = 30f;

        /// <summary>
        /// Each burst doubles the one before it, up to the most: bursts 1, 2, 3 and 4 run 4, 8, 16
        /// and 30 seconds. A count of 0 or less reads as the first burst.
        /// </summary>
        internal static float BurstSeconds(int burst)
        {
            float seconds = FirstSeconds;
            for (int n = 1; n < burst && seconds < MostSeconds; n++) seconds *= 2f;
            return seconds < MostSeconds ? seconds : MostSeconds;
        }
    }
}
