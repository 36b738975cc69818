/*
 * Moves wanted items from a Kolony chest, or failing that from the Kolony's overflow, into a
 * villager's inventory, walking there first over repeated ticks. FetchInto does the core work: it
 * filters the selector through kept-back stock, picks a chest through Chosen and Where, walks with
 * Reach, then takes and persists. When no chest holds the item, it hands off to FromOverflow,
 * which walks to the nearest hearth instead. A null result means nothing could be fetched or
 * started, Running means the errand goes on, and Skipped means it gave up. The chest choice and
 * the best tool on offer are cached per villager, for one and two seconds.
 */
using System;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// Fetching errands: the journeys to a chest of the Kolony, or to its overflow, and back,
    /// with what is carried in hand.
    /// </summary>
    internal static class Errand
    {
        /// <summary>
        /// The reach, in meters, used when walking to the spot beside the hearth for overflow
        /// fetches.
        /// </summary>
        const float AtHearthMeters = 4f;
        /// <summary>
        /// How long a chest chosen by Chosen is trusted before the yard is searched again.
        /// </summary>
        const float SearchSeconds = 1f;
        /// <summary>
        /// How long BestToolOffered reuses its answer for the same colony, tool kind and villager.
        /// </summary>
        const float OfferMemorySeconds = 2f;

        /// <summary>
        /// Per-villager memory of the last chosen chest, got through villager.Memory.Of, so it
        /// lasts between ticks.
        /// </summary>
        internal sealed class FetchMemory
        {
            internal ZDOID Chest;
            /// <summary>
            /// Starting at -100 makes Time.time - SearchedAt at least 100 at first use, well past
            /// SearchSeconds, so the first call always searches afresh.
            /// </summary>
            internal float SearchedAt = -100f;
        }

        /// <summary>
        /// Wraps FetchInto for a bag container, saving the bag through VillagerInventory with the
        /// villager's view after a take; a null bag gives null with an empty activity.
        /// </summary>
        internal static JobResult? Fetch(Villager villager, Colony colony, Container bag,
                                  VillagerWalk walk, VillagerState state, float deltaTime,
                                  Func<Inventory, ItemDrop.ItemData> wanted, string what,
                                  out string activity, int most, bool spends = true)
        {
            if (bag == null) { activity = string.Empty; return null; }
            return FetchInto(villager, colony, bag.GetInventory(),
                             () => VillagerInventory.Persist(bag, Records.View(villager)),
                             walk, state, deltaTime, wanted, what, out activity, most, spends);
        }

        /// <summary>
        /// Fetch into any inventory; <paramref name="persist"/> saves it once something was taken.
        /// </summary>
        internal static JobResult? FetchInto(Villager villager, Colony colony, Inventory destination,
                                      Action persist, VillagerWalk walk, VillagerState state,
                                      float deltaTime, Func<Inventory, ItemDrop.ItemData> wanted,
                                      string what, out string activity, int most, bool spends = true)
        {
            activity = string.Empty;
            // Zero or negative requests still take one: most = 0 becomes 1, while most = 5 stays
            // 5.
            most = Mathf.Max(1, most);
            if (villager == null || colony == null || destination == null || walk == null
                || wanted == null) return null;

            // kept-back stock is not for spending
            if (spends) wanted = Reserved(colony, wanted);

            Vector3 here = villager.transform.position;
            // a villager in a party only fetches while at the hearth
            if (state.InAParty && !colony.AtHearth(here)) return null;

            // With no reachable chest holding an acceptable item, the overflow is tried; it
            // returns null when it has none either, so null here means nothing is on offer at all.
            StructureRecord holding = Chosen(colony, villager, wanted, here);
            if (holding == null) return FromOverflow(villager, colony, destination, persist, walk,
                                                         state, deltaTime, wanted, what, out activity,
                                                         most);
            // When Records.Instance gives no object for the record, the errand ends this tick with
            // no result.
            GameObject thing = Records.Instance(holding.Id);
            if (thing == null) return null;

            // Reach returns null only on arrival; otherwise its Running or Skipped result is
            // passed straight up. A missing path or a stall marks this chest refused as
            // PathBlocked, so Where and Offered pass it over afterwards.
            JobResult? walking = Reach(villager, walk, state, thing.transform.position,
                                             Approach.ReachOf(thing, 5f), deltaTime, holding.Name,
                                             what, "fetching " + what,
                                             () => Unreachable.Refuse(villager, holding.Id,
                                                                       Unreachable.Cause.PathBlocked),
                                             out activity, thing: thing);
            if (walking != null) return walking;
            walk.Forget();

            // The true argument lets the search include inactive children.
            Container chest = thing.GetComponentInChildren<Container>(true);
            // The chest is read again on arrival because its contents may have changed during the
            // walk. If the item is gone, the errand stays Running, and on the next tick Chosen
            // finds the remembered chest empty and searches again.
            ItemDrop.ItemData item = chest != null ? wanted(chest.GetInventory()) : null;
            if (item == null)
                return JobOutcomes.Running("looking for " + what, out activity);

            switch (Carrying.TakeFromContainer(chest, item, destination, out string named, most))
            {
                case TakeResult.Took:
                    // what the work found, in the ledger
                    ChronicleLog.Note(villager, ChronicleSection.Taken, named, Carrying.LastMoved);
                    // Saving happens only after a real take, never on waiting or a full
                    // destination.
                    persist?.Invoke();
                    Report.Say(state.Name + " took " + ItemCatalogue.Label(named) + " from " + holding.Name + ".");
                    // one errand per swing - the next takes its own turn
                    return JobOutcomes.Running("took " + what, out activity);

                case TakeResult.Waiting:
                    // Waiting keeps the errand running without taking anything, so the same chest
                    // is tried again next tick.
                    return JobOutcomes.Running("opening the chest", out activity);

                case TakeResult.Full:
                    // Full means the destination has no room, so the errand ends as Skipped rather
                    // than retrying.
                    return JobOutcomes.Skipped(state, "no room for " + what, out activity);

                default:
                    return JobOutcomes.Running("looking for " + what, out activity);
            }
        }

        // What the Kolony keeps back is passed over: only what may be taken is wanted.
        static Func<Inventory, ItemDrop.ItemData> Reserved(Colony colony,
                                                                 Func<Inventory, ItemDrop.ItemData> wanted)
        {
            // With nothing kept back, the selector is returned unchanged and no wrapper is built.
            if (!KolonyStock.AnyKeptBack(colony)) return wanted;
            // The wrapper judges only the one item the selector picks and does not look for a
            // second choice. If that pick is kept back, the inventory counts as offering nothing.
            return inside =>
            {
                ItemDrop.ItemData word = wanted(inside);
                return word != null && KolonyStock.MayTake(colony, Carrying.NameOf(word)) ? word : null;
            };
        }

        /// <summary>
        /// Is what is named on offer anywhere — a chest in the yard that the villager may reach,
        /// or in the kolony's overflow.
        /// </summary>
        internal static bool Offered(Colony colony, Villager villager, string prefab, Vector3 here)
        {
            // Chests are checked first, and the answer is true as soon as one is not refused. Only
            // then is the overflow consulted, where the item needs a count above zero and
            // KolonyStock's leave; the allowed flag is discarded.
            if (colony == null || string.IsNullOrEmpty(prefab)) return false;
            foreach (StructureRecord chest in SettlementIndex.WhereIsItKept(colony, prefab, here))
            {
                if (!Unreachable.Refuses(villager, chest.Id)) return true;
            }
            return OverflowStore.Of(colony.State, out _).CountOf(prefab) > 0 && KolonyStock.MayTake(colony, prefab);
        }

        /// <summary>
        /// Steps the walk once toward at and turns the outcome into a job result. It gives null on
        /// arrival so the caller may act, and Running with the walking text while under way. It
        /// gives Skipped, after logging and calling refuse, when there is no path or no progress.
        /// </summary>
        static JobResult? Reach(Villager villager, VillagerWalk walk,
                                               VillagerState state, Vector3 at, float reach,
                                               float deltaTime,
                                               string target, string what, string walking,
                                               Action refuse, out string activity,
                                               GameObject thing = null)
        {
            activity = string.Empty;
            // The arrival tolerance follows the object's own reach when one is given, else 5
            // meters.
            float tolerance = thing != null ? Approach.ReachOf(thing, 5f) : 5f;
            switch (Reaching.Step(walk, villager.transform.position, at, reach, tolerance, deltaTime,
                                  thing: thing))
            {
                case Reached.There:
                    walk.Forget();
                    return null;
                case Reached.NoPath:
                    Log.Info("[giveup] " + state.Name + " found no path to " + target + " for " + what
                             + JobOutcomes.Where(villager, at) + ": " + walk.Describe());
                    refuse?.Invoke();
                    return JobOutcomes.Skipped(state, "cannot get to " + target + " for " + what,
                                               out activity);
                case Reached.Stuck:
                    Log.Info("[giveup] " + state.Name + " got no nearer " + target + " for " + what
                             + JobOutcomes.Where(villager, at) + ": " + walk.Describe());
                    refuse?.Invoke();
                    // Unlike NoPath, Stuck also clears the walk before giving up.
                    walk.Forget();
                    return JobOutcomes.Skipped(state, "cannot get to " + target + " for " + what,
                                               out activity);
                default:
                    return JobOutcomes.Running(walking, out activity);
            }
        }

        /// <summary>
        /// Take what is wanted out of the Kolony's overflow: walk to the hearth, then put a pile
        /// or a piece of it in the bag.
        /// </summary>
        internal static JobResult? FetchFromOverflow(Villager villager, Colony colony, Container bag,
                                              VillagerWalk walk, VillagerState state, float deltaTime,
                                              Func<Inventory, ItemDrop.ItemData> wanted, string what,
                                              out string activity, int most)
        {
            // The public entry to the overflow route for a container bag, saving it the same way
            // Fetch does.
            return FromOverflow(villager, colony, bag.GetInventory(),
                                () => VillagerInventory.Persist(bag, Records.View(villager)),
                                walk, state, deltaTime, wanted, what, out activity, most);
        }

        static JobResult? FromOverflow(Villager villager, Colony colony, Inventory destination,
                                               Action persist, VillagerWalk walk,
                                               VillagerState state, float deltaTime,
                                               Func<Inventory, ItemDrop.ItemData> wanted, string what,
                                               out string activity, int most)
        {
            activity = string.Empty;
            Inventory store = OverflowStore.Shelf(colony.State);
            // The selector runs against the overflow shelf just as it does against a chest; an
            // empty pick returns null, so callers see nothing on offer.
            ItemDrop.ItemData item = store != null ? wanted(store) : null;
            if (item == null) return null;

            Vector3 here = villager.transform.position;
            // The nearest base of this Kolony to the villager is the destination; without one
            // there is nothing to fetch.
            ZDO hearth = Kolony.NearestBase(colony.State.KolonyId, here);
            if (hearth == null) return null;
            Vector3 at = Kolony.Beside(hearth);

            // No refuse callback is passed, so failing to reach the hearth never marks anything
            // unreachable.
            JobResult? walking = Reach(villager, walk, state, at, AtHearthMeters,
                                             deltaTime, "the hearth",
                                             what, "fetching " + what + " from the overflow",
                                             null, out activity);
            if (walking != null) return walking;

            walk.Forget();
            string named = Carrying.NameOf(item);
            // At most one stack is asked for: with most = 10 and a stack of 3, the request is 3;
            // with a stack of 50, it is 10. The returned count is what actually reached the
            // destination.
            int moved = OverflowStore.TakeInto(colony.State, named,
                                                    Mathf.Min(most, item.m_stack), destination);
            // the bag is full - say so rather than report work this errand did not do
            if (moved <= 0) return JobOutcomes.Skipped(state, "no room for " + what, out activity);
            ChronicleLog.Note(villager, ChronicleSection.Taken, named, moved);
            persist?.Invoke();
            Report.Say(state.Name + " took " + ItemCatalogue.Label(named) + " from the Kolony's overflow.");
            return JobOutcomes.Running("took " + what, out activity);
        }

        /// <summary>
        /// One list is shared by every Where call and cleared at its start, so each search begins
        /// empty without allocating; only its first entry is handed out.
        /// </summary>
        static readonly List<StructureRecord> Candidates = new List<StructureRecord>();

        /// <summary>The chest to go to — remembered for a second, dropped when it is gone.</summary>
        static StructureRecord Chosen(Colony colony, Villager villager,
                                                 Func<Inventory, ItemDrop.ItemData> wanted, Vector3 here)
        {
            // A remembered chest is reused only within SearchSeconds of the search that found it,
            // and only while it is not refused and still holds an acceptable item. SearchedAt is
            // not renewed on reuse: a chest found at t = 10.0 is reused at 10.6 but searched for
            // again at 11.2.
            FetchMemory memory = villager.Memory.Of<FetchMemory>();
            if (!memory.Chest.IsNone() && Time.time - memory.SearchedAt < SearchSeconds
                && !Unreachable.Refuses(villager, memory.Chest))
            {
                StructureRecord kept = SettlementIndex.Find(colony, memory.Chest);
                Inventory stillIn = kept != null ? StructureInventory.Read(kept.Id) : null;
                if (stillIn != null && wanted(stillIn) != null) return kept;
            }
            StructureRecord holding = Where(colony, villager, wanted, here);
            // A failed search is stored as None, so the next call searches again instead of
            // reusing.
            memory.Chest = holding != null ? holding.Id : ZDOID.None;
            memory.SearchedAt = Time.time;
            return holding;
        }

        static StructureRecord Where(Colony colony, Villager villager,
                                            Func<Inventory, ItemDrop.ItemData> wanted, Vector3 here)
        {
            // the chests in this yard that hold what is wanted, nearest first
            Candidates.Clear();
            foreach (StructureRecord record in SettlementIndex.WhatMayBeTidied(colony))
            {
                // the cannot-reach list, consulted before the chest is read
                if (Unreachable.Refuses(villager, record.Id)) continue;
                Inventory kept = StructureInventory.Read(record.Id);
                if (kept == null) continue;
                if (wanted(kept) == null) continue;
                Candidates.Add(record);
            }
            // The list is ordered by OrderSources and its head is taken; an empty list yields
            // null.
            SettlementIndex.OrderSources(Candidates, colony, here);
            return Candidates.Count > 0 ? Candidates[0] : null;
        }

        /// <summary>
        /// A cached tool answer and the Time.time at which it was worked out.
        /// </summary>
        struct Offer
        {
            internal ToolOffer Best;
            internal float AskedAt;
        }

        /// <summary>
        /// Tool answers keyed by colony, tool kind and villager, each key with its own two-second
        /// life.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<(ZDOID, ToolKind, ZDOID), Offer> Offers =
            new System.Collections.Generic.Dictionary<(ZDOID, ToolKind, ZDOID), Offer>();

        /// <summary>
        /// When no tool is found, the default ToolOffer gives a tier of 0.
        /// </summary>
        internal static int BestToolTierOffered(Colony colony, Villager villager, ToolKind kind)
            => BestToolOffered(colony, villager, kind).Tier;

        /// <summary>
        /// The best tool in any chest the Kolony will let this villager at, by the comparison
        /// they would be doing with that tool in hand. Remembered for two seconds.
        /// </summary>
        internal static ToolOffer BestToolOffered(Colony colony, Villager villager, ToolKind kind)
        {
            if (colony == null || villager == null) return default;
            var key = (colony.Id, kind, villager.Id);
            // A hit younger than OfferMemorySeconds skips reading every chest.
            if (Offers.TryGetValue(key, out Offer ask) && Time.time - ask.AskedAt < OfferMemorySeconds)
                return ask.Best;
            // Read once before the loop, so MayTake is asked only when something is kept back.
            bool wordKept = KolonyStock.AnyKeptBack(colony);
            ToolOffer best = default;
            foreach (StructureRecord chest in SettlementIndex.WhatMayBeTidied(colony))
            {
                if (Unreachable.Refuses(villager, chest.Id)) continue;
                Inventory inside = StructureInventory.Read(chest.Id);
                if (inside == null) continue;
                foreach (ItemDrop.ItemData item in inside.GetAllItems())
                {
                    if (item?.m_shared == null || !VillagerTool.Does(item.m_shared, kind)) continue;
                    int tier = item.m_shared.m_toolTier;
                    float damage = VillagerTool.Power(item, kind);
                    // A tool must beat the current best under ToolRules.Better before the
                    // kept-back check; a kept-back tool is skipped and cannot raise the best.
                    if (best.Found && !ToolRules.Better(tier, damage, best.Tier, best.Damage)) continue;
                    if (wordKept && !KolonyStock.MayTake(colony, Carrying.NameOf(item))) continue;
                    best = new ToolOffer(tier, damage);
                }
            }
            // Past 256 keys, the whole cache is emptied rather than trimmed, then the new answer
            // is stored. A nothing-found answer is cached too, as a default with Found false.
            if (Offers.Count > 256) Offers.Clear();
            Offers[key] = new Offer { Best = best, AskedAt = Time.time };
            return best;
        }
    }

    /// <summary>The best tool on offer: its tier and damage, and whether one was found at all.</summary>
    internal readonly struct ToolOffer
    {
        internal readonly int Tier;
        internal readonly float Damage;
        internal readonly bool Found;

        /// <summary>
        /// Only this constructor sets Found. default(ToolOffer) has Found false with tier 0 and
        /// damage 0, which is how a missing tool is told apart from a found one.
        /// </summary>
        internal ToolOffer(int tier, float damage)
        {
            Tier = tier;
            Damage = damage;
            Found = true;
        }
    }
}
