using System;
using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Villagers
{
    // A villager's bag, kept the way GearStore keeps the kit: a Container on the body
    // the jobs fill and empty, and a ZDO that remembers it between those.
    internal static class VillagerInventory
    {
        /// <summary>
        /// Attach and Stored both read 6 by 4, which is 24 slots, so a saved bag loads into the
        /// same shape it was saved from. The prefab's Container is built to the same size.
        /// </summary>
        internal const int Width = 6;
        internal const int Height = 4;

        /// <summary>
        /// This key string is part of every saved record. Changing it leaves existing bags
        /// unread.
        /// </summary>
        private static readonly int BagKey = StringExtensionMethods.GetStableHashCode("jalnolor.bag.v1");

        /// <summary>
        /// The body's bag, loaded from its record. The Container the prefab carries is used; one is
        /// added when it carries none. Calling it again reloads the bag from the record.
        /// </summary>
        internal static Container Attach(GameObject body, ZNetView nview)
        {
            if (body == null) return null;
            if (!body.TryGetComponent(out Container bag)) bag = body.AddComponent<Container>();
            Inventory inventory = bag.GetInventory();
            if (inventory == null) return bag;
            // The change handler is taken off while loading, so the load cannot write itself back.
            inventory.m_onChanged -= Saver(bag, nview);
            Restore(inventory, nview);
            inventory.m_onChanged += Saver(bag, nview);
            return bag;
        }

        // One saver per bag, so attaching again replaces the handler rather than adding another.
        private static readonly Dictionary<Container, Action> Savers = new Dictionary<Container, Action>();

        static VillagerInventory() => WorldScoped.OnReset(() =>
        {
            Savers.Clear();
            Decoded.Clear();
        });

        private static Action Saver(Container bag, ZNetView nview)
        {
            if (!Savers.TryGetValue(bag, out Action save))
            {
                // Bags of bodies long gone are dropped whole past 256, like the decodes below.
                if (Savers.Count > 256) Savers.Clear();
                save = () => Persist(bag, nview);
                Savers[bag] = save;
            }
            return save;
        }

        // Owner only, as with the gear: saving from every client would make the last
        // write win.
        internal static void Persist(Container bag, ZNetView nview)
        {
            if (bag == null || nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            Inventory inventory = bag.GetInventory();
            if (inventory == null) return;
            ZPackage pkg = new ZPackage();
            inventory.Save(pkg);
            // The whole grid goes onto the ZDO as one base64 string, which Stored decodes.
            nview.GetZDO().Set(BagKey, pkg.GetBase64());
        }

        private static void Restore(Inventory inventory, ZNetView nview)
        {
            if (inventory == null || nview == null || !nview.IsValid()) return;
            string data = nview.GetZDO().GetString(BagKey, string.Empty);
            // An empty record empties the bag, so a reread after someone else emptied it agrees.
            if (string.IsNullOrEmpty(data))
            {
                inventory.RemoveAll();
                return;
            }
            // An unreadable record is logged, not rethrown, and the bag keeps what Load got to.
            try { inventory.Load(new ZPackage(data)); }
            catch (Exception e) { Log.Warning("[villager] unreadable bag record: " + e.Message); }
        }

        // --- Reading the ZDO without a body -------------------------------------------
        // The card, the watch panel and the stock count look into bags of villagers that
        // may not be loaded. These decode on demand and share one instance per distinct
        // record; they are never persisted through.
        private static readonly Dictionary<ZDOID, (string, Inventory)> Decoded = new Dictionary<ZDOID, (string, Inventory)>();

        internal static Inventory Stored(ZDO zdo)
        {
            string data = Encoded(zdo);
            if (zdo != null && Decoded.TryGetValue(zdo.m_uid, out var held) && (object)held.Item1 == (object)data) return held.Item2;
            Inventory stored = new Inventory("bag", null, Width, Height);
            if (!string.IsNullOrEmpty(data))
            {
                try { stored.Load(new ZPackage(data)); }
                catch (Exception e) { Log.Warning("[villager] unreadable stored bag: " + e.Message); }
            }
            if (zdo != null)
            {
                // Whole-cache is the bound, as for the gear: nothing runs for records that
                // went away.
                if (Decoded.Count > 512) Decoded.Clear();
                Decoded[zdo.m_uid] = (data, stored);
            }
            return stored;
        }

        internal static string Encoded(ZDO zdo) => zdo == null ? string.Empty : zdo.GetString(BagKey, string.Empty);

        internal static void SetStored(ZDO zdo, string encoded)
        {
            // Null is stored as empty, which Attach and Stored both read as an empty bag.
            if (zdo != null) zdo.Set(BagKey, encoded ?? string.Empty);
        }
    }
}
