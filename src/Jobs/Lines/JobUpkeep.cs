using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Villagers;

namespace Jalnolor.Jobs.Lines
{
    /// <summary>
    /// Keeps a job's lines true on their own, where a player cannot or did not say so.
    /// Each work kind keeps to its own lines.
    /// Server only: the job record in our ZDO is all this reads.
    /// </summary>
    internal static class JobUpkeep
    {
        /// <summary>Runs every work kind's own housekeeping over the colony's jobs.</summary>
        internal static void Sweep(Colonies.Colony colony)
        {
            if (colony == null || !colony.State.IsValid)
            {
                return;
            }

            // Only the server writes job records. A client running this would fight the owner's
            // copy.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            // Taken from the colony's record.
            System.Collections.Generic.List<JobDefinition> jobs = colony.State.GetJobs();
            bool changed = false;
            foreach (ILineWork work in LineJobs.All)
            {
                // The |= keeps every kind running even after an earlier one has changed something.
                changed |= work.Upkeep(colony, jobs);
            }

            if (changed)
            {
                // Jobs are written back only when some upkeep changed them, so an idle sweep makes
                // no ZDO write.
                colony.State.SetJobs(jobs);
            }

            // Published against what the upkeep left.
            LineStatus.Publish(colony, jobs);
        }
    }
}
