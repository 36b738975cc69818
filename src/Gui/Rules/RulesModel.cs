/*
 * Declares the named choices the rules screens work with. All are plain enums with no behaviour,
 * so their names and numbers are all they carry.
 */
namespace Jalnolor.Gui.Rules
{
    /// <summary>
    /// Values are set by hand from 1 to 10, so default(Section) is 0, which names no section.
    /// </summary>
    internal enum Section
    {
        Home = 1,
        Villagers = 2,
        Jobs = 3,
        Structures = 4,
        Items = 5,
        Parties = 6,
        History = 7,
        Waters = 8,
        Settings = 9,
        Dev = 10,
    }

    /// <summary>
    /// None is 0 and therefore the value of any Locked field never set.
    /// </summary>
    internal enum Locked
    {
        None,
        Farm,
        Repair,
        Tend,
        Make,
        Herd,
        Parties,
        Boats,
        Combat,
        WorkFlags,
        ManyKolonies,
        Settlers,
        Build,
    }

    internal enum Attention { Starving, Down, WaitingOn, Stuck, NoBed, StructureProblem, NobodyRuns, NoWork, Held, OverflowFull }

    internal enum PartyWhere { Home, WithYou, WithSomeone, OnItsOwn }

    internal enum PickAnswer { Added, Removed, OtherKind, NoKind, Full }

    internal enum Risky
    {
        DismissVillager, Unregister, TakeDownFlag, BreakNewGround, DeleteCategory,
        Disband, DeleteJob, ClearLimit, StopGrowing, ClearAll, ReplaceWorkLists, RemoveOrder,
        RemoveRunner, ResetSetting,
        LeaveKolony, RemoveMember, CopyStockList, EndRoute,
    }

    /// <summary>
    /// UndoOnly is 0, so an unset Guard is UndoOnly rather than TwoPress or Dialog.
    /// </summary>
    internal enum Guard { UndoOnly, TwoPress, Dialog }
}
