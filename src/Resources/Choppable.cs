using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Resources
{
    /// <summary>What a worker can bring down with an axe: standing trees, the logs they leave, and the undergrowth -
    /// stumps and bushes the pickaxe does not bite. Each with the axe tier it asks for and what it pays out, primed off
    /// the ZNetScene like every other index here.</summary>
    internal static class Choppable
    {
        private static readonly PrefabIndex<ChopKind> Index =
            new PrefabIndex<ChopKind>(Classify, Table, Tier, "[chop] {0} tree(s), log(s) and undergrowth indexed");

        internal static bool IsReady => Index.IsReady;

        /// <summary>The kind of a prefab by its hash; None when it was never indexed.</summary>
        internal static ChopKind Of(int prefabHash) => Index.Of(prefabHash);

        internal static List<string> Yields(int prefabHash) => Index.Yields(prefabHash);

        internal static int TierOf(int prefabHash) => Index.TierOf(prefabHash);

        internal static void Rebuild() => Index.Rebuild();

        /// <summary>What the prefab is to the axe. A tree and a log are what they carry; undergrowth is a Destructible
        /// the pickaxe does not bite, standing loose in the world - not built, not picked, not alive.</summary>
        internal static ChopKind Classify(GameObject prefab)
        {
            if (prefab == null) return ChopKind.None;
            // Creatures and dropped items are never the axe's, whatever else they carry.
            if (prefab.GetComponent<Character>() != null || prefab.GetComponent<ItemDrop>() != null) return ChopKind.None;
            if (prefab.GetComponent<TreeBase>() != null) return ChopKind.Tree;
            if (prefab.GetComponent<TreeLog>() != null) return ChopKind.Log;
            if (!prefab.TryGetComponent(out Destructible loose)) return ChopKind.None;
            // Rock is the mine's: anything the pickaxe bites, and every deposit.
            if (loose.m_damages.m_pickaxe != HitData.DamageModifier.Immune
                && loose.m_damages.m_pickaxe != HitData.DamageModifier.Ignore) return ChopKind.None;
            if (prefab.GetComponent<MineRock>() != null || prefab.GetComponent<MineRock5>() != null) return ChopKind.None;
            if (prefab.GetComponent<Piece>() != null || prefab.GetComponent<Pickable>() != null) return ChopKind.None;
            return ChopKind.Undergrowth;
        }

        /// <summary>
        /// Components are tried in a fixed order and the first one present wins; null when none is there.
        /// </summary>
        private static DropTable Table(GameObject prefab)
        {
            if (prefab.TryGetComponent(out TreeLog log)) return log.m_dropWhenDestroyed;
            if (prefab.TryGetComponent(out TreeBase tree)) return tree.m_dropWhenDestroyed;
            return prefab.TryGetComponent(out DropOnDestroyed drop) ? drop.m_dropWhenDestroyed : null;
        }

        private static int Tier(GameObject prefab)
        {
            if (prefab.TryGetComponent(out TreeBase tree)) return tree.m_minToolTier;
            if (prefab.TryGetComponent(out TreeLog log)) return log.m_minToolTier;
            return prefab.TryGetComponent(out Destructible loose) ? loose.m_minToolTier : 0;
        }
    }
}
