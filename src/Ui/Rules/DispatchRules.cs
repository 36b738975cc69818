/*
 * Turns the outcome a dispatched verb returns into a display tone and follow-up decisions;
 * OffersUndo builds on RunsAfter, so both treat Done and Asked alike.
 */
namespace Jalnolor.Ui.Rules;

/// <summary>
/// What dispatching a verb does once its outcome has come back.
/// </summary>
internal static class DispatchRules
{
    internal static Tone ToneOf(Outcome outcome) => outcome switch {
            Outcome.Refused => Tone.Danger,
            Outcome.Failed => Tone.Danger,
            Outcome.Asked => Tone.Muted,
            Outcome.Unchanged => Tone.Muted,
            _ => Tone.Body,
        };

    /// <summary>
    /// Pending tracking applies only to an Asked outcome, and only when the caller can detect it
    /// landing.
    /// </summary>
    internal static bool TracksPending(Outcome outcome, bool canTellLanded)
        => outcome == Outcome.Asked && canTellLanded;

    internal static bool RunsAfter(Outcome outcome) => outcome == Outcome.Done || outcome == Outcome.Asked;

    internal static bool OffersUndo(Outcome outcome, bool hasUndo) => hasUndo && RunsAfter(outcome);
}
