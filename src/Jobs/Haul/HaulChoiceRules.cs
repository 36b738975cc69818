using System;

namespace Jalnolor.Jobs.Haul;

/// <summary>
/// The haul's deciding numbers, apart from the game.
/// </summary>
static class HaulChoiceRules
{
    /// <summary>
    /// Seconds a source lasts; the risk lead below is what is left of it.
    /// </summary>
    internal const double LifetimeSeconds = 3600d;
    /// <summary>
    /// 2700 in AtRisk is the lifetime minus this lead: 3600 - 900.
    /// </summary>
    internal const double RiskLeadSeconds = 900d;
    /// <summary>Walk overhead added to distance in the yield formula.</summary>
    internal const float WalkOverheadMetres = 10f;
    /// <summary>Yield band: when two yields land within 10% of each other the nearer piece goes.</summary>
    internal const double YieldBand = 0.1;
    /// <summary>
    /// Seconds of quiet after a tidy trip that was wasted.
    /// </summary>
    internal const float WastedTidyQuietSeconds = 300f;

    /// <summary>A source aged into the threshold, away from the base and the player and off tar.</summary>
    internal static bool AtRisk(double ageSeconds, bool insideBase, bool playerNear, bool inTar)
    {
        // Non-short-circuit ORs: all three flags are already plain values, so they are all
        // evaluated.
        if (insideBase | playerNear | inTar) return false;
        return ageSeconds >= 2700;
    }

    /// <summary>
    /// Yield: pile over walk.
    /// </summary>
    internal static double Yield(int pile, float distance)
        => (double)(pile > 0 ? pile : 1) / (double)((distance > 0f ? distance : 0f) + WalkOverheadMetres);

    /// <summary>
    /// At-risk first, then needed, then yield across the 10% band, and within the band the nearer pile.
    /// </summary>
    internal static int Compare(HaulCandidate a, HaulCandidate b)
    {
        if (a.AtRisk != b.AtRisk) return a.AtRisk ? -1 : 1;
        if (a.Needed != b.Needed) return a.Needed ? -1 : 1;
        double ya = Yield(a.Pile, a.Distance), yb = Yield(b.Pile, b.Distance);
        double hi = Math.Max(ya, yb);
        // The band is relative to the larger yield. For example, 0.5 and 0.46 differ by 8%, so the
        // nearer pile wins; 0.5 and 0.4 differ by 20%, so the higher yield wins.
        if (hi > 0 && Math.Abs(ya - yb) / hi > YieldBand) return ya > yb ? -1 : 1;
        return a.Distance.CompareTo(b.Distance);
    }

    /// <summary>
    /// Ground that is at risk outranks a tidy turn.
    /// </summary>
    internal static bool TidyFirst(bool tidyTurn, bool groundAtRisk) => tidyTurn && !groundAtRisk;

    /// <summary>Each delivery that was not itself a tidy trip earns the next tidy turn.</summary>
    internal static bool EarnsTidyTurn(bool tripWasTidy, bool delivered) => delivered && !tripWasTidy;

    /// <summary>
    /// A source pile is never taken for tidying. A gathering move qualifies even when placement
    /// gains nothing.
    /// </summary>
    internal static bool TakeForTidy(int holdingScore, int bestScore, bool bestIsSource, bool gathers = false)
        => !bestIsSource && (Placement.MayMove(holdingScore, bestScore) || gathers);

    /// <summary>
    /// An improvement counts double; a gathering move with no improvement counts one.
    /// </summary>
    internal static int TidyGain(int holdingScore, int toScore, bool gathers)
    {
        int improvement = Placement.Improvement(holdingScore, toScore);
        return improvement > 0 ? improvement * 2 : gathers ? 1 : 0;
    }

    /// <summary>A tidy trip that moved nothing to a better place was wasted.</summary>
    internal static bool TidyWasted(int movedBetter) => movedBetter <= 0;

    /// <summary>
    /// Casts fixed numbers to the enum: 1 when not on the ground, 2 for a ground tidy, 0 otherwise.
    /// This relies on HaulMode's numeric values.
    /// </summary>
    internal static HaulMode ModeOf(bool ground, bool tidy) => (HaulMode)(!ground ? 1 : tidy ? 2 : 0);

    internal static bool PicksUp(HaulMode mode) => mode != HaulMode.Tidy;

    internal static bool Tidies(HaulMode mode) => mode != HaulMode.Ground;
}
