using Jalnolor.Colonies;

namespace Jalnolor.Villagers
{
    // What a villager has in hand or on back, across the two inventories she has: her
    // own kit first, then the chest. Read the live inventory, not the saved ZDO string
    // — a tool can break mid-shift, and a job asking for a tool must find out from the
    // same object.
    internal static class GearView
    {
        // Her pinned tool wins outright when it meets the tier asked for; strongest of
        // hers otherwise — and only with neither of hers does she fall back on the bag.
        internal static ItemDrop.ItemData Tool(Villager villager, Container bag, ToolKind kind, int leastTier = 0)
        {
            ItemDrop.ItemData pinned = Pinned(villager, kind);
            // A pinned tool under leastTier doesn't end the search. The fallbacks below are asked
            // with no tier.
            if (pinned != null && pinned.m_shared.m_toolTier >= leastTier) return pinned;
            ItemDrop.ItemData worn = VillagerTool.Best(villager != null ? villager.Gear() : null, kind);
            if (worn != null) return worn;
            // The bag is consulted only when her own kit has nothing of this kind.
            return VillagerTool.Best(bag != null ? bag.GetInventory() : null, kind);
        }

        // Strongest of her own kit, else the bag's, no tier floor — for a read, not an
        // answer: what she could show should she go looking.
        internal static ItemDrop.ItemData Strongest(Villager villager, Container bag, ToolKind kind)
        {
            ItemDrop.ItemData worn = VillagerTool.Best(villager != null ? villager.Gear() : null, kind);
            if (worn == null)
            {
                worn = VillagerTool.Best(bag != null ? bag.GetInventory() : null, kind);
            }
            return worn;
        }

        // Her own tool of this kind, only if the gear page names one of hers: a preset
        // names what she should carry, never what she carries instead.
        internal static ItemDrop.ItemData Pinned(Villager villager, ToolKind kind)
        {
            ItemDrop.ItemData chosen = Preferred(villager, GearCategory.Tool);
            return chosen?.m_shared != null && VillagerTool.Does(chosen.m_shared, kind) ? chosen : null;
        }

        // What to swing in a fight: a bow first only when the caller will actually
        // shoot it, otherwise any weapon.
        internal static ItemDrop.ItemData Weapon(Villager villager, Container bag, bool preferRanged = false)
        {
            // The ranged-first path falls back to any weapon when no ranged one is found.
            return preferRanged
                ? Weapon(villager, bag, Party.WeaponKind.Ranged) ?? Weapon(villager, bag, Party.WeaponKind.Any)
                : Weapon(villager, bag, Party.WeaponKind.Any);
        }

        // What to swing, her own gear first, pinned overriding the chart — and only a
        // pin that MEANS a weapon of the asked kind counts as one.
        internal static ItemDrop.ItemData Weapon(Villager villager, Container bag, Party.WeaponKind kind)
        {
            // A pinned weapon is her answer TO A FIGHT — pinning a bow means she
            // shoots it when it's a bow she's asked for, never that she gives the
            // melee chart up.
            ItemDrop.ItemData pinned = Preferred(villager, GearCategory.Weapon);
            ItemDrop.ItemData pinnedRanged = Preferred(villager, GearCategory.Ranged);
            // The melee pin is checked before the ranged pin. A pin that isn't a weapon of the
            // asked kind is skipped rather than returned.
            foreach (ItemDrop.ItemData item in new[] { pinned, pinnedRanged })
            {
                if (item?.m_shared is null || !VillagerWeapon.IsWeapon(item.m_shared)) continue;
                if (VillagerWeapon.Is(item.m_shared, kind)) return item;
            }
            // When neither pin answers, her own best of the kind comes before the bag's.
            ItemDrop.ItemData worn = VillagerWeapon.Best(villager != null ? villager.Gear() : null, kind);
            if (worn != null) return worn;
            return VillagerWeapon.Best(bag != null ? bag.GetInventory() : null, kind);
        }

        // The best-scoring non-weapon piece: her own kit first, then the chest's,
        // like a tool falls back.
        internal static ItemDrop.ItemData Sidearm(Villager villager, Container bag)
        {
            ItemDrop.ItemData fromWorn = BestSidearmIn(
                villager != null ? villager.Gear() : null);
            if (fromWorn != null) return fromWorn;
            return BestSidearmIn(bag != null ? bag.GetInventory() : null);
        }

        private static ItemDrop.ItemData BestSidearmIn(Inventory inventory)
        {
            if (inventory == null) return null;
            ItemDrop.ItemData best = null;
            // Starting at zero with the check below means an item scoring zero or less is never
            // picked. Ties keep the first one found.
            float bestScore = 0f;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item?.m_shared is null) continue;
                if (VillagerWeapon.IsWeapon(item.m_shared)) continue;
                float score = VillagerWeapon.Score(item.m_shared);
                if (score <= bestScore) continue;
                best = item;
                bestScore = score;
            }
            return best;
        }

        // Her pinned shield, else her own best, else the bag's.
        internal static ItemDrop.ItemData Shield(Villager villager, Container bag)
        {
            return Preferred(villager, GearCategory.Shield) ?? Pick(villager, bag, GearCategory.Shield);
        }

        // The exact piece a gear page names, in her kit — never a substitute.
        private static ItemDrop.ItemData Preferred(Villager villager, GearCategory slot)
        {
            if (villager == null) return null;
            string wanted = GearPresets.Preferred(villager, slot);
            if (wanted == null) return null; // nothing named
            foreach (ItemDrop.ItemData item in villager.Gear().GetAllItems())
            {
                // An item without a drop prefab can never be the pinned one.
                if (item?.m_dropPrefab != null && Core.PrefabNames.Of(item.m_dropPrefab) == wanted) return item;
            }
            return null;
        }

        internal static ItemDrop.ItemData Torch(Villager villager, Container bag)
        {
            return Pick(villager, bag, GearCategory.Torch);
        }

        // Her own kit first — gear worn beats gear stored — then the chest.
        private static ItemDrop.ItemData Pick(Villager villager, Container bag, GearCategory category)
        {
            ItemDrop.ItemData mine = BestIn(villager != null ? villager.Gear() : null, category);
            if (mine != null) return mine;
            // The bag is reached only when her kit holds nothing of this category.
            return BestIn(bag != null ? bag.GetInventory() : null, category);
        }

        private static ItemDrop.ItemData BestIn(Inventory inventory, GearCategory category)
        {
            if (inventory == null) return null;
            ItemDrop.ItemData best = null;
            float bestWorth = 0f;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (GearReader.Classify(item) != category) continue;
                float worth = GearReader.WorthOf(item, category);
                // The first match is taken whatever its worth. After that, only a strictly higher
                // worth replaces it, so ties keep the earlier item.
                if (best != null && !GearRules.Better(worth, bestWorth)) continue;
                best = item;
                bestWorth = worth;
            }
            return best;
        }
    }
}
