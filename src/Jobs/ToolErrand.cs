using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// A villager fetching a tool of a kind, at least of a tier, from the colony's chests into
    /// their own gear.
    /// </summary>
    internal static class ToolErrand
    {
        internal static JobResult? Run(Villager villager, Colony colony, VillagerWalk walk, VillagerState state,
                                       float deltaTime, ToolKind kind, out string activity, int tier = 0)
        {
            Inventory locker = villager != null ? villager.Gear() : null;
            ZNetView view = Records.View(villager);
            // One tool a trip: the best in the chest of this kind that reaches the tier.
            return Errand.FetchInto(villager, colony, locker,
                () => GearStore.Persist(locker, view),
                walk, state, deltaTime,
                chest => VillagerTool.BestAtLeast(chest, kind, tier),
                "a " + kind.ToString().ToLowerInvariant(), out activity, 1);
        }
    }
}
