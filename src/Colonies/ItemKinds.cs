using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Resources;
using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>How an item's inventory type is classified - the glue between the pure rules and Valheim's data.</summary>
    internal static class ItemKinds
    {
        private static bool _built;

        /// <summary>The overrides map wins; otherwise prefab name to kind via <see cref="OfAuto"/>, memoized.</summary>
        internal static ItemKind Of(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                // An empty name has nothing to look up and is filed as Material, the same fallback
                // an unknown item gets.
                return ItemKind.Material;
            }
            ItemKind? overridden = KindOverrides.Of(prefabName);
            return overridden ?? OfAuto(prefabName);
        }

        /// <summary>
        /// The AUTO-only half - the prefab's own classification, no override consulted.
        /// </summary>
        internal static ItemKind OfAuto(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return ItemKind.Material;
            }
            // The memo is keyed by the stable hash of the name, so two names with the same hash
            // would share one entry.
            int key = prefabName.GetStableHashCode();
            if (Cache.TryGetValue(key, out ItemKind cached))
            {
                return cached;
            }

            ItemKind kind = Classify(prefabName);
            Cache[key] = kind;
            return kind;
        }

        /// <summary>Drops every memoized classification - the overrides table calls this on edit.</summary>
        internal static void InvalidateCache() => Cache.Clear();

        /// <summary>Player-facing name for a kind.</summary>
        internal static string Label(ItemKind kind) => KindRules.Label(kind);

        /// <summary>
        /// Scans the item registry for one prefab of a kind, to put an icon on a ledger row.
        /// </summary>
        internal static string SampleFor(ItemKind kind)
        {
            if (ObjectDB.instance == null)
            {
                return string.Empty;
            }
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                if (prefab == null)
                {
                    continue;
                }
                if (Of(prefab.name) == kind)
                {
                    return prefab.name;
                }
            }
            return string.Empty;
        }

        static ItemKinds() => WorldScoped.OnReset(Clear);

        /// <summary>Logoff cleanup: kind sets and memo - next join rebuilds.</summary>
        internal static void Clear()
        {
            // The sets must be emptied along with the memo, and _built reset, so the next world's
            // prefabs are read fresh.
            Cache.Clear();
            SeedSet.Clear();
            WoodSet.Clear();
            StoneSet.Clear();
            _built = false;
        }

        private static ItemKind Classify(string prefabName)
        {
            // The sets are built before any facts are read, since the seed, wood and stone answers
            // depend on them.
            EnsureBuilt();

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop.ItemData.SharedData shared = prefab != null && prefab.TryGetComponent(out ItemDrop drop)
                ? drop.m_itemData?.m_shared
                : null;
            if (shared == null)
            {
                // No item facts - ObjectDB may not know every prefab, and the ledger must not throw
                // over one it cannot look up. The name and set facts still count.
                return KindRules.Of(new ItemFacts(
                    (int)ItemDrop.ItemData.ItemType.Material, 0f, 0f, 0f, false, false, true,
                    Refining.IsProduct(prefabName), Refining.IsFeedstock(prefabName),
                    SeedSet.Contains(prefabName), WoodSet.Contains(prefabName),
                    StoneSet.Contains(prefabName), 0));
            }

            return KindRules.Of(new ItemFacts(
                (int)shared.m_itemType,
                shared.m_food,
                shared.m_foodStamina,
                shared.m_foodEitr,
                !string.IsNullOrEmpty(shared.m_ammoType),
                shared.m_buildPieces != null,
                shared.m_teleportable,
                Refining.IsProduct(prefabName),
                Refining.IsFeedstock(prefabName),
                SeedSet.Contains(prefabName),
                WoodSet.Contains(prefabName),
                StoneSet.Contains(prefabName),
                shared.m_value));
        }

        /// <summary>
        /// Builds the kind sets once per world load: seed = what builds the PLANT pieces used
        /// to sow; wood = every tree's own drop table lands among it; stone = the same for boulders.
        /// </summary>
        /// <remarks>
        /// A drop only joins the wood or stone set when some piece also requires it.
        /// </remarks>
        private static void EnsureBuilt()
        {
            if (_built || ZNetScene.instance == null)
            {
                return;
            }
            // Set before the scan so a repeat call during the build cannot start a second one; a
            // missing scene leaves it unset so a later call retries.
            _built = true;

            HashSet<string> pieceReqs = new HashSet<string>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                // Plant pieces are skipped here so that seeds do not make their way into the
                // requirement set used for wood and stone.
                if (prefab == null || prefab.GetComponent<Plant>() != null)
                {
                    continue; // plants' requirements are the seeds, read last
                }
                if (!prefab.TryGetComponent(out Piece piece) || piece.m_resources == null)
                {
                    continue;
                }
                foreach (Piece.Requirement req in piece.m_resources)
                {
                    if (req?.m_resItem != null)
                    {
                        pieceReqs.Add(req.m_resItem.gameObject.name);
                    }
                }
            }

            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }
                ChopKind chop = Choppable.Classify(prefab);
                if (chop is ChopKind.Tree or ChopKind.Log)
                {
                    DropNames.Add(_woodScratch, TreeTable(prefab));
                    foreach (string drop in _woodScratch)
                    {
                        // A drop that no piece requires, such as a by-product, stays out of the
                        // wood set.
                        if (pieceReqs.Contains(drop))
                        {
                            WoodSet.Add(drop);
                        }
                    }
                    // The scratch list is shared by both tables, so it must be emptied after each
                    // read or drops would carry into the next set.
                    _woodScratch.Clear();
                }

                if (Mineable.Classify(prefab) == MineKind.Deposit)
                {
                    DropNames.Add(_woodScratch, BoulderTable(prefab));
                    foreach (string drop in _woodScratch)
                    {
                        if (pieceReqs.Contains(drop))
                        {
                            StoneSet.Add(drop);
                        }
                    }
                    _woodScratch.Clear();
                }
            }

            // Seeds last: what a plant piece requires, minus anything already filed as stone.
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null || prefab.GetComponent<Plant>() == null)
                {
                    continue; // planting recipes are the plants' tokens
                }
                if (!prefab.TryGetComponent(out Piece piece) || piece.m_resources == null)
                {
                    continue;
                }
                foreach (Piece.Requirement req in piece.m_resources)
                {
                    if (req?.m_resItem == null)
                    {
                        continue;
                    }
                    string name = req.m_resItem.gameObject.name;
                    // Stone is filed first and wins, so an item that is both a boulder drop and a
                    // plant requirement never counts as a seed.
                    if (StoneSet.Contains(name))
                    {
                        continue;
                    }
                    SeedSet.Add(name);
                }
            }

            Log.Info($"[itemkinds] wood set ({WoodSet.Count}): {string.Join(",", new List<string>(WoodSet).ToArray())}");
            Log.Info($"[itemkinds] stone set ({StoneSet.Count}): {string.Join(",", new List<string>(StoneSet).ToArray())}");
            Log.Info($"[itemkinds] seed set ({SeedSet.Count}): {string.Join(",", new List<string>(SeedSet).ToArray())}");
        }

        /// <summary>The table a tree - living, stump, or fallen log - drops on chop.</summary>
        private static DropTable TreeTable(GameObject prefab)
        {
            if (prefab.TryGetComponent(out TreeLog log))
            {
                return log.m_dropWhenDestroyed;
            }
            if (prefab.TryGetComponent(out TreeBase tree))
            {
                return tree.m_dropWhenDestroyed;
            }
            return prefab.TryGetComponent(out DropOnDestroyed drop) ? drop.m_dropWhenDestroyed : null;
        }

        /// <summary>The table a boulder - plain or baby - drops on break.</summary>
        private static DropTable BoulderTable(GameObject prefab)
        {
            if (prefab.TryGetComponent(out MineRock5 rock))
            {
                return rock.m_dropItems;
            }
            if (prefab.TryGetComponent(out MineRock rock1))
            {
                return rock1.m_dropItems;
            }
            return prefab.TryGetComponent(out DropOnDestroyed drop) ? drop.m_dropWhenDestroyed : null;
        }

        private static readonly Dictionary<int, ItemKind> Cache = new Dictionary<int, ItemKind>();
        private static readonly HashSet<string> SeedSet = new HashSet<string>();
        private static readonly HashSet<string> WoodSet = new HashSet<string>(); // tree-drop names among req names
        private static readonly HashSet<string> StoneSet = new HashSet<string>(); // deposit names among req names
        private static readonly List<string> _woodScratch = new List<string>(); // one drop-table read at a time
    }
}
