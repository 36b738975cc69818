using System;
using System.Collections.Generic;
using Jalnolor.Core;

namespace Jalnolor.Villagers
{
    // A villager's own kit, with the same shape the chest has: a Container the armour
    // rack and the hotbar borrow for their moment, and a ZDO that remembers it between
    // those.
    internal static class GearStore
    {
        /// <summary>
        /// Bind and Stored both build 6 by 3, which is 18 slots, so a saved record loads into the
        /// same shape it was saved from.
        /// </summary>
        internal const int Width = 6;
        internal const int Height = 3;

        /// <summary>
        /// This key string is part of every saved record. Changing it leaves existing records
        /// unread.
        /// </summary>
        private static readonly int GearKey = StringExtensionMethods.GetStableHashCode("jalnolor.gear.v1");

        internal static Inventory Bind(ZNetView nview, Action onChanged)
        {
            Inventory inventory = new Inventory("gear", null, Width, Height);
            // Loading happens before the change handler is attached, so the load itself can't
            // write back or call the caller's callback.
            Restore(inventory, nview);
            inventory.m_onChanged += () =>
            {
                Persist(inventory, nview);
                if (onChanged != null) onChanged();
            };
            return inventory;
        }

        // Owner only, exactly as the chest was: unrestricted saving from every client
        // would make the last write win.
        internal static void Persist(Inventory inventory, ZNetView nview)
        {
            if (inventory == null || nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            ZPackage pkg = new ZPackage();
            inventory.Save(pkg);
            // The whole grid goes onto the ZDO as one base64 string, which the readers below
            // decode.
            nview.GetZDO().Set(GearKey, pkg.GetBase64());
        }

        private static void Restore(Inventory inventory, ZNetView nview)
        {
            if (inventory == null || nview == null || !nview.IsValid()) return;
            string data = nview.GetZDO().GetString(GearKey, string.Empty);
            // An empty record leaves the fresh grid empty, and no load is attempted.
            if (string.IsNullOrEmpty(data)) return;
            // An unreadable record is logged, not rethrown. The inventory keeps whatever Load got
            // to before failing.
            try { inventory.Load(new ZPackage(data)); }
            catch (Exception e) { Log.Warning("[villager] unreadable gear record: " + e.Message); }
        }

        // --- Reading the ZDO without keeping an object per villager around ------------
        // Anything that merely LOOKS — the card, the party chart, the sweep's snapshot —
        // shouldn't have to hold an Inventory per villager to do it. These decode on
        // demand and share one instance per distinct record. Never Persisted through:
        // the readers have no nview and no right to write one anyway.
        private static readonly Dictionary<ZDOID, (string,
            Inventory)> Decoded = new Dictionary<ZDOID, (string, Inventory)>();
        internal static Inventory Stored(ZDO zdo)
        {
            string data = zdo != null ? zdo.GetString(GearKey, string.Empty) : string.Empty;
            // The record still standing on this villager is the inventory her ticks
            // maintain the decode of in place — re-wrapping it in a copy every card
            // tick would defeat the whole point of keeping it that way.
            if (zdo != null && Decoded.TryGetValue(zdo.m_uid, out var held) && (object)held.Item1 == (object)data) return held.Item2;
            Inventory stored = new Inventory("gear", null, Width, Height);
            if (!string.IsNullOrEmpty(data))
            {
                try { stored.Load(new ZPackage(data)); }
                catch (Exception e) { Log.Warning("[villager] unreadable stored gear: " + e.Message); }
            }
            if (zdo != null)
            {
                // No per-villager eviction can reach entries keyed by no-longer-
                // spawned ZDOs — nothing runs for those - so the decode would grow
                // and never give it back. Whole-cache is the bound.
                if (Decoded.Count > 512) Decoded.Clear();
                Decoded[zdo.m_uid] = (data, stored);
            }
            return stored;
        }

        // Raw record access, for reorganising gear (sorting the armour by kind) without
        // an Inventory in hand.
        internal static string Encoded(ZDO zdo) => zdo == null ? string.Empty : zdo.GetString(GearKey, string.Empty);

        internal static void SetStored(ZDO zdo, string encoded)
        {
            // Null is stored as empty, which Restore and Stored both read as no gear.
            if (zdo != null) zdo.Set(GearKey, encoded ?? string.Empty);
        }

        // Emptying the record: a villager's spawn reads an empty record and creates nothing.
        internal static void ClearStored(ZDO zdo)
        {
            if (zdo != null) zdo.Set(GearKey, string.Empty);
        }
    }
}
