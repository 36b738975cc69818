using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Resources
{
    /// <summary>What a worker can break with a pickaxe for what it drops: deposits and loose rock, each with the tool
    /// tier it asks for and the items it pays out. MineRules decides the kind from what a prefab is; this only reads
    /// the prefab for the rule's flags and remembers the answer, primed off the ZNetScene like every other index
    /// here.</summary>
    internal static class Mineable
    {
        private static readonly PrefabIndex<MineKind> Index =
            new PrefabIndex<MineKind>(Classify, Table, Tier, "[mine] {0} deposit(s) and loose rock(s) indexed");

        internal static bool IsReady => Index.IsReady;

        /// <summary>The kind of a prefab by its hash; None when it was never indexed.</summary>
        internal static MineKind Of(int prefabHash) => Index.Of(prefabHash);

        internal static List<string> Yields(int prefabHash) => Index.Yields(prefabHash);

        internal static int TierOf(int prefabHash) => Index.TierOf(prefabHash);

        internal static void Rebuild() => Index.Rebuild();

        /// <summary>What the prefab is to the mine, asked of MineRules with the prefab's own flags. Whether one
        /// standing in the world was built or picked is a question about that one, not its prefab, so both are
        /// false here.</summary>
        internal static MineKind Classify(GameObject prefab)
        {
            if (prefab == null) return MineKind.None;
            bool mineRock = prefab.GetComponent<MineRock5>() != null || prefab.GetComponent<MineRock>() != null;
            // A Destructible counts as bitten only when the pickaxe can affect it: Immune and Ignore both mean it
            // cannot, as MineProbe reads it.
            bool pickaxeBites = mineRock
                || prefab.TryGetComponent(out Destructible loose)
                   && loose.m_damages.m_pickaxe != HitData.DamageModifier.Immune
                   && loose.m_damages.m_pickaxe != HitData.DamageModifier.Ignore;
            bool woody = prefab.GetComponent<TreeBase>() != null || prefab.GetComponent<TreeLog>() != null;
            prefab.TryGetComponent(out Piece piece);
            DropTable table = Table(prefab);
            return MineRules.Kind(
                creature: prefab.GetComponent<Character>() != null,
                item: prefab.GetComponent<ItemDrop>() != null,
                mineRock: mineRock,
                pickaxeBites: pickaxeBites,
                yieldsOre: Any(table, shared => !shared.m_teleportable),
                picked: prefab.GetComponent<Pickable>() != null,
                woody: woody,
                natural: piece == null,
                materialsOnly: table != null && !table.IsEmpty()
                               && !Any(table, shared => shared.m_itemType != ItemDrop.ItemData.ItemType.Material),
                // A piece with a recipe is one somebody could have built; one without is part of the world.
                built: piece != null && piece.m_resources != null && piece.m_resources.Length > 0);
        }

        /// <summary>
        /// Components are tried in a fixed order and the first one present wins; null when none is there.
        /// </summary>
        private static DropTable Table(GameObject prefab)
        {
            if (prefab.TryGetComponent(out MineRock5 rock5)) return rock5.m_dropItems;
            if (prefab.TryGetComponent(out MineRock rock)) return rock.m_dropItems;
            return prefab.TryGetComponent(out DropOnDestroyed drop) ? drop.m_dropWhenDestroyed : null;
        }

        private static int Tier(GameObject prefab)
        {
            if (prefab.TryGetComponent(out MineRock5 rock5)) return rock5.m_minToolTier;
            if (prefab.TryGetComponent(out MineRock rock)) return rock.m_minToolTier;
            return prefab.TryGetComponent(out Destructible loose) ? loose.m_minToolTier : 0;
        }

        /// <summary>Whether any item the table can drop answers the test.</summary>
        private static bool Any(DropTable table, System.Func<ItemDrop.ItemData.SharedData, bool> test)
        {
            if (table?.m_drops == null) return false;
            foreach (DropTable.DropData drop in table.m_drops)
            {
                // A drop with no item, or an item with no shared data, cannot be judged and is passed over.
                ItemDrop item = drop?.m_item != null ? drop.m_item.GetComponent<ItemDrop>() : null;
                if (item?.m_itemData?.m_shared != null && test(item.m_itemData.m_shared)) return true;
            }
            return false;
        }
    }
}
