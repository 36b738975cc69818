/*
 * Chooses and shows villager work tools. BestAtLeast scans an inventory for items that do the job,
 * scores each by chop or pickaxe damage, and filters by the minimum tier, damage and optional
 * predicate. It keeps whichever item ToolRules ranks higher. Show puts the chosen tool in the
 * right hand, or clears the hand, and tells the animation what is held.
 */
using System;
using UnityEngine;

namespace Jalnolor.Villagers
{
    internal static class VillagerTool
    {
        internal static ItemDrop.ItemData Best(Inventory bag, ToolKind kind) => BestAtLeast(bag, kind, 0, 0f);

        internal static ItemDrop.ItemData BestAtLeast(Inventory bag, ToolKind kind, int tier, float damage = 0f, Func<ItemDrop.ItemData, bool> may = null)
        {
            if (bag == null) return null;
            ItemDrop.ItemData best = null;
            float bestPower = 0f;

            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                if (item?.m_shared == null) continue;
                // Items that fail the kind test are skipped before their power is read.
                if (!Does(item.m_shared, kind)) continue;
                float power = Power(item, kind);
                if (!ToolRules.AtLeast(item.m_shared.m_toolTier, power, tier, damage)) continue;
                if (may != null && !may(item)) continue;
                // When ToolRules.Better does not prefer a later item, the earlier one stays.
                if (best == null || ToolRules.Better(item.m_shared.m_toolTier, power, best.m_shared.m_toolTier, bestPower))
                {
                    best = item;
                    bestPower = power;
                }
            }
            return best;
        }

        /// <summary>
        /// Hammers and other kinds score 0, so their ranking rests on tier alone.
        /// </summary>
        internal static float Power(ItemDrop.ItemData item, ToolKind kind)
        {
            if (item?.m_shared == null) return 0f;
            switch (kind)
            {
                case ToolKind.Axe: return item.GetDamage().m_chop;
                case ToolKind.Pickaxe: return item.GetDamage().m_pickaxe;
                default: return 0f;
            }
        }

        internal static void Show(VisEquipment equipment, VillagerAnimation animation, ZDO zdo, ItemDrop.ItemData tool)
        {
            if (equipment != null)
            {
                if (tool != null) VillagerWardrobe.Set(equipment, WearSlot.RightHand, tool);
                else PutAway(equipment, zdo);
            }
            // Runs even when equipment is null, and receives null when no tool is given.
            animation?.Hold(tool);
        }

        internal static void PutAway(VisEquipment equipment, ZDO zdo)
        {
            if (equipment == null || zdo == null) return;
            // Clears the hand only when the ZDO records something worn there, which avoids a
            // redundant change.
            if (VillagerWardrobe.Worn(zdo, WearSlot.RightHand) == 0) return;
            VillagerWardrobe.Set(equipment, WearSlot.RightHand, null);
        }

        internal static bool Does(ItemDrop.ItemData.SharedData shared, ToolKind kind)
        {
            switch (kind)
            {
                case ToolKind.Axe:
                    // An item with chop damage counts as an axe only if it uses the woodcutting or
                    // elemental magic skill.
                    return shared.m_damages.m_chop > 0f
                        && (shared.m_skillType == Skills.SkillType.WoodCutting || shared.m_skillType == Skills.SkillType.ElementalMagic);
                case ToolKind.Pickaxe:
                    return shared.m_damages.m_pickaxe > 0f && shared.m_skillType == Skills.SkillType.Pickaxes;
                case ToolKind.Hammer:
                    // A hammer here is any item whose build pieces allow removing pieces.
                    return shared.m_buildPieces != null && shared.m_buildPieces.m_canRemovePieces;
                default:
                    return false;
            }
        }
    }
}
