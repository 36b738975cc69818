namespace Jalnolor.Villagers.Navigation
{
    // The decisions of the unstick: where the side probe stands, how far the step back
    // goes, when a stop still counts as the same place (and the way then alternates),
    // which side is open, away from which one, and when to wait for a creature.
    // Every input is a primitive.
    internal static class UnstickRules
    {
        /// <summary>
        /// Side probe cast at 0.8 m height, 0.9 m out; the step back covers 1.5 m over 1.5 s.
        /// </summary>
        internal const float SideProbeHeight = 0.8f;
        internal const float SideProbeMeters = 0.9f;
        internal const float BackMeters = 1.5f;
        internal const float BackSeconds = 1.5f;

        // Stops this close in space and time count as the same spot.
        internal const float SpotMeters = 3f;
        internal const float SpotSeconds = 60f;

        /// <summary>
        /// A creature moving above 0.3 is waited on for under 2.5 s of stall.
        /// </summary>
        internal const float CreatureLookAfter = 0.5f;
        internal const float CreatureWaitSeconds = 2.5f;
        internal const float CreatureMovingSpeed = 0.3f;

        /// <summary>
        /// Both limits must hold: a stop 3 m away 61 s later is a new spot.
        /// </summary>
        internal static bool SameSpot(float meters, float seconds) =>
            meters <= SpotMeters && seconds <= SpotSeconds;

        /// <summary>Which side a stop tries first: at the same spot the opposite of the last
        /// way, otherwise +1.</summary>
        internal static int Preferred(bool sameSpot, int lastWay) =>
            sameSpot && lastWay != 0 ? -lastWay : 1;

        /// <summary>O lado: o pedido se aberto, senão o outro, senão nenhum.</summary>
        internal static int Side(bool plusOpen, bool minusOpen, int preferred) =>
            preferred > 0
                ? (plusOpen ? 1 : minusOpen ? -1 : 0)
                : (minusOpen ? -1 : plusOpen ? 1 : 0);

        /// <summary>The side away from the lateral offset.</summary>
        internal static int AwayFrom(float lateral) => lateral > 0f ? -1 : 1;

        /// <summary>Keep waiting while the creature moves and the wait is not over.</summary>
        internal static bool WaitsFor(float stalled, bool creatureMoving) =>
            creatureMoving && stalled < CreatureWaitSeconds;
    }
}
