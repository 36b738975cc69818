using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Npc
{
    /// <summary>
    /// Stocks a villager's locker with gear chosen from the land around them. Nothing is equipped;
    /// the items are only placed in the locker.
    /// </summary>
    internal static class NpcOutfitter
    {
        /// <summary>The tier of the biome at the given position, Meadows if no heightmap is
        /// loaded there.</summary>
        internal static LandTier TierAt(Vector3 where)
        {
            Heightmap hm = Heightmap.FindHeightmap(where);
            // With no heightmap the biome is 0, which falls to the default Meadows tier.
            Heightmap.Biome biome = hm != null ? hm.GetBiome(where, 0.02f, false) : 0;
            return TierOf(biome);
        }

        internal static LandTier TierOf(Heightmap.Biome biome)
        {
            // AshLands and DeepNorth have no row of their own and dress as Mistlands.
            switch (biome)
            {
                case Heightmap.Biome.Mistlands:
                    return LandTier.Mistlands;
                case Heightmap.Biome.AshLands:
                case Heightmap.Biome.DeepNorth:
                    return LandTier.Mistlands;
                case Heightmap.Biome.BlackForest:
                    return LandTier.BlackForest;
                case Heightmap.Biome.Swamp:
                    return LandTier.Swamp;
                case Heightmap.Biome.Mountain:
                    return LandTier.Mountain;
                case Heightmap.Biome.Plains:
                    return LandTier.Plains;
                default:
                    return LandTier.Meadows;
            }
        }

        /// <summary>
        /// Fills the villager's locker, the rolls spread by their netview's uid so a hamlet
        /// does not wear six copies of its first pick. Items already held are not added again.
        /// Missing prefabs are logged and skipped: a renamed item thins a village's kit rather
        /// than leaving it bare.
        /// </summary>
        internal static void Dress(Villager villager, LandTier tier)
        {
            if (villager == null)
            {
                return;
            }

            if (!villager.TryGetComponent(out ZNetView view) || !view.IsValid())
            {
                return;
            }

            Inventory locker = villager.Gear();
            if (locker == null)
            {
                return;
            }

            // Consecutive offsets give each slot its own roll, so chest and legs do not always
            // take the same column.
            int roll = view.GetZDO().m_uid.GetHashCode();

            var kit = new System.Collections.Generic.List<string>
            {
                NpcOutfits.Pick(NpcOutfits.ChestCandidates(tier), roll),
                NpcOutfits.Pick(NpcOutfits.LegCandidates(tier), roll + 1),
                NpcOutfits.Pick(NpcOutfits.HelmetCandidates(tier), roll + 2),
                NpcOutfits.Pick(NpcOutfits.WeaponCandidates(tier), roll + 3),
                NpcOutfits.Pick(NpcOutfits.AxeCandidates(tier), roll + 4),
                NpcOutfits.Pick(NpcOutfits.PickCandidates(tier), roll + 5),
            };
            // Hammer and Cultivator go to every tier, after the tiered picks.
            kit.AddRange(NpcOutfits.PlainTools);

            int added = 0;

            foreach (string prefab in kit)
            {
                if (string.IsNullOrEmpty(prefab))
                {
                    continue;
                }

                // Already-held items are skipped, so dressing the same villager again adds only
                // what is missing.
                if (Holds(locker, prefab))
                {
                    continue;
                }

                if (!Exists(prefab))
                {
                    Log.Info($"[npc] no prefab called '{prefab}' - skipped. A Valheim update may have " +
                             "renamed it; NpcOutfits is where that is fixed.");
                    continue;
                }

                // Only non-null returns count toward added; a full locker leaves the piece out.
                if (locker.AddItem(prefab, 1, 1, 0, 0, string.Empty) != null)
                {
                    added++;
                }
            }

            if (added > 0)
            {
                Log.Info($"[npc] dressed a villager of the {tier} for {added} piece(s)");
            }
        }

        private static bool Holds(Inventory locker, string prefab)
        {
            foreach (ItemDrop.ItemData held in locker.GetAllItems())
            {
                if (Carrying.NameOf(held) == prefab)
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool Exists(string prefab)
            => !string.IsNullOrEmpty(prefab) && ObjectDB.instance != null &&
               ObjectDB.instance.GetItemPrefab(prefab) != null;
    }
}
