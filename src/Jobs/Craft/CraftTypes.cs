/*
 * Declares the craft job's chain steps, per-tick actions and states.
 */
namespace Jalnolor.Jobs.Craft
{
    internal enum ChainStep { Ready, Start, Blocked }

    internal enum CraftAction { Yield, ChooseWork, Fetch, MoveToStation, Craft, Complete }

    /// <summary>
    /// Values are set by hand and 2 has no member, so casting 2 gives an unnamed state.
    /// </summary>
    internal enum CraftState
    {
        Choosing = 0,
        Fetching = 1,
        Delivering = 3,
        Working = 4,
    }
}
