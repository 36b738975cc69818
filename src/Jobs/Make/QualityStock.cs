/*
 * Counts, per kolony, the quality of every multi-quality item held in storage structures and in
 * what member villagers carry (both as chests), and in villagers' gear stores (as lockers). Below
 * and LowestInChests both read through Of. Of returns the cached lists while they are under two
 * seconds old, and otherwise rebuilds them from the inventories. The cache is cleared on world
 * reset and whenever it holds more than 32 kolonies.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs.Lines;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs.Make
{
    /// <summary>
    /// The qualities of a kolony's items, counted in its chests (and what its villagers
    /// carry) and in its villagers' lockers, read again at most every couple of seconds.
    /// </summary>
    internal static class QualityStock
    {
        private sealed class Counted
        {
            /// <summary>
            /// An At of -1 means the lists have never been read.
            /// </summary>
            internal float At = -1f;
            /// <summary>
            /// Item prefab name maps to one quality entry per piece held.
            /// </summary>
            internal readonly Dictionary<string, List<int>> Chests = new Dictionary<string, List<int>>();
            internal readonly Dictionary<string, List<int>> Lockers = new Dictionary<string, List<int>>();
        }

        private static readonly Dictionary<ZDOID, Counted> Counts = new Dictionary<ZDOID, Counted>();

        static QualityStock() { WorldScoped.OnReset(Counts.Clear); }

        private const float FreshSeconds = 2f;

        /// <summary>How many pieces of an item are below the target quality, in the chests and in the lockers.</summary>
        internal static void Below(Settlement colony, string item, int target, out int inChests, out int inLockers)
        {
            inChests = inLockers = 0;
            // A target of 1 or less leaves no quality below it, so nothing is counted.
            if (!colony.IsValid || string.IsNullOrEmpty(item) || target <= 1) return;
            Counted counted = Of(colony);
            if (counted.Chests.TryGetValue(item, out List<int> chests))
                foreach (int quality in chests)
                    if (quality < target) inChests++;
            if (counted.Lockers.TryGetValue(item, out List<int> lockers))
                foreach (int quality in lockers)
                    if (quality < target) inLockers++;
        }

        /// <summary>The lowest quality of an item in the chests, or 0 when there is none.</summary>
        internal static int LowestInChests(Settlement colony, string item)
        {
            if (!colony.IsValid || string.IsNullOrEmpty(item)) return 0;
            // A missing or empty list returns 0, which callers treat as no piece in the chests.
            if (!Of(colony).Chests.TryGetValue(item, out List<int> qualities) || qualities.Count == 0) return 0;
            int lowest = int.MaxValue;
            foreach (int quality in qualities) lowest = Mathf.Min(lowest, quality);
            return lowest;
        }

        private static Counted Of(Settlement colony)
        {
            if (!Counts.TryGetValue(colony.Id, out Counted counted))
            {
                // Once more than 32 kolonies are held, the whole cache is dropped rather than
                // trimmed.
                if (Counts.Count > 32) Counts.Clear();
                Counts[colony.Id] = counted = new Counted();
            }
            // Fresh counts are reused, so changes to the inventories can take up to two seconds to
            // show.
            if (counted.At >= 0f && Time.time - counted.At < FreshSeconds) return counted;
            counted.At = Time.time;
            counted.Chests.Clear();
            counted.Lockers.Clear();
            foreach (StructureRecord record in SettlementIndex.Storage(colony))
            {
                // Storage that isn't workable for this colony is left out.
                if (!record.WorkableIn(colony)) continue;
                Inventory inventory = StructureInventory.Read(record.Id);
                if (inventory != null) Add(counted.Chests, inventory);
            }
            foreach (ZDOID member in colony.State.ReadMembers())
            {
                ZDO zdo = Records.Zdo(member);
                // Members whose record names another colony are skipped.
                if (zdo == null || ColonyMembership.GetColony(zdo) != colony.Id) continue;
                Inventory locker = GearStore.Stored(zdo);
                if (locker != null) Add(counted.Lockers, locker);
                Inventory carried = VillagerInventory.Stored(zdo);
                // What a villager carries counts with the chests, not the lockers.
                if (carried != null) Add(counted.Chests, carried);
            }
            return counted;
        }

        private static void Add(Dictionary<string, List<int>> into, Inventory inventory)
        {
            foreach (ItemDrop.ItemData data in inventory.GetAllItems())
            {
                // Items with a max quality of 1 or less are not recorded.
                if (data?.m_dropPrefab == null || data.m_shared == null || data.m_shared.m_maxQuality <= 1) continue;
                string name = PrefabNames.Of(data.m_dropPrefab);
                if (!into.TryGetValue(name, out List<int> qualities)) into[name] = qualities = new List<int>();
                qualities.Add(data.m_quality);
            }
        }
    }
}
