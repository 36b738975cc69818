/*
 * Runs the tend job for one villager: judging whether a product line can be tended, driving the
 * shared TendJob tick for a line, and slipping two side passes in ahead of the line work. Before
 * runs first and may take the tick over for a collect-back pass, which ticks TendJob with nothing
 * to feed, or a fire pass, which ticks it with FiresOnly set. FireMemory on the villager keeps the
 * two passes apart and times each out. Run and Abandon point the shared JobContext at one line's
 * product and raws, then clear it. Upkeep turns a job still flagged Carried into a product list
 * and fire mode taken from the built stations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Jobs.Lines;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs.Tend
{
    /// <summary>Tending - feeding a cook what it cooks, taking what it made, lighting a fire when at least one fire wants wood.</summary>
    /// <remarks>
    /// FireMemory is what the run holds that the Verdict does not, kept on the villager.
    /// </remarks>
    internal sealed class TendWork : ILineWork
    {
        /// <summary>How often the villager looks whether the fires want wood.</summary>
        private const float FireLookSeconds = 15f;

        /// <summary>How long one pass may run before it is dropped.</summary>
        private const float PassSeconds = 90f;

        /// <summary>How often the villager looks for what the stations were fed before.</summary>
        private const float CollectLookSeconds = 15f;

        /// <summary>The job flag for taking up what the stations were fed before.</summary>
        private const int Carried = 128;

        /// <summary>
        /// One shared instance; it keeps no per-villager fields, since that state lives in
        /// FireMemory and the JobContext.
        /// </summary>
        internal static readonly TendWork Instance = new TendWork();

        /// <summary>
        /// Maps each product to its distinct raw items. Raws fills it and empties it whenever the
        /// scene instance changes.
        /// </summary>
        private static readonly Dictionary<string, List<string>> RawsKnown = new Dictionary<string, List<string>>();

        /// <summary>
        /// The scene instance RawsKnown was filled under, compared by reference in Raws.
        /// </summary>
        private static ZNetScene _rawsOf;

        #region Fires

        public JobKind Kind => JobKind.Tend;
        public int TurnPieces(int batch) => 1;
        public string Verb => "tend";

        public bool LimitedByStock => true;

        /// <summary>
        /// Per-villager state for Before's two side passes. Collecting is only set while OnFires is
        /// false, and it is always false by the time OnFires is set, so the passes never overlap
        /// and can share PassSince.
        /// </summary>
        internal sealed class FireMemory
        {
            internal bool OnFires;
            /// <summary>
            /// Earliest Time.time for the next fire look; it is pushed 15 s ahead on every look,
            /// whether or not fires were wanted.
            /// </summary>
            internal float NextLook;
            internal bool Collecting;
            /// <summary>
            /// Earliest time for the next collect-back, set 15 s after a pass starts, so a settled
            /// villager starts one at most every 15 s.
            /// </summary>
            internal float NextCollect;
            /// <summary>
            /// Time.time when the current pass began; a pass older than PassSeconds (90 s) is
            /// dropped.
            /// </summary>
            internal float PassSince;
        }

        /// <summary>What the job says when there is nothing to do.</summary>
        public string Empty(JobDefinition job) =>
            (job.GatherFrom & Carried) != 0 ? "taking up what the stations were fed before"
            : job.KeepFires != FireMode.Off ? "no fire wants wood now, and nothing listed to make"
            : "nothing listed to make";

        /// <summary>
        /// Returns null to leave the tick to the line work, Running while a side pass is under way,
        /// or Completed when a pass finished. A pass that ends any other way calls ResetJob and
        /// hands the tick back with null.
        /// </summary>
        public JobResult? Before(JobContext context, out string activity)
        {
            activity = string.Empty;
            JobDefinition job = context.Job;
            FireMemory memory = context.Villager.Memory.Of<FireMemory>();

            if (!memory.OnFires)
            {
                // Settled means no target and no cargo, so a pass never starts partway through a
                // fetch or a delivery.
                bool settled = context.State.Target.IsNone()
                               && string.IsNullOrEmpty(context.State.Cargo);
                if (!memory.Collecting && settled
                    && Time.time >= memory.NextCollect)
                {
                    memory.NextCollect = Time.time + CollectLookSeconds;
                    memory.Collecting = true;
                    memory.PassSince = Time.time;
                    context.State.ResetJob();
                }
                if (memory.Collecting && Time.time - memory.PassSince > PassSeconds)
                {
                    // The collect-back did not finish within its pass, so it stops here.
                    memory.Collecting = false;
                    context.State.ResetJob();
                }

                if (memory.Collecting)
                {
                    // Both, so nothing an earlier line left here is fed.
                    context.FeedProduct = null;
                    context.FeedFor = new List<string>();
                    JobResult collect;
                    try
                    {
                        collect = TendJob.Tick(context, out activity);
                    }
                    finally
                    {
                        // FeedProduct was already set to null; only the empty FeedFor list needs
                        // clearing so it does not outlive the pass.
                        context.FeedFor = null;
                    }

                    if (collect == JobResult.Running)
                    {
                        return JobResult.Running;
                    }
                    // A Skipped or other unfinished result does not end the tick; it falls through
                    // to the fire check below.
                    memory.Collecting = false;
                    context.State.ResetJob();
                    if (collect == JobResult.Completed)
                    {
                        return collect;
                    }
                }
            }

            // Fires are looked at only between jobs, with the same settled test as the
            // collect-back, and at most once per FireLookSeconds.
            if (!memory.OnFires && context.State.Target.IsNone()
                && string.IsNullOrEmpty(context.State.Cargo)
                && job.KeepFires != FireMode.Off && Time.time >= memory.NextLook)
            {
                memory.NextLook = Time.time + FireLookSeconds;
                // With no EnvMan instance the hour counts as night, so an AfterDark job still
                // lights its fires. Example: KeepFires AfterDark in daytime gives false, null is
                // returned, and the next look comes 15 s later.
                if (!TendRules.FiresWanted(job.KeepFires,
                    EnvMan.instance == null || EnvMan.IsNight()))
                {
                    return null;
                }
                memory.OnFires = true;
                memory.PassSince = Time.time;
                context.State.ResetJob();
            }

            // A fire pass that has run past 90 s is given up and the tick handed back.
            if (memory.OnFires && Time.time - memory.PassSince > PassSeconds)
            {
                memory.OnFires = false;
                context.State.ResetJob();
                return null;
            }

            if (memory.OnFires)
            {
                // FiresOnly narrows TendJob to fires for this one tick. The finally clears it even
                // if Tick throws, so Run and the collect-back never see it set.
                context.FiresOnly = true;
                JobResult fires;
                try
                {
                    fires = TendJob.Tick(context, out activity);
                }
                finally
                {
                    context.FiresOnly = false;
                }
                if (fires == JobResult.Running)
                {
                    activity = "keeping the fires lit - " + activity;
                    return JobResult.Running;
                }
                memory.OnFires = false;
                context.State.ResetJob();
                // Only Completed is passed on; any other ending hands the tick back with null.
                return fires == JobResult.Completed ? fires : null;
            }

            return null;
        }

        /// <summary>
        /// Answers from VerdictCache when it can. Otherwise it builds facts in order. Made means
        /// the product has raws or is collected-only. Station means a non-cooking working station
        /// exists. Raw means the product is collected-only or any raw is held or fetchable. Fuel
        /// means some station burns nothing or has its fuel spare.
        /// </summary>
        public LineVerdict Verdict(Settlement colony, JobDefinition job, JobLine line, Villager villager)
        {
            if (VerdictCache.TryGet(Kind, colony, job, line, villager, out LineVerdict cached))
            {
                return cached;
            }
            List<string> raws = Raws(line.Item);
            bool collected = CollectedOnly(line.Item);
            ProductFacts facts = new ProductFacts
            {
                Made = raws.Count > 0 || collected,
                MadeInCook = ProcessingOptions.IsDish(line.Item),
                UnderLimit = colony.IsValid
                    && (!KolonyStock.Limited(colony, line.Item) || KolonyStock.Wanted(colony, line.Item)),
            };

            // Stations are only looked up for a made product; an unmade one gets an empty list
            // here.
            List<StructureRecord> stations = facts.Made ? Stations(colony, job, line.Item) : new List<StructureRecord>();
            facts.Station = stations.Count > 0;

            Inventory? bag = villager != null && villager.Bag != null ? villager.Bag.GetInventory() : null;

            // Any one raw held or recoverable is enough.
            facts.Raw = collected;
            foreach (string item in raws)
            {
                if (Spare(colony, bag, item))
                {
                    facts.Raw = true;
                }
            }

            string missing = string.Empty;
            // With no stations, Fuel counts as met, so the verdict blames the station and not the
            // fuel.
            facts.Fuel = stations.Count == 0;
            foreach (StructureRecord station in stations)
            {
                string fuel = ProcessingOptions.Fuel(station.Prefab);
                if (fuel.Length == 0 || Spare(colony, bag, fuel))
                {
                    facts.Fuel = true;
                }
                else if (missing.Length == 0)
                {
                    // When no station has its fuel, missing names the fuel of the first station
                    // listed, since only the first unmet fuel is kept.
                    missing = fuel;
                }
            }

            // The station named is the first one keyed by the product itself.
            List<string> keyed = ProcessingOptions.StationsFor(line.Item);
            string station2 = keyed.Count > 0 ? ProcessingPick.Label(keyed[0]) : "station";

            // The raw label is empty only when there are no raws. The verdict can then never be
            // NoRaw: the product is either collected-only, so Raw is true, or not made at all.
            LineVerdict verdict = TendRules.Verdict(facts, station2,
                raws.Count > 0 ? ItemCatalogue.Label(raws[0]) : string.Empty,
                ItemCatalogue.Label(missing));
            VerdictCache.Put(Kind, colony, job, line, villager, verdict);
            return verdict;
        }

        /// <summary>
        /// Which raw items make this cooked product, kept per scene once the products are known.
        /// </summary>
        internal static List<string> Raws(string product)
        {
            // The cast makes this a plain reference comparison, so any new scene instance, or
            // none, empties the cache before it is read.
            if ((object)_rawsOf != ZNetScene.instance)
            {
                _rawsOf = ZNetScene.instance;
                RawsKnown.Clear();
            }
            if (product != null && RawsKnown.TryGetValue(product, out List<string> known))
            {
                return known;
            }

            List<string> raws = RawsOf(product);
            // A result is cached only once a scene exists and the product catalogue is filled, so
            // a lookup made before loading does not pin an empty list.
            if (ZNetScene.instance != null && product != null && ProcessingOptions.AllProducts().Count > 0)
            {
                RawsKnown[product] = raws;
            }
            return raws;
        }

        private static List<string> RawsOf(string product)
        {
            // Keeps the first appearance of each raw in catalogue order. Example: two dishes
            // turning the same raw into this product give one entry.
            List<string> raws = new List<string>();
            foreach (ProcessingOptions.Dish dish in ProcessingOptions.AllProducts())
            {
                if (dish.Cooked == product && !string.IsNullOrEmpty(dish.Raw) && !raws.Contains(dish.Raw))
                {
                    raws.Add(dish.Raw);
                }
            }
            return raws;
        }

        /// <summary>Foraged and collected items name no raw of their own, so what tells them from a product that can be cooked is that nothing cooks into them.</summary>
        internal static bool CollectedOnly(string product)
        {
            // Example: if no dish cooks into the product, the result is false. If two dishes with
            // an empty Raw do, it is true. If any dish has a raw, it returns false at once.
            bool seen = false;
            foreach (ProcessingOptions.Dish dish in ProcessingOptions.AllProducts())
            {
                if (dish.Cooked != product)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(dish.Raw))
                {
                    return false;
                }
                seen = true;
            }
            return seen;
        }

        /// <summary>
        /// The working stations for a product, with the cooking stations taken out.
        /// </summary>
        private static List<StructureRecord> Stations(Settlement colony, JobDefinition job, string product)
        {
            // Cooking stations are dropped, so Verdict's station and fuel checks only see the
            // other working stations.
            List<StructureRecord> stations = ProcessingPick.For(colony, job, product);
            stations.RemoveAll(record => ProcessingOptions.IsCookingStation(record.Prefab));
            return stations;
        }

        /// <summary>Held or recoverable.</summary>
        private static bool Spare(Settlement colony, Inventory? bag, string item) =>
            Spending.Held(bag, item) > 0
            || (colony.IsValid && Jalnolor.Colonies.Stock.Fetchable(colony, item) > 0);

        public JobResult Run(JobContext context, JobLine line, out string doing,
            out LineStep step, out LineWhy why)
        {
            step = LineStep.Tend;
            why = LineWhy.None;
            // Points the shared context at this line's product and raws for the tick. The finally
            // clears both, so Before's passes and the next line start unset.
            context.FeedProduct = line.Item;
            context.FeedFor = Raws(line.Item);
            try
            {
                JobResult result = TendJob.Tick(context, out doing);
                if (result == JobResult.Skipped)
                {
                    // A Skipped tick is blamed on a missing source for collected-only products and
                    // on missing raws otherwise.
                    why = CollectedOnly(line.Item) ? LineWhy.NoSource : LineWhy.NoRaw;
                }
                return result;
            }
            finally
            {
                context.FeedProduct = null;
                context.FeedFor = null;
            }
        }

        public string Abandon(JobContext context, JobLine line)
        {
            // Set up as in Run, so TendJob.Abandon sees which product and raws the line was using.
            context.FeedProduct = line.Item;
            context.FeedFor = Raws(line.Item);
            try
            {
                return TendJob.Abandon(context);
            }
            finally
            {
                context.FeedProduct = null;
                context.FeedFor = null;
            }
        }

        public JobKind Effective(JobDefinition job, JobLine line) => JobKind.Tend;

        /// <summary>
        /// The colony's fires and stations derive a tend job's lines from what is built,
        /// across every colony that shares the same root id.
        /// </summary>
        public bool Upkeep(Jalnolor.Colonies.Colony colony, List<JobDefinition> jobs)
        {
            // Returns whether any job changed. Only tend jobs still carrying the Carried flag are
            // converted, and the flag is then cleared, so each job is converted once.
            bool writeback = false;
            foreach (JobDefinition job in jobs)
            {
                if (job == null || job.Kind != JobKind.Tend || (job.GatherFrom & Carried) == 0)
                {
                    continue;
                }

                int fires = 0;
                int atNight = 0;
                // A colony's family is its KolonyId, or its own Id when none is set. Structures of
                // every valid colony in that family are counted.
                ZDOID family = colony.State.KolonyId.IsNone() ? colony.Id : colony.State.KolonyId;
                foreach (Jalnolor.Colonies.Colony owner in Jalnolor.Colonies.Colony.Instances)
                {
                    if (owner == null || !owner.State.IsValid)
                    {
                        continue;
                    }
                    ZDOID ownerFamily = owner.State.KolonyId.IsNone() ? owner.Id : owner.State.KolonyId;
                    if (ownerFamily != family)
                    {
                        continue;
                    }
                    foreach (StructureRecord structure in owner.State.GetStructures())
                    {
                    if (structure?.Settings == null)
                    {
                        continue;
                    }
                    // Cooking stations add neither fires nor lines.
                    if (ProcessingOptions.IsCookingStation(structure.Prefab))
                    {
                        continue;
                    }
                    if (ProcessingOptions.IsFire(structure.Prefab))
                    {
                        // Only fires with some fuel set are counted, and those with FuelAtNight
                        // also count toward atNight.
                        if (structure.Settings.Fuel.Count == 0)
                        {
                            continue;
                        }
                        fires++;
                        if (structure.Settings.FuelAtNight)
                        {
                            atNight++;
                        }
                        continue;
                    }
                    // Stations set to collect add no lines. Every other station adds one line per
                    // input that maps to a product.
                    if (structure.Settings.Work == StationWork.Collect)
                    {
                        continue;
                    }
                    foreach (string fuel in structure.Settings.Input)
                    {
                        string product = ProcessingOptions.ProductOf(structure.Prefab, fuel);
                        if (string.IsNullOrEmpty(product))
                        {
                            continue;
                        }
                        // Each product is added with 1. LimitOf then gives it the default ceiling
                        // on this colony, not the owning one, when it has no bound yet.
                        job.AddLine(product, 1);
                        LimitOf((Settlement)colony, product);
                    }
                    }
                }

                // Example: 3 fuelled fires, 2 of them night-only, gives 4 >= 3, so AfterDark. With
                // no fuelled fire, KeepFires becomes Off.
                job.KeepFires = TendRules.FiresFrom(fires, atNight);
                // Clearing the flag stops this job being converted again and changes what Empty
                // reports.
                job.GatherFrom &= ~Carried;
                writeback = true;

                Log.Info($"[tend] {colony.State.Name}: '{job.Name}' tends a list now, with {job.Lines.Count} product(s) from the stations; fires {job.KeepFires}");
            }
            return writeback;
        }

        /// <summary>A product with no chosen bound takes the default ceiling.</summary>
        internal static void LimitOf(Settlement colony, string product)
        {
            // An existing bound is left alone; only an unlimited product on a valid colony gets
            // StopAt 50 written.
            if (colony.IsValid && !KolonyStock.Limited(colony, product))
            {
                var cap = KolonyStock.For(colony, product);
                cap.Item = product;
                cap.StopAt = TendRules.DefaultLimit;
                colony.State.SetStockEntry(cap);
            }
        }

        #endregion
    }
}
