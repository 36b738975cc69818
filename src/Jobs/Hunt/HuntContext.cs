using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;

namespace Jalnolor.Jobs.Hunt
{
    /// <summary>
    /// The small context struct that threads through the hunt action methods.
    /// Carries the job's collaborators down the action chain without coupling
    /// them to the whole job class.
    /// </summary>
    internal struct HuntContext
    {
        /// <summary>
        /// A struct, so each copy passed down the chain holds its own DeltaTime; reference fields
        /// still share the same objects.
        /// </summary>
        internal Villager Villager;
        internal Colonies.Colony Colony;
        internal Container Bag;
        internal VillagerAnimation Animation;
        internal VillagerWalk Walk;
        internal VillagerState State;
        internal JobDefinition Job;
        /// <summary>
        /// Set per tick; a stale copy carries the previous frame's delta.
        /// </summary>
        internal float DeltaTime;
    }
}
