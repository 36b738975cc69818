using UnityEngine;

namespace Jalnolor.Villagers
{
    // Reads a Valheim ItemData into the facts GearRules decides from — and into its one
    // printable label. The game's own fields decide (m_skillType, m_itemType, m_toolTier,
    // m_damages), never the item's name.
    internal static class GearReader
    {
        /// <summary>Classify a live item.</summary>
        internal static GearCategory Classify(ItemDrop.ItemData item) => GearRules.Classify(FactsOf(item, 0f));

        internal static GearItemFacts FactsOf(ItemDrop.ItemData item, float worth)
        {
            // The (object) casts make these plain reference checks, whatever equality operator the
            // type carries.
            ItemDrop.ItemData.SharedData shared = (object)item != null ? item.m_shared : null;
            if ((object)shared == null)
            {
                // No item, or an item with no shared data, reads as no kind at all, but keeps the
                // worth it was given.
                return new GearItemFacts(false, false, false, false, false, false, false, false, false, false, false, worth);
            }

            // Weapon and Throws both ask IsWeapon, so Throws is only ever true for a weapon.
            return new GearItemFacts(
                // The worn slots: Helmet / Chest / Legs; Shoulder and Utility.
                shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet,
                shared.m_itemType == ItemDrop.ItemData.ItemType.Chest,
                shared.m_itemType == ItemDrop.ItemData.ItemType.Legs,
                shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder,
                shared.m_itemType == ItemDrop.ItemData.ItemType.Utility,
                shared.m_itemType == ItemDrop.ItemData.ItemType.Shield,
                shared.m_itemType == ItemDrop.ItemData.ItemType.Torch,
                VillagerWeapon.IsWeapon(shared),
                // Chop and pickaxe damage are read apart, so a tool that does both keeps both.
                shared.m_damages.m_chop > 0f,
                shared.m_damages.m_pickaxe > 0f,
                // A building tool is one whose piece table can remove pieces.
                shared.m_buildPieces != null && shared.m_buildPieces.m_canRemovePieces,
                worth,
                // A weapon that is thrown at its foe.
                VillagerWeapon.IsWeapon(shared) && VillagerWeapon.Throws(shared));
        }

        /// <summary>
        /// The kind a piece reads as: a weapon by what it fights with, a tool by what it
        /// hits or builds, anything else by its category.
        /// </summary>
        internal static string TypeOf(ItemDrop.ItemData item, GearCategory category)
        {
            ItemDrop.ItemData.SharedData shared = (object)item != null ? item.m_shared : null;
            // No item gives an empty kind rather than a category name.
            if ((object)shared == null) return string.Empty;
            switch (category)
            {
                case GearCategory.Weapon:
                case GearCategory.Ranged:
                    // Elemental and blood magic read as magic under either Weapon or Ranged,
                    // before the ranged/melee split is made.
                    if (shared.m_skillType == Skills.SkillType.ElementalMagic
                        || shared.m_skillType == Skills.SkillType.BloodMagic)
                    {
                        return "magic";
                    }

                    return category == GearCategory.Ranged ? "ranged" : "melee";

                // Pick before chop.
                case GearCategory.Tool:
                    // A tool with both pickaxe and chop damage is named pickaxe, though FactsOf
                    // keeps both of its flags.
                    if (shared.m_damages.m_pickaxe > 0f) return "pickaxe";
                    if (shared.m_damages.m_chop > 0f) return "axe";
                    // Neither hits, so it is named by the piece table it builds from.
                    return "builds:" + (shared.m_buildPieces != null ? shared.m_buildPieces.name : string.Empty);

                default:
                    // Any other category is named by its enum name; for example, Head gives
                    // "Head".
                    return category.ToString();
            }
        }

        internal static float WorthOf(ItemDrop.ItemData item, GearCategory category)
        {
            ItemDrop.ItemData.SharedData shared = (object)item != null ? item.m_shared : null;
            if ((object)shared == null) return 0f;

            // The game's own numbers, so worn-against-carried is the game's own verdict.
            switch (category)
            {
                case GearCategory.Head:
                case GearCategory.Chest:
                case GearCategory.Legs:
                case GearCategory.Cape:
                case GearCategory.Belt:
                    // Every worn slot is ranked by its armour.
                    return item.GetArmor();
                case GearCategory.Weapon:
                case GearCategory.Ranged:
                    return VillagerWeapon.Score(item.m_shared);
                case GearCategory.Tool:
                    // A tool's tier is its worth, so a higher tier wins whatever it hits with.
                    return shared.m_toolTier;
                case GearCategory.Shield:
                    // Block power is taken at the item's own quality, so two copies of one shield
                    // at different qualities score apart.
                    return item.GetBlockPower((float)item.m_quality);
                case GearCategory.Torch:
                    // Every torch scores the same, so worth never prefers one torch over another.
                    return 1f;
                default:
                    // Categories with no game score are worth zero.
                    return 0f;
            }
        }
    }
}
