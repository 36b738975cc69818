/*
 * Classifies and ranks villager weapons. IsWeapon accepts one-handed, two-handed and bow item
 * types. Throws marks projectile attacks or anything using ammo as ranged. Score adds up the
 * combat damage types, leaving out chop and pickaxe damage, which IsAlsoATool checks separately.
 * Best keeps the highest-scoring weapon of the requested kind.
 */
using Jalnolor.Party;
using UnityEngine;

namespace Jalnolor.Villagers
{
    internal static class VillagerWeapon
    {
        internal static bool IsWeapon(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return false;
            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return true;
            }
            return false;
        }

        internal static float Score(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return 0f;
            HitData.DamageTypes d = shared.m_damages;
            // Example: a weapon with 20 slash and 5 pierce scores 25. Chop and pickaxe damage add
            // nothing.
            return d.m_damage + d.m_slash + d.m_pierce + d.m_blunt + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        }

        internal static bool IsAlsoATool(ItemDrop.ItemData.SharedData shared) =>
            shared != null && (shared.m_damages.m_chop > 0f || shared.m_damages.m_pickaxe > 0f);

        internal static bool Throws(ItemDrop.ItemData.SharedData shared)
        {
            Attack attack = shared?.m_attack;
            if (attack == null) return false;
            if (attack.m_attackType == Attack.AttackType.Projectile || attack.m_attackType == Attack.AttackType.TriggerProjectile || (shared.m_ammoType != null && shared.m_ammoType.Length > 0))
                return true;
            return false;
        }

        internal static ItemDrop.ItemData Best(Inventory bag, bool preferRanged = false)
        {
            // When no ranged weapon is found, the ranged preference falls back to the best weapon
            // of any kind.
            return preferRanged ? (Best(bag, WeaponKind.Ranged) ?? Best(bag, WeaponKind.Any)) : Best(bag, WeaponKind.Any);
        }

        internal static ItemDrop.ItemData Best(Inventory bag, WeaponKind kind)
        {
            if (bag == null) return null;
            ItemDrop.ItemData best = null;
            float bestScore = 0f;

            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                if (item?.m_shared == null || !IsWeapon(item.m_shared)) continue;
                if (!Is(item.m_shared, kind)) continue;
                float score = Score(item.m_shared);
                // Weapons with no combat damage are never chosen.
                if (score <= 0f) continue;
                // Equal scores go to the higher tool tier; on a full tie the item found first
                // stays.
                if (best == null || score > bestScore || (score == bestScore && item.m_shared.m_toolTier > best.m_shared.m_toolTier))
                {
                    best = item;
                    bestScore = score;
                }
            }
            return best;
        }

        /// <summary>
        /// Any matches every weapon, Ranged matches only items that throw, and Melee matches only
        /// items that do not.
        /// </summary>
        internal static bool Is(ItemDrop.ItemData.SharedData shared, WeaponKind kind) =>
            kind == WeaponKind.Any || (kind == WeaponKind.Ranged) == Throws(shared);

        /// <summary>
        /// Items that are not weapons report Any rather than a melee or ranged kind.
        /// </summary>
        internal static WeaponKind KindOf(ItemDrop.ItemData item) =>
            item?.m_shared == null || !IsWeapon(item.m_shared) ? WeaponKind.Any : (Throws(item.m_shared) ? WeaponKind.Ranged : WeaponKind.Melee);
    }
}
