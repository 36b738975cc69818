/*
 * Turns a piece's horizontal extent into a stand-off distance: the extent plus 1.2 m, clamped to
 * between 2.6 and 6 m.
 */
namespace Jalnolor.Villagers.Navigation
{
    internal static class ApproachRules
    {
        internal const float BeyondExtent = 1.2f;

        internal const float LeastReach = 2.6f;

        internal const float MostReach = 6f;

        internal const float SurfaceMeters = 1.2f;

        internal static float FromExtent(float extent)
        {
            float reach = extent + BeyondExtent;
            return reach < LeastReach ? LeastReach : reach > MostReach ? MostReach : reach;
        }

        /// <summary>
        /// Either test is enough, so a large piece counts as reached once its surface is within 1.2
        /// m, even when its pivot is far away.
        /// </summary>
        internal static bool Reached(float pivotMeters, float stop, float surfaceMeters) =>
            pivotMeters <= stop || surfaceMeters <= SurfaceMeters;
    }
}
