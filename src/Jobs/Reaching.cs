using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// One step of walking off to a job's target, shared by every job that does it (fell, smelt,
    /// forage, fish, ...) so each keeps its own decision about what reaching it MEANS without
    /// copying the plumbing.
    /// </summary>
    internal static class Reaching
    {
        internal static Reached Step(VillagerWalk walk, Vector3 here, Vector3 at, float reach, float stop,
                                     float deltaTime, bool run = false, bool bounded = true,
                                     GameObject thing = null)
        {
            // A missing walker ends the job the same way as a failed path.
            if (walk == null) return Reached.NoPath;
            // Within reach of the target SPOT ends the walk before the path's last node, and
            // BESIDE THE THING itself does it sooner still.
            if (reach > 0f && Utils.DistanceXZ(at, here) <= reach) { walk.ArrivedBeside(); return Reached.There; }
            // Both early arrivals call ArrivedBeside, so the walker stops cleanly without a
            // MoveTowards step.
            if (thing != null && Approach.Reached(thing, here, stop)) { walk.ArrivedBeside(); return Reached.There; }
            MoveResult move = walk.MoveTowards(at, stop, run, deltaTime);
            if (move == MoveResult.Arrived) return Reached.There;
            // A walk that has settled close enough runs the job FROM there (see ReachRules).
            // Nothing to walk is not "almost there" - NoPath ends the job.
            if (ReachRules.CloseEnough(Utils.DistanceXZ(at, here), walk.StalledFor)) { walk.Forget(); return Reached.There; }
            if (move == MoveResult.PathFailed) return Reached.NoPath;
            // Stuck is for callers that may abandon the target - the rule, in JobOutcomes.TripStuck.
            return bounded && JobOutcomes.TripStuck(walk) ? Reached.Stuck : Reached.Walking;
        }
    }
}
