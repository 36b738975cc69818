using Jalnolor.Colonies;
using Jalnolor.Villagers.Navigation;

namespace Jalnolor.Villagers
{
    /// <summary>
    /// Walking and sitting for a villager with nothing to do. The plan is kept in the villager's memory, so a
    /// walk or a seat carries on from one tick to the next.
    /// </summary>
    internal static class IdleStroll
    {
        private const float PauseMinSeconds = 6f;
        private const float PauseMaxSeconds = 20f;
        private const float FurthestLeg = 18f;
        private const float SittingChance = 0.35f;
        private const float SitMinSeconds = 20f;
        private const float SitMaxSeconds = 70f;

        /// <summary>Further than this and a seat is not worth walking to.</summary>
        private const float WorthASeat = 20f;

        /// <summary>A villager's remembered stroll plan.</summary>
        internal sealed class StrollMemory
        {
            internal Plan Plan;
        }

        internal struct Plan
        {
            /// <summary>
            /// Only read when neither sitting, heading to a seat, nor walking.
            /// </summary>
            internal float NextAt;       // UnityEngine.Time.time before which to stand and think, if idle
            internal UnityEngine.Vector3 Target;
            internal bool Walking;

            /// <summary>
            /// Where this villager means to sit — nothing if they are not. Set while walking there or sitting;
            /// cleared on standing up, or when the seat is gone or cannot be reached.
            /// </summary>
            internal SeatPlace Seat;
            internal bool Sat;
            internal float UpAt;         // UnityEngine.Time.time from which to get up, if sitting
        }

        /// <summary>
        /// For a villager with nothing to do: a point near the colony centre rolled, walked to, paused at, and
        /// now and then a free seat sat on. Returns whether it acted, and what to show for it — nothing while
        /// paused or when outside the colony's radius.
        /// </summary>
        internal static bool Tick(
            Villager villager,
            Colony colony,
            VillagerWalk walk,
            float deltaTime,
            out string activity)
            => Tick(villager, colony, walk, null, null, deltaTime, out activity);

        /// <summary>
        /// With the animation and AI needed to sit down.
        /// </summary>
        internal static bool Tick(
            Villager villager,
            Colony colony,
            VillagerWalk walk,
            VillagerAnimation animation,
            MonsterAI ai,
            float deltaTime,
            out string activity)
        {
            activity = string.Empty;
            // Without a villager, a colony or a walker there is nothing to plan.
            if (villager == null || colony == null || walk == null) return false;
            // Outside the colony: not for a stroll.
            if (Utils.DistanceXZ(villager.transform.position, colony.transform.position)
                > colony.EffectiveRadius)
            {
                // The plan is left as it was, so a villager back inside picks up where it stopped.
                return false;
            }

            var memory = villager.Memory.Of<StrollMemory>();
            // Plan is a struct; every change is written back to memory.Plan, or it is lost at the
            // end of the tick.
            Plan plan = memory.Plan;

            // Sitting: the one thing here a walk in any direction would not end on its own.
            if (plan.Sat)
            {
                UnityEngine.Vector3 position;
                UnityEngine.Quaternion rotation;
                // Stands up when time runs out, the seat is gone, or Hold fails.
                if (UnityEngine.Time.time < plan.UpAt && Sitting.SpotOf(plan.Seat, out position, out rotation)
                    && Sitting.Hold(villager, ai, plan.Seat, position, rotation, animation))
                {
                    activity = "sitting";
                    memory.Plan = plan;
                    return true;
                }

                Sitting.Stand(villager, animation);
                plan.Sat = false;
                plan.Seat = SeatPlace.None;
                // After standing up, a random pause of 6 to 20 seconds comes before the next
                // choice.
                plan.NextAt = UnityEngine.Time.time + UnityEngine.Random.Range(PauseMinSeconds, PauseMaxSeconds);
                memory.Plan = plan;
                return false;
            }

            if (!plan.Seat.IsNone())
            {
                UnityEngine.Vector3 position;
                UnityEngine.Quaternion rotation;
                if (!Sitting.SpotOf(plan.Seat, out position, out rotation))
                {
                    plan.Seat = SeatPlace.None;
                    memory.Plan = plan;
                    return false;
                }
                // Arrival at the seat is checked before walking on, so the villager sits the same
                // tick it gets there.
                if (Sitting.IsOn(villager, position))
                {
                    plan.Sat = true;
                    plan.UpAt = UnityEngine.Time.time + UnityEngine.Random.Range(SitMinSeconds, SitMaxSeconds);
                    Sitting.Hold(villager, ai, plan.Seat, position, rotation, animation);
                    memory.Plan = plan;
                    activity = "sitting";
                    return true;
                }
                // Only a failed path drops the seat; any other result keeps walking toward it.
                if (walk.MoveTowards(position, 1f, false, deltaTime) == MoveResult.PathFailed)
                {
                    plan.Seat = SeatPlace.None;
                    walk.Forget();
                    memory.Plan = plan;
                    return false;
                }
                activity = "off to sit down";
                memory.Plan = plan;
                return true;
            }

            // Walking: one leg straight toward Target, until the walk is no longer under way.
            if (plan.Walking)
            {
                MoveResult step = walk.MoveTowards(plan.Target, 1f, false, deltaTime);
                // Arrival and failure both end the leg the same way, with a pause before the next
                // choice.
                if (step != MoveResult.Moving)
                {
                    plan.Walking = false;
                    plan.NextAt = UnityEngine.Time.time + UnityEngine.Random.Range(PauseMinSeconds, PauseMaxSeconds);
                    memory.Plan = plan;
                    walk.Forget();
                    return false;
                }
                activity = "wandering";
                memory.Plan = plan;
                return true;
            }

            // Paused: nothing to do until the wait is over.
            if (UnityEngine.Time.time < plan.NextAt) return false;

            // Sometimes somewhere to sit is what they want: roll for it, and take only a free seat close by.
            if (animation != null && UnityEngine.Random.value < SittingChance)
            {
                SeatPlace candidate = Sitting.Free(villager, colony);
                UnityEngine.Vector3 spot;
                UnityEngine.Quaternion pose;
                if (!candidate.IsNone() && Sitting.SpotOf(candidate, out spot, out pose)
                    && Utils.DistanceXZ(spot, villager.transform.position) <= WorthASeat)
                {
                    plan.Seat = candidate;
                    plan.Walking = false;
                    memory.Plan = plan;
                    activity = "off to sit down";
                    return true;
                }
            }

            // A leg is capped at 18, or at the colony radius when that is smaller, and is measured
            // from the centre, not from the villager.
            UnityEngine.Vector2 offset = UnityEngine.Random.insideUnitCircle
                * UnityEngine.Mathf.Min(colony.EffectiveRadius, FurthestLeg);
            UnityEngine.Vector3 point = colony.transform.position + new UnityEngine.Vector3(offset.x, 0, offset.y);
            if (ZoneSystem.instance != null
                && ZoneSystem.instance.GetSolidHeight(point, out float ground, 1000))
            {
                point.y = ground;
            }

            plan.Target = point;
            plan.Walking = true;
            memory.Plan = plan;
            activity = "wandering";
            return true;
        }
    }
}
