using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Colonies.Stations;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Jobs.Tend;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Jobs.Haul
{
    // Hauling for the Kolony: bring what lies loose in the job's places and what the crafters made
    // into the chests it belongs in, move what sits in the wrong chest to the right one, and - where
    // the job keeps the overflow in balance - carry what the chests hold above a limit to the
    // overflow at the hearth and bring it back up to the limit. What the villager already carries
    // for delivery goes home first. The steps are HaulTransitions'; the choices HaulChoiceRules';
    // the state the work has got to is kept on the villager's record, in HaulState's numbers.
    internal static class HaulJob
    {
        // How close to a crafter a villager takes its output from.
        private const float StationReach = 3f;

        // Within this distance of the spot beside the hearth the overflow counts as reached; the
        // overflow has no object whose size could set the reach.
        private const float AtHearthMeters = 4f;

        // Loose items this near a player do not rot away, as the game keeps them.
        private const float PlayerNearMeters = 25f;

        // A chest that turned a load down is left this long.
        private const float RefusedSeconds = 20f;

        // Past this many drops seen, the sightings are dropped at once.
        private const int MostSeen = 1024;

        /// <summary>Where the load of a trip comes from.</summary>
        internal enum From { None, Ground, Station, Chest, Overflow }

        /// <summary>
        /// What one hauling villager remembers of the trip under way: where the load comes from and
        /// how much of it, where it goes, and what the trip has done. The source is the record's
        /// target while it is fetched from.
        /// </summary>
        internal sealed class HaulMemory : JobTrip.TripMemory
        {
            internal From From;
            internal ZDOID Source = ZDOID.None;
            /// <summary>The item fetched from a chest or the overflow; empty for a drop or a crafter.</summary>
            internal string Item = string.Empty;
            /// <summary>How many more of it the trip takes.</summary>
            internal int Most;
            internal ZDOID Destination = ZDOID.None;
            internal bool ToOverflow;
            /// <summary>A trip that tidies the chests rather than picking up.</summary>
            internal bool Tidy;
            /// <summary>A tidy trip carrying what lies above a limit to the overflow.</summary>
            internal bool Excess;
            /// <summary>How well the chest a tidied load came from fits it, and whether it gathers the item.</summary>
            internal int HoldingScore;
            internal bool Gathers;
            internal int Delivered;
            internal int MovedBetter;
            /// <summary>What room the villager has booked at the destination, renewed while on the way.</summary>
            internal string Booked = string.Empty;
            internal int BookedCount;
        }

        /// <summary>
        /// Whose turn the chests are, kept apart from the trip so a trip given up does not lose it:
        /// a delivery earns the next tidy turn, and a wasted tidy trip holds tidying off a while.
        /// </summary>
        internal sealed class TidyMemory
        {
            internal bool Turn;
            internal float QuietUntil = -1f;
        }

        /// <summary>When each loose drop was first seen by a hauler, for how long it has lain.</summary>
        private static readonly Dictionary<ZDOID, float> FirstSeen = new Dictionary<ZDOID, float>();

        /// <summary>The job's places, refilled on every choice.</summary>
        private static readonly List<WorkArea> Areas = new List<WorkArea>();

        /// <summary>Where each item goes, asked once per choice of what to tidy.</summary>
        private static readonly Dictionary<string, StructureRecord> Goes = new Dictionary<string, StructureRecord>();

        static HaulJob()
        {
            WorldScoped.OnReset(FirstSeen.Clear);
        }

        private static HaulMemory Mem(JobContext context) => context.Villager.Memory.Of<HaulMemory>();

        internal static string Abandon(JobContext context)
            => JobTrip.Abandon<HaulMemory>(context, Unreachable.Cause.GaveUp, () => SourceName(context, Mem(context)));

        internal static JobResult Tick(JobContext context, out string activity)
        {
            if (context.Villager == null || context.Colony == null || context.Job == null || context.Bag == null)
                return JobOutcomes.Skipped(context.State, JobSays.NothingTo("haul"), out activity);
            VillagerState state = context.State;
            HaulMemory mem = Mem(context);
            Inventory bag = context.Bag.GetInventory();

            List<ItemDrop.ItemData> carried = Carried(context, bag);
            bool hasSource = Source(context, mem, out Vector3 sourceAt, out float sourceReach, out GameObject sourceThing);
            bool hasDestination = Destination(context, mem, out Vector3 destinationAt, out float destinationReach,
                out GameObject destinationThing) && carried.Count > 0;
            HaulFacts facts = new HaulFacts(
                hasSource,
                hasDestination,
                hasSource && At(context, mem, mem.Source, sourceAt, sourceReach, sourceThing),
                hasDestination && At(context, mem, Leg(context, mem), destinationAt, destinationReach, destinationThing),
                carried.Count > 0,
                !bag.HaveEmptySlot(),
                context.Job.FillBagFirst);
            HaulStep step = HaulTransitions.Next((HaulState)state.WorkState, facts);
            HaulState next = step.Next;

            JobResult result;
            switch (step.Action)
            {
                case HaulAction.ChooseWork:
                    // Delivering asks where the load goes; everything else asks where to fetch from.
                    result = step.Next == HaulState.Delivering
                        ? ChooseDestination(context, mem, carried, out activity)
                        : ChooseSource(context, mem, carried, ref next, out activity);
                    break;
                case HaulAction.MoveToSource:
                    result = JobTrip.Approach(context, mem, sourceAt, sourceReach, "off to fetch " + SourceName(context, mem),
                        mem.Source, (out string blocked) =>
                        {
                            // The source is refused by the walk; the next tick chooses again.
                            ForgetSource(context, mem);
                            return JobOutcomes.Running(JobSays.CannotGetThere, out blocked);
                        }, out activity, sourceThing);
                    break;
                case HaulAction.Collect:
                    result = Collect(context, mem, bag, sourceThing, out activity);
                    break;
                case HaulAction.MoveToDestination:
                    // The source is let go once the load is on its way, so another may fetch from it.
                    if (!state.Target.IsNone()) state.ClearTarget();
                    Book(context, mem);
                    result = JobTrip.Approach(context, mem, destinationAt, destinationReach,
                        mem.ToOverflow ? "off to the overflow" : "off to the " + DestinationName(context, mem),
                        Leg(context, mem), (out string blocked) =>
                        {
                            // The chest is refused by the walk; the next tick asks for another.
                            mem.Destination = ZDOID.None;
                            mem.ToOverflow = false;
                            return JobOutcomes.Running(JobSays.CannotGetThere, out blocked);
                        }, out activity, destinationThing);
                    break;
                case HaulAction.Deposit:
                    if (!state.Target.IsNone()) state.ClearTarget();
                    result = mem.ToOverflow
                        ? IntoOverflow(context, mem, carried, bag, out activity)
                        : Deposit(context, mem, carried, bag, destinationThing, out activity);
                    break;
                case HaulAction.Complete:
                    result = Complete(context, mem, out activity);
                    break;
                case HaulAction.Yield:
                    result = JobOutcomes.Skipped(state, JobSays.NothingTo("haul"), out activity);
                    break;
                default:
                    return JobOutcomes.UnhandledAction(context, out activity);
            }
            return JobOutcomes.Record(state, (int)next, result);
        }

        // ---------------------------------------------------------------------
        // The facts
        // ---------------------------------------------------------------------

        /// <summary>
        /// What the villager carries for delivery: the cargo in the bag, less what another work
        /// holds for its own (see <see cref="JobLoad"/>).
        /// </summary>
        private static List<ItemDrop.ItemData> Carried(JobContext context, Inventory bag)
        {
            List<ItemDrop.ItemData> carried = Carrying.Cargo(bag, context.State.Cargo);
            carried.RemoveAll(stack => JobLoad.Holds(context.Colony, context.Villager, Carrying.NameOf(stack)));
            return carried;
        }

        /// <summary>Whether the trip's source still has something to give, and where it stands.</summary>
        private static bool Source(JobContext context, HaulMemory mem, out Vector3 at, out float reach, out GameObject thing)
        {
            at = Vector3.zero;
            reach = Approach.ToStructure;
            thing = null;
            switch (mem.From)
            {
                case From.Ground:
                    thing = Records.Instance(mem.Source);
                    ItemDrop drop = thing != null ? thing.GetComponent<ItemDrop>() : null;
                    if (drop == null || drop.m_itemData == null) return false;
                    at = thing.transform.position;
                    reach = Approach.ToLooseItem;
                    return true;
                case From.Station:
                    StationProtocol protocol = Station(context, mem.Source);
                    if (protocol == null || !protocol.HasOutput()) return false;
                    thing = protocol.View.gameObject;
                    at = thing.transform.position;
                    reach = Approach.ReachOf(thing, StationReach);
                    return true;
                case From.Chest:
                    ZDO chest = Records.Zdo(mem.Source);
                    if (chest == null || mem.Most <= 0 || StructureInventory.Count(mem.Source, mem.Item) == 0) return false;
                    thing = Records.Instance(mem.Source);
                    at = chest.GetPosition();
                    reach = Approach.ReachOf(thing, Approach.ToStructure);
                    return true;
                case From.Overflow:
                    ZDO hearth = Hearth(context);
                    if (hearth == null || mem.Most <= 0
                        || OverflowStore.Of(context.Colony.State, out _).CountOf(mem.Item) <= 0) return false;
                    at = Kolony.Beside(hearth);
                    reach = AtHearthMeters;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Whether the trip has somewhere to take its load, and where that stands.</summary>
        private static bool Destination(JobContext context, HaulMemory mem, out Vector3 at, out float reach, out GameObject thing)
        {
            at = Vector3.zero;
            reach = AtHearthMeters;
            thing = null;
            if (mem.ToOverflow)
            {
                ZDO hearth = Hearth(context);
                if (hearth == null) return false;
                at = Kolony.Beside(hearth);
                return true;
            }
            if (mem.Destination.IsNone() || Unreachable.Refuses(context.Villager, mem.Destination)) return false;
            ZDO chest = Records.Zdo(mem.Destination);
            if (chest == null || SettlementIndex.Find(context.Colony, mem.Destination) == null) return false;
            thing = Records.Instance(mem.Destination);
            at = chest.GetPosition();
            reach = Approach.ReachOf(thing, Approach.ToStructure);
            return true;
        }

        /// <summary>
        /// Standing within reach of a leg's end. The arrival the trip remembers only counts for the
        /// leg it was made on; any other end is measured plainly.
        /// </summary>
        private static bool At(JobContext context, HaulMemory mem, ZDOID leg, Vector3 at, float stop, GameObject thing)
            => mem.Walking == leg
                ? JobTrip.Within(context, mem, at, stop, thing)
                : Utils.DistanceXZ(at, context.Villager.transform.position) <= stop;

        /// <summary>What the walk to the destination names: the chest, or nothing for the overflow.</summary>
        private static ZDOID Leg(JobContext context, HaulMemory mem) => mem.ToOverflow ? ZDOID.None : mem.Destination;

        // ---------------------------------------------------------------------
        // The choice of where to fetch from
        // ---------------------------------------------------------------------

        /// <summary>One thing lying loose or waiting on a crafter, ranked the haul's way.</summary>
        private struct Loose
        {
            internal HaulCandidate Rank;
            internal From From;
            internal ZDOID Id;
            internal bool Found;
        }

        /// <summary>
        /// Where the next load comes from. A tidy turn goes first unless something loose is at risk;
        /// otherwise what lies loose and what the crafters made, then the chests. With a load already
        /// in the bag only more of the loose is fetched, and with none of that the load goes home.
        /// </summary>
        private static JobResult ChooseSource(JobContext context, HaulMemory mem, List<ItemDrop.ItemData> carried,
                                              ref HaulState next, out string activity)
        {
            JobDefinition job = context.Job;
            TidyMemory tidy = context.Villager.Memory.Of<TidyMemory>();
            bool picks = HaulChoiceRules.PicksUp(job.HaulMode);
            bool tidies = HaulChoiceRules.Tidies(job.HaulMode) && Time.time >= tidy.QuietUntil;
            WorkArea.AllFor(context.Colony, job, context.Villager, Areas, true);

            if (carried.Count > 0)
            {
                // Filling the bag first: only the loose is added to a pick-up's load, never a tidy.
                Loose more = picks && !mem.Tidy ? BestLoose(context) : default;
                if (more.Found) return Fetch(context, mem, more, out activity);
                next = HaulState.Delivering;
                // A tidied load already knows the chest it goes to.
                if (Destination(context, mem, out _, out _, out _)) return JobOutcomes.Running("off to put it away", out activity);
                return ChooseDestination(context, mem, carried, out activity);
            }

            Loose loose = picks ? BestLoose(context) : default;
            if (tidies && (!picks || HaulChoiceRules.TidyFirst(tidy.Turn, loose.Found && loose.Rank.AtRisk))
                && ChooseTidy(context, mem, out activity))
                return JobResult.Running;
            if (loose.Found) return Fetch(context, mem, loose, out activity);
            if (tidies && ChooseTidy(context, mem, out activity)) return JobResult.Running;

            Release(context);
            string why = Filing.OverflowFull(context.Colony) ? Filing.StoppedForOverflow : JobSays.NothingTo("haul");
            return JobOutcomes.Skipped(context.State, why, out activity);
        }

        /// <summary>A new trip for what lies loose or waits on a crafter.</summary>
        private static JobResult Fetch(JobContext context, HaulMemory mem, Loose loose, out string activity)
        {
            // A load already in the bag keeps its count of what the trip delivered.
            int delivered = mem.Delivered;
            Reset(mem);
            mem.Delivered = delivered;
            mem.From = loose.From;
            mem.Source = loose.Id;
            return JobTrip.Commit(context, mem, loose.Id, "off to fetch " + SourceName(context, mem), out activity);
        }

        /// <summary>
        /// The best of what lies loose in the job's places and what the crafters there made, by the
        /// haul's ranking: at risk first, then needed, then the better yield for the walk.
        /// </summary>
        private static Loose BestLoose(JobContext context)
        {
            JobDefinition job = context.Job;
            Settlement colony = context.Colony;
            Villager villager = context.Villager;
            Vector3 here = villager.transform.position;
            Loose best = default;

            foreach (ItemDrop drop in ItemDrop.s_instances)
            {
                if (drop == null || drop.m_itemData == null) continue;
                ZDOID id = Records.IdOf(drop);
                // A drop not yet saved to the world cannot be claimed.
                if (id.IsNone()) continue;
                Vector3 at = drop.transform.position;
                if (!WorkArea.AnyContains(Areas, at) || !Floors.Same(here.y, at.y)) continue;
                string name = Carrying.NameOf(drop.m_itemData);
                if (!Handles(job, name)) continue;
                if (Unreachable.Refuses(villager, id) || TargetClaims.IsClaimedByOther(id, villager)) continue;
                HaulCandidate rank = new HaulCandidate
                {
                    AtRisk = AtRisk(id, at),
                    Needed = Needed(colony, name),
                    Pile = drop.m_itemData.m_stack,
                    Distance = Utils.DistanceXZ(at, here),
                };
                if (best.Found && HaulChoiceRules.Compare(rank, best.Rank) >= 0) continue;
                // Asked last, as the dearest test: something the Kolony has a place for.
                if (!Filing.Placeable(colony, name, at, villager, drop.m_itemData)) continue;
                best = new Loose { Rank = rank, From = From.Ground, Id = id, Found = true };
            }

            foreach (StructureRecord record in SettlementIndex.Processing(colony))
            {
                // A station only ever fed keeps what it made.
                if (record.Settings == null || !record.Settings.InService || record.Settings.Work == StationWork.Supply) continue;
                if (!record.WorkableIn(colony)) continue;
                ZDO zdo = Records.Zdo(record.Id);
                if (zdo == null || !WorkArea.AnyContains(Areas, zdo.GetPosition())) continue;
                if (Unreachable.Refuses(villager, record.Id) || TargetClaims.IsClaimedByOther(record.Id, villager)) continue;
                StationProtocol protocol = TendJob.Mine(context, record);
                if (protocol == null || !protocol.HasOutput()) continue;
                HaulCandidate rank = new HaulCandidate
                {
                    // Output that spoils on the station is at risk the way a rotting drop is.
                    AtRisk = protocol.OutputSpoils,
                    Pile = 1,
                    Distance = Utils.DistanceXZ(zdo.GetPosition(), here),
                };
                if (best.Found && HaulChoiceRules.Compare(rank, best.Rank) >= 0) continue;
                best = new Loose { Rank = rank, From = From.Station, Id = record.Id, Found = true };
            }
            return best;
        }

        /// <summary>
        /// Whether a drop would rot before long: lain for most of a drop's life, away from a base,
        /// a player and tar. The age counts from when a hauler first saw it.
        /// </summary>
        private static bool AtRisk(ZDOID id, Vector3 at)
        {
            float now = Time.time;
            if (!FirstSeen.TryGetValue(id, out float seen))
            {
                if (FirstSeen.Count >= MostSeen) FirstSeen.Clear();
                FirstSeen[id] = seen = now;
            }
            bool insideBase = EffectArea.IsPointInsideArea(at, EffectArea.Type.PlayerBase, 0.5f) != null;
            bool playerNear = Player.GetClosestPlayer(at, PlayerNearMeters) != null;
            return HaulChoiceRules.AtRisk(now - seen, insideBase, playerNear, false);
        }

        /// <summary>Whether the Kolony's stock list still asks for more of the item.</summary>
        private static bool Needed(Settlement colony, string item)
            => KolonyStock.Limited(colony, item) && KolonyStock.Wanted(colony, item);

        /// <summary>
        /// Whether the job handles the item: never one it excludes, by name or kind; and, where it
        /// names items or kinds, only those.
        /// </summary>
        private static bool Handles(JobDefinition job, string item)
        {
            if (string.IsNullOrEmpty(item) || job.Excludes.Contains(item)) return false;
            foreach (int kind in job.ExcludesKinds)
                if (ItemCategories.IsIn(item, kind)) return false;
            if (job.Items.Count == 0 && job.Kinds.Count == 0) return true;
            if (job.Items.Contains(item)) return true;
            foreach (int kind in job.Kinds)
                if (ItemCategories.IsIn(item, kind)) return true;
            return false;
        }

        // ---------------------------------------------------------------------
        // The chests' turn
        // ---------------------------------------------------------------------

        /// <summary>
        /// A tidy trip: a stack in a chest of the job's places that belongs better in another, the
        /// best gain first; else, keeping the overflow in balance, what the chests hold above a
        /// limit, or what the overflow holds that the chests have room and limit for.
        /// </summary>
        private static bool ChooseTidy(JobContext context, HaulMemory mem, out string activity)
        {
            activity = string.Empty;
            JobDefinition job = context.Job;
            Settlement colony = context.Colony;
            Villager villager = context.Villager;
            Vector3 here = villager.transform.position;

            StructureRecord bestFrom = null;
            StructureRecord bestTo = null;
            string bestItem = string.Empty;
            int bestCount = 0, bestGain = 0, bestHolding = 0;
            bool bestGathers = false;
            Goes.Clear();
            foreach (StructureRecord chest in SettlementIndex.WhatMayBeTidied(colony))
            {
                ZDO zdo = Records.Zdo(chest.Id);
                if (zdo == null || !WorkArea.AnyContains(Areas, zdo.GetPosition())) continue;
                if (Unreachable.Refuses(villager, chest.Id) || TargetClaims.IsClaimedByOther(chest.Id, villager)) continue;
                Inventory inside = StructureInventory.Read(chest.Id);
                if (inside == null) continue;
                foreach (ItemDrop.ItemData stack in inside.GetAllItems())
                {
                    string name = Carrying.NameOf(stack);
                    if (!Handles(job, name)) continue;
                    if (!Goes.TryGetValue(name, out StructureRecord to))
                        Goes[name] = to = Selection.WhereFor(context.Colony, name, zdo.GetPosition(), villager, stack);
                    if (to == null) continue;
                    int holding = SettlementIndex.ScoreOf(chest, name, true);
                    int there = StructureInventory.Count(to.Id, name);
                    bool isSource = to.Id == chest.Id;
                    // A move toward the bigger pile gathers the item in one chest.
                    bool gathers = !isSource && there > StructureInventory.Count(chest.Id, name);
                    int toScore = SettlementIndex.ScoreOf(to, name, there > 0);
                    if (!HaulChoiceRules.TakeForTidy(holding, toScore, isSource, gathers)) continue;
                    int gain = HaulChoiceRules.TidyGain(holding, toScore, gathers);
                    if (gain <= bestGain) continue;
                    bestFrom = chest;
                    bestTo = to;
                    bestItem = name;
                    bestCount = stack.m_stack;
                    bestGain = gain;
                    bestHolding = holding;
                    bestGathers = gathers;
                }
            }
            if (bestFrom != null)
            {
                Tidy(mem, From.Chest, bestFrom.Id, bestItem, bestCount);
                mem.Destination = bestTo.Id;
                mem.HoldingScore = bestHolding;
                mem.Gathers = bestGathers;
                JobTrip.Commit(context, mem, bestFrom.Id, "off to tidy the " + bestFrom.Name, out activity);
                return true;
            }
            if (!job.HaulExcess) return false;

            // What the chests hold above a standing limit goes to the overflow.
            foreach (StockEntry entry in KolonyStock.ListFor(colony))
            {
                if (!Handles(job, entry.Item)) continue;
                int held = Stock.InChests(colony, entry.Item);
                // A count nobody here can read moves nothing.
                if (held < 0) continue;
                int over = StockRules.Excess(held, entry);
                if (over <= 0) continue;
                foreach (StructureRecord chest in SettlementIndex.WhereIsItKept(colony, entry.Item, here))
                {
                    ZDO zdo = Records.Zdo(chest.Id);
                    if (zdo == null || !WorkArea.AnyContains(Areas, zdo.GetPosition())) continue;
                    if (Unreachable.Refuses(villager, chest.Id) || TargetClaims.IsClaimedByOther(chest.Id, villager)) continue;
                    ItemDrop.ItemData stack = StructureInventory.Find(StructureInventory.Read(chest.Id), entry.Item);
                    if (stack == null || !Filing.OverflowTakes(colony, stack)) continue;
                    Tidy(mem, From.Chest, chest.Id, entry.Item, over);
                    mem.Excess = true;
                    mem.ToOverflow = true;
                    JobTrip.Commit(context, mem, chest.Id, "off to the " + chest.Name + " for the overflow", out activity);
                    return true;
                }
            }

            // What the overflow holds comes back into chests with room, up to the limit.
            ZDO hearth = Hearth(context);
            if (hearth == null) return false;
            OverflowHold hold = OverflowStore.Of(colony.State, out bool readable);
            if (!readable) return false;
            foreach (KeyValuePair<string, long> pair in hold.Counts)
            {
                if (pair.Value <= 0 || !Handles(job, pair.Key)) continue;
                int held = Stock.InChests(colony, pair.Key);
                if (held < 0) continue;
                int offered = (int)System.Math.Min(pair.Value, SettlementIndex.MaxStackOf(pair.Key));
                int room = StockRules.Room(held, KolonyStock.For(colony, pair.Key), offered);
                if (room <= 0 || Filing.Chest(colony, pair.Key, here, villager) == null) continue;
                Tidy(mem, From.Overflow, hearth.m_uid, pair.Key, room);
                // The overflow is nobody's to claim: the walk names no target.
                JobTrip.Commit(context, mem, ZDOID.None, "off to the overflow", out activity);
                return true;
            }
            return false;
        }

        /// <summary>A new tidy trip from the source, for so many of the item.</summary>
        private static void Tidy(HaulMemory mem, From from, ZDOID source, string item, int most)
        {
            Reset(mem);
            mem.Tidy = true;
            mem.From = from;
            mem.Source = source;
            mem.Item = item;
            mem.Most = most;
        }

        // ---------------------------------------------------------------------
        // Taking the load
        // ---------------------------------------------------------------------

        /// <summary>Takes what the source gives into the bag: the drop, the crafter's output, or the chest's or the overflow's stack.</summary>
        private static JobResult Collect(JobContext context, HaulMemory mem, Inventory bag, GameObject thing, out string activity)
        {
            VillagerState state = context.State;
            context.Walk.Forget();
            if (thing != null) context.Villager.FaceTowards(thing.transform.position, context.DeltaTime);
            context.Animation?.Reach();
            switch (mem.From)
            {
                case From.Ground:
                    ItemDrop drop = thing != null ? thing.GetComponent<ItemDrop>() : null;
                    string label = drop != null ? ItemCatalogue.Label(Carrying.NameOf(drop.m_itemData)) : "it";
                    switch (Carrying.TakeFromGround(drop, bag, out string picked))
                    {
                        case TakeResult.Took:
                            state.AddCargo(picked);
                            ChronicleLog.Note(context.Villager, ChronicleSection.Collected, picked, Carrying.LastMoved);
                            Took(context);
                            return JobOutcomes.Running("picked up " + label, out activity);
                        case TakeResult.Waiting:
                            return JobOutcomes.Running("reaching for " + label, out activity);
                        case TakeResult.Full:
                            ForgetSource(context, mem);
                            return JobOutcomes.Running(JobSays.BagFull, out activity);
                        default:
                            Unreachable.Refuse(context.Villager, mem.Source, Unreachable.Cause.GaveUp);
                            ForgetSource(context, mem);
                            return JobOutcomes.Running(JobSays.ItWasGone, out activity);
                    }

                case From.Station:
                    StructureRecord record = SettlementIndex.Find(context.Colony, mem.Source);
                    StationProtocol protocol = Station(context, mem.Source);
                    string station = record != null ? record.Name : "station";
                    if (protocol == null)
                    {
                        ForgetSource(context, mem);
                        return JobOutcomes.Running(JobSays.ItWasGone, out activity);
                    }
                    protocol.Into = (bag, state, context.Villager);
                    if (!protocol.TakeOutput()) return JobOutcomes.Running("waiting on the " + station, out activity);
                    Took(context);
                    return JobOutcomes.Running(protocol.LastOutput.Length > 0
                        ? "took " + ItemCatalogue.Label(protocol.LastOutput) + " off the " + station
                        : "emptying the " + station, out activity);

                case From.Chest:
                    Container chest = thing != null ? thing.GetComponentInChildren<Container>(true) : null;
                    ItemDrop.ItemData stack = chest != null ? StructureInventory.Find(chest.GetInventory(), mem.Item) : null;
                    string item = ItemCatalogue.Label(mem.Item);
                    if (stack == null)
                    {
                        ForgetSource(context, mem);
                        return JobOutcomes.Running("looking for " + item, out activity);
                    }
                    switch (Carrying.TakeFromContainer(chest, stack, bag, out string named, mem.Most))
                    {
                        case TakeResult.Took:
                            state.AddCargo(named);
                            ChronicleLog.Note(context.Villager, ChronicleSection.Taken, named, Carrying.LastMoved);
                            mem.Most -= Carrying.LastMoved;
                            Took(context);
                            return JobOutcomes.Running("took " + item, out activity);
                        case TakeResult.Waiting:
                            return JobOutcomes.Running(JobSays.OpeningTheChest, out activity);
                        case TakeResult.Full:
                            mem.Most = 0;
                            return JobOutcomes.Running(JobSays.BagFull, out activity);
                        default:
                            ForgetSource(context, mem);
                            return JobOutcomes.Running("looking for " + item, out activity);
                    }

                case From.Overflow:
                    // No more than one stack a reach.
                    int moved = OverflowStore.TakeInto(context.Colony.State, mem.Item,
                        Mathf.Min(mem.Most, SettlementIndex.MaxStackOf(mem.Item)), bag);
                    if (moved <= 0)
                    {
                        mem.Most = 0;
                        return JobOutcomes.Running(JobSays.BagFull, out activity);
                    }
                    state.AddCargo(mem.Item);
                    ChronicleLog.Note(context.Villager, ChronicleSection.Taken, mem.Item, moved);
                    mem.Most -= moved;
                    Took(context);
                    return JobOutcomes.Running("took " + ItemCatalogue.Label(mem.Item) + " from the Kolony's overflow", out activity);

                default:
                    ForgetSource(context, mem);
                    return JobOutcomes.Running(JobSays.ItWasGone, out activity);
            }
        }

        /// <summary>What taking something earns: the work clock, and the bag saved.</summary>
        private static void Took(JobContext context)
        {
            context.State.MarkProgress();
            ZNetView view = Records.View(context.Villager);
            if (view != null) VillagerInventory.Persist(context.Bag, view);
        }

        // ---------------------------------------------------------------------
        // Putting it away
        // ---------------------------------------------------------------------

        /// <summary>
        /// Where the load goes: the first carried stack some chest has a place for, and that chest,
        /// unless others have booked its last room; else the overflow, for what it takes.
        /// </summary>
        private static JobResult ChooseDestination(JobContext context, HaulMemory mem, List<ItemDrop.ItemData> carried,
                                                   out string activity)
        {
            Settlement colony = context.Colony;
            Villager villager = context.Villager;
            mem.Destination = ZDOID.None;
            mem.ToOverflow = false;
            // What lies above a limit goes to the overflow, not back into a chest.
            if (mem.Excess)
            {
                mem.ToOverflow = true;
                return JobOutcomes.Running("off to the overflow", out activity);
            }
            if (Selection.FirstDeliverable(context.Colony, carried, villager.transform.position, villager,
                    out ItemDrop.ItemData stack, out StructureRecord chest))
            {
                string kind = Bookings.KindOf(stack);
                int left = BookingRules.RoomLeft(StructureInventory.RoomFor(chest.Id, stack),
                    Bookings.ByOthers(chest.Id, kind, villager));
                if (left <= 0)
                {
                    // Its last room is somebody else's: it is passed over while their booking holds.
                    Unreachable.Refuse(villager, chest.Id, BookingRules.BookingSeconds);
                    return JobOutcomes.Running("looking for room", out activity);
                }
                mem.Destination = chest.Id;
                mem.Booked = kind;
                mem.BookedCount = Mathf.Min(stack.m_stack, left);
                Bookings.Hold(villager, chest.Id, kind, mem.BookedCount);
                return JobOutcomes.Running("off to the " + chest.Name, out activity);
            }
            foreach (ItemDrop.ItemData load in carried)
            {
                if (!Filing.OverflowTakes(colony, load)) continue;
                mem.ToOverflow = true;
                return JobOutcomes.Running("off to the overflow", out activity);
            }
            if (Filing.OverflowFull(colony)) return JobOutcomes.Skipped(context.State, Filing.StoppedForOverflow, out activity);
            return JobOutcomes.Skipped(context.State,
                "nowhere to put " + ItemCatalogue.Label(Carrying.NameOf(carried[0])), out activity);
        }

        /// <summary>Renews the room booked at the chest while the load is on its way to it.</summary>
        private static void Book(JobContext context, HaulMemory mem)
        {
            if (mem.ToOverflow || mem.Destination.IsNone() || mem.BookedCount <= 0) return;
            Bookings.Hold(context.Villager, mem.Destination, mem.Booked, mem.BookedCount);
        }

        /// <summary>Puts one carried stack the chest takes into it; with none it takes, another chest is asked for.</summary>
        private static JobResult Deposit(JobContext context, HaulMemory mem, List<ItemDrop.ItemData> carried, Inventory bag,
                                         GameObject thing, out string activity)
        {
            VillagerState state = context.State;
            context.Walk.Forget();
            StructureRecord record = SettlementIndex.Find(context.Colony, mem.Destination);
            Container chest = thing != null ? thing.GetComponentInChildren<Container>(true) : null;
            if (record == null || chest == null)
            {
                mem.Destination = ZDOID.None;
                return JobOutcomes.Running("waiting for the chest", out activity);
            }
            context.Villager.FaceTowards(thing.transform.position, context.DeltaTime);

            ItemDrop.ItemData stack = carried.Find(load => SettlementIndex.ScoreOf(record, Carrying.NameOf(load),
                StructureInventory.Count(record.Id, Carrying.NameOf(load)) > 0) > 0 && Carrying.RoomFor(chest.GetInventory(), load) > 0);
            if (stack == null)
            {
                // Nothing more of the load goes here; the next tick asks where the rest goes.
                mem.Destination = ZDOID.None;
                return JobOutcomes.Running("looking for another chest", out activity);
            }
            string name = Carrying.NameOf(stack);
            string label = ItemCatalogue.Label(name);
            bool had = StructureInventory.Count(record.Id, name) > 0;
            context.Animation?.Reach();
            switch (Carrying.Deposit(bag, stack, chest, -1))
            {
                case TakeResult.Took:
                    Carrying.Witness(state.Name, chest, name);
                    ChronicleLog.Note(context.Villager, ChronicleSection.Stored, name, Carrying.LastMoved);
                    VillagerSkills.Gain(context.Villager, Skill.Hauling, 1.0);
                    if (Spending.Held(bag, name) == 0) state.DropCargo(name);
                    Tidying.Organise(chest);
                    Took(context);
                    mem.Delivered++;
                    if (mem.Tidy) mem.MovedBetter += HaulChoiceRules.TidyGain(mem.HoldingScore, SettlementIndex.ScoreOf(record, name, had), mem.Gathers);
                    return JobOutcomes.Running("put " + label + " in the " + record.Name, out activity);
                case TakeResult.Waiting:
                    return JobOutcomes.Running(JobSays.OpeningTheChest, out activity);
                default:
                    // The chest turned the load down: it is left a while, and another is asked for.
                    Unreachable.Refuse(context.Villager, record.Id, RefusedSeconds);
                    mem.Destination = ZDOID.None;
                    return JobOutcomes.Running("that chest has no room", out activity);
            }
        }

        /// <summary>
        /// Puts one carried stack in the Kolony's overflow: what lies above a limit, or what no chest
        /// has a place for and the overflow takes.
        /// </summary>
        private static JobResult IntoOverflow(JobContext context, HaulMemory mem, List<ItemDrop.ItemData> carried, Inventory bag,
                                              out string activity)
        {
            Settlement colony = context.Colony;
            Villager villager = context.Villager;
            context.Walk.Forget();
            foreach (ItemDrop.ItemData stack in carried)
            {
                string name = Carrying.NameOf(stack);
                // Somewhere in the chests wants it after all, unless it is there to come out of them.
                if (!mem.Excess && Selection.WhereFor(context.Colony, name, villager.transform.position, villager, stack) != null) continue;
                if (!Filing.OverflowTakes(colony, stack)) continue;
                context.Animation?.Reach();
                if (!Overflow.Hold(villager, bag, stack)) continue;
                if (Spending.Held(bag, name) == 0) context.State.DropCargo(name);
                Took(context);
                mem.Delivered++;
                if (mem.Tidy) mem.MovedBetter++;
                return JobOutcomes.Running("put " + ItemCatalogue.Label(name) + " in the Kolony's overflow", out activity);
            }
            // Nothing more the overflow takes: the rest goes back to the chests.
            mem.ToOverflow = false;
            mem.Excess = false;
            if (Filing.OverflowFull(colony)) return JobOutcomes.Skipped(context.State, Filing.StoppedForOverflow, out activity);
            return JobOutcomes.Running("looking for another place", out activity);
        }

        /// <summary>
        /// The trip is over: a delivery that was no tidy earns the chests their turn, and a tidy trip
        /// that moved nothing to a better place holds tidying off a while.
        /// </summary>
        private static JobResult Complete(JobContext context, HaulMemory mem, out string activity)
        {
            TidyMemory tidy = context.Villager.Memory.Of<TidyMemory>();
            bool delivered = mem.Delivered > 0;
            if (mem.Tidy)
            {
                tidy.Turn = false;
                if (HaulChoiceRules.TidyWasted(mem.MovedBetter)) tidy.QuietUntil = Time.time + HaulChoiceRules.WastedTidyQuietSeconds;
            }
            else if (HaulChoiceRules.EarnsTidyTurn(false, delivered))
            {
                tidy.Turn = true;
            }
            string said = mem.Tidy ? "tidied the chests" : delivered ? "put it all away" : "nothing left to carry";
            Release(context);
            return JobOutcomes.Completed(context.State, said, out activity);
        }

        // ---------------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------------

        /// <summary>The crafter's protocol, while it is loaded here; null otherwise.</summary>
        private static StationProtocol Station(JobContext context, ZDOID id)
        {
            StructureRecord record = SettlementIndex.Find(context.Colony, id);
            return record != null ? TendJob.Mine(context, record) : null;
        }

        /// <summary>The hearth of this Kolony nearest the villager, where its overflow is visited.</summary>
        private static ZDO Hearth(JobContext context)
            => Kolony.NearestBase(context.Colony.State.KolonyId, context.Villager.transform.position);

        /// <summary>Lets go of the source, so the next tick chooses again or takes the load home.</summary>
        private static void ForgetSource(JobContext context, HaulMemory mem)
        {
            mem.From = From.None;
            mem.Source = ZDOID.None;
            mem.Most = 0;
            context.State.ClearTarget();
        }

        /// <summary>A fresh trip: nothing fetched, nothing delivered, nowhere to go.</summary>
        private static void Reset(HaulMemory mem)
        {
            mem.From = From.None;
            mem.Source = ZDOID.None;
            mem.Item = string.Empty;
            mem.Most = 0;
            mem.Destination = ZDOID.None;
            mem.ToOverflow = false;
            mem.Tidy = false;
            mem.Excess = false;
            mem.HoldingScore = 0;
            mem.Gathers = false;
            mem.Delivered = 0;
            mem.MovedBetter = 0;
            mem.Booked = string.Empty;
            mem.BookedCount = 0;
        }

        /// <summary>What the trip fetches from, for the words a villager shows.</summary>
        private static string SourceName(JobContext context, HaulMemory mem)
        {
            switch (mem.From)
            {
                case From.Ground:
                    GameObject thing = Records.Instance(mem.Source);
                    ItemDrop drop = thing != null ? thing.GetComponent<ItemDrop>() : null;
                    return drop != null ? ItemCatalogue.Label(Carrying.NameOf(drop.m_itemData)) : "what lies loose";
                case From.Station:
                case From.Chest:
                    StructureRecord record = SettlementIndex.Find(context.Colony, mem.Source);
                    return "the " + (record != null ? record.Name : "chest");
                case From.Overflow:
                    return ItemCatalogue.Label(mem.Item) + " from the overflow";
                default:
                    return "something to carry";
            }
        }

        /// <summary>The chest the load goes to, by its name.</summary>
        private static string DestinationName(JobContext context, HaulMemory mem)
        {
            StructureRecord record = SettlementIndex.Find(context.Colony, mem.Destination);
            return record != null ? record.Name : "chest";
        }

        /// <summary>Lets go of the source and the trip's working memory.</summary>
        private static void Release(JobContext context) => JobTrip.Release<HaulMemory>(context);
    }
}
