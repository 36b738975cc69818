/*
 * Declares the repair job's per-tick actions and its states; Yield and Choosing are each value 0,
 * the default.
 */
namespace Jalnolor.Jobs.Repair
{
    internal enum RepairAction { Yield, ChooseWork, MoveToTarget, Mend, Complete }

    internal enum RepairState { Choosing, Approaching, Mending }
}
