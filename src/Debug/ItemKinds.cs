using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Resources;
using UnityEngine;

namespace Jalnolor.Debug;

/// <summary>
///  Per-prefab <see cref="ItemKind"/> memo.
///
///  <see cref="Of"/> is on the fitter hot path, so it reads a cache that is
///  paid for once per item, and it classifies the item's actual shared data
///  rather than the prefab's name. The name alone calls every mead Material
///  and gets buds wrong.
///
///  The two responsibilities are split on purpose. <see cref="Classify"/> is
///  vanilla self-knowledge and stays here; <see cref="KindRules.Of"/> is the
///  policy one layer up. Keeping them separate is what lets the decision
///  rules be tested without a running game.
/// </summary>
internal static class ItemKinds
{
    /// <summary>
    /// Keyed by the stable hash of the prefab name, so two names with the same hash would share one
    /// kind.
    /// </summary>
    private static readonly Dictionary<int, ItemKind> Cache = new();

    // Items the game's piece recipes consume as a building resource, observed
    // once from the loaded prefabs:
    //
    //  - seeds: a plant's own recipe.
    //  - wood: what a tree or a log drops.
    //  - stone: what a Mineable.Deposit source drops.
    //
    // Wood and stone are settled before seeds, so a plant recipe's stone is
    // never taken for a seed.
    private static readonly HashSet<string> SeedSet = new();
    private static readonly HashSet<string> WoodSet = new();
    private static readonly HashSet<string> StoneSet = new();
    /// <summary>
    /// Set before the scan fills the sets, so a build that finds no prefabs still counts as built
    /// until Clear.
    /// </summary>
    private static bool _built;
    /// <summary>
    /// One shared scratch list for tree and deposit drops, emptied after each prefab.
    /// </summary>
    private static readonly List<string> _woodScratch = new();

    /// <summary>
    /// Every world reset drops the cache and the three sets, so the next lookup rebuilds them from
    /// that world's prefabs.
    /// </summary>
    static ItemKinds() => WorldScoped.OnReset(Clear);

    /// <summary>
    ///  Kind of the named prefab; an empty name is Material.
    /// </summary>
    internal static ItemKind Of(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName))
        {
            return ItemKind.Material;
        }

        return OfAuto(prefabName);
    }

    /// <summary>
    ///  Classification memoized per prefab until the world resets.
    /// </summary>
    internal static ItemKind OfAuto(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName))
        {
            return ItemKind.Material;
        }

        // The cached kind is never recomputed until InvalidateCache or Clear, even if the prefab
        // lists change.
        var hash = prefabName.GetStableHashCode();
        if (Cache.TryGetValue(hash, out var cached))
        {
            return cached;
        }

        // A kind classified before ZNetScene exists leaves the sets empty and is cached that way
        // until a reset.
        var kind = Classify(prefabName);
        Cache[hash] = kind;
        return kind;
    }

    /// <summary>
    ///  Drops the memo, so the next lookup classifies again.
    /// </summary>
    internal static void InvalidateCache() => Cache.Clear();

    /// <summary>
    ///  The first loaded item prefab of the given kind, or empty when there
    ///  is none.
    /// </summary>
    internal static string SampleFor(ItemKind kind)
    {
        if (ObjectDB.instance == null) return string.Empty;
        foreach (var prefab in ObjectDB.instance.m_items)
        {
            if (prefab == null) continue;
            // Goes through the cache, so asking for a sample classifies and memoizes every item up
            // to the match.
            if (Of(prefab.name) == kind) return prefab.name;
        }
        return string.Empty;
    }

    internal static void Clear()
    {
        Cache.Clear();
        SeedSet.Clear();
        WoodSet.Clear();
        StoneSet.Clear();
        _built = false;
    }

    /// <summary>
    /// An unknown prefab is still classified as a plain teleportable Material with zero food and
    /// value, plus whatever the sets and refining tables say.
    /// </summary>
    private static ItemKind Classify(string prefabName)
    {
        EnsureBuilt();

        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        var shared = prefab != null && prefab.TryGetComponent<ItemDrop>(out var drop)
            ? drop.m_itemData?.m_shared
            : null;

        if (shared == null)
        {
            return KindRules.Of(new ItemFacts(
                (int)ItemDrop.ItemData.ItemType.Material, 0, 0, 0,
                ammo: false, buildable: false, teleportable: true,
                product: Refining.IsProduct(prefabName),
                feedstock: Refining.IsFeedstock(prefabName),
                seed: SeedSet.Contains(prefabName),
                wood: WoodSet.Contains(prefabName),
                stone: StoneSet.Contains(prefabName),
                value: 0));
        }

        return KindRules.Of(new ItemFacts(
            (int)shared.m_itemType,
            shared.m_food,
            shared.m_foodStamina,
            shared.m_foodEitr,
            ammo: !string.IsNullOrEmpty(shared.m_ammoType),
            buildable: shared.m_buildPieces != null,
            teleportable: shared.m_teleportable,
            product: Refining.IsProduct(prefabName),
            feedstock: Refining.IsFeedstock(prefabName),
            seed: SeedSet.Contains(prefabName),
            wood: WoodSet.Contains(prefabName),
            stone: StoneSet.Contains(prefabName),
            value: shared.m_value));
    }

    private static void EnsureBuilt()
    {
        // Without ZNetScene nothing is built and _built stays false, so a later call tries again.
        if (_built || ZNetScene.instance == null) return;
        _built = true;

        // Only items that some non-plant piece consumes can become wood or stone; a tree drop that
        // no piece uses stays out.
        var named = new HashSet<string>();
        foreach (var prefab in ZNetScene.instance.m_prefabs)
        {
            if (prefab == null) continue;
            // Plant pieces are skipped here; their resources are handled only by the seed pass
            // below.
            if (prefab.GetComponent<Plant>() != null) continue;
            if (!prefab.TryGetComponent<Piece>(out var piece) || piece.m_resources == null) continue;
            foreach (var req in piece.m_resources)
            {
                if (req?.m_resItem != null) named.Add(req.m_resItem.gameObject.name);
            }
        }

        foreach (var prefab in ZNetScene.instance.m_prefabs)
        {
            if (prefab == null) continue;
            // A prefab can add to both wood and stone if it counts as a tree or log and as a
            // deposit.
            if (Choppable.Classify(prefab) is ChopKind.Tree or ChopKind.Log)
            {
                DropNames.Add(_woodScratch, TreeTable(prefab));
                foreach (var name in _woodScratch) if (named.Contains(name)) WoodSet.Add(name);
                _woodScratch.Clear();
            }

            // Every deposit's own drops.
            if (Mineable.Classify(prefab) == MineKind.Deposit)
            {
                DropNames.Add(_woodScratch, BoulderTable(prefab));
                foreach (var name in _woodScratch) if (named.Contains(name)) StoneSet.Add(name);
                _woodScratch.Clear();
            }
        }

        foreach (var prefab in ZNetScene.instance.m_prefabs)
        {
            if (prefab == null) continue;
            if (prefab.GetComponent<Plant>() == null) continue;
            if (!prefab.TryGetComponent<Piece>(out var piece) || piece.m_resources == null) continue;
            foreach (var req in piece.m_resources)
            {
                if (req?.m_resItem == null) continue;
                var name = req.m_resItem.gameObject.name;
                // Runs after wood and stone are settled, so a plant recipe's stone is left out of
                // the seed set.
                if (StoneSet.Contains(name)) continue;
                SeedSet.Add(name);
            }
        }

        Log.Info($"[itemkinds] wood set ({WoodSet.Count}): " + string.Join(",", new List<string>(WoodSet)));
        Log.Info($"[itemkinds] stone set ({StoneSet.Count}): " + string.Join(",", new List<string>(StoneSet)));
        Log.Info($"[itemkinds] seed set ({SeedSet.Count}): " + string.Join(",", new List<string>(SeedSet)));
    }

    private static DropTable TreeTable(GameObject prefab)
    {
        // Components are tried in a fixed order and the first one present wins; null when none is
        // there.
        if (prefab.TryGetComponent<TreeLog>(out var log)) return log.m_dropWhenDestroyed;
        if (prefab.TryGetComponent<TreeBase>(out var tree)) return tree.m_dropWhenDestroyed;
        return prefab.TryGetComponent<DropOnDestroyed>(out var drop) ? drop.m_dropWhenDestroyed : null;
    }

    private static DropTable BoulderTable(GameObject prefab)
    {
        if (prefab.TryGetComponent<MineRock5>(out var rock5)) return rock5.m_dropItems;
        if (prefab.TryGetComponent<MineRock>(out var rock)) return rock.m_dropItems;
        return prefab.TryGetComponent<DropOnDestroyed>(out var drop) ? drop.m_dropWhenDestroyed : null;
    }
}
