using System;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Gui;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// Where the work files what it carries: the nearest chest with a place for it, and the
    /// overflow for what nowhere else can take.
    /// </summary>
    internal static class Filing
    {
        // the one wording for "the overflow is full" wherever a villager has nowhere to file
        // what they carry
        internal const string StoppedForOverflow = "the overflow is full - work has stopped until there is room";

        /// <summary>
        /// The Kolony's one answer to "where does this go": same prefab, the nearest chest with a
        /// place — wall or house alike.
        /// </summary>
        internal static StructureRecord Chest(Settlement colony, string prefab, Vector3 from,
                                                   Villager asker, ItemDrop.ItemData held = null)
        {
            // An invalid settlement or an empty prefab has nowhere to go.
            if (!colony.IsValid || string.IsNullOrEmpty(prefab)) return null;
            var all = SettlementIndex.WhereDoesItGo(colony, prefab, from, asker, held);
            return all.Count > 0 ? all[0] : null;
        }

        /// <summary>
        /// Whether the overflow wants this piece — and wants it only where it has corners for it
        /// to live in. A blade before the rule is a blade in the pile forever.
        /// </summary>
        internal static bool OverflowTakes(Settlement colony, ItemDrop.ItemData item)
        {
            if (!colony.IsValid || item?.m_shared == null) return false;
            // Any custom data marks the piece as changed, which keeps it off the plain path that
            // is always accepted.
            bool changed = item.m_customData != null && item.m_customData.Count > 0;
            // Plain pieces go to the overflow with no cap. Only gear is limited, by the configured
            // gear cap.
            if (OverflowRules.Plain(item.m_shared.m_maxStackSize, item.m_quality,
                                    item.m_worldLevel, changed))
                return true;
            OverflowHold gear = OverflowStore.Of(colony.State, out bool allowed);
            // Gear needs the overflow to allow it and still be under the cap.
            return allowed
                   && !OverflowRules.GearFull(gear.Pieces.Count, ModConfig.OverflowGearCap.Value);
        }

        internal static bool OverflowFull(Settlement colony)
        {
            if (!colony.IsValid) return false;
            OverflowHold store = OverflowStore.Of(colony.State, out bool allowed);
            // Full only counts where the overflow allows gear; a store that allows none is never
            // called full.
            return allowed && OverflowRules.GearFull(store.Pieces.Count,
                                                     ModConfig.OverflowGearCap.Value);
        }

        /// <summary>
        /// Put in the overflow each piece of the prefab that no chest in the Kolony has a place for.
        /// Returns how many pieces went there.
        /// </summary>
        internal static int OverflowIfHomeless(Villager villager, Settlement colony, Inventory bag, string prefab)
        {
            if (villager == null || bag == null || string.IsNullOrEmpty(prefab)) return 0;
            Vector3 from = villager.transform.position;
            int moved = 0;
            // A copy, because Overflow.Hold takes items out of the bag while it is iterated.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(bag.GetAllItems()))
            {
                if (Carrying.NameOf(item) != prefab) continue;
                // somewhere in the Kolony wants it
                if (Chest(colony, prefab, from, villager, item) != null) continue;
                if (!OverflowTakes(colony, item)) continue;
                if (Overflow.Hold(villager, bag, item)) moved++;
            }
            return moved;
        }

        /// <summary>
        /// Can the Kolony keep what is named — a chest with a free place, or in the overflow.
        /// </summary>
        internal static bool Placeable(Settlement colony, string prefab, Vector3 from,
                                              Villager asker, ItemDrop.ItemData item)
            => Chest(colony, prefab, from, asker, item) != null || OverflowTakes(colony, item);
    }
}
