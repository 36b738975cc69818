using Jalnolor.Jobs.Lines;

namespace Jalnolor.Jobs.Gather;

/// <summary>
/// A Gather job's choices - pure, so each can be proved without the game world. Which line
/// to read first, whether what is lying loose counts, and how a pass of picking up and
/// working ends.
/// </summary>
internal static class GatherRules
{
    /// <summary>Seconds before a job getting nothing by hand looks again at what it could forage.</summary>
    internal const float PickAgainSeconds = 20f;

    /// <summary>Past this far from a job's last pick-up, the other lines read it as left alone.</summary>
    internal const float LeftoverMeters = 12f;

    /// <summary>How long a pick-up is still a pick-up once all the haulers are idle.</summary>
    internal const float LeftoverSeconds = 90f;

    /// <summary>
    /// Checks run in order: no way to get the item at all, stock already enough, hunt-only lines
    /// blocked by combat then by the hunt option, and only then whether anyone can work it. For
    /// example, a hunt-only line with combat off reads CombatOff even when nobody owns a tool.
    /// </summary>
    internal static LineVerdict Verdict(
        bool anySource, bool enough, bool huntOnly, bool hunts, bool combatOn, bool anyoneCan) =>
        !anySource                  ? new LineVerdict(LineState.Nowhere, LineWhy.NoSource)
        : enough                    ? new LineVerdict(LineState.Enough)
        : huntOnly && !combatOn     ? new LineVerdict(LineState.Blocked, LineWhy.CombatOff)
        : huntOnly && !hunts        ? new LineVerdict(LineState.Blocked, LineWhy.HuntOff)
        : anyoneCan                 ? LineVerdict.Go
        : new LineVerdict(LineState.Blocked, LineWhy.NoTool);

    /// <summary>
    /// Left lying within this job's range and its time - left over from THIS job, not merely
    /// the same item (HES-0056: a wine week in another hall sweeps nothing listed here). It was
    /// picked up only if nothing on the tile was, or this job would read the leavings before
    /// bringing the gear that does it. Stock is not asked: the haul brings a leftover even to a
    /// full store and past what any orders need (HES-0047).
    /// </summary>
    internal static bool PicksUp(
        float metresFromWork, float secondsSinceWork, bool leaveNothing, bool listed) =>
        metresFromWork <= LeftoverMeters
        && secondsSinceWork >= 0f && secondsSinceWork <= LeftoverSeconds
        && (leaveNothing || listed);

    /// <summary>
    /// What lies loose is picked up before work begins where tools apply - ripe fruit off a
    /// tree or shrub is also what the colony forages, and knocking it down with a hand while
    /// nothing stands for it would wait on the wind.
    /// </summary>
    internal static bool PicksUpFirst(bool mined, bool chopped, bool lyingLoose) =>
        lyingLoose && (mined || chopped);

    /// <summary>Where a pass goes next, and whether the whole job has finished.</summary>
    internal static GatherRules.Phase After(GatherRules.Phase phase, JobResult result, bool pauseUp)
    {
        // The pause flag only matters after a main pass; picking is never cut short by it.
        if (phase == GatherRules.Phase.Pick)
        {
            // Picking goes on while it finds something; once it skips, the main work follows.
            return result == JobResult.Skipped ? GatherRules.Phase.Main : GatherRules.Phase.Pick;
        }

        // A pass that did something stays on the main work; one that found nothing, or
        // finished once picking is due again, goes back to picking.
        return result != JobResult.Skipped
            && !(result == JobResult.Completed && pauseUp)
            ? GatherRules.Phase.Main
            : GatherRules.Phase.Pick;
    }

    /// <summary>
    /// Pick runs the loose pick-up job for a line, Main runs the line's own ways.
    /// </summary>
    internal enum Phase
    {
        Pick,
        Main,
    }
}
