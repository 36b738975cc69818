/*
 * Decides, for each dish line of a cook job list, whether that dish can be cooked now, and runs
 * the cooking through CookJob. CookRules turns the gathered DishFacts into a verdict by checking
 * recipe, stock limit, kitchen and raw, in that order. CookWork.Verdict gathers those facts and
 * caches the answer per villager and line. Run and Abandon set the line's dish and its raws on the
 * context only for the call into CookJob. Upkeep turns make jobs still flagged to gather from
 * stations into explicit dish lines, and gives each dish a default stock limit through LimitOf.
 */
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Colonies.Stations;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Jobs.Lines;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs.Cook
{
    // Whether a dish can be cooked now, and what blocks it otherwise.
    internal static class CookRules
    {
        /// <summary>
        /// Stop-at count that LimitOf gives a dish which has no stock limit yet.
        /// </summary>
        internal const int DefaultLimit = 20;

        /// <summary>
        /// The first failing check wins, so a dish with raws that is already at its stock limit
        /// reports Enough even when no kitchen exists; the blocked cases carry the kitchen or raw
        /// label for display.
        /// </summary>
        internal static LineVerdict Verdict(DishFacts facts, string kitchen, string raw)
        {
            if (!facts.Cooked) return new LineVerdict(LineState.Nowhere, LineWhy.NoRecipe, null);
            if (!facts.UnderLimit) return new LineVerdict(LineState.Enough, LineWhy.None, null);
            if (!facts.Kitchen) return new LineVerdict(LineState.Blocked, LineWhy.NoKitchen, kitchen);
            if (!facts.Raw) return new LineVerdict(LineState.Blocked, LineWhy.NoRaw, raw);
            return LineVerdict.Go;
        }
    }

    // The cook's side of a job list: each line is one dish, cooked at a kitchen by CookJob.
    internal sealed class CookWork : ILineWork
    {
        // A job that still takes its dishes from what the stations cook.
        private const int FromStations = 64;

        internal static readonly CookWork Instance = new CookWork();

        public JobKind Kind => JobKind.Cook;

        public int TurnPieces(int batch) => 1;

        public string Verb => "cook";

        public bool LimitedByStock => true;

        /// <summary>
        /// Any job with the station bit set reads as still taking up station dishes, whatever lines
        /// it already has.
        /// </summary>
        public string Empty(JobDefinition job) =>
            (job.GatherFrom & FromStations) != 0 ? "taking up what the stations cooked before" : "nothing listed to cook";

        public JobResult? Before(JobContext context, out string activity)
        {
            activity = string.Empty;
            return null;
        }

        public LineVerdict Verdict(Settlement colony, JobDefinition job, JobLine line, Villager villager)
        {
            // A cached verdict skips the station and stock lookups below; a fresh verdict is
            // stored at the end.
            if (VerdictCache.TryGet(Kind, colony, job, line, villager, out LineVerdict cached)) return cached;

            List<string> raws = ProcessingOptions.RawsFor(line.Item);
            var facts = new DishFacts
            {
                Cooked = raws.Count > 0,
                UnderLimit = colony.IsValid && KolonyStock.Wanted(colony, line.Item)
            };
            // Kitchens are looked up only for a dish with a recipe; otherwise the empty list
            // leaves Kitchen false.
            List<StructureRecord> kitchens = facts.Cooked
                ? ProcessingPick.For(colony, job, line.Item)
                : new List<StructureRecord>();
            facts.Kitchen = kitchens.Count > 0;

            Inventory bag = villager != null && villager.Bag != null ? villager.Bag.GetInventory() : null;
            foreach (string raw in raws)
            {
                // Any one raw that is carried or fetchable from the colony is enough; the loop
                // does not stop early, so every raw is still checked.
                if (Spending.Held(bag, raw) > 0 || Stock.Fetchable(colony, raw) > 0) facts.Raw = true;
            }

            // Raw already loaded into a kitchen counts too.
            if (!facts.Raw)
            {
                foreach (StructureRecord kitchen in kitchens)
                {
                    GameObject go = Records.Resolve(kitchen.Id, out _);
                    // Searches inactive children too, so a station component on a disabled child
                    // still counts.
                    if (go != null && go.GetComponentInChildren<CookingStation>(true) is CookingStation station
                        && CookingStationProtocol.Holds(station, raws))
                    {
                        facts.Raw = true;
                        break;
                    }
                }
            }

            List<string> stations = ProcessingOptions.StationsFor(line.Item);
            // The labels name only the first station and the first raw, falling back to a generic
            // station name and an empty raw label.
            LineVerdict verdict = CookRules.Verdict(facts,
                stations.Count > 0 ? ProcessingPick.Label(stations[0]) : "cooking station",
                raws.Count > 0 ? ItemCatalogue.Label(raws[0]) : string.Empty);
            VerdictCache.Put(Kind, colony, job, line, villager, verdict);
            return verdict;
        }

        public JobResult Run(JobContext context, JobLine line, out string doing, out LineStep step, out LineWhy why)
        {
            step = LineStep.Cook;
            why = LineWhy.None;
            // The dish and its raws are set only for this tick and cleared in finally, so they do
            // not stay on the shared context for the next job even if Tick throws.
            context.FeedProduct = line.Item;
            context.FeedFor = ProcessingOptions.RawsFor(line.Item);
            JobResult result;
            try
            {
                result = CookJob.Tick(context, out doing);
            }
            finally
            {
                context.FeedProduct = null;
                context.FeedFor = null;
            }
            // Every skipped tick is reported as missing raw, whatever reason CookJob gave.
            if (result == JobResult.Skipped) why = LineWhy.NoRaw;
            return result;
        }

        public string Abandon(JobContext context, JobLine line)
        {
            context.FeedProduct = line.Item;
            context.FeedFor = ProcessingOptions.RawsFor(line.Item);
            try
            {
                return CookJob.Abandon(context);
            }
            finally
            {
                context.FeedProduct = null;
                context.FeedFor = null;
            }
        }

        public JobKind Effective(JobDefinition job, JobLine line) => JobKind.Cook;

        // Turns a make job that still gathers from the stations into a list of the dishes every
        // cooking station of the same colony is set to cook.
        public bool Upkeep(Colony colony, List<JobDefinition> jobs)
        {
            bool changed = false;
            foreach (JobDefinition job in jobs)
            {
                if (job == null || job.Kind != JobKind.Make || (job.GatherFrom & FromStations) == 0) continue;

                // Colonies are grouped by their KolonyId, or by their own Id when it is unset, so
                // a colony with no kolony reads only its own stations.
                ZDOID kolony = colony.State.KolonyId.IsNone() ? colony.Id : colony.State.KolonyId;
                foreach (Colony other in Colony.Instances)
                {
                    if (other == null || !other.State.IsValid) continue;
                    ZDOID otherKolony = other.State.KolonyId.IsNone() ? other.Id : other.State.KolonyId;
                    if (otherKolony != kolony) continue;

                    foreach (StructureRecord structure in other.State.GetStructures())
                    {
                        if (structure?.Settings == null || !ProcessingOptions.IsCookingStation(structure.Prefab)) continue;
                        foreach (string input in structure.Settings.Input)
                        {
                            string dish = ProcessingOptions.ProductOf(structure.Prefab, input);
                            if (string.IsNullOrEmpty(dish)) continue;
                            // Each station input yields one line of one piece; a dish set on
                            // several stations is passed to AddLine once for each of them.
                            job.AddLine(dish, 1);
                            LimitOf((Settlement)colony, dish);
                        }
                    }
                }

                // Clearing the bit means a job is converted only once; changed then tells the
                // caller that the job list was rewritten.
                job.GatherFrom &= ~FromStations;
                changed = true;
                Log.Info($"[cook] {colony.State.Name}: '{job.Name}' cooks a list now, with {job.Lines.Count} dish(es) from the stations");
            }
            return changed;
        }

        // Gives a dish the default stock limit unless it already has one.
        internal static void LimitOf(Settlement colony, string dish)
        {
            // An existing limit is left alone, and an invalid colony gets none.
            if (!colony.IsValid || KolonyStock.Limited(colony, dish)) return;
            StockEntry entry = KolonyStock.For(colony, dish);
            entry.Item = dish;
            entry.StopAt = CookRules.DefaultLimit;
            colony.State.SetStockEntry(entry);
        }
    }
}
