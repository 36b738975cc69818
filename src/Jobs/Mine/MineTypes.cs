/*
 * Declares the mine job's per-tick actions and its states; Yield and Choosing are each value 0,
 * the default.
 */
namespace Jalnolor.Jobs.Mine
{
    internal enum MineAction { Yield, ChooseWork, MoveToArea, Strike, Complete }

    internal enum MineState { Choosing, Approaching, Mining }
}
