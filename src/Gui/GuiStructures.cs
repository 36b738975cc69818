using System.Collections.Generic;
using Jalnolor.Colonies;
using UnityEngine;

namespace Jalnolor.Gui
{
    // The one shared answer to "this colony's structures", however many GUI
    // passes ask within a frame.
    //
    // `colony.State.GetStructures()` rebuilds the whole list on every call, so
    // each colony's answer is kept for the frame it was built in.
    internal static class GuiStructures
    {
        private static readonly Dictionary<ZDOID, (int frame, List<StructureRecord> records)> Kept
            = new Dictionary<ZDOID, (int, List<StructureRecord>)>();

        internal static List<StructureRecord> Of(Settlement colony)
        {
            if (!colony.IsValid) return new List<StructureRecord>();
            // Only an entry built in this same frame is reused; an older one is recomputed and
            // replaced.
            if (Kept.TryGetValue(colony.Id, out (int frame, List<StructureRecord> records) hit)
                && hit.frame == Time.frameCount) return hit.records;
            List<StructureRecord> fresh = colony.State.GetStructures();
            // Bounding the map is enough: dropping old entries wholesale costs
            // each remaining Kolony one recompute.
            if (Kept.Count > 16) Kept.Clear();
            Kept[colony.Id] = (Time.frameCount, fresh);
            return fresh;
        }
    }
}
