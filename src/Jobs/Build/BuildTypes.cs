/*
 * Declares the build job's per-tick actions and its states; ChooseWork and Choosing are each value
 * 0, the default.
 */
namespace Jalnolor.Jobs.Build
{
    internal enum BuildAction { ChooseWork, Fetch, MoveToTarget, Deliver, Raise, Wait, Complete }

    internal enum BuildState { Choosing, Fetching, Approaching, Working }
}
