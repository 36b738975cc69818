namespace Jalnolor.Party;

/// <summary>
/// Timing decisions for the presence rescues, kept here so they can be tested without Unity.
/// </summary>
internal static class RescueRules
{
    /// <summary>
    /// How long a member has to keep being seen standing on the parked deck before the leader is helped aboard.
    /// </summary>
    internal const float BoardPatienceSeconds = 10f;

    /// <summary>
    /// How far behind the leader has to be now before a delayed or stranded member is pulled back to the leader's own body.
    /// </summary>
    internal const float StrandedMeters = 48f;

    /// <summary>
    /// How long a member has to keep being stranded before the correction is written.
    /// </summary>
    internal const float StrandedPatienceSeconds = 15f;

    /// <summary>
    /// How long the line has to stay torn before the sailors who stayed put are brought ashore.
    /// </summary>
    internal const float StepOffPatienceSeconds = 8f;

    /// <summary>
    /// How long the Vessel waits for the ground under a landing before the party arrives into whatever there is.
    /// </summary>
    internal const float GroundPatienceSeconds = 20f;

    internal static bool HelpAboard(bool leaderOnShip, float tryingSeconds)
    {
        // The patience applies to how long aboard has been seen, not to the fact of being seen once.
        return leaderOnShip && tryingSeconds >= BoardPatienceSeconds;
    }

    /// <summary>
    /// Only the time waited decides; whether the line is still torn is left to the caller.
    /// </summary>
    internal static bool HelpAshore(float waitingSeconds)
    {
        return waitingSeconds >= StepOffPatienceSeconds;
    }

    internal static bool MayArrive(bool groundReady, float waitedSeconds)
    {
        // Ground that is ready lets the party arrive at once; otherwise they arrive after 20 s
        // regardless.
        return groundReady || waitedSeconds >= GroundPatienceSeconds;
    }

    /// <param name="distToLeader">2D distance from the member to the leader's current body.</param>
    /// <param name="strandedSeconds">How long that has been true, as this pass last measured it.</param>
    /// <param name="strandedLine">The distance that counts as stranded. Defaults to StrandedMeters.</param>
    internal static bool CatchUp(float distToLeader, float strandedSeconds, float strandedLine = StrandedMeters)
    {
        // Both hold only together: beyond the line, strictly, and for at least 15 s as measured by
        // the caller.
        return distToLeader > strandedLine && strandedSeconds >= StrandedPatienceSeconds;
    }
}
