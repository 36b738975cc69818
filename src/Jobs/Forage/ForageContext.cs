/*
 * Gathers, as plain settable fields with no constructor or checks, the villager, colony, bag
 * container, walk and animation handles, job definition, state and DeltaTime.
 */
using Jalnolor.Colonies;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;

namespace Jalnolor.Jobs.Forage
{
    internal sealed class ForageContext
    {
        internal Villager Villager;
        internal Colony Colony;
        internal Container Bag;
        internal VillagerWalk Walk;
        internal VillagerAnimation Animation;
        internal JobDefinition Job;
        internal VillagerState State;
        internal float DeltaTime;
    }
}
