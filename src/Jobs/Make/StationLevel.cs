using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Colonies.Stations;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Jobs.Make
{
    /// <summary>
    /// What tier each of a kolony's workbenches is at, remembered while they are
    /// loaded: an unloaded bench's station isn't there to ask, so the last answer
    /// read while it was loaded does until it loads again.
    /// </summary>
    internal static class StationLevel
    {
        private static readonly Dictionary<ZDOID, int> Known;

        static StationLevel()
        {
            Known = new Dictionary<ZDOID, int>();
            WorldScoped.OnReset(Known.Clear);
        }

        /// <summary>The tier the record's structure is craftable at right now, or the last tier it read as while it was loaded — -1 when neither is known.</summary>
        internal static int Of(StructureRecord record)
        {
            if (record == null) return -1;
            GameObject instance = Records.Instance(record.Id);
            if (instance != null && CraftProbe.TryFind(instance, out CraftStation station) && station.IsValid)
            {
                int level = station.Level;
                // Past 512 benches the memory is emptied whole.
                if (Known.Count > 512) Known.Clear();
                Known[record.Id] = level;
                return level;
            }
            // An unloaded bench that was never seen loaded reads as -1.
            return Known.TryGetValue(record.Id, out int known) ? known : -1;
        }
    }
}
