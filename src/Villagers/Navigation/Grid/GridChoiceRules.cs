namespace Jalnolor.Villagers.Navigation.Grid
{
    /// <summary>When a planned route is worth checking against the grid.</summary>
    internal static class GridChoiceRules
    {
        /// <summary>One villager's routes are checked no more often than this.</summary>
        internal const float EverySeconds = 10f;

        /// <summary>A route shorter than this says nothing worth comparing.</summary>
        internal const float LeastMeters = 4f;

        /// <summary>A route longer than this would be a grid too big to lay.</summary>
        internal const float MostMeters = 60f;

        /// <summary>In shadow mode, once its wait is over, for a route of a size worth laying a grid over.</summary>
        internal static bool ShadowDue(GridMode mode, float since, float meters)
            => mode == GridMode.Shadow && since >= EverySeconds && meters >= LeastMeters && meters <= MostMeters;
    }
}
