/*
 * Declares the contract a line of work meets and the enums it reports with. An implementation
 * names its JobKind and turn size, judges a line with Verdict, runs one tick with Run, and returns
 * a string from Abandon. Run hands back, through out parameters, what the settler is doing, the
 * LineStep taken and a LineWhy. Upkeep takes a colony and its job list and returns a bool.
 */
using System.Collections.Generic;

namespace Jalnolor.Jobs.Lines
{
    internal interface ILineWork
    {
        JobKind Kind { get; }
        int TurnPieces(int batch);
        string Verb { get; }
        bool LimitedByStock { get; }
        string Empty(JobDefinition job);
        /// <summary>
        /// The nullable return lets an implementation return no JobResult at all, besides Running,
        /// Completed, Failed or Skipped.
        /// </summary>
        JobResult? Before(JobContext context, out string activity);
        LineVerdict Verdict(global::Jalnolor.Colonies.Settlement colony, JobDefinition job, JobLine line, global::Jalnolor.Villagers.Villager villager);
        JobResult Run(JobContext context, JobLine line, out string doing, out LineStep step, out LineWhy why);
        string Abandon(JobContext context, JobLine line);
        JobKind Effective(JobDefinition job, JobLine line);
        bool Upkeep(global::Jalnolor.Colonies.Colony colony, List<JobDefinition> jobs);
    }

    internal enum LineState { Wanted, Enough, Waiting, Blocked, Nowhere }

    internal enum LineStep { Gather, Make, Upgrade, Mend, Grow, Cook, Tend, Herd }

    /// <summary>
    /// None is 0, so an unset LineWhy field reads as None.
    /// </summary>
    internal enum LineWhy
    {
        None,
        NoTool,
        NoneHere,
        HuntOff,
        CombatOff,
        NoSource,
        NoRecipe,
        NoStation,
        StationTooLow,
        StationBusy,
        NoMaterials,
        NotKnown,
        UpgradeOnly,
        LevelUnknown,
        NoSeed,
        NoField,
        WrongBiome,
        FieldsFull,
        GroundUnbroken,
        NoRaw,
        NoKitchen,
        MadeInMake,
        NoFuel,
        MadeInCook,
        NoAnimals,
        NoFeed,
        OutOfReach,
        CookOff,
    }
}
