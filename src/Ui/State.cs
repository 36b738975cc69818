using System;
using Jalnolor.Ui.Rules;
using UnityEngine;

namespace Jalnolor.Ui;

/// <summary>A question the window asks before a verb that cannot be taken back.</summary>
internal sealed class ModalSpec
{
    internal string Title;
    internal string Text;
    internal System.Action Yes;
    internal System.Action<string> Submit;
    internal string ConfirmLabel = "OK", CancelLabel = "Cancel";
    internal Look Look = Look.Primary;
    internal string Value = string.Empty;
}

/// <summary>
/// Everything the open window knows about itself between frames.
/// </summary>
internal sealed class UiState
{
    internal readonly Navigator Nav = new Navigator();
    internal readonly MessageLog Messages = new MessageLog();

    internal ModalSpec Modal;
    /// <summary>
    /// Key of the control waiting for its second press; empty when nothing is armed.
    /// </summary>
    internal string Armed = string.Empty;
    internal float ArmedAt;
    internal double UndoAt = -1;       // <0 when there is no undo on offer
    internal Edit Undo;
    internal string FocusKey;
    internal int FocusIndex = -1;
    internal bool KeyboardMode;
    internal System.Action<KeyCode> Capture;
    internal bool Dirty = true;
    /// <summary>
    /// Records the frame when capture ended, so the key that finished the capture is not handled
    /// again on that frame.
    /// </summary>
    internal int CapturedFrame = -1;
    internal bool Capturing => Capture != null || CapturedFrame == Time.frameCount;

    /// <summary>
    /// Undo is cleared but UndoAt is left as it is; Undo being null is what withdraws the offer.
    /// </summary>
    internal void Reset()
    {
        Nav.Reset();
        Messages.Clear();
        Modal = null; Armed = string.Empty; Undo = null; FocusKey = null; FocusIndex = -1;
        KeyboardMode = false; Capture = null; Dirty = true;
    }
}
