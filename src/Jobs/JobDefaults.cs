using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Gui;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// The jobs a Kolony that was never told otherwise starts with.
    /// </summary>
    internal static class JobDefaults
    {
        internal static string IdOf(JobKind kind) => "base-" + kind.ToString().ToLowerInvariant();

        /// <summary>
        /// Put the defaults in, once, for a Kolony that has no jobs at all.
        /// </summary>
        internal static bool Ensure(global::Jalnolor.Colonies.Settlement colony)
        {
            if (!colony.IsValid || !colony.State.IsValid) return false;
            // Clients that must ask the server do not write defaults themselves.
            if (global::Jalnolor.Net.ColonyCommands.MustAsk) return false;
            // An unreadable Kolony might have jobs that cannot be seen; writing defaults would
            // overwrite them.
            if (!colony.State.KolonyReadable) return false;
            // a Kolony with any jobs, listed or written out, keeps them
            if (colony.State.GetJobs().Count > 0 || colony.State.HasJobsText) return false;
            ZNetView view = colony.View;
            if (view == null) return false;
            // Ownership is taken before writing so the change is kept.
            Ownership.Edit(view);
            colony.State.SetJobs(Base());
            Log.Info("[jobs] '" + colony.State.Name + "' starts with the base jobs");
            return true;
        }

        internal static List<JobDefinition> Base()
        {
            var list = new List<JobDefinition>();
            foreach (JobKindFacts facts in JobKindTable.All)
            {
                // only the kinds this world offers
                if (!JobKindTable.Offered(facts.Kind, FeatureGates.Combat,
                                      FeatureGates.Job(facts.Kind),
                                      global::Jalnolor.Jobs.Build.PlanBuildBridge.Present)) continue;
                var job = new JobDefinition
                {
                    Id = IdOf(facts.Kind),
                    Name = facts.Name,
                    Kind = facts.Kind,
                    Repeat = 1
                };
                // gathering starts out collecting wood and stone
                if (facts.Kind == JobKind.Gather)
                {
                    job.AddLine("Wood", 1);
                    job.AddLine("Stone", 1);
                }
                list.Add(job);
            }
            return list;
        }
    }
}
