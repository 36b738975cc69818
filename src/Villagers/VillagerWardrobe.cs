using UnityEngine;

namespace Jalnolor.Villagers
{
    // What shows on a villager's body, slot by slot. The body keeps each slot as the worn
    // prefab's hash on its record, the way a player's visible equipment is kept, so a
    // reader needs no body to know what a villager wears.
    internal static class VillagerWardrobe
    {
        /// <summary>Puts <paramref name="item"/> on the slot; null empties it.</summary>
        internal static void Set(VisEquipment equipment, WearSlot slot, ItemDrop.ItemData item)
        {
            if (equipment == null) return;
            int hash = HashOf(item);
            switch (slot)
            {
                case WearSlot.Helmet: equipment.SetHelmetItem(hash); break;
                case WearSlot.Chest: equipment.SetChestItem(hash); break;
                case WearSlot.Legs: equipment.SetLegItem(hash); break;
                // A cape shows in its own variant, as the item carries it.
                case WearSlot.Shoulder: equipment.SetShoulderItem(hash, item != null ? item.m_variant : 0); break;
                case WearSlot.Utility: equipment.SetUtilityItem(hash); break;
                case WearSlot.RightHand: equipment.SetRightItem(hash); break;
                case WearSlot.LeftHand: equipment.SetLeftItem(hash); break;
            }
        }

        /// <summary>The hash of the prefab worn in the slot; 0 for nothing.</summary>
        internal static int Worn(ZDO zdo, WearSlot slot)
            => zdo != null ? zdo.GetInt(KeyOf(slot), 0) : 0;

        private static int KeyOf(WearSlot slot)
        {
            switch (slot)
            {
                case WearSlot.Helmet: return ZDOVars.s_helmetItem;
                case WearSlot.Chest: return ZDOVars.s_chestItem;
                case WearSlot.Legs: return ZDOVars.s_legItem;
                case WearSlot.Shoulder: return ZDOVars.s_shoulderItem;
                case WearSlot.Utility: return ZDOVars.s_utilityItem;
                case WearSlot.RightHand: return ZDOVars.s_rightItem;
                default: return ZDOVars.s_leftItem;
            }
        }

        // An item without a prefab cannot be shown, and reads as an empty slot.
        private static int HashOf(ItemDrop.ItemData item)
            => item?.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab).GetStableHashCode() : 0;
    }
}
