/*
 * Keeps one deserialised jobs list per colony key and reuses it until the colony's JobsRevision
 * changes. A world reset clears every entry. The Settlement overload goes through the cache only
 * for a live colony. Otherwise it reads the state directly each time, or returns a fresh empty
 * list when the settlement is invalid.
 */
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;

namespace Jalnolor.Jobs
{
    // The jobs list is deserialised once per colony per revision, not per villager per board rebuild.
    internal static class JobsIndex
    {
        private sealed class Entry
        {
            internal List<JobDefinition> Jobs;
            /// <summary>
            /// Starts at -1 so the first call loads the jobs even when the stored revision is zero.
            /// </summary>
            internal int Revision = -1;
        }

        private static readonly Dictionary<ZDOID, Entry> Entries = new Dictionary<ZDOID, Entry>();

        static JobsIndex()
        {
            WorldScoped.OnReset(Clear);
        }

        internal static List<JobDefinition> Current(Settlement colony)
        {
            return colony.Live != null ? Current(colony.Live)
                : (colony.IsValid ? colony.State.GetJobs() : new List<JobDefinition>());
        }

        internal static List<JobDefinition> Current(Colony colony)
        {
            if (colony == null) return new List<JobDefinition>();
            ColonyState state = colony.State;
            // Keying on the control id lets everything sharing it share one cached list.
            ZDOID id = state.KolonyId;  // control zdo when present, colony otherwise
            if (id.IsNone()) id = colony.Id;
            Entry entry;
            if (!Entries.TryGetValue(id, out entry))
            {
                entry = new Entry();
                Entries[id] = entry;
            }
            int revision = state.JobsRevision;
            // Example: an entry cached at revision 3 is re-read when the state reports 4. Until
            // then every caller gets the same list instance, so a change made to it is seen by all
            // of them.
            if (entry.Jobs == null || entry.Revision != revision)
            {
                entry.Jobs = state.GetJobs();
                entry.Revision = revision;
            }
            return entry.Jobs;
        }

        internal static void Clear()
        {
            Entries.Clear();
        }
    }
}
