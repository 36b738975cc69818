/*
 * Judges whether an approach has arrived, should keep going or should give up. An agent that has
 * stopped close enough, and stayed settled long enough, also counts as arrived.
 */
namespace Jalnolor.Villagers.Navigation
{
    internal static class Arrival
    {
        internal const float WorkingReach = 10f;

        internal const float SettledSeconds = 3f;

        internal const float SpotHeadroom = 1.5f;

        internal static Approaching Judge(bool stopped, float distance, float stopDistance, float stalledFor, float patience) =>
            Judge(stopped, distance, stopDistance, stalledFor, patience, stalledFor, WorkingReach);

        internal static Approaching Judge(bool stopped, float distance, float stopDistance, float stalledFor, float patience, float settledFor, float reach = WorkingReach)
        {
            if (distance <= stopDistance) return Approaching.Arrived;
            if (!stopped) return Approaching.KeepWalking;
            // Example: stopped 8 m out with a 2 m stop distance and settled for 3.5 s gives
            // Arrived. At 12 m the patience check decides instead.
            if (distance <= reach && settledFor >= SettledSeconds) return Approaching.Arrived;
            return stalledFor >= patience ? Approaching.GaveUp : Approaching.KeepWalking;
        }
    }
}
