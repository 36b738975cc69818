using System.Collections.Generic;
using Jalnolor.Jobs.Build;
using Jalnolor.Jobs.Cook;
using Jalnolor.Jobs.Craft;
using Jalnolor.Jobs.Hunt;
using Jalnolor.Jobs.Lines;
using Jalnolor.Jobs.Tend;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// Which engine works each kind of job. The kinds with lines go through the line flow
    /// (<see cref="LineJobs"/>); the rest tick their own engine. A kind with no engine here gets
    /// null, and its callers say they do not know how.
    /// </summary>
    internal static class JobKinds
    {
        private static readonly Dictionary<JobKind, JobRuntime> ByKind = Index();

        internal static JobRuntime Find(JobKind kind)
            => ByKind.TryGetValue(kind, out JobRuntime runtime) ? runtime : null;

        private static Dictionary<JobKind, JobRuntime> Index()
        {
            var map = new Dictionary<JobKind, JobRuntime>
            {
                { JobKind.Build, new JobRuntime(JobKind.Build, BuildJob.Tick, BuildJob.Abandon, typeof(BuildState)) },
                { JobKind.Hunt, new JobRuntime(JobKind.Hunt, HuntJob.Tick, HuntJob.Abandon, null) },
                { JobKind.Craft, new JobRuntime(JobKind.Craft, CraftJob.Tick, CraftJob.Abandon, typeof(CraftState)) },
                { JobKind.Cook, new JobRuntime(JobKind.Cook, CookJob.Tick, CookJob.Abandon, typeof(TendState)) },
                { JobKind.Chop, new JobRuntime(JobKind.Chop, Chop.ChopJob.Tick, Chop.ChopJob.Abandon, typeof(Chop.ChopState)) },
                { JobKind.Mine, new JobRuntime(JobKind.Mine, Mine.MineJob.Tick, Mine.MineJob.Abandon, typeof(Mine.MineState)) },
                { JobKind.Forage, new JobRuntime(JobKind.Forage, Forage.ForageJob.Tick, Forage.ForageJob.Abandon, typeof(Forage.ForageState)) },
                { JobKind.Haul, new JobRuntime(JobKind.Haul, Haul.HaulJob.Tick, Haul.HaulJob.Abandon, typeof(Haul.HaulState)) },
                { JobKind.Repair, new JobRuntime(JobKind.Repair, Repair.RepairJob.Tick, Repair.RepairJob.Abandon, typeof(Repair.RepairState)) },
            };
            // Tend records its steps in TendJob's states; the other kinds with lines record none.
            foreach (ILineWork work in LineJobs.All)
            {
                ILineWork lines = work;
                map[work.Kind] = new JobRuntime(work.Kind,
                    (JobContext context, out string activity) => LineRouter.Tick(context, lines, out activity),
                    context => LineRouter.Abandon(context, lines),
                    work.Kind == JobKind.Tend ? typeof(TendState) : null);
            }
            return map;
        }
    }
}
