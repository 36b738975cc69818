/*
 * Arms a villager by cloning the best weapon, and a shield where ShieldRules allows, from its bag
 * into the Humanoid's inventory and equipping the clone. The clones are recorded in a per-villager
 * ArmsMemory, so Standown removes exactly those items and the bag's own are never moved. With no
 * weapon in the bag, the Player prefab's unarmed weapon is borrowed and cached in a static field
 * that world reset clears. Ranged weapons get a quiver of 20 of the lowest-scoring matching
 * ammunition, refilled on every Ensure call. Ensure calls Standown itself before switching kit, so
 * callers only pair Ensure with a final Standown.
 */
using Jalnolor.Core;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Party
{
    /// <summary>
    /// A fighter's kit: the best weapon in the bag is put in hand as a copy,
    /// and taken away again when the duty is over.
    /// </summary>
    internal static class CombatArms
    {
        /// <summary>A quiver, not the arms of a war.</summary>
        const int QuiverStack = 20;

        /// <summary>A bow starts fully drawn.</summary>
        const float FullDrawSeconds = 100f;

        /// <summary>
        /// Loaded from the Player prefab the first time fists are needed; it stays null while
        /// ZNetScene does not exist.
        /// </summary>
        static ItemDrop _fists;

        static CombatArms() => WorldScoped.OnReset(Clear);

        static ArmsMemory Mem(Villager villager) => villager.Memory.Of<ArmsMemory>();

        /// <summary>
        /// Puts the best kit the bag holds into the hands, if it holds one.
        /// </summary>
        internal static bool Ensure(Villager villager, bool preferRanged = false) => Ensure(villager, preferRanged ? WeaponKind.Ranged : WeaponKind.Any);

        internal static bool Ensure(Villager villager, WeaponKind want)
        {
            // Without a Humanoid or a bag there is nothing to equip, so false.
            if (villager == null || !villager.TryGetComponent(out Humanoid humanoid)) return false;
            Container bag = villager.Bag;
            if (bag == null) return false;

            // The kind asked for first, then any weapon, then a sidearm.
            ItemDrop.ItemData weapon = GearView.Weapon(villager, bag, want)
                ?? GearView.Weapon(villager, bag, WeaponKind.Any)
                ?? GearView.Sidearm(villager, bag);
            if (weapon == null)
            {
                // Nothing in the bag: fight with the player's fists.
                if (_fists == null && ZNetScene.instance != null)
                {
                    GameObject player = ZNetScene.instance.GetPrefab("Player");
                    Humanoid proto = player != null ? player.GetComponent<Humanoid>() : null;
                    _fists = proto != null ? proto.m_unarmedWeapon : null;
                }
                // The Player prefab was not found or has no unarmed weapon, so false.
                if (_fists == null) return false;
                humanoid.m_unarmedWeapon = _fists;
                // Only on the change to bare hands: previous clones are taken back, then Holding
                // is set with Bare so a later Standown still runs and repeated calls add nothing.
                if (!Mem(villager).Carried.Bare) { Standown(villager); Mem(villager).Holding = true; Mem(villager).Carried = new Carried() { Bare = true }; }
                return true;
            }

            Carried held = Mem(villager).Carried;
            // Same prefab still in the inventory: the held clone is kept and only the quiver is
            // refilled. Prefabs are matched by name, so a different item of the same prefab does
            // not replace it.
            if (held.Weapon != null && humanoid.GetInventory().ContainsItem(held.Weapon) && SamePrefab(held.Weapon, weapon))
            {
                TopUpQuiver(Mem(villager), humanoid, held);
                return true;
            }

            Standown(villager);

            // A clone is equipped so the bag keeps its own item. If the inventory refuses it,
            // false is returned after Standown has already emptied the hands.
            ItemDrop.ItemData blade = weapon.Clone();
            if (!humanoid.GetInventory().AddItem(blade)) return false;
            humanoid.EquipItem(blade, triggerEquipEffects: true);

            // A draw time of 100 makes the first arrow leave at full draw.
            if (blade.m_shared?.m_attack != null && blade.m_shared.m_attack.m_bowDraw)
                humanoid.m_attackDrawTime = FullDrawSeconds;

            held = new Carried() { Weapon = blade };

            ItemDrop.ItemData shield = GearView.Shield(villager, bag);
            bool oneHanded = blade.m_shared != null && blade.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
            // The shield is only set in held once its clone has been added; otherwise held.Shield
            // stays null.
            if (ShieldRules.Draw(true, oneHanded, shield != null))
            {
                ItemDrop.ItemData raised = shield.Clone();
                if (humanoid.GetInventory().AddItem(raised))
                {
                    humanoid.EquipItem(raised, triggerEquipEffects: true);
                    held.Shield = raised;
                }
            }

            // Memory is written before TopUpQuiver, which reads and rewrites mem.Carried.
            Mem(villager).Holding = true;
            Mem(villager).Carried = held;
            TopUpQuiver(Mem(villager), humanoid, held);

            if (villager.TryGetComponent(out VisEquipment visEquipment) && villager.TryGetComponent(out ZNetView znv) && znv.IsValid())
            {
                VillagerTool.Show(visEquipment, villager.GetComponent<VillagerAnimation>(), znv.GetZDO(), blade);
                VillagerWardrobe.Set(visEquipment, WearSlot.LeftHand, held.Shield);
            }
            return true;
        }

        /// <summary>Takes back whatever <see cref="Ensure(Villager, WeaponKind)"/> handed out.</summary>
        internal static void Standown(Villager villager)
        {
            // Nothing happens unless Ensure handed something out. Memory is cleared before the
            // Humanoid check, so the record is dropped even when that component is gone.
            if (villager == null || !Mem(villager).Holding) return;
            Carried held = Mem(villager).Carried;
            Mem(villager).Holding = false;
            Mem(villager).Carried = default(Carried);

            if (!villager.TryGetComponent(out Humanoid humanoid)) return;
            // Each clone is unequipped before it is removed from the inventory.
            if (held.Weapon != null) { humanoid.UnequipItem(held.Weapon, triggerEquipEffects: true); humanoid.GetInventory().RemoveItem(held.Weapon); }
            if (held.Quiver != null) { humanoid.GetInventory().RemoveItem(held.Quiver); }
            if (held.Shield != null) { humanoid.UnequipItem(held.Shield, triggerEquipEffects: true); humanoid.GetInventory().RemoveItem(held.Shield); }

            if (villager.TryGetComponent(out VisEquipment visEquipment) && villager.TryGetComponent(out ZNetView znv) && znv.IsValid())
            {
                VillagerTool.PutAway(visEquipment, znv.GetZDO());
                VillagerWardrobe.Set(visEquipment, WearSlot.LeftHand, null);
            }
        }

        /// <summary>Forgets the cached fists on world reset.</summary>
        internal static void Clear() => _fists = null;

        /// <summary>Keeps a bow supplied: refills the quiver it holds, or adds the plainest matching ammunition.</summary>
        private static void TopUpQuiver(ArmsMemory mem, Humanoid humanoid, Carried carried)
        {
            string ammoType = carried.Weapon?.m_shared?.m_ammoType;
            // A weapon without an ammo type needs no quiver.
            if (string.IsNullOrEmpty(ammoType)) return;
            if (carried.Quiver != null && humanoid.GetInventory().ContainsItem(carried.Quiver))
            {
                // The existing quiver is reset to 20 on every call, however much was shot.
                carried.Quiver.m_stack = QuiverStack;
                return;
            }

            ItemDrop.ItemData ammo = PlainestAmmo(ammoType);
            if (ammo == null) return;
            ammo.m_stack = QuiverStack;
            // Carried is a struct passed by value, so it is written back into mem for the new
            // quiver to be remembered.
            if (humanoid.GetInventory().AddItem(ammo)) { carried.Quiver = ammo; mem.Carried = carried; }
        }

        /// <summary>The ammunition of this type with the lowest weapon score.</summary>
        private static ItemDrop.ItemData PlainestAmmo(string ammoType)
        {
            if (ObjectDB.instance == null) return null;
            ItemDrop.ItemData plainest = null;
            float score = float.MaxValue;
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                if (prefab == null || !prefab.TryGetComponent(out ItemDrop drop)) continue;
                ItemDrop.ItemData.SharedData shared = drop.m_itemData?.m_shared;
                if (shared == null || shared.m_ammoType != ammoType || shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) continue;
                float s = VillagerWeapon.Score(shared);
                // Only a strictly lower score replaces, so the first of equal scores wins: scores
                // 4, 2, 2 pick the second item.
                if (s >= score) continue;
                plainest = drop.m_itemData.Clone();
                plainest.m_dropPrefab = prefab;
                score = s;
            }
            return plainest;
        }

        /// <summary>
        /// A missing drop prefab on either side counts as different, so Ensure re-equips rather
        /// than trusting it.
        /// </summary>
        private static bool SamePrefab(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
            a?.m_dropPrefab != null && b?.m_dropPrefab != null && Core.PrefabNames.Of(a.m_dropPrefab) == Core.PrefabNames.Of(b.m_dropPrefab);

        internal sealed class ArmsMemory
        {
            internal bool Holding;
            internal Carried Carried;
        }

        /// <summary>
        /// Bare marks borrowed fists; Weapon, Quiver and Shield are the clones placed in the
        /// Humanoid's inventory.
        /// </summary>
        internal struct Carried
        {
            internal ItemDrop.ItemData Weapon;
            internal ItemDrop.ItemData Quiver;
            internal ItemDrop.ItemData Shield;
            internal bool Bare;
        }
    }
}
