/*
 * Declares the chop job's per-tick actions and its states; Yield and Choosing are each value 0,
 * the default.
 */
namespace Jalnolor.Jobs.Chop
{
    internal enum ChopAction { Yield, ChooseWork, MoveToTarget, Chop, Complete }

    internal enum ChopState { Choosing, Approaching, Chopping }
}
