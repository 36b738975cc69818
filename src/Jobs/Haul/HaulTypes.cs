/*
 * Declares the haul job's actions, states and modes, and the facts kept about one haul candidate.
 */
namespace Jalnolor.Jobs.Haul
{
    internal enum HaulAction { Yield, ChooseWork, MoveToSource, Collect, MoveToDestination, Deposit, Complete }

    /// <summary>
    /// A default candidate is not at risk and not needed, with Pile and Distance both zero.
    /// </summary>
    internal struct HaulCandidate
    {
        internal bool AtRisk;
        internal bool Needed;
        internal int Pile;
        internal float Distance;
    }

    internal enum HaulMode { Ground, Tidy, Both }

    internal enum HaulState { Choosing, Fetching, Collecting, Delivering, Depositing }
}
