namespace Jalnolor.Npc
{
    /// <summary>
    /// How much of a village is missing, pure of the game: arithmetic with a clock in it rather
    /// than a Unity type.
    /// </summary>
    internal static class ReplenishRules
    {
        /// <summary>
        /// The fewest villagers every village wants.
        /// </summary>
        internal const int Floor = 2;

        /// <summary>
        /// What a colony's beds say it wants: one regular per bed, never under the floor.
        /// </summary>
        internal static int Wanted(int beds) => System.Math.Max(Floor, beds);

        /// <summary>
        /// Villagers missing after counting any already on their way back.
        /// </summary>
        internal static int Shortfall(int wanted, int have, int pendingRevivals)
            => System.Math.Max(0, wanted - have - pendingRevivals);

        /// <summary>
        /// Whether the revive time after the last death has passed. No deaths yet means the gate
        /// is open.
        /// </summary>
        internal static bool MaySpawn(int shortfall, double nowSeconds, double lastDeathSeconds,
            double reviveSeconds)
        {
            if (shortfall <= 0)
            {
                return false;
            }

            // A timestamp of 0 or below means no death was recorded, so spawning is not delayed.
            if (lastDeathSeconds <= 0.0)
            {
                return true;
            }

            // Exactly reviveSeconds after the death counts as passed.
            return nowSeconds - lastDeathSeconds >= reviveSeconds;
        }
    }
}
