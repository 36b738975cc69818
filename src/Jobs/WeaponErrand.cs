using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;

namespace Jalnolor.Jobs;

/// <summary>
/// A villager fetching a weapon, or a bow when ranged, from the colony's chest into their own gear.
/// </summary>
internal static class WeaponErrand
{
    internal static JobResult? Run(Villager villager, Colony colony, VillagerWalk walk,
        VillagerState state, float deltaTime, out string activity, bool ranged = false)
    {
        Inventory locker = villager != null ? villager.Gear() : null;
        ZNetView locatorNet = Records.View(villager);
        // Persist is handed over unrun. It captures the locker and view read here.
        return Errand.FetchInto(villager, colony, locker,
            () => GearStore.Persist(locker, locatorNet),
            walk, state, deltaTime,
            chest => Spare(colony, chest, ranged), ranged ? "a bow" : "a weapon",
            out activity, 1);
    }

    /// <summary>
    /// The best-scoring weapon in the chest, with ties going to the higher tool tier. When ranged, only weapons that throw are
    /// considered. A weapon that is also a tool is taken only when the colony holds more than one of it.
    /// </summary>
    private static ItemDrop.ItemData Spare(Colony colony, Inventory chest, bool ranged)
    {
        if (chest == null) return null;
        ItemDrop.ItemData best = null;
        float bestScore = 0f;
        foreach (ItemDrop.ItemData item in chest.GetAllItems())
        {
            if (item?.m_shared == null || !VillagerWeapon.IsWeapon(item.m_shared)) continue;
            if (ranged && !VillagerWeapon.Throws(item.m_shared)) continue;
            float score = VillagerWeapon.Score(item.m_shared);
            if (score <= 0f) continue;
            // A tool is taken only when the colony holds more than one of it.
            if (VillagerWeapon.IsAlsoATool(item.m_shared) && !Spared(colony, item)) continue;
            // On an equal score and an equal tier, the first one met in the chest is kept.
            if (best == null || score > bestScore || (score == bestScore && item.m_shared.m_toolTier > best.m_shared.m_toolTier))
            {
                best = item;
                bestScore = score;
            }
        }
        return best;
    }

    private static bool Spared(Colony colony, ItemDrop.ItemData tool)
    {
        // Without a drop prefab it cannot be counted, so it is never spared.
        if (tool?.m_dropPrefab == null) return false;
        return Stock.Held(colony, PrefabNames.Of(tool.m_dropPrefab)) > 1;
    }
}
