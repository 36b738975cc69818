using Jalnolor.Villagers;   // JobKind

namespace Jalnolor.Jobs
{
    /// <summary>
    /// Which jobs the pickers show. Hunting is offered only while combat is switched on.
    /// </summary>
    internal static class JobOffers
    {
        /// <summary>
        /// Every kind but hunting is always offered.
        /// </summary>
        internal static bool Offered(JobKind kind, bool combatOn)
            => kind != JobKind.Hunt || combatOn;
    }
}
