namespace Jalnolor.Ui.Rules;

/// <summary>
/// Whether an order the window asked for has landed, been refused, or waited too long.
/// </summary>
internal static class PendingRules
{
    internal static PendingState State(double sentAt, double now, bool landed, double staleSince, double patience)
    {
        if (landed) return PendingState.Landed;
        // A refusal counts only if the staleness began at or after the order was sent, so an older
        // stale state does not refuse a new order; a negative value means nothing is stale.
        if (staleSince >= 0 && staleSince >= sentAt) return PendingState.Refused;
        // With 5 s of patience, an order sent at 10 times out at 15.
        if (now - sentAt >= patience) return PendingState.TimedOut;
        return PendingState.Waiting;
    }
}
