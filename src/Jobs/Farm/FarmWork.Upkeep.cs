using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Resources;

namespace Jalnolor.Jobs.Farm
{
    internal sealed partial class FarmWork
    {
        /// <summary>The stock limit a newly grown crop starts with.</summary>
        internal const int DefaultLimit = 50;

        /// <summary>How many plantings' worth of seed a fetch draws and the stock keeps
        /// back.</summary>
        internal const int SeedTrip = 10;

        /// <summary>Turn farm jobs that still take up what the fields grew into crop lists:
        /// a line for each crop the settlement's fields sow, with its limit and seed hold, and
        /// ground breaking wherever a field allows cultivating. Returns whether any job
        /// changed.</summary>
        public bool Upkeep(global::Jalnolor.Colonies.Colony colony, System.Collections.Generic.List<JobDefinition> jobs)
        {
            bool added = false;
            foreach (JobDefinition job in jobs)
            {
                // Bit 32 marks a job that still takes up what the fields grew. It is cleared
                // below, so each job converts only once.
                if (job == null || job.Kind != JobKind.Farm || (job.GatherFrom & 32) == 0) continue;

                // The job may break ground where any field of this settlement allows it.
                bool breaks = false;
                // Settlements group under their kolony id, falling back to their own id. Fields
                // from every settlement in the same group feed this job.
                ZDOID kolony = colony.State.KolonyId.IsNone() ? colony.Id : colony.State.KolonyId;
                foreach (Colony planting in global::Jalnolor.Colonies.Colony.Instances)
                {
                    if (planting == null || !planting.State.IsValid) continue;
                    ZDOID planted = planting.State.KolonyId.IsNone() ? planting.Id : planting.State.KolonyId;
                    if (planted != kolony) continue;
                    foreach (StructureRecord structure in planting.State.GetStructures())
                    {
                        if ((structure.Capabilities & StructureCapability.Field) == 0
                            || structure.Settings == null) continue;
                        // A single field that allows cultivating lets the whole job break ground.
                        breaks |= structure.Settings.MayCultivate;
                        foreach (FieldOrder order in structure.Settings.Sowing)
                        {
                            Plantable plantable = order != null ? Planting.Named(order.Plant) : null;
                            if (plantable == null || plantable.Yields.Count == 0) continue;
                            // Only the first yield of each sown plant becomes a line.
                            job.AddLine(plantable.Yields[0], 1);
                            Added(colony, plantable.Yields[0], (item, change) =>
                            {
                                StockEntry entry = change(KolonyStock.For(colony, item));
                                entry.Item = item;
                                colony.State.SetStockEntry(entry);
                            });
                        }
                    }
                }
                // This overwrites any earlier BreakGround setting with what the fields allow.
                job.BreakGround = breaks;
                job.GatherFrom &= ~32;
                added = true;
                Log.Info($"[farm] {colony.State.Name}: '{job.Name}' grows a list now, with {job.Lines.Count} crop(s) from the fields");
            }
            return added;
        }

        /// <summary>Give a newly grown crop its default limit, and its seed a hold of a trip's
        /// worth, through the caller's own setter.</summary>
        internal static void Added(global::Jalnolor.Colonies.Settlement colony, string item, System.Action<string, System.Func<StockEntry, StockEntry>> set)
        {
            set(item, entry => { if (!entry.Limited) entry.StopAt = DefaultLimit; return entry; });
            // Passing no villager means only stock decides which plant, and so which seed, is
            // chosen.
            Plantable plantable = PlantFor(colony, item, null, out _);
            // No seed hold is set when the plant needs no seed, or when the seed is the crop
            // itself, since that crop already has its limit.
            if (plantable is not { } chosen || string.IsNullOrEmpty(chosen.Seed) || chosen.Seed == item) return;
            set(chosen.Seed, entry => { if (entry.KeepBack < SeedTrip) entry.KeepBack = SeedTrip; return entry; });
        }
    }
}
