namespace Jalnolor.Villagers.Navigation
{
    /// <summary>Se a ponta nova de um caminho ainda é da mesma viagem.</summary>
    internal static class TripClockRules
    {
        // Quanto a ponta pode se mover e seguir sendo a mesma viagem.
        internal const float NudgeMetres = 2f;

        // O mesmo, para uma ponta anunciada.
        internal const float SameTripMetres = 8f;

        /// <summary>A mesma viagem aceita o quanto a ponta se moveu, mais longe se anunciada.</summary>
        internal static bool SameTrip(float moved, bool announced) =>
            moved <= (announced ? SameTripMetres : NudgeMetres);
    }
}
