using System;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Resources;
using UnityEngine;

namespace Jalnolor.Jobs.Farm
{
    /// <summary>
    /// Which of the colony's sowing/harvest areas a farmer may work for a job. A field qualifies if it is
    /// in service and set to sow or reap. Its centre must lie in a square the job may work in and inside
    /// the colony's reach. This farmer must not have found it out of reach.
    /// </summary>
    internal static class FieldPick
    {
        /// <summary>
        /// The colony's usable sowing/harvest areas for the job, put in turn order. With no villager,
        /// every square the job may work in is allowed.
        /// </summary>
        internal static List<WorkAreaRecord> Fields(Settlement colony, JobDefinition job, Villagers.Villager villager)
        {
            var picked = new List<WorkAreaRecord>();
            // An invalid colony or a missing job yields an empty list rather than an error.
            if (!colony.IsValid || job == null) return picked;
            // A villager narrows the squares to what that villager may work; without one, the
            // job's squares for the whole colony apply.
            var allowed = villager != null ? WorkArea.AllFor(colony, job, villager) : All(colony, job);
            foreach (var field in WorkAreas.Fields(colony.State))
            {
                // A field set neither to sow nor to reap gives a farmer nothing to do, so it is
                // skipped even when in service.
                if (!field.InService || (!field.Sow && !field.Reap)) continue;
                var centre = WorkAreas.CentreOf(field);
                // Only the centre is tested, so a field whose edge crosses out of an allowed
                // square or the colony's reach still qualifies.
                if (!WorkArea.AnyContains(allowed, centre) || !KolonyReach.Covers(colony, centre)) continue;
                // The refusal check needs a villager, so with none no field is dropped for being
                // unreachable.
                if (villager != null && Unreachable.Refuses(villager, WorkAreas.IdOf(field))) continue;
                picked.Add(field);
            }
            // Ordering by field id after filtering means the same set of fields always comes back
            // in the same turn order.
            Turns.Order(picked, WorkAreas.IdOf, true);
            return picked;
        }

        /// <summary>The colony's squares a job may work in, for no particular villager.</summary>
        private static List<WorkArea> All(Settlement colony, JobDefinition job)
        {
            var allowed = new List<WorkArea>();
            WorkArea.AllFor(colony, job, allowed);
            return allowed;
        }

        /// <summary>True if a field's crop list covers a plant of the given item — or it keeps none.</summary>
        internal static bool Takes(WorkAreaRecord field, Plantable plant, string item)
        {
            var crops = field.Crops;
            // A field with no crop list, or an empty one, accepts any plant.
            if (crops == null || crops.Count == 0) return true;
            foreach (var name in crops)
            {
                // Blank names in the list are ignored rather than treated as a match.
                if (string.IsNullOrEmpty(name)) continue;
                // A name may match the plant's prefab directly, or name a plant whose yields
                // include the item.
                if (plant != null && name == plant.Prefab.name) return true;
                var named = Planting.Named(name);
                if (named != null && named.Yields.Contains(item)) return true;
            }
            return false;
        }

        /// <summary>True if a plant grows in the field's biome (an unknown biome grows anything).</summary>
        internal static bool Grows(FieldSurvey survey, Plantable plant)
            => survey == null || survey.Biome == Heightmap.Biome.None
               || (plant.Biomes & survey.Biome) != 0;
    }
}
