using System.Collections.Generic;
using Jalnolor.Jobs;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// What a structure makes possible, bit by bit. A crafting station and a field are both
    /// useful; calling one "processing" would hide the difference.
    /// </summary>
    internal static class StructureCapabilities
    {
        /// <summary>Every capability this version understands.</summary>
        internal const StructureCapability Known = StructureCapability.Storage
            | StructureCapability.Processing | StructureCapability.Rest | StructureCapability.WorkArea
            | StructureCapability.Crafting | StructureCapability.Field | StructureCapability.Boat;

        /// <summary>A boat and a work area are not held to the colony's reach.</summary>
        internal static bool IgnoresReach(StructureCapability capabilities)
            => (capabilities & (StructureCapability.WorkArea | StructureCapability.Boat)) != 0;


        /// <summary>For Insight and the capability report, which must not invent words.</summary>
        internal static string Describe(StructureCapability capabilities)
        {
            // Bits this build does not define are dropped. A value holding only such bits reads
            // "no longer understood".
            capabilities &= Known;
            if (capabilities == StructureCapability.None) return "no longer understood";

            var parts = new List<string>(6);
            if ((capabilities & StructureCapability.Storage) != 0) parts.Add("Storage");
            if ((capabilities & StructureCapability.Processing) != 0) parts.Add("Processing");
            if ((capabilities & StructureCapability.Rest) != 0) parts.Add("Rest");
            if ((capabilities & StructureCapability.WorkArea) != 0) parts.Add("Work area");
            if ((capabilities & StructureCapability.Crafting) != 0) parts.Add("Crafting");
            if ((capabilities & StructureCapability.Field) != 0) parts.Add("Field");
            if ((capabilities & StructureCapability.Boat) != 0) parts.Add("Boat");
            // Storage and Crafting read "Storage + Crafting". The order is fixed by the checks
            // above, not by what the caller passed.
            return string.Join(" + ", parts.ToArray());
        }
    }
}
