using System;
using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Jobs;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// Item reads on a structure's chest, from its record rather than from a live container.
    /// </summary>
    /// <remarks>
    /// The live instance is consulted first because it is the copy the player is looking at;
    /// the record fills the rest. Unknown answers <see cref="Unknown"/> rather than zero.
    /// </remarks>
    internal static class StructureInventory
    {
        /// <summary>
        /// Callers must tell this apart from 0, which means a chest known to hold none.
        /// </summary>
        internal const int Unknown = -1;

        /// <summary>Slot count per structure prefab, read from the prefab and cached.</summary>
        private static readonly Dictionary<string, int> Slots = new Dictionary<string, int>();

        /// <summary>How many slots a structure's chest has, from its prefab. 0 when unknown.</summary>
        internal static int SlotsOf(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return 0;
            // A result of 0 is cached too, but only once the scene exists. Before that, 0 is
            // returned and the prefab is asked again later.
            if (Slots.TryGetValue(prefabName, out int known)) return known;
            if (ZNetScene.instance == null) return 0;

            UnityEngine.GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            Container chest = prefab != null ? prefab.GetComponentInChildren<Container>(true) : null;
            // The slot count is width times height. A 4 by 2 chest gives 8.
            int slots = chest != null ? chest.m_width * chest.m_height : 0;
            Slots[prefabName] = slots;
            return slots;
        }

        /// <summary>
        /// One chest's contents, decoded from its record and kept while it stays unchanged.
        /// </summary>
        /// <remarks>
        /// Each read of a record decodes the whole inventory, so the copy is cached against
        /// its record's revision: an unchanged chest costs a single compare, and an empty
        /// answer is cached too.
        /// </remarks>
        private sealed class Snapshot
        {
            internal uint Revision;
            internal Inventory Contents;
            internal float UsedAt;
        }

        private static readonly Dictionary<ZDOID, Snapshot> Decoded = new Dictionary<ZDOID, Snapshot>();

        /// <summary>A ceiling, not tuning.</summary>
        private const int MostDecoded = 256;

        /// <summary>Idle for this long and an entry is dropped, so dismantled chests do not linger.</summary>
        private const float EvictSeconds = 60f;

        /// <summary>
        /// Time of the last eviction sweep.
        /// </summary>
        private static float _evicted;
        /// <summary>
        /// Keys are gathered here first because Decoded cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<ZDOID> Unused = new List<ZDOID>();

        static StructureInventory()
        {
            WorldScoped.OnReset(() => Decoded.Clear());
        }

        /// <summary>A chest's contents, live when the chest is loaded and decoded from its record otherwise.</summary>
        internal static Inventory Read(ZDOID id)
        {
            // A loaded chest always wins over a decoded copy.
            Inventory live = Live(id);
            if (live != null)
            {
                // The live copy belongs to the instance now; a decoded snapshot is dropped.
                Decoded.Remove(id);
                return live;
            }

            ZDO zdo = Records.Zdo(id);
            // A chest whose record is gone loses its snapshot and reads as null.
            if (zdo == null)
            {
                Decoded.Remove(id);
                return null;
            }
            // Without a scene the prefab cannot be resolved. Null is returned and the cache is
            // left as it is.
            if (ZNetScene.instance == null) return null;

            // The record's own stamp, so repeated counts spend one compare.
            uint stamp = zdo.DataRevision;
            if (Decoded.TryGetValue(id, out Snapshot snapshot) && snapshot.Revision == stamp)
            {
                snapshot.UsedAt = UnityEngine.Time.time;
                return snapshot.Contents;
            }

            UnityEngine.GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            Container chest = prefab != null ? prefab.GetComponentInChildren<Container>(true) : null;
            // A prefab with no container is not cached, so each read repeats this lookup.
            if (chest == null) return null;

            var inventory = new Inventory(chest.m_name, null, chest.m_width, chest.m_height);
            byte[] items = zdo.GetByteArray(ZDOVars.s_items, null);
            // Missing or empty bytes give an empty chest, and that empty answer is cached like any
            // other.
            if (items != null && items.Length != 0)
            {
                // A failed load keeps whatever was read, possibly nothing. That result is cached
                // against this revision, so the warning does not repeat until the record changes.
                try { inventory.Load(new ZPackage(items)); }
                catch (Exception e)
                {
                    Log.Warning($"[storage] could not read a chest's record ({id}): {e.Message}");
                }
            }

            Evict();
            // Once above 256 entries the whole cache is dropped. Eviction runs first so idle
            // entries go before this check.
            if (Decoded.Count > MostDecoded) Decoded.Clear(); // a ceiling, not eviction policy
            Decoded[id] = new Snapshot { Revision = stamp, Contents = inventory, UsedAt = UnityEngine.Time.time };
            return inventory;
        }

        /// <summary>
        /// Drop snapshots nothing has read for a while. Throttled: every touch stamps the
        /// entry, so the sweep runs at most once every ten seconds however hot the read path.
        /// </summary>
        private static void Evict()
        {
            // The sweep runs at most once every ten seconds.
            if (UnityEngine.Time.time - _evicted < 10f) return;
            _evicted = UnityEngine.Time.time;

            Unused.Clear();
            foreach (var held in Decoded)
                if (UnityEngine.Time.time - held.Value.UsedAt > EvictSeconds) Unused.Add(held.Key);
            foreach (ZDOID id in Unused) Decoded.Remove(id);
        }

        internal static int CountInRecord(ZDO zdo, string itemPrefab, int width, int height)
        {
            // No record means Unknown. A record with no items means an empty chest, which is 0.
            if (zdo == null) return Unknown;
            byte[] items = zdo.GetByteArray(ZDOVars.s_items, null);
            if (items == null || items.Length == 0) return 0;

            // The caller supplies the size. Nothing is cached here, so each call decodes the whole
            // record.
            var inventory = new Inventory("record", null, width, height);
            try { inventory.Load(new ZPackage(items)); }
            catch (Exception) { return Unknown; }

            int found = 0;
            foreach (ItemDrop.ItemData stack in inventory.GetAllItems())
            {
                // Names are compared with ==, so the match is exact and case-sensitive.
                if (stack?.m_dropPrefab != null && PrefabNames.Of(stack.m_dropPrefab) == itemPrefab) found += stack.m_stack;
            }
            return found;
        }

        /// <summary>The structure's live chest, when its area is loaded here now.</summary>
        internal static Inventory Live(ZDOID id)
        {
            UnityEngine.GameObject go = ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(id) : null;
            if (go == null) return null;
            Container chest = go.GetComponentInChildren<Container>(true);
            return chest != null ? chest.GetInventory() : null;
        }

        /// <summary>How many of an item a chest holds: known, or <see cref="Unknown"/> when nobody can still say.</summary>
        internal static int Count(ZDOID id, string itemPrefab)
        {
            Inventory inventory = Read(id);
            if (inventory == null) return Unknown;
            int found = 0;
            foreach (ItemDrop.ItemData stack in inventory.GetAllItems())
            {
                if (stack?.m_dropPrefab != null && PrefabNames.Of(stack.m_dropPrefab) == itemPrefab) found += stack.m_stack;
            }
            return found;
        }

        /// <summary>
        /// One stack of the item out of an inventory, or null.
        /// </summary>
        internal static ItemDrop.ItemData Find(Inventory inventory, string itemPrefab)
        {
            if (inventory == null || string.IsNullOrEmpty(itemPrefab)) return null;
            foreach (ItemDrop.ItemData stack in inventory.GetAllItems())
            {
                if (stack?.m_dropPrefab != null && PrefabNames.Of(stack.m_dropPrefab) == itemPrefab)
                    return stack;
            }
            return null;
        }

        /// <summary>Put items into an inventory we already hold, without touching the world.</summary>
        internal static void Add(Inventory inventory, string itemPrefab, int count)
        {
            UnityEngine.GameObject prefab = ObjectDB.instance.GetItemPrefab(itemPrefab);
            // An unknown item, or a prefab without ItemDrop, adds nothing and reports nothing.
            if (prefab == null || !prefab.TryGetComponent(out ItemDrop drop)) return;

            // A clone, so the prefab's own item data is not altered by setting the count.
            ItemDrop.ItemData stack = drop.m_itemData.Clone();
            stack.m_dropPrefab = prefab;
            stack.m_stack = count;
            // The whole count must fit. A part that fits is never added.
            if (!inventory.CanAddItem(stack, -1)) return;

            if (!inventory.AddItem(stack)) return;
            // Wake whoever displays this inventory: load-time changes redraw nothing on
            // their own, which for a bag a mod puts on a villager means it loads empty.
            inventory.Changed(false, false);
        }

        /// <summary>
        /// Whether a structure's chest has room for this item. A chest nobody can read is
        /// taken to have room.
        /// </summary>
        internal static bool HasRoomFor(ZDOID id, string itemPrefab)
        {
            Inventory inventory = Read(id);
            // An unreadable chest counts as having room.
            if (inventory == null) return true;

            UnityEngine.GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(itemPrefab) : null;
            // An item the scene cannot resolve falls back to asking for any empty slot.
            if (prefab == null) return inventory.HaveEmptySlot();
            return inventory.CanAddItem(prefab, -1);
        }

        /// <summary>
        /// The same question asked of one exact stack.
        /// </summary>
        internal static bool HasRoomFor(ZDOID id, ItemDrop.ItemData item)
            => RoomFor(id, item) > 0;

        /// <summary>
        /// How many more of this exact stack the chest will take.
        /// </summary>
        internal static int RoomFor(ZDOID id, ItemDrop.ItemData item)
        {
            if (item == null) return 0;
            Inventory inventory = Read(id);
            // A structure this mod cannot read (not yet loaded, not a chest it knows) is not
            // called full: a carry toward it must stay worth holding.
            if (inventory == null) return int.MaxValue;
            return Jobs.Carrying.RoomFor(inventory, item);
        }
    }
}
