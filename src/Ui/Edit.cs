using System;
using Jalnolor.Ui.Rules;

namespace Jalnolor.Ui
{
    /// <summary>An edit a surface can perform: a label, a confirmation policy, and what it does.
    ///
    /// <para><b>The undo belongs here</b>, not in whichever view asked for the edit. A remembered undo
    /// follows the edit rather than the button, so every path offers it.</para></summary>
    internal sealed class Edit
    {
        internal string Label;
        internal Confirm Confirm = Confirm.None;
        internal string ArmedLabel = "Sure?";
        /// <summary>
        /// Seconds to wait for Landed before the edit is reported as timed out.
        /// </summary>
        internal float Patience = 10f;

        // For Confirm.Dialog. Null falls back to a question built from Label.
        internal string ConfirmTitle;
        internal string ConfirmText;
        internal string ConfirmLabel;

        internal Func<Result> Run;

        /// <summary>Whether a mutation this begot has come back into our copy yet. Called periodically until
        /// it says yes or <see cref="Patience"/> elapses. Null for an edit the host answers on the spot.</summary>
        internal Func<bool> Landed;

        /// <summary>What to put back if the player presses Undo. Null means this edit cannot be
        /// undone and no Undo is offered.</summary>
        internal Func<Result> Undo;

        /// <summary>One extra step on success, for whatever a caller needed done once an edit has
        /// taken effect.</summary>
        internal Action After;

        /// <summary>
        /// Builds an edit that runs at once with no confirmation and no undo.
        /// </summary>
        internal static Edit Of(string label, Func<Result> run) => new Edit { Label = label, Run = run };
    }
}
