using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// Which of what a villager carries goes away first, and where: the first stack some chest of
    /// the Kolony has a place for.
    /// </summary>
    internal static class Selection
    {
        /// <summary>
        /// The first carried stack, in the order given, that a chest will take, and that chest.
        /// False when none of them has a place anywhere.
        /// </summary>
        internal static bool FirstDeliverable(Colony colony, List<ItemDrop.ItemData> carried, Vector3 from,
                                              Villager villager, out ItemDrop.ItemData item, out StructureRecord target)
        {
            item = null;
            target = null;
            if (colony == null || carried == null) return false;
            foreach (ItemDrop.ItemData stack in carried)
            {
                if (stack == null) continue;
                StructureRecord chest = WhereFor(colony, Carrying.NameOf(stack), from, villager, stack);
                if (chest == null) continue;
                item = stack;
                target = chest;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The chest this stack goes to, asked the way the Kolony files anything (see
        /// <see cref="Filing.Chest"/>), or null.
        /// </summary>
        internal static StructureRecord WhereFor(Colony colony, string prefab, Vector3 from, Villager villager,
                                                 ItemDrop.ItemData stack)
            => colony == null ? null : Filing.Chest(colony, prefab, from, villager, stack);
    }
}
