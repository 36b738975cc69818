namespace Jalnolor.Jobs.Haul;

/// <summary>
/// The start-of-task rule for a haul step. The recorded state starts the task and holds
/// through it; any other state is a leg. See <see cref="JobLegs"/>.
/// </summary>
internal static class HaulLegs
{
    /// <summary>
    /// Returns whatever JobLegs.Entering decides for the recorded and current state, so both haul
    /// rules stay in one place.
    /// </summary>
    internal static bool Entering(HaulState recorded, HaulState leg) => JobLegs.Entering(recorded, leg);
}
