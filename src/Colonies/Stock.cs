using System;
using System.Collections.Generic;
using System.Linq;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Net;
using Jalnolor.Villagers;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// The colony's real inventory: every settled structure's chests plus every settled
    /// villager's bag. Orders fill from this, the store faces read it, and a csv reads it
    /// back, so the three cannot disagree about what is true.
    /// </summary>
    /// <remarks>
    /// It is counted, not stored, because none of those three things live here: the items are
    /// ZDOs this mod does not own and which can be destroyed at any moment, so coming back
    /// later to "the written-down inventory" could only ever be stale. The live figure read
    /// from the places themselves cannot be. Within one pass it is priced once.
    /// </remarks>
    internal static class Stock
    {
        /// <summary>
        /// One shared empty table handed back for every invalid colony. It goes out only as
        /// read-only, and nothing in this class adds to it.
        /// </summary>
        private static readonly Dictionary<string, int> NothingHeld = new Dictionary<string, int>();


        /// <summary>How many of one item the colony holds: in store, in bags, and in the overflow.</summary>
        internal static int Held(Settlement colony, string itemPrefab)
        {
            // An invalid colony or an empty name reads as zero, never as an error.
            if (!colony.IsValid || string.IsNullOrEmpty(itemPrefab)) return 0;

            // On a mirror the house's own figure is read, plus what is parked in the overflow.
            var remote = ColonyMirror.InUse ? ColonyMirror.Colony(colony.Id) : null;
            // A mirror with no figure for this colony yet falls through to the local count below.
            if (remote?.Held != null)
            {
                remote.Held.TryGetValue(itemPrefab, out var local);
                long parked = OverflowStore.Of(colony.State, out _).CountOf(itemPrefab);
                // The sum is clamped to int.MaxValue. With 2,000,000,000 held and 500,000,000
                // parked, only 147,483,647 is added.
                return local + (int)Math.Min(int.MaxValue - (long)local, parked);
            }

            // Called for its side effect: it counts, or reuses a count under a second old. It also
            // always leaves an entry in Holdings, so the indexer below finds one.
            HeldOf(colony);
            // Items is chests, bags and overflow together, unlike Own, which leaves the overflow
            // out.
            Holdings[colony.Id].Items.TryGetValue(itemPrefab, out int held);
            return held;
        }

        /// <summary>
        /// What the colony's chests and bags hold between them, or the house's figure on a mirror.
        /// </summary>
        internal static IReadOnlyDictionary<string, int> Contents(Settlement colony)
        {
            if (!colony.IsValid) return NothingHeld;
            var remote = ColonyMirror.InUse ? ColonyMirror.Colony(colony.Id) : null;
            // The mirror's figure carries no overflow, just as the local Own below carries none.
            // Held adds the overflow on top in both cases.
            if (remote?.Held != null) return remote.Held;
            HeldOf(colony);
            return Holdings[colony.Id].Own;
        }

        /// <summary>
        /// Loose items on the ground, per colony. This is kept apart from Holdings and refreshed on
        /// its own clock.
        /// </summary>
        private static readonly Dictionary<ZDOID, Snapshot> Snapshots = new Dictionary<ZDOID, Snapshot>();

        private sealed class Snapshot
        {
            internal float At;
            internal readonly Dictionary<string, int> Loose = new Dictionary<string, int>();
        }

        /// <summary>
        /// How long a count is kept before it is made again, so a small colony does not pay
        /// for a world-wide sweep on each call.
        /// </summary>
        private const float FreshnessSeconds = 1f;

        /// <summary>
        /// Tear down one colony's count, so the next read counts it again.
        /// </summary>
        internal static void Recount(ZDOID colony) => Holdings.Remove(colony);

        /// <summary>
        /// What the colony holds plus what is down on the ground within its reach.
        /// </summary>
        internal static int Toward(Settlement colony, string itemPrefab)
        {
            if (!colony.IsValid || string.IsNullOrEmpty(itemPrefab)) return 0;
            var snapshot = SnapshotOf(colony);
            snapshot.Loose.TryGetValue(itemPrefab, out int loose);
            // Ground items are added on top of everything Held counts. For example, 30 held and 5
            // lying within reach gives 35.
            return Held(colony, itemPrefab) + loose;
        }

        private static Snapshot SnapshotOf(Settlement colony)
        {
            // Within a second the same object comes back. A caller keeping it will see it change
            // at the next refresh.
            if (Snapshots.TryGetValue(colony.Id, out var cached)
                && UnityEngine.Time.time - cached.At < FreshnessSeconds)
                return cached;

            // An existing snapshot is cleared and refilled in place rather than replaced.
            if (cached == null)
            {
                cached = new Snapshot();
                Snapshots[colony.Id] = cached;
            }
            cached.At = UnityEngine.Time.time;
            cached.Loose.Clear();
            // This walks every dropped item in the world, which is why the result is cached for a
            // second.
            foreach (var item in ItemDrop.s_instances)
            {
                if (item == null || item.m_itemData == null) continue;
                if (!KolonyReach.Covers(colony, item.transform.position)) continue;
                // The drop prefab gives the same name that chest and bag counts use. Without one,
                // the object's own prefab name stands in.
                string name = item.m_itemData.m_dropPrefab != null
                    ? PrefabNames.Of(item.m_itemData.m_dropPrefab)
                    : Utils.GetPrefabName(item.gameObject);
                cached.Loose.TryGetValue(name, out int loose);
                cached.Loose[name] = loose + item.m_itemData.m_stack;
            }
            return cached;
        }

        private static void Add(Dictionary<string, int> into, string item, int count)
        {
            // Empty names and zero or negative counts are skipped, so every table built with Add
            // holds only positive counts.
            if (string.IsNullOrEmpty(item) || count <= 0) return;
            into.TryGetValue(item, out int current);
            into[item] = current + count;
        }

        internal static System.Collections.Generic.IReadOnlyDictionary<string, int> AllHeld(Settlement colony)
        {
            // This never consults the mirror: it is always the local chests and bags. An invalid
            // colony gets a fresh empty table, not the shared one.
            if (!colony.IsValid) return new Dictionary<string, int>();
            HeldOf(colony);
            return Holdings[colony.Id].Own;
        }
        /// <summary>
        /// Each settled structure's chests and each settled villager's bag, counted once per
        /// breath (one second or this pass) and then read any number of times.
        /// </summary>
        private sealed class Counted
        {
            /// <summary>
            /// A value of -1 marks a table never counted, so the first read always counts, even in
            /// the first second of play.
            /// </summary>
            internal float At = -1f;
            internal readonly Dictionary<string, int> Items = new Dictionary<string, int>();
            /// <summary>
            /// Own is Chests plus Bags. Items is Own plus Overflow.
            /// </summary>
            internal readonly Dictionary<string, int> Own = new Dictionary<string, int>();
            internal readonly Dictionary<string, int> Chests = new Dictionary<string, int>();
            internal readonly Dictionary<string, int> Bags = new Dictionary<string, int>();
            internal readonly Dictionary<string, int> Overflow = new Dictionary<string, int>();
        }

        private static readonly Dictionary<ZDOID, Counted> Holdings = new Dictionary<ZDOID, Counted>();

        static Stock()
        {
            // Registered once, so every world reset drops both caches.
            WorldScoped.OnReset(Clear);
        }

        /// <summary>
        /// Restart empty on every load: a stale holdings table reads "nothing left" from a
        /// chest and then goes and fetches again. Small and dropping them cannot go wrong.
        /// </summary>
        internal static void Clear()
        {
            Holdings.Clear();
            Snapshots.Clear();
        }

        private static Dictionary<string, int> HeldOf(Settlement colony)
        {
            ZDOID id = colony.Id;
            if (!Holdings.TryGetValue(id, out var entry))
            {
                entry = new Counted();
                Holdings[id] = entry;
            }
            // time over frame count: the win is across an iteration, and frames differ a lot
            // underneath one while a structure is building.
            if (entry.At >= 0 && UnityEngine.Time.time - entry.At < FreshnessSeconds)
                return entry.Items;

            // The stamp is set before counting, so the figure is held for a second from the start
            // of the count.
            entry.At = UnityEngine.Time.time;
            entry.Items.Clear();
            entry.Chests.Clear();
            entry.Bags.Clear();
            entry.Overflow.Clear();

            foreach (var structure in SettlementIndex.Storage(colony))
            {
                // Structures out of service, missing or out of reach are left out of the chest
                // count.
                if (!structure.WorkableIn(colony)) continue;
                var inventory = StructureInventory.Read(structure.Id);
                if (inventory == null) continue;

                foreach (var entry2 in inventory.GetAllItems())
                {
                    // A stack with no drop prefab has no name to count under and is skipped.
                    if (entry2 == null || entry2.m_dropPrefab == null) continue;
                    Add(entry.Chests, PrefabNames.Of(entry2.m_dropPrefab), entry2.m_stack);
                }
            }

            foreach (var member in colony.State.ReadMembers())
            {
                var zdo = Records.Zdo(member);
                // The member list can name villagers whose record is gone or who now belong to
                // another colony. Neither is counted.
                if (zdo == null || ColonyMembership.GetColony(zdo) != id) continue;
                var inventory = VillagerInventory.Stored(zdo);
                if (inventory == null) continue;

                foreach (var entry2 in inventory.GetAllItems())
                {
                    if (entry2 == null || entry2.m_dropPrefab == null) continue;
                    Add(entry.Bags, PrefabNames.Of(entry2.m_dropPrefab), entry2.m_stack);
                }
            }

            // What is parked in the overflow counts too: orders can still be filled with it.
            foreach (var count in OverflowStore.Of(colony.State, out _).ByItem())
            {
                // Overflow counts are long and are clamped to int.MaxValue per item.
                Add(entry.Overflow, count.Key, (int)Math.Min(int.MaxValue, count.Value));
            }

            // Rebuilt from the parts each pass, so the figure can never carry only half of
            // an accounting.
            entry.Own.Clear();
            foreach (var held in entry.Chests) Add(entry.Own, held.Key, held.Value);
            foreach (var held in entry.Bags) Add(entry.Own, held.Key, held.Value);
            // Items is built from Own rather than from chests and bags again, so the two tables
            // differ by the overflow alone.
            foreach (var held in entry.Own) Add(entry.Items, held.Key, held.Value);
            foreach (var held in entry.Overflow) Add(entry.Items, held.Key, held.Value);
            return entry.Items;
        }

        // ------------------------------------------------------------------
        // Orders: how many of an item the colony holds.
        // ------------------------------------------------------------------

        /// <summary>
        /// Everything the colony holds that an order could be made of: what its chests hold,
        /// what its villagers carry, and what is parked in the overflow.
        /// </summary>
        internal static List<string> Everything(Settlement colony)
        {
            var names = new List<string>();
            if (!colony.IsValid) return names;

            // This is always the local count, even on a mirror.
            foreach (var pair in HeldOf(colony))
            {
                if (pair.Value > 0) names.Add(pair.Key);
            }

            // Case-insensitive order for display. Names differing only in case remain separate
            // entries.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>
        /// How many of an item the colony can hand over: what is spare after what is kept
        /// back, and locally no more than its chests and the overflow hold.
        /// </summary>
        internal static int Fetchable(Settlement colony, string item)
        {
            if (!colony.IsValid || string.IsNullOrEmpty(item)) return 0;

            int held = Held(colony, item);
            // Held counts bags too, and on a mirror it is the house's whole figure.
            int fetchable = StockRules.Spare(held, KolonyStock.For(colony, item).KeepBack);

            // A mirror has no split by source, so the spare figure goes out uncapped.
            if (ColonyMirror.InUse) return fetchable;

            HeldOf(colony);
            var counted = Holdings[colony.Id];
            counted.Chests.TryGetValue(item, out int chest);
            counted.Overflow.TryGetValue(item, out int overflow);

            // Bags count toward held but are not handed over. If the spare is 40 with 30 in chests
            // and 5 in the overflow, the answer is 35. Max keeps a negative spare at zero.
            return Math.Max(0, Math.Min(fetchable, chest + overflow));
        }

        /// <summary>
        /// What the colony's chests hold, or the house's figure on a mirror.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyDictionary<string, int> InChestsAll(Settlement colony)
        {
            if (!colony.IsValid) return NothingHeld;
            var remote = ColonyMirror.InUse ? ColonyMirror.Colony(colony.Id) : null;
            // The mirror's chest figure comes first. Failing that, its whole figure, bags
            // included, is returned.
            if (remote?.Chests != null) return remote.Chests;
            if (remote?.Held != null) return remote.Held;
            return ChestsHold(colony);
        }

        /// <summary>
        /// What the settled chests hold, bags kept out, so a caller adding the bags cannot
        /// count the same item twice.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyDictionary<string, int> ChestsHold(Settlement colony)
        {
            if (!colony.IsValid) return NothingHeld;
            HeldOf(colony);
            return Holdings[colony.Id].Chests;
        }

        /// <summary>
        /// How many of an item the colony's chests hold, or -1 when that is not a question
        /// to ask here.
        /// </summary>
        /// <remarks>
        /// A house reading on a mirror answers for the whole colony, bags included, so the
        /// chests alone cannot be told from it.
        /// </remarks>
        internal static int InChests(Settlement colony, string item)
        {
            if (!colony.IsValid || string.IsNullOrEmpty(item)) return 0;
            // Only a mirror holding a figure answers -1. An invalid colony answers 0.
            if (ColonyMirror.InUse && ColonyMirror.Colony(colony.Id)?.Held != null) return -1;

            HeldOf(colony);
            if (!Holdings.TryGetValue(colony.Id, out var counted)) return 0;
            counted.Chests.TryGetValue(item, out int held);
            return held;
        }

        /// <summary>
        /// Where an item is, told apart by what holds it: chests, villagers' bags, the
        /// overflow, and how many are kept back.
        /// </summary>
        internal static string WhereItIs(Settlement colony, string item)
        {
            if (!colony.IsValid || string.IsNullOrEmpty(item)) return string.Empty;

            // This is always read from the local count, even on a mirror.
            HeldOf(colony);
            var counted = Holdings[colony.Id];
            counted.Bags.TryGetValue(item, out int inBags);
            counted.Overflow.TryGetValue(item, out int inOverflow);
            counted.Chests.TryGetValue(item, out int inChests);

            int keep = KolonyStock.For(colony, item).KeepBack;
            // This reads, for example, "30 in chests, 15 in villagers' bags, 5 in the overflow, 10
            // kept back". The kept-back part appears only above zero.
            string detail = $"{inChests} in chests, {inBags} in villagers' bags, {inOverflow} in the overflow"
                + (keep > 0 ? $", {keep} kept back" : string.Empty);
            return detail;
        }

        /// <summary>
        /// The live counted parts of the colony's figure for one item.
        /// </summary>
        /// <param name="colony">The house the count is read from.</param>
        /// <param name="itemPrefab">The prefab being counted.</param>
        /// <param name="chests">What is stored in the settled structures, live.</param>
        /// <param name="bags">What every villager carries of it, live.</param>
        /// <param name="overflow">What is parked in the local overflow chest, live.</param>
        /// <returns>False when there is no live count to confront: nothing local, or this world is a mirror.</returns>
        internal static bool Sources(
            Settlement colony, string itemPrefab, out int chests, out int bags, out int overflow)
        {
            // All three outs are zeroed before any early return.
            overflow = bags = chests = 0;
            if (!colony.IsValid || string.IsNullOrEmpty(itemPrefab)) return false;
            if (ColonyMirror.InUse && ColonyMirror.Colony(colony.Id)?.Held != null) return false;

            HeldOf(colony);
            if (!Holdings.TryGetValue(colony.Id, out var counted)) return false;

            counted.Chests.TryGetValue(itemPrefab, out chests);
            counted.Bags.TryGetValue(itemPrefab, out bags);
            counted.Overflow.TryGetValue(itemPrefab, out overflow);
            return true;
        }
    }
}
