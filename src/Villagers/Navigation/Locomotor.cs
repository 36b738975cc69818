using UnityEngine;

namespace Jalnolor.Villagers.Navigation
{
    /// <summary>The measurements the locomotion choice rests on, each taken by its caller.</summary>
    internal readonly struct TravelFacts
    {
        /// <summary>
        /// Facts left out default to false: outdoors, with no route and no water ahead.
        /// </summary>
        internal TravelFacts(bool rescuing, bool travelling, bool burstSpent, bool observed, bool stalled, bool politeRescuesLeft, bool canStand, bool waterAhead = false, bool nearLand = false, bool hasRoute = false, bool indoors = false)
        {
            Indoors = indoors;
            HasRoute = hasRoute;
            Rescuing = rescuing; Travelling = travelling; BurstSpent = burstSpent;
            Observed = observed; Stalled = stalled; PoliteRescuesLeft = politeRescuesLeft; CanStand = canStand;
            WaterAhead = waterAhead; NearLand = nearLand;
        }

        internal bool Rescuing { get; } internal bool Travelling { get; } internal bool BurstSpent { get; }
        internal bool Observed { get; } internal bool Stalled { get; } internal bool PoliteRescuesLeft { get; }
        internal bool CanStand { get; } internal bool HasRoute { get; } internal bool NearLand { get; } internal bool WaterAhead { get; }
        internal bool Indoors { get; }
    }

    /// <summary>
    /// How a villager covers ground next: walking, being put back on the
    /// navmesh, or beginning, carrying on or ending a rescue, decided from the
    /// facts its caller measured.
    /// </summary>
    internal static class Locomotor
    {
        internal static Locomotion Decide(TravelFacts facts)
        {
            // Indoors is checked before Rescuing, so an indoor villager in a rescue takes the
            // indoor table.
            if (facts.Indoors)
            {
                return Indoors(facts);
            }

            if (facts.Rescuing)
            {
                if (facts.HasRoute && facts.CanStand)
                {
                    return Locomotion.BackOnFoot; // a known way now; nothing here has gone wrong
                }

                if (!facts.Travelling)
                {
                    return Locomotion.BackOnFoot;
                }

                // Over water, a rescue ends only when land is near and someone is watching.
                if (facts.WaterAhead && !(facts.Observed && facts.NearLand))
                {
                    // A rescue over open water keeps covering ground until land is near and watched.
                    return Locomotion.CoverGround;
                }

                // A rescue goes on by teleport only where the body can stand, and only with its
                // burst spent or a polite rescue left while watched; otherwise it ends on foot.
                bool betweenRescues = facts.BurstSpent || (facts.Observed && facts.PoliteRescuesLeft);
                return betweenRescues && facts.CanStand ? Locomotion.PutBackOnNavmesh : Locomotion.BackOnFoot;
            }

            // Water ahead with no route and nobody watching: a rescue carries it over.
            if (facts.Travelling && facts.WaterAhead && !facts.Observed && !facts.HasRoute)
            {
                return Locomotion.BeginRescue;
            }

            // A stalled walk with a route keeps walking it.
            if (facts.Travelling && facts.Stalled && facts.HasRoute)
            {
                return Locomotion.Walk;
            }

            // A stalled walk with no route is put back on the navmesh where it can
            // stand and that is allowed, and rescued otherwise.
            if (facts.Travelling && facts.Stalled && !facts.HasRoute)
            {
                // While watched, putting the villager back needs a polite rescue left; unwatched
                // it never does.
                return facts.CanStand && (facts.PoliteRescuesLeft || !facts.Observed)
                    ? Locomotion.PutBackOnNavmesh
                    : Locomotion.BeginRescue;
            }

            // A villager that is not travelling, or is moving fine, just walks.
            return Locomotion.Walk;
        }

        // Indoors owns its table outright: it never begins a rescue, and only a
        // stalled walk with a route may be put back on the navmesh.
        private static Locomotion Indoors(TravelFacts facts)
        {
            if (facts.Rescuing)
            {
                return Locomotion.BackOnFoot; // allowances restored, finish what was asked
            }

            if (facts.HasRoute)
            {
                return Locomotion.Walk;
            }

            return facts.Travelling && facts.Stalled && facts.CanStand
                && (facts.PoliteRescuesLeft || !facts.Observed)
                ? Locomotion.PutBackOnNavmesh
                : Locomotion.Walk;
        }
    }
}
