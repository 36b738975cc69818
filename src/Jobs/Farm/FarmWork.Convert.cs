using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs.Farm
{
    internal sealed partial class FarmWork
    {
        /// <summary>Whether the item is the seed this villager's farm job drew for its planting
        /// within the last little while.</summary>
        internal static bool SeedFor(Colony colony, Villager villager, string prefab)
        {
            // Null or empty input never matches.
            if (colony == null || villager == null || string.IsNullOrEmpty(prefab)) return false;
            if (!global::Jalnolor.Jobs.Lines.WorkLine.OfKolony(Records.ZdoOf(villager), out string jobId, out _)) return false;
            JobDefinition job = JobDefinition.ById(JobsIndex.Current(colony), jobId);
            // Only a villager whose current line job is a farm job can hold seed this way.
            if (job == null || job.Kind != JobKind.Farm) return false;
            FarmMemory mem = villager.Memory.Of<FarmMemory>();
            // Both the prefab and the two-minute window must match. SeedAt starts at -100, so a
            // fresh memory is inside the window only in the game's first 20 seconds.
            return mem.Seed == prefab && Time.time - mem.SeedAt < SeedHeldSeconds;
        }
    }
}
