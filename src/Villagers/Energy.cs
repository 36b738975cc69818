namespace Jalnolor.Villagers
{
    // A villager's stamina: spent by work, recovered by rest, and the point at which
    // a tired villager should rest.
    internal static class Energy
    {
        /// <summary>Full stamina.</summary>
        internal const float Full = 100f;

        /// <summary>
        /// Stamina after resting for SECONDS at the given rate, capped at the granted
        /// maximum.
        /// </summary>
        internal static float Recovered(float stored, float seconds, float ratePerSecond, float max = Full)
        {
            // With no time or no rate the value is still clamped, so a stored 120 against a max of
            // 100 comes back as 100.
            if (seconds <= 0f || ratePerSecond <= 0f) return Clamp(stored, max);
            return Clamp(stored + seconds * ratePerSecond, max);
        }

        /// <summary>Stamina after spending COST, never below zero.</summary>
        internal static float Spend(float current, float cost)
        {
            // Zero or negative cost spends nothing and clamps to Full, not to any granted max.
            if (cost <= 0f) return Clamp(current, Full);
            float after = current - cost;
            // Spending more than is left gives zero.
            return after < 0f ? 0f : after;
        }

        /// <summary>
        /// A villager who is tired starts resting below one mark, and one already resting
        /// keeps on until past the other.
        /// </summary>
        internal static bool ShouldRest(float current, bool alreadyResting,
            float tiredBelow, float restedAbove)
            => alreadyResting ? current < restedAbove : current < tiredBelow;

        private static float Clamp(float value, float max)
        {
            if (value < 0f) return 0f;
            return value > max ? max : value;
        }
    }
}
