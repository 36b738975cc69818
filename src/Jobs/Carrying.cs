using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Gui;
using UnityEngine;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// Moving things by hand: off the ground into a bag, out of a chest, into a chest. Every move
    /// goes through the owner of what it touches, so the world never writes one chest from two
    /// machines, and says how many it moved in <see cref="LastMoved"/>.
    /// </summary>
    internal static class Carrying
    {
        /// <summary>
        /// A chest another player's game has just opened is left to them this long; taking it back
        /// would pull it from under their hands.
        /// </summary>
        private const float OpenedSeconds = 30f;

        /// <summary>Past this many chests noted, the notes are dropped at once.</summary>
        private const int MostOpened = 256;

        /// <summary>Which game each chest was last handed to, and when.</summary>
        private static readonly Dictionary<ZDOID, (long By, float At)> Opened = new Dictionary<ZDOID, (long By, float At)>();

        static Carrying()
        {
            WorldScoped.OnReset(Opened.Clear);
        }

        /// <summary>How many the last take or deposit moved; 0 when it moved nothing.</summary>
        internal static int LastMoved { get; private set; }

        /// <summary>The item's prefab name, which is what stock, cargo and lines name it by; empty for none.</summary>
        internal static string NameOf(ItemDrop.ItemData item)
            => item?.m_dropPrefab != null ? PrefabNames.Of(item.m_dropPrefab) : string.Empty;

        /// <summary>
        /// The stacks in the inventory whose item is on the cargo list, the villager's record of
        /// what it carries for delivery: prefab names, comma-separated.
        /// </summary>
        internal static List<ItemDrop.ItemData> Cargo(Inventory inventory, string cargo)
        {
            List<ItemDrop.ItemData> found = new List<ItemDrop.ItemData>();
            if (inventory == null || string.IsNullOrEmpty(cargo)) return found;
            HashSet<string> listed = new HashSet<string>();
            foreach (string name in cargo.Split(','))
            {
                string trimmed = name.Trim();
                if (trimmed.Length > 0) listed.Add(trimmed);
            }
            foreach (ItemDrop.ItemData stack in inventory.GetAllItems())
                if (stack != null && listed.Contains(NameOf(stack))) found.Add(stack);
            return found;
        }

        /// <summary>
        /// How many more of this exact stack the inventory takes: the room left on stacks of the
        /// same item, quality and world level, and a whole stack on each empty slot.
        /// </summary>
        internal static int RoomFor(Inventory inventory, ItemDrop.ItemData item)
        {
            if (inventory == null || item?.m_shared == null) return 0;
            int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
            int room = inventory.GetEmptySlots() * max;
            foreach (ItemDrop.ItemData stack in inventory.GetAllItems())
            {
                if (stack?.m_shared == null || stack.m_shared.m_name != item.m_shared.m_name
                    || stack.m_quality != item.m_quality || stack.m_worldLevel != item.m_worldLevel) continue;
                if (stack.m_stack < max) room += max - stack.m_stack;
            }
            return room;
        }

        /// <summary>
        /// Picks a drop up into the inventory, as much of it as fits; what does not fit stays on
        /// the ground. <paramref name="prefab"/> names what was picked.
        /// </summary>
        internal static TakeResult TakeFromGround(ItemDrop drop, Inventory into, out string prefab)
        {
            LastMoved = 0;
            prefab = drop != null ? NameOf(drop.m_itemData) : string.Empty;
            ZNetView view = drop != null ? Records.View(drop) : null;
            if (view == null || into == null || drop.m_itemData == null || ZNetScene.instance == null)
                return TakeResult.Unavailable;
            // Only the drop's owner may take it; the claim is made and the take waits for it.
            if (!Ownership.Work(view)) return TakeResult.Waiting;

            ItemDrop.ItemData item = drop.m_itemData;
            int count = Mathf.Min(item.m_stack, RoomFor(into, item));
            if (count <= 0) return TakeResult.Full;
            ItemDrop.ItemData taken = item.Clone();
            taken.m_stack = count;
            if (!into.AddItem(taken)) return TakeResult.Full;
            if (count >= item.m_stack) ZNetScene.instance.Destroy(drop.gameObject);
            else drop.SetStack(item.m_stack - count);
            LastMoved = count;
            return TakeResult.Took;
        }

        /// <summary>
        /// Takes up to <paramref name="most"/> of one stack out of a chest into the inventory (the
        /// whole stack at most 0). <paramref name="named"/> names what was taken.
        /// </summary>
        internal static TakeResult TakeFromContainer(Container chest, ItemDrop.ItemData item, Inventory into,
                                                     out string named, int most)
        {
            LastMoved = 0;
            named = NameOf(item);
            Inventory inside = chest != null ? chest.GetInventory() : null;
            ZNetView view = chest != null ? Records.OwnerView(chest) : null;
            if (inside == null || into == null || item == null || view == null || !view.IsValid()
                || !inside.ContainsItem(item)) return TakeResult.Unavailable;
            if (!MayWork(view)) return TakeResult.Waiting;

            int count = Mathf.Min(item.m_stack, RoomFor(into, item));
            if (most > 0 && most < count) count = most;
            if (count <= 0) return TakeResult.Full;
            ItemDrop.ItemData taken = item.Clone();
            taken.m_stack = count;
            if (!into.AddItem(taken)) return TakeResult.Full;
            inside.RemoveItem(item, count);
            LastMoved = count;
            return TakeResult.Took;
        }

        /// <summary>
        /// Puts up to <paramref name="most"/> of one stack from the inventory into a chest (the
        /// whole stack at most 0 or below), as much of it as the chest has room for.
        /// </summary>
        internal static TakeResult Deposit(Inventory from, ItemDrop.ItemData stack, Container chest, int most)
        {
            LastMoved = 0;
            Inventory inside = chest != null ? chest.GetInventory() : null;
            ZNetView view = chest != null ? Records.OwnerView(chest) : null;
            if (from == null || stack == null || inside == null || view == null || !view.IsValid()
                || !from.ContainsItem(stack)) return TakeResult.Unavailable;
            if (!MayWork(view)) return TakeResult.Waiting;

            int count = Mathf.Min(stack.m_stack, RoomFor(inside, stack));
            if (most > 0 && most < count) count = most;
            if (count <= 0) return TakeResult.Full;
            ItemDrop.ItemData put = stack.Clone();
            put.m_stack = count;
            if (!inside.AddItem(put)) return TakeResult.Full;
            from.RemoveItem(stack, count);
            LastMoved = count;
            return TakeResult.Took;
        }

        /// <summary>Says in the log, once a minute for each chest and item, who put what where.</summary>
        internal static void Witness(string who, Container chest, string item)
        {
            if (chest == null || string.IsNullOrEmpty(item)) return;
            string key = Chatter.Key("[carry] " + item, Records.IdOf(Records.OwnerView(chest)));
            if (!Chatter.Due(key)) return;
            string where = Localization.instance != null ? Localization.instance.Localize(chest.m_name) : chest.m_name;
            Chatter.Say(key, "[carry] " + who + " put " + ItemCatalogue.Label(item) + " in the " + where);
        }

        /// <summary>
        /// The game has handed a chest to another player's game, which opened it: carriers leave
        /// it to them for a while.
        /// </summary>
        internal static void NoteOpened(Container chest, long uid)
        {
            ZDOID id = Records.IdOf(Records.OwnerView(chest));
            if (id.IsNone()) return;
            if (Opened.Count >= MostOpened) Opened.Clear();
            Opened[id] = (uid, Time.time);
        }

        /// <summary>
        /// True when this machine may write the chest now. A chest still held by the game it was
        /// just opened for is waited on without a claim; any other is claimed, and the caller
        /// tries again.
        /// </summary>
        private static bool MayWork(ZNetView view)
        {
            ZDO record = view.GetZDO();
            if (Opened.TryGetValue(record.m_uid, out (long By, float At) open)
                && record.GetOwner() == open.By && Time.time - open.At < OpenedSeconds) return false;
            return Ownership.Work(view);
        }
    }
}
