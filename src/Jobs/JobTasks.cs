using global::Jalnolor.Colonies;
using global::Jalnolor.Jobs.Lines;
using global::Jalnolor.Resources;
using global::Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs
{
    /// <summary>What walking reports.</summary>
    internal enum Reached { There, Walking, NoPath, Stuck }

    /// <summary>
    /// A default JobStop has a null Item and a Target of 0.
    /// </summary>
    internal struct JobStop
    {
        internal string Item;
        internal int Target;
    }

    /// <summary>What one tick of a job did.</summary>
    internal enum JobResult { Running, Completed, Failed, Skipped }

    /// <summary>What a tick reports: what the settler is doing, and how the job turned out.</summary>
    internal delegate JobResult JobTick(JobContext context, out string activity);

    /// <summary>
    /// Handed the same context a tick receives; it returns a string instead of a result.
    /// </summary>
    internal delegate string JobAbandon(JobContext context);

    /// <summary>
    /// Took is 0, so an unset TakeResult reads as Took.
    /// </summary>
    internal enum TakeResult { Took, Waiting, Full, Unavailable }

    /// <summary>
    /// Numbered by position from Haul at 0. Reordering changes the number of every later kind.
    /// </summary>
    internal enum JobKind
    {
        Haul,
        Chop,
        Tend,
        Craft,
        Mine,
        Forage,
        Farm,
        Repair,
        Hunt,
        Cook,
        Gather,
        Make,
        Herd,
        Build,
    }

    /// <summary>
    /// None is 0, so an unset KindTool needs no tool.
    /// </summary>
    internal enum KindTool { None, Axe, Pickaxe, Hammer, Weapon }
}
