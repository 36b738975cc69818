using Jalnolor.Colonies;

namespace Jalnolor.Npc
{
    /// <summary>
    /// How much of an absence a hamlet gets credited for.
    ///
    /// The hamlet holds no simulation of its own - nothing burns wood in an empty colony - so it
    /// catches up when the player gets there, from the time since
    /// <see cref="ColonyState.LastVisit"/>.
    ///
    /// Pure time arithmetic, split out the way WorkArea's geometry is, so the cap and the
    /// thresholds can be argued about without Valheim.
    /// </summary>
    internal static class AbsenceLedger
    {
        /// <summary>
        /// Below this, nothing is credited - a short absence is not worth catching up on.
        /// </summary>
        internal const float ThresholdSeconds = 10f * 60f;

        internal static float CreditedSeconds(double now, double lastVisit, float capDays)
        {
            double away = now - lastVisit;
            // A clock that reads earlier than the last visit credits nothing instead of a negative
            // absence.
            if (away <= 0d) return 0f;

            // Days to seconds: 7 days is 604800 seconds.
            float cap = capDays * 24f * 60f * 60f;
            return away > cap ? cap : (float)away;
        }

        internal static bool WorthDressing(float creditedSeconds)
        {
            return creditedSeconds >= ThresholdSeconds;
        }

        /// <summary>
        /// The fuel a hearth has earned by now, after the fire it carries has been burning
        /// <paramref name="creditedSeconds"/>.
        ///
        /// Linear up to a full tank, reached at the cap.
        ///
        /// Only ever raises it - a tank the player kept topped is not trimmed back to a schedule.
        /// </summary>
        internal static float FuelToAdd(float current, float maxFuel, float creditedSeconds, float capDays)
        {
            float cap = capDays * 24f * 60f * 60f;
            // A cap of zero or below gives a fraction of 0, so nothing is credited and there is no
            // division by zero.
            float fraction = cap > 0f ? creditedSeconds / cap : 0f;
            if (fraction > 1f) fraction = 1f;

            // For example, a 10-unit tank three days into a 6-day cap has earned 5; holding 2 gets
            // 3 added, holding 7 gets none.
            float earned = maxFuel * fraction;
            float add = earned - current;
            if (add < 0f) add = 0f;

            // Never past the tank's ceiling.
            if (current + add > maxFuel) add = maxFuel - current;
            return add < 0f ? 0f : add;
        }

        /// <summary>
        /// How many of the staple a pantry has earned back by now.
        ///
        /// Counts, not tokens - food is inventory, and inventory here is copied, never minted.
        /// </summary>
        internal static int FoodToAdd(int current, int target, float creditedSeconds, float capDays)
        {
            // A pantry already at or above target is never trimmed.
            if (current >= target) return 0;

            float cap = capDays * 24f * 60f * 60f;
            float fraction = cap > 0f ? creditedSeconds / cap : 0f;
            if (fraction > 1f) fraction = 1f;

            // Rounded down; a 30 target at half the cap earns 15.
            int earned = (int)(target * fraction);
            int add = earned - current;
            if (add < 0) add = 0;
            return current + add > target ? target - current : add;
        }
    }
}
