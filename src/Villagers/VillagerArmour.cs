using HarmonyLib;
using UnityEngine;

namespace Jalnolor.Villagers;

/// <summary>
/// A villager's DEFENSE, gathered straight onto the bar it is shown with.
/// </summary>
/// <remarks>
/// We add the protection of each garment they wear, with its held quality already
/// applied when the item is found in their stored gear or their bag, and the
/// prefab's base armour otherwise.
/// </remarks>
internal static class VillagerArmour
{
    // The three slots whose garments are counted; any other slot a worn item could
    // sit in adds nothing here.
    private static readonly WearSlot[] Counted = { WearSlot.Chest, WearSlot.Legs, WearSlot.Helmet };

    /// <summary>what they wear and hold, protecting them</summary>
    internal static float Of(ZDO zdo, Inventory bag)
    {
        // Without an item table no garment can be resolved, so the total is zero rather than a
        // guess.
        if (zdo == null || ObjectDB.instance?.m_itemByHash == null) return 0f;

        float sum = 0f;
        var kit = GearStore.Stored(zdo);

        foreach (var slot in Counted)
        {
            int wornHash = VillagerWardrobe.Worn(zdo, slot);
            if (wornHash == 0) continue;

            // A worn hash missing from the item table, or one whose prefab lacks an ItemDrop with
            // shared data, adds nothing.
            if (!(ObjectDB.instance.m_itemByHash.TryGetValue(wornHash, out var prefab) && prefab != null
                  && prefab.TryGetComponent<ItemDrop>(out var worn))
                || worn.m_itemData?.m_shared == null) continue;

            // Stored gear is searched before the bag, so when both hold the garment the stored
            // copy's quality is the one counted.
            var held = InBag(kit, prefab) ?? InBag(bag, prefab);
            sum += held != null ? held.GetArmor() : worn.m_itemData.m_shared.m_armor;
        }

        return sum;
    }

    private static ItemDrop.ItemData InBag(Inventory bag, GameObject prefab)
    {
        if (bag == null) return null;
        // The first item from this prefab wins, so with two copies of different quality the
        // earlier one counts.
        foreach (var item in bag.GetAllItems())
            if (item?.m_dropPrefab != null && item.m_dropPrefab == prefab) return item;
        return null;
    }
}
