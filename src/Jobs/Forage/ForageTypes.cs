/*
 * Declares the forage job's per-tick actions and its states; Yield and Choosing are each value 0,
 * the default.
 */
namespace Jalnolor.Jobs.Forage
{
    internal enum ForageAction { Yield, ChooseWork, MoveToTarget, Pick, Complete }

    internal enum ForageState { Choosing, Approaching, Picking }
}
