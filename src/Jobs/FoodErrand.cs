using Jalnolor.Colonies;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// Getting food for the hungry: walk to a chest the Kolony holds, or to its overflow, and take
    /// something to eat.
    /// </summary>
    internal static class FoodErrand
    {
        /// <summary>One errand: walk to the food and take up to ten of it.</summary>
        internal static JobResult? Run(Villager villager, Colony colony, Container bag,
                                       VillagerWalk walk, VillagerState state, float deltaTime,
                                       out string activity)
            => Errand.Fetch(villager, colony, bag, walk, state, deltaTime,
                            inside => Best(inside), "something to eat", out activity,
                            most: 10, spends: true);

        /// <summary>
        /// The item with the longest burn time (a rough proxy for nutrition — cooked meat over berries);
        /// anything without food stats is ignored. No randomness: same inputs, same pot.
        /// </summary>
        internal static ItemDrop.ItemData Best(Inventory inventory)
        {
            if (inventory == null) return null;
            ItemDrop.ItemData best = null;
            // Starting at zero drops every item whose worth is zero or less.
            float bestWorth = 0f;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                float worth = Worth(item);
                // Strictly greater, so on ties the first item in the inventory wins. This keeps
                // the choice deterministic.
                if (worth <= bestWorth) continue;
                bestWorth = worth;
                best = item;
            }
            return best;
        }

        /// <summary>The food's burn time; nothing for what is not food.</summary>
        internal static float Worth(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item?.m_shared;
            if (shared == null) return 0f;
            // Something counts as food only when both its food value and its burn time are
            // positive.
            if (shared.m_food <= 0f || shared.m_foodBurnTime <= 0f) return 0f;
            return shared.m_foodBurnTime;
        }
    }
}
