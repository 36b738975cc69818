using System;
using Jalnolor.Core;
using Jalnolor.Net;
using UnityEngine;

namespace Jalnolor.Villagers
{
    /// <summary>
    /// Items passed between the player and a villager's stores from the villager's card. Where
    /// the host holds the villager, this side only asks (VillagerRequests); where it holds them
    /// itself, the item moves at once.
    /// </summary>
    internal static class Handover
    {
        /// <summary>The villager's gear locker, as a store to give to or take from.</summary>
        internal static readonly Func<Villager, Inventory> Locker = villager => villager != null ? villager.Gear() : null;

        /// <summary>The villager's bag, as a store to give to or take from.</summary>
        internal static Inventory Bag(Villager villager)
            => villager != null && villager.Bag != null ? villager.Bag.GetInventory() : null;

        /// <summary>
        /// Hands the player's first stack of <paramref name="prefab"/> to the villager's store: all
        /// of it when <paramref name="amount"/> is 0.
        /// </summary>
        internal static void Give(ZDOID villager, string prefab, int amount, Func<Villager, Inventory> store, string storeName)
        {
            Player player = Player.m_localPlayer;
            if (player == null || villager.IsNone() || string.IsNullOrEmpty(prefab) || store == null) return;
            Inventory own = player.GetInventory();
            ItemDrop.ItemData item = null;
            // Equipped items are never handed over, so nobody gives away what they are wearing.
            foreach (ItemDrop.ItemData held in own.GetAllItems())
            {
                if (held?.m_dropPrefab == null || held.m_equipped || PrefabNames.Of(held.m_dropPrefab) != prefab) continue;
                item = held;
                break;
            }
            if (item == null) { Report.Say("You no longer carry that."); return; }

            if (ColonyCommands.MustAsk)
            {
                VillagerRequests.RequestGive(villager, storeName, item);
                return;
            }

            Inventory into = Open(villager, store, out Villager body);
            if (into == null) return;
            int count = amount > 0 && amount < item.m_stack ? amount : item.m_stack;
            ItemDrop.ItemData given = item.Clone();
            given.m_stack = count;
            // Both calls are needed: CanAddItem refuses a full store before AddItem can place part
            // of a stack.
            if (!into.CanAddItem(given) || !into.AddItem(given))
            {
                Report.Say(body.DisplayName() + " has no room for that.");
                return;
            }
            own.RemoveItem(item, count);
            into.Changed();
            Report.Say("Gave " + Localization.instance.Localize(given.m_shared.m_name) + " to " + body.DisplayName() + ".");
        }

        /// <summary>
        /// Takes a stack of <paramref name="prefab"/> out of the villager's store into the player's
        /// inventory, the one of <paramref name="stack"/> pieces where there is one.
        /// </summary>
        internal static void Take(ZDOID villager, string prefab, int stack, Func<Villager, Inventory> store, string storeName)
        {
            Player player = Player.m_localPlayer;
            if (player == null || villager.IsNone() || string.IsNullOrEmpty(prefab) || store == null) return;
            if (ColonyCommands.MustAsk)
            {
                VillagerRequests.RequestTake(villager, storeName, prefab, stack);
                return;
            }

            Inventory from = Open(villager, store, out Villager body);
            if (from == null) return;
            ItemDrop.ItemData found = Stack(from, prefab, stack);
            if (found == null) { Report.Say(body.DisplayName() + " no longer has that."); return; }

            from.RemoveItem(found);
            from.Changed();
            Inventory own = player.GetInventory();
            // No room drops it at the player's feet, so a take never loses the item.
            if (!own.CanAddItem(found) || !own.AddItem(found))
                ItemDrop.DropItem(found, 0, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
            Report.Say("Took " + Localization.instance.Localize(found.m_shared.m_name) + " from " + body.DisplayName() + ".");
        }

        /// <summary>
        /// The stack of <paramref name="prefab"/> a take means: the one of exactly
        /// <paramref name="wanted"/> pieces, else the first; null when the store has none.
        /// </summary>
        internal static ItemDrop.ItemData Stack(Inventory inventory, string prefab, int wanted)
        {
            if (inventory == null || string.IsNullOrEmpty(prefab)) return null;
            ItemDrop.ItemData first = null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item?.m_dropPrefab == null || PrefabNames.Of(item.m_dropPrefab) != prefab) continue;
                if (wanted > 0 && item.m_stack == wanted) return item;
                if (first == null) first = item;
            }
            return first;
        }

        /// <summary>
        /// The villager's store, taken for editing here; a record that was not ours is read again
        /// first, so the edit starts from what it holds now.
        /// </summary>
        private static Inventory Open(ZDOID villager, Func<Villager, Inventory> store, out Villager body)
        {
            body = Villager.ById(villager);
            ZNetView view = Records.View(body);
            if (body == null || view == null || !view.IsValid())
            {
                Report.Say("That villager is not here.");
                return null;
            }

            bool ours = view.IsOwner();
            if (!Ownership.Edit(view))
            {
                Report.Say("That villager cannot be reached just now.");
                return null;
            }
            if (!ours) body.ReadRecord();
            return store(body);
        }
    }
}
