/*
 * Holds, as plain settable fields with no constructor or checks, the villager, colony, bag
 * container, walk and animation handles, a VisEquipment, job definition, state and DeltaTime.
 */
using Jalnolor.Colonies;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;

namespace Jalnolor.Jobs.Mine
{
    internal sealed class MineContext
    {
        internal Villager Villager;
        internal Colony Colony;
        internal Container Bag;
        internal VillagerWalk Walk;
        internal VillagerAnimation Animation;
        internal VisEquipment Equipment;
        internal JobDefinition Job;
        internal VillagerState State;
        internal float DeltaTime;
    }
}
