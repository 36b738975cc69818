namespace Jalnolor.Ui.Rules;

/// <summary>
/// Whether an undo can still be offered.
/// </summary>
internal static class UndoRules
{
    internal const double Seconds = 10.0;

    /// <summary>
    /// A negative offer time means there is no undo; the offer closes after exactly 10 s, or
    /// earlier if it is superseded.
    /// </summary>
    internal static bool Open(double offeredAt, double now, bool supersededSince = false)
        => offeredAt >= 0 && !supersededSince && now - offeredAt <= Seconds;
}
