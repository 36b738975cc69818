using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// The questions asked of a base's registered structures - which are chests, beds, stations,
    /// benches or boats, which chest an item goes to and which one it is fetched from. The list
    /// is read once per revision of it and shared: callers read the records and never change them.
    /// </summary>
    internal static class SettlementIndex
    {
        private sealed class Entry
        {
            internal int Revision;
            internal List<StructureRecord> All;
            internal readonly List<StructureRecord> Storage = new List<StructureRecord>();
            internal readonly List<StructureRecord> Processing = new List<StructureRecord>();
            internal readonly List<StructureRecord> Crafting = new List<StructureRecord>();
            internal readonly List<StructureRecord> Boats = new List<StructureRecord>();
            internal readonly List<StructureRecord> Beds = new List<StructureRecord>();
        }

        private static readonly Dictionary<ZDOID, Entry> Memo = new Dictionary<ZDOID, Entry>();
        private static readonly Dictionary<string, int> Stacks = new Dictionary<string, int>();

        static SettlementIndex()
        {
            WorldScoped.OnReset(ResetForTest);
        }

        /// <summary>Forgets every list read, so the next question reads afresh.</summary>
        internal static void ResetForTest()
        {
            Memo.Clear();
            Stacks.Clear();
        }

        private static Entry Of(Settlement colony)
        {
            int revision = colony.State.StructuresRevision;
            ZDOID id = colony.Id;
            if (!id.IsNone() && Memo.TryGetValue(id, out Entry kept) && kept.Revision == revision) return kept;

            Entry entry = new Entry { Revision = revision, All = colony.IsValid ? colony.State.GetStructures() : new List<StructureRecord>() };
            foreach (StructureRecord record in entry.All)
            {
                if ((record.Capabilities & StructureCapability.Storage) != 0) entry.Storage.Add(record);
                if ((record.Capabilities & StructureCapability.Processing) != 0) entry.Processing.Add(record);
                if ((record.Capabilities & StructureCapability.Crafting) != 0) entry.Crafting.Add(record);
                if ((record.Capabilities & StructureCapability.Boat) != 0) entry.Boats.Add(record);
                if ((record.Capabilities & StructureCapability.Rest) != 0) entry.Beds.Add(record);
            }
            // An invalid base or one with no id is read every time and never kept.
            if (!colony.IsValid || id.IsNone()) return entry;
            // Crude bound: past 128 bases the memo is emptied and filled again as asked.
            if (Memo.Count > 128) Memo.Clear();
            Memo[id] = entry;
            return entry;
        }

        internal static IReadOnlyList<StructureRecord> Storage(Settlement colony) => Of(colony).Storage;
        internal static IReadOnlyList<StructureRecord> Processing(Settlement colony) => Of(colony).Processing;
        internal static IReadOnlyList<StructureRecord> Crafting(Settlement colony) => Of(colony).Crafting;
        internal static IReadOnlyList<StructureRecord> Boats(Settlement colony) => Of(colony).Boats;

        internal static StructureRecord Find(Settlement colony, ZDOID id)
            => id.IsNone() ? null : Of(colony).All.Find(r => r.Id == id);

        /// <summary>The record under a lasting name, as jobs name their places.</summary>
        internal static StructureRecord ByToken(Settlement colony, string token)
            => string.IsNullOrEmpty(token) ? null : Of(colony).All.Find(r => r.PersistentId == token);

        /// <summary>The bed the villager sleeps in here, or null.</summary>
        internal static StructureRecord BedOf(Settlement colony, ZDOID villager)
        {
            if (villager.IsNone()) return null;
            foreach (StructureRecord bed in Of(colony).Beds)
            {
                if (bed.Settings != null && bed.Settings.HasSleeper && bed.Settings.Sleeper == villager) return bed;
            }
            return null;
        }

        /// <summary>The beds in use that nobody sleeps in, in a list of the caller's own.</summary>
        internal static List<StructureRecord> FreeBeds(Settlement colony)
        {
            List<StructureRecord> free = new List<StructureRecord>();
            foreach (StructureRecord bed in Of(colony).Beds)
            {
                if (bed.Settings == null || (bed.Settings.InService && !bed.Settings.HasSleeper)) free.Add(bed);
            }
            return free;
        }

        /// <summary>
        /// How well a chest fits an item by what it was told to hold: above zero it takes it, and
        /// the higher the better. A chest that names the item's category beats one that takes
        /// anything, and a chest already holding some beats one that does not.
        /// </summary>
        internal static int ScoreOf(StructureRecord chest, string prefab, bool holds)
        {
            if (chest == null || string.IsNullOrEmpty(prefab)) return 0;
            StructureSettings settings = chest.Settings ?? new StructureSettings();
            int score;
            switch (settings.StorageMode)
            {
                case StorageFilterMode.Only:
                    score = InAny(settings.AcceptsKinds, prefab) ? 3 : 0;
                    break;
                case StorageFilterMode.Except:
                    score = InAny(settings.ExcludesKinds, prefab) ? 0 : 1;
                    break;
                default:
                    // The lists are kept for switching back, and read in no other mode.
                    score = 1;
                    break;
            }
            return score > 0 && holds ? score + 1 : score;
        }

        private static bool InAny(List<int> categories, string prefab)
        {
            if (categories == null) return false;
            foreach (int category in categories)
            {
                if (ItemCategories.IsIn(prefab, category)) return true;
            }
            return false;
        }

        /// <summary>
        /// The chests of this base an item goes to, best first: in use and within reach, taking it
        /// by their settings and with room for it. With an asker, the chests they gave up on are
        /// left out; with the very stack in hand, room is asked for that stack.
        /// </summary>
        internal static List<StructureRecord> WhereDoesItGo(Settlement colony, string prefab, Vector3 from,
            Villager asker = null, ItemDrop.ItemData held = null)
        {
            List<StructureRecord> chests = new List<StructureRecord>();
            if (!colony.IsValid || string.IsNullOrEmpty(prefab)) return chests;
            Dictionary<ZDOID, ChestRank> ranks = new Dictionary<ZDOID, ChestRank>();
            foreach (StructureRecord chest in Of(colony).Storage)
            {
                if (!chest.WorkableIn(colony)) continue;
                if (asker != null && Unreachable.Refuses(asker, chest.Id)) continue;
                int score = ScoreOf(chest, prefab, StructureInventory.Count(chest.Id, prefab) > 0);
                if (score <= 0) continue;
                bool room = held != null ? StructureInventory.HasRoomFor(chest.Id, held) : StructureInventory.HasRoomFor(chest.Id, prefab);
                if (!room) continue;
                chests.Add(chest);
                ranks[chest.Id] = RankOf(colony, chest, score, from);
            }
            chests.Sort((a, b) => FillRules.Compare(ranks[a.Id], ranks[b.Id]));
            return chests;
        }

        /// <summary>The chests of this base that hold some of an item now, in the order they are emptied.</summary>
        internal static List<StructureRecord> WhereIsItKept(Settlement colony, string prefab, Vector3 from)
        {
            List<StructureRecord> chests = new List<StructureRecord>();
            if (!colony.IsValid || string.IsNullOrEmpty(prefab)) return chests;
            foreach (StructureRecord chest in WhatMayBeTidied(colony))
            {
                // A chest nobody can read now is not counted as holding any.
                if (StructureInventory.Count(chest.Id, prefab) > 0) chests.Add(chest);
            }
            OrderSources(chests, colony, from);
            return chests;
        }

        /// <summary>The chests of this base villagers may take from: in use, in reach, and not closed to taking.</summary>
        internal static List<StructureRecord> WhatMayBeTidied(Settlement colony)
        {
            List<StructureRecord> chests = new List<StructureRecord>();
            foreach (StructureRecord chest in Of(colony).Storage)
            {
                if (chest.Settings != null && !chest.Settings.MayTakeFrom) continue;
                if (chest.WorkableIn(colony)) chests.Add(chest);
            }
            return chests;
        }

        /// <summary>Puts the chests in the order they are emptied in, from where the asker stands.</summary>
        internal static void OrderSources(List<StructureRecord> candidates, Settlement colony, Vector3 here)
        {
            if (candidates == null || candidates.Count < 2) return;
            Dictionary<ZDOID, ChestRank> ranks = new Dictionary<ZDOID, ChestRank>();
            foreach (StructureRecord chest in candidates) ranks[chest.Id] = RankOf(colony, chest, 0, here);
            candidates.Sort((a, b) => FillRules.CompareSource(ranks[a.Id], ranks[b.Id]));
        }

        /// <summary>
        /// A chest's place in the rankings: how far its base stands from the asker, and how far the
        /// chest stands from its own hearth. A chest whose record is not here is placed last.
        /// </summary>
        private static ChestRank RankOf(Settlement colony, StructureRecord chest, int score, Vector3 from)
        {
            ZDO zdo = Records.Zdo(chest.Id);
            string key = string.IsNullOrEmpty(chest.PersistentId) ? chest.Id.ToString() : chest.PersistentId;
            if (zdo == null) return new ChestRank(score, float.PositiveInfinity, float.PositiveInfinity, key);
            return new ChestRank(score, Utils.DistanceXZ(colony.Where, from), Utils.DistanceXZ(zdo.GetPosition(), colony.Where), key);
        }

        /// <summary>How many of an item one slot holds; an item the game does not know holds one.</summary>
        internal static int MaxStackOf(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return 1;
            if (Stacks.TryGetValue(prefab, out int known)) return known;
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            // Nothing is kept before the item list exists, so it is asked again later.
            if (drop?.m_itemData?.m_shared == null) return 1;
            int stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            Stacks[prefab] = stack;
            return stack;
        }
    }
}
