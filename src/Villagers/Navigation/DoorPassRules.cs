/*
 * Pure functions that steer a villager through one door toward a goal. Candidate and Usable filter
 * doors, and Score ranks them for DoorPass.Find. MayLook decides whether a new search may start.
 * Next then moves the pass from ToNear to Opening to Through and back to None. Reaching the far
 * side ends the pass with abort false, while every timeout ends it with abort true.
 */
namespace Jalnolor.Villagers.Navigation;

/// <summary>The door pass's decisions without Unity: which door, which stages in which order, and the timings between them.</summary>
internal static class DoorPassRules
{
        internal const float GoalMeters = 20f;
        internal const float VillagerMeters = 40f;
        internal const float SideMeters = 1.1f;
        internal const float NearReached = 0.8f;
        internal const float FarReached = 0.7f;
        internal const float NearStraightMeters = 3f;
        internal const float OpenSettle = 0.6f;
        internal const float OpenWait = 1.5f;
        internal const float ThroughSeconds = 5f;
        internal const float ToNearSeconds = 25f;
        internal const float ToNearStall = 6f;
        internal const float NoneCooldown = 6f;
        internal const float AbortCooldown = 10f;
        internal const int MaxDoors = 6;
        internal const int MaxPassesPerGoal = 3;

        /// <summary>
        /// A door qualifies only if it passes DoorRules.Passable and lies within both radii. For
        /// example, a door 15 m from the goal but 50 m from the villager fails the 40 m limit.
        /// </summary>
        internal static bool Candidate(float toGoal, float toVillager, bool keyed, bool interior) =>
                DoorRules.Passable(keyed, interior) && toGoal <= GoalMeters && toVillager <= VillagerMeters;

        /// <summary>Reaching the near side says nothing about whether the far one leads anywhere the goal can be reached from.</summary>
        internal static bool Usable(bool pathToNear, bool pathToFar, bool farReachesGoal) =>
                pathToNear && !pathToFar && farReachesGoal;

        /// <summary>
        /// Both inputs are straight-line lengths, and Find keeps the lowest sum. For example, 12 m
        /// to the near stand plus 5 m from the far stand is 17.
        /// </summary>
        internal static float Score(float villagerToNear, float farToGoal) => villagerToNear + farToGoal;

        /// <summary>
        /// All three must hold. With 7 s since a failed search but only 4 s since an abort, this
        /// stays false until the abort is 10 s old.
        /// </summary>
        internal static bool MayLook(float sinceNone, float sinceAbort, int passes) =>
                sinceNone >= NoneCooldown && sinceAbort >= AbortCooldown && passes < MaxPassesPerGoal;

        internal enum Stage
        {
                None,
                ToNear,
                Opening,
                Through,
        }

        /// <summary>
        /// sinceStage is checked against each stage's own limit, so it must count from entry into
        /// the current stage. Stalled is only read in ToNear.
        /// </summary>
        internal static Stage Next(Stage stage, float sinceStage, float stalled, float toNear, float toFar, bool doorOpen, out bool abort)
        {
                abort = false;
                switch (stage)
                {
                        case Stage.ToNear:
                                if (toNear <= NearReached) return Stage.Opening;
                                // The villager gives up after 25 s in the stage or 6 s stalled,
                                // whichever comes first.
                                if (sinceStage >= ToNearSeconds || stalled >= ToNearStall)
                                {
                                        abort = true;
                                        return Stage.None;
                                }
                                return Stage.ToNear;

                        case Stage.Opening:
                                // A door already open at 0.3 s still holds Opening until 0.6 s. A
                                // door that opens after 1.5 s also goes Through, because this test
                                // comes first.
                                if (doorOpen && sinceStage >= OpenSettle) return Stage.Through;
                                if (!doorOpen && sinceStage >= OpenWait)
                                {
                                        abort = true;
                                        return Stage.None;
                                }
                                return Stage.Opening;

                        case Stage.Through:
                                if (toFar <= FarReached) return Stage.None;
                                if (sinceStage >= ThroughSeconds)
                                {
                                        abort = true;
                                        return Stage.None;
                                }
                                return Stage.Through;

                        // None, and any other value, stays None without an abort.
                        default:
                                return Stage.None;
                }
        }
}
