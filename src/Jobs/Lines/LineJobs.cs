using Jalnolor.Jobs.Farm;
using Jalnolor.Jobs.Gather;
using Jalnolor.Jobs.Herd;
using Jalnolor.Jobs.Make;
using Jalnolor.Jobs.Tend;

namespace Jalnolor.Jobs.Lines
{
    /// <summary>One place that knows every line-working kind. Add a row here and it is in the
    /// routing, the abandon, the upkeep sweep and the read, with no other edit.</summary>
    internal static class LineJobs
    {
        /// <summary>
        /// One work instance per kind. Kinds not listed get null from For and run no line flow.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<JobKind, ILineWork> ByKind = new System.Collections.Generic.Dictionary<JobKind, ILineWork>
        {
            { JobKind.Gather, GatherWork.Instance },
            { JobKind.Make, MakeWork.Instance },
            { JobKind.Farm, FarmWork.Instance },
            { JobKind.Tend, TendWork.Instance },
            { JobKind.Herd, HerdWork.Instance }
        };

        internal static ILineWork For(JobKind kind) => ByKind.TryGetValue(kind, out ILineWork work) ? work : null;

        internal static System.Collections.Generic.IEnumerable<ILineWork> All => ByKind.Values;
    }
}
