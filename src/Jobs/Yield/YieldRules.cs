using System;

namespace Jalnolor.Jobs.Yield;

/// <summary>The arithmetic a pick's yield works by, with no part of the game's own in it, so what a source is worth and whether a bag fits it can be worked out without one.</summary>
internal static class YieldRules
{
    /// <summary>
    /// What a pick yields. When the source does not scale, this is the plain amount. Otherwise it is the scaled amount, never
    /// below the scaled minimum. Any positive bonus is added, and the result is never below zero.
    /// </summary>
    internal static int Amount(bool dontScale, int amount, int minScaled, int scaled, int bonus) => Math.Max(0, (dontScale ? amount : Math.Max(minScaled, scaled)) + Math.Max(0, bonus));

    /// <summary>
    /// Whether a yield fits a bag: every kind must fit on its own, and the number of kinds the bag does not hold yet must be
    /// no more than its empty slots.
    /// </summary>
    internal static bool Fits(int emptySlots, int newKinds, bool everyKindFits) => everyKindFits && newKinds <= emptySlots;
}
