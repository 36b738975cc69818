using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Colonies.Stations;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Jobs.Tend
{
    // Tending the Kolony's stations: carry to a smelter, kiln, fermenter or cook what it takes,
    // feed it, take off what it made, and keep the fires burning. A line of a tend or cook job
    // narrows the feeding to what its product is made from; a pass with nothing to feed only
    // takes off what the stations made. The state the work has got to is kept on the villager's
    // record, in TendState's numbers.
    internal static class TendJob
    {
        // How close to a station or a chest a villager works.
        private const float Reach = 3f;

        /// <summary>
        /// What one tending villager remembers between ticks: the chest it fetches from, and what
        /// for. The station is the record's target.
        /// </summary>
        internal sealed class TendMemory : JobTrip.TripMemory
        {
            internal ZDOID Supply = ZDOID.None;
            internal string SupplyItem = string.Empty;
        }

        /// <summary>One protocol per station, kept while the same object stands there.</summary>
        private static readonly Dictionary<ZDOID, StationProtocol> Protocols = new Dictionary<ZDOID, StationProtocol>();

        static TendJob()
        {
            WorldScoped.OnReset(Protocols.Clear);
        }

        private static TendMemory Mem(JobContext context) => context.Villager.Memory.Of<TendMemory>();

        /// <summary>
        /// The station's settings as this tick feeds it: its own, or - on a line - with what it is
        /// fed narrowed to the line's raws (none at all on a pass that only takes things off).
        /// </summary>
        internal static StructureSettings SettingsOf(JobContext context, StructureRecord record)
        {
            StructureSettings own = record?.Settings ?? new StructureSettings();
            if (context.FeedFor == null) return own;
            return new StructureSettings
            {
                InService = own.InService,
                Work = own.Work,
                Fuel = own.Fuel,
                FuelAtNight = own.FuelAtNight,
                Input = new List<string>(context.FeedFor),
            };
        }

        /// <summary>How the station is fed and emptied, while it is loaded here; null otherwise.</summary>
        internal static StationProtocol Mine(JobContext context, StructureRecord record)
        {
            GameObject instance = record != null ? Records.Instance(record.Id) : null;
            if (instance == null) return null;
            if (Protocols.TryGetValue(record.Id, out StationProtocol kept) && kept.View != null
                && kept.View.gameObject == instance) return kept;
            if (!StationProbe.TryFind(instance, out StationProtocol protocol)) return null;
            if (Protocols.Count > 512) Protocols.Clear();
            Protocols[record.Id] = protocol;
            return protocol;
        }

        /// <summary>Where the job is tended: its places, as this villager may work them.</summary>
        internal static IEnumerable<WorkArea> Areas(JobContext context)
        {
            if (context.Colony == null || context.Job == null) return new List<WorkArea>();
            return WorkArea.AllFor((Settlement)context.Colony, context.Job, context.Villager);
        }

        /// <summary>
        /// Whether this villager may tend the station in this place: registered and worked here,
        /// standing in the place, not given up on, and not another tender's now.
        /// </summary>
        internal static bool Eligible(JobContext context, WorkArea area, StructureRecord record)
        {
            if (record == null || area == null || context.Colony == null) return false;
            if (!record.WorkableIn((Settlement)context.Colony)) return false;
            ZDO zdo = Records.Zdo(record.Id);
            if (zdo == null || !area.Contains(zdo.GetPosition())) return false;
            return !Unreachable.Refuses(context.Villager, record.Id)
                && !TargetClaims.IsClaimedByOther(record.Id, context.Villager);
        }

        internal static string Abandon(JobContext context)
            => JobTrip.Abandon<TendMemory>(context, Unreachable.Cause.GaveUp, () => Named(context.State.Target));

        internal static JobResult Tick(JobContext context, out string activity)
        {
            if (context.Villager == null || context.Colony == null || context.Bag == null)
                return JobOutcomes.Skipped(context.State, "no station to tend", out activity);
            TendMemory mem = Mem(context);
            Inventory bag = context.Bag.GetInventory();
            List<StructureRecord> stations = Stations(context);

            StructureRecord station = stations.Find(record => record.Id == context.State.Target);
            StationProtocol protocol = station != null ? Mine(context, station) : null;
            // A station chosen but not loaded here is walked to until it loads.
            if (station != null && protocol == null) return Toward(context, mem, station, out activity);

            StructureSettings settings = station != null ? SettingsOf(context, station) : null;
            string carried = protocol != null ? Carried(context, settings, bag) : null;
            StationWant want = protocol != null
                ? protocol.WhatItWants(settings, carried, item => Spending.Held(bag, item) > 0 || Supply(context, item) != null)
                : StationWant.Nothing;
            string feed = want.Any ? want.Item : carried;
            int held = string.IsNullOrEmpty(feed) ? 0 : Spending.Held(bag, feed);

            StructureRecord supply = want.Any && held < want.Amount ? SupplyFor(context, mem, want.Item) : null;
            GameObject supplyObject = supply != null ? Records.Instance(supply.Id) : null;
            GameObject stationObject = protocol != null ? protocol.View.gameObject : null;

            TendFacts facts = new TendFacts(
                supply != null,
                station != null,
                supplyObject != null && JobTrip.Within(context, mem, supplyObject.transform.position, Reach, supplyObject),
                stationObject != null && JobTrip.Within(context, mem, stationObject.transform.position, Reach, stationObject),
                held > 0,
                want.Any,
                protocol != null && Output(protocol, settings),
                protocol != null && protocol.WorkInProgress(),
                WorkBeside(context, stations, station),
                held > 0 && held < want.Amount && supply != null && bag.HaveEmptySlot());
            TendStep step = TendTransitions.Next((TendState)context.State.WorkState, facts);
            if (TendTrace.On)
            {
                TendTrace.Say(context.Villager, TendTrace.DecisionChannel, TendTrace.Decision(context.State.Name,
                    context.Cooking, (TendState)context.State.WorkState, facts, step.Action, station != null ? station.Name : string.Empty));
            }

            JobResult result;
            switch (step.Action)
            {
                case TendAction.ChooseWork:
                    result = Choose(context, mem, stations, station, carried, bag, out activity);
                    break;
                case TendAction.MoveToSupply:
                    result = ToSupply(context, mem, supply, supplyObject, out activity);
                    break;
                case TendAction.Collect:
                    result = Collect(context, mem, supplyObject, want, held, bag, out activity);
                    break;
                case TendAction.MoveToStation:
                    result = JobTrip.Approach(context, mem, stationObject.transform.position, Reach,
                        "off to the " + station.Name, station.Id, (out string blocked) =>
                        {
                            context.State.ClearTarget();
                            return JobOutcomes.Skipped(context.State, JobSays.CannotGetThere, out blocked);
                        }, out activity, stationObject);
                    break;
                case TendAction.Feed:
                    result = Feed(context, protocol, station, feed, want.AsFuel, bag, out activity);
                    break;
                case TendAction.TakeOutput:
                    result = TakeOff(context, protocol, station, bag, out activity);
                    break;
                case TendAction.Wait:
                    context.Walk.Forget();
                    context.Villager.StandingStillOnPurpose();
                    context.Villager.FaceTowards(stationObject.transform.position, context.DeltaTime);
                    result = JobOutcomes.Running("watching the " + station.Name, out activity);
                    break;
                case TendAction.Complete:
                    context.State.ClearTarget();
                    result = JobOutcomes.Completed(context.State, "tended the " + (station != null ? station.Name : "station"), out activity);
                    break;
                default:
                    result = JobOutcomes.Skipped(context.State, JobSays.NothingTo("tend"), out activity);
                    break;
            }
            return JobOutcomes.Record(context.State, (int)step.Next, result);
        }

        /// <summary>
        /// The stations this tick may tend, in the job's places: the fires on a fires pass, the
        /// kitchens for a cook, and otherwise the stations that make the line's product - or every
        /// station, on a pass with no product.
        /// </summary>
        private static List<StructureRecord> Stations(JobContext context)
        {
            List<StructureRecord> found = new List<StructureRecord>();
            Settlement colony = (Settlement)context.Colony;
            if (!colony.IsValid || context.Job == null) return found;
            IReadOnlyList<StructureRecord> candidates = !context.FiresOnly && !string.IsNullOrEmpty(context.FeedProduct)
                ? ProcessingPick.For(colony, context.Job, context.FeedProduct)
                : SettlementIndex.Processing(colony);
            foreach (WorkArea area in Areas(context))
            {
                foreach (StructureRecord record in candidates)
                {
                    if (found.Contains(record) || !Wanted(context, record) || !Eligible(context, area, record)) continue;
                    found.Add(record);
                }
            }
            return found;
        }

        /// <summary>Whether a station is one this tick tends at all.</summary>
        private static bool Wanted(JobContext context, StructureRecord record)
        {
            if (record.Settings == null || !record.Settings.InService) return false;
            bool fire = ProcessingOptions.IsFire(record.Prefab);
            if (context.FiresOnly) return fire;
            if (fire) return false;
            return ProcessingOptions.IsCookingStation(record.Prefab) == context.Cooking;
        }

        /// <summary>Output counts where the station is emptied: a station only ever fed keeps what it made.</summary>
        private static bool Output(StationProtocol protocol, StructureSettings settings)
            => settings.Work != StationWork.Supply && protocol.HasOutput();

        /// <summary>What of the station's feed the villager already carries, as cargo; null for none.</summary>
        private static string Carried(JobContext context, StructureSettings settings, Inventory bag)
        {
            foreach (ItemDrop.ItemData stack in Carrying.Cargo(bag, context.State.Cargo))
            {
                string name = Carrying.NameOf(stack);
                if (settings.Input.Contains(name) || settings.Fuel.Contains(name)) return name;
            }
            return null;
        }

        /// <summary>The nearest chest this villager can take the item from; null for none.</summary>
        private static StructureRecord Supply(JobContext context, string item)
        {
            if (string.IsNullOrEmpty(item)) return null;
            Vector3 from = context.Villager.transform.position;
            foreach (StructureRecord chest in SettlementIndex.WhereIsItKept((Settlement)context.Colony, item, from))
            {
                if (Unreachable.Refuses(context.Villager, chest.Id)) continue;
                if (KolonyStock.MayTake((Settlement)context.Colony, item)) return chest;
            }
            return null;
        }

        /// <summary>The chest already being fetched from while it still holds the item, or a new one.</summary>
        private static StructureRecord SupplyFor(JobContext context, TendMemory mem, string item)
        {
            if (!mem.Supply.IsNone() && mem.SupplyItem == item && !Unreachable.Refuses(context.Villager, mem.Supply)
                && StructureInventory.Count(mem.Supply, item) != 0)
            {
                StructureRecord kept = SettlementIndex.Find((Settlement)context.Colony, mem.Supply);
                if (kept != null) return kept;
            }
            StructureRecord chest = Supply(context, item);
            mem.Supply = chest != null ? chest.Id : ZDOID.None;
            mem.SupplyItem = item;
            return chest;
        }

        /// <summary>
        /// Whether another station in reach wants work while this one cooks on its own, so the
        /// villager need not stand and watch it.
        /// </summary>
        private static bool WorkBeside(JobContext context, List<StructureRecord> stations, StructureRecord current)
        {
            foreach (StructureRecord record in stations)
            {
                if (record == current) continue;
                StationProtocol other = Mine(context, record);
                if (other == null) continue;
                StructureSettings settings = SettingsOf(context, record);
                if (Output(other, settings) || other.WhatItWants(settings, null, item => Supply(context, item) != null).Any)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Picks another station to go to than the one at hand: one that takes what is carried,
        /// else one with something to take off, else one that wants what can be had. Says why
        /// when there is none.
        /// </summary>
        private static JobResult Choose(JobContext context, TendMemory mem, List<StructureRecord> stations,
                                        StructureRecord current, string carried, Inventory bag, out string activity)
        {
            if (stations.Count == 0)
                return JobOutcomes.Skipped(context.State, "no station here to tend", out activity);
            StructureRecord chosen = null;
            string lacking = null;
            // The station at hand is asked only what it lacks; the pick is among the others.
            if (current != null && string.IsNullOrEmpty(carried))
            {
                StationProtocol here = Mine(context, current);
                StationWant want = here != null ? here.WhatItWants(SettingsOf(context, current), null) : StationWant.Nothing;
                if (want.Any) lacking = want.Item;
            }
            foreach (StructureRecord record in stations)
            {
                if (record == current) continue;
                StationProtocol protocol = Mine(context, record);
                if (protocol == null) continue;
                StructureSettings settings = SettingsOf(context, record);
                if (!string.IsNullOrEmpty(carried))
                {
                    if (protocol.WhatItWants(settings, carried).Any) { chosen = record; break; }
                    continue;
                }
                if (Output(protocol, settings)) { chosen = record; break; }
            }
            if (chosen == null && string.IsNullOrEmpty(carried))
            {
                foreach (StructureRecord record in stations)
                {
                    if (record == current) continue;
                    StationProtocol protocol = Mine(context, record);
                    if (protocol == null) continue;
                    StationWant want = protocol.WhatItWants(SettingsOf(context, record), null);
                    if (!want.Any) continue;
                    if (Spending.Held(bag, want.Item) > 0 || Supply(context, want.Item) != null) { chosen = record; break; }
                    if (lacking == null) lacking = want.Item;
                }
            }
            if (chosen == null)
            {
                context.State.ClearTarget();
                string why = !string.IsNullOrEmpty(carried) ? "nothing here takes " + ItemCatalogue.Label(carried)
                    : lacking != null ? "no " + ItemCatalogue.Label(lacking) + " in any chest"
                    : JobSays.NothingTo("tend");
                return JobOutcomes.Skipped(context.State, why, out activity);
            }
            mem.Supply = ZDOID.None;
            return JobTrip.Commit(context, mem, chosen.Id, "off to the " + chosen.Name, out activity);
        }

        /// <summary>Walks to a station that is not loaded here yet, by where its record stands.</summary>
        private static JobResult Toward(JobContext context, TendMemory mem, StructureRecord station, out string activity)
        {
            ZDO zdo = Records.Zdo(station.Id);
            if (zdo == null)
            {
                context.State.ClearTarget();
                return JobOutcomes.Skipped(context.State, JobSays.ItWasGone, out activity);
            }
            return JobTrip.Approach(context, mem, zdo.GetPosition(), Reach, "off to the " + station.Name, null, out activity);
        }

        private static JobResult ToSupply(JobContext context, TendMemory mem, StructureRecord supply, GameObject chest,
                                          out string activity)
        {
            string label = ItemCatalogue.Label(mem.SupplyItem);
            ZDO record = chest == null ? Records.Zdo(supply.Id) : null;
            if (chest == null && record == null)
            {
                mem.Supply = ZDOID.None;
                return JobOutcomes.Running("looking for " + label, out activity);
            }
            Vector3 at = chest != null ? chest.transform.position : record.GetPosition();
            return JobTrip.Approach(context, mem, at, Reach, "fetching " + label, supply.Id, (out string blocked) =>
            {
                // The chest is given up on; the next tick looks for another.
                mem.Supply = ZDOID.None;
                return JobOutcomes.Running(JobSays.CannotGetThere, out blocked);
            }, out activity, chest);
        }

        /// <summary>Takes from the chest what the station wants, as much as it takes.</summary>
        private static JobResult Collect(JobContext context, TendMemory mem, GameObject chestObject, StationWant want,
                                         int held, Inventory bag, out string activity)
        {
            string label = ItemCatalogue.Label(want.Item);
            Container chest = chestObject != null ? chestObject.GetComponentInChildren<Container>(true) : null;
            ItemDrop.ItemData stack = chest != null ? StructureInventory.Find(chest.GetInventory(), want.Item) : null;
            if (stack == null)
            {
                mem.Supply = ZDOID.None;
                return JobOutcomes.Running("looking for " + label, out activity);
            }
            context.Walk.Forget();
            context.Animation?.Reach();
            switch (Carrying.TakeFromContainer(chest, stack, bag, out string named, Mathf.Max(1, want.Amount - held)))
            {
                case TakeResult.Took:
                    // Carried for the station: what is left over goes back with the cargo.
                    context.State.AddCargo(named);
                    ChronicleLog.Note(context.Villager, ChronicleSection.Taken, named, Carrying.LastMoved);
                    ZNetView view = Records.View(context.Villager);
                    if (view != null) VillagerInventory.Persist(context.Bag, view);
                    return JobOutcomes.Running("took " + label, out activity);
                case TakeResult.Waiting:
                    return JobOutcomes.Running(JobSays.OpeningTheChest, out activity);
                case TakeResult.Full:
                    return JobOutcomes.Skipped(context.State, JobSays.BagFull, out activity);
                default:
                    mem.Supply = ZDOID.None;
                    return JobOutcomes.Running("looking for " + label, out activity);
            }
        }

        /// <summary>Puts one of what the station wants into it.</summary>
        private static JobResult Feed(JobContext context, StationProtocol protocol, StructureRecord station, string item,
                                      bool asFuel, Inventory bag, out string activity)
        {
            string label = ItemCatalogue.Label(item);
            context.Walk.Forget();
            context.Villager.FaceTowards(protocol.View.transform.position, context.DeltaTime);
            context.Animation?.Reach();
            switch (protocol.Give(bag, StructureInventory.Find(bag, item), asFuel))
            {
                case FeedResult.Fed:
                case FeedResult.Swallowed:
                    ChronicleLog.Note(context.Villager, ChronicleSection.Used, item, 1);
                    VillagerSkills.Gain(context.Villager, context.Cooking ? Skill.Cooking : Skill.Crafting, 0.5);
                    context.State.MarkProgress();
                    if (Spending.Held(bag, item) == 0) context.State.DropCargo(item);
                    ZNetView view = Records.View(context.Villager);
                    if (view != null) VillagerInventory.Persist(context.Bag, view);
                    return JobOutcomes.Running("feeding " + label + " to the " + station.Name, out activity);
                case FeedResult.Waiting:
                    return JobOutcomes.Running("waiting for the " + station.Name, out activity);
                case FeedResult.Full:
                    return JobOutcomes.Running("the " + station.Name + " is full", out activity);
                default:
                    context.State.ClearTarget();
                    return JobOutcomes.Skipped(context.State, "the " + station.Name + " does not take " + label, out activity);
            }
        }

        /// <summary>Takes what the station made, into the bag.</summary>
        private static JobResult TakeOff(JobContext context, StationProtocol protocol, StructureRecord station,
                                         Inventory bag, out string activity)
        {
            context.Walk.Forget();
            context.Villager.FaceTowards(protocol.View.transform.position, context.DeltaTime);
            context.Animation?.Reach();
            protocol.Into = (bag, context.State, context.Villager);
            if (!protocol.TakeOutput()) return JobOutcomes.Running("waiting on the " + station.Name, out activity);
            context.State.MarkProgress();
            ZNetView view = Records.View(context.Villager);
            if (view != null) VillagerInventory.Persist(context.Bag, view);
            return JobOutcomes.Running(protocol.LastOutput.Length > 0
                ? "took " + ItemCatalogue.Label(protocol.LastOutput) + " off the " + station.Name
                : "emptying the " + station.Name, out activity);
        }

        /// <summary>A target by its prefab, while it is loaded; "the station" otherwise.</summary>
        private static string Named(ZDOID target)
        {
            GameObject thing = Records.Instance(target);
            return thing != null ? ProcessingPick.Label(Utils.GetPrefabName(thing)) : "the station";
        }
    }
}
