using System;
using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Ui.Rules;
using UnityEngine;

namespace Jalnolor.Ui
{
    /// <summary>Where an edit, a confirmation and an undo meet.</summary>
    internal sealed class Dispatcher
    {
        private readonly UiState _ui;

        // Edits the host has yet to answer.
        private readonly List<Pending> _pending = new List<Pending>();

        private sealed class Pending { internal Edit Edit; internal double SentAt; }

        internal Dispatcher(UiState ui) => _ui = ui;

        /// <summary>Run an edit. <paramref name="armKey"/> identifies the control asking, so pressing a
        /// *different* two-press control does not fire the one armed before.</summary>
        internal void Do(Edit edit, string armKey = null)
        {
            if (edit?.Run == null) return;
            switch (edit.Confirm)
            {
                case Confirm.TwoPress:
                    // A press on another control, or one after 4 seconds, arms this control afresh
                    // rather than firing.
                    if (!ArmRules.Fires(_ui.Armed, armKey, _ui.ArmedAt, Time.unscaledTime, 4f))
                    {
                        _ui.Armed = armKey;
                        _ui.ArmedAt = Time.unscaledTime;
                        return;
                    }
                    // Disarmed before running so a third press starts over.
                    _ui.Armed = string.Empty;
                    break;
                case Confirm.Dialog:
                    _ui.Modal = new ModalSpec
                    {
                        Title = edit.ConfirmTitle ?? edit.Label + "?",
                        Text = edit.ConfirmText,
                        ConfirmLabel = edit.ConfirmLabel ?? edit.Label,
                        Look = Look.Danger,
                        Yes = () => Run(edit),
                    };
                    return;
            }
            Run(edit);
        }

        private void Run(Edit edit)
        {
            Result done;
            try { done = edit.Run(); }
            catch (Exception ex)
            {
                Log.Error($"[ui] '{edit.Label}' failed: {ex}");
                // A throwing edit becomes a Failed result so the player is told and the panel
                // keeps going.
                done = new Result(Outcome.Failed, "Could not " + edit.Label?.ToLowerInvariant() + ": something went wrong.");
            }

            if (!string.IsNullOrEmpty(done.Say))
                _ui.Messages.Say(done.Say, DispatchRules.ToneOf(done.Outcome));

            // Remembered until the mutation shows up in our copy, only where the edit can tell when it has.
            if (DispatchRules.TracksPending(done.Outcome, canTellLanded: edit.Landed != null))
            {
                _pending.Add(new Pending { Edit = edit, SentAt = Time.unscaledTimeAsDouble });
            }

            // The undo lives with the *edit* rather than being set by whichever caller feels
            // like it.
            if (DispatchRules.OffersUndo(done.Outcome, hasUndo: edit.Undo != null))
            {
                // Only one undo is held; a newer undoable edit replaces the previous one.
                _ui.Undo = edit;
                _ui.UndoAt = Time.unscaledTimeAsDouble;
            }
            else if (DispatchRules.RunsAfter(done.Outcome))
            {
                // What has just happened is not the thing an offer of Undo would take back, so
                // leaving the last one here would undo the wrong edit.
                _ui.Undo = null;
            }

            if (DispatchRules.RunsAfter(done.Outcome))
            {
                try { edit.After?.Invoke(); }
                catch (Exception ex) { Log.Error($"[ui] after '{edit.Label}': {ex}"); }
            }
            _ui.Dirty = true;
        }

        internal bool UndoLast()
        {
            Edit e = _ui.Undo;
            if (e == null || e.Undo == null || !UndoRules.Open(_ui.UndoAt, Time.unscaledTimeAsDouble)) return false;
            // Cleared before running so a second press cannot undo the same edit twice.
            _ui.Undo = null;
            Result done;
            try { done = e.Undo(); }
            catch (Exception ex)
            {
                Log.Error($"[ui] undo '{e.Label}' failed: {ex}");
                done = new Result(Outcome.Failed, "Could not undo that.");
            }
            // Falls back to "Undone: " plus the label when the undo says nothing.
            _ui.Messages.Say(done.Say ?? "Undone: " + e.Label, DispatchRules.ToneOf(done.Outcome));
            _ui.Dirty = true;
            return true;
        }

        /// <summary>Whether an edit with this label is still owed by the host.</summary>
        internal bool IsPending(string label)
        {
            foreach (Pending p in _pending) if (p.Edit.Label == label) return true;
            return false;
        }

        /// <summary>How many, for a view that wants to say so rather than dim a button.</summary>
        internal int PendingCount => _pending.Count;

        /// <summary>Asked once a frame. Settles each pending edit that has landed, been refused or
        /// waited too long.</summary>
        internal void Tick(double staleSince)
        {
            double now = Time.unscaledTimeAsDouble;
            // Walks backwards so RemoveAt does not shift entries not yet visited.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                Pending p = _pending[i];
                bool landed;
                // Only edits with a Landed are added to the list, so this is never null here; a
                // throwing check counts as not landed.
                try { landed = p.Edit.Landed(); }
                catch { landed = false; }

                PendingState state = PendingRules.State(p.SentAt, now, landed, staleSince, p.Edit.Patience);
                if (state == PendingState.Waiting) continue;

                _pending.RemoveAt(i);
                _ui.Dirty = true;

                if (state == PendingState.Refused)
                {
                    // An undo for a refused edit would take back something that never happened, so
                    // it is dropped.
                    if (ReferenceEquals(_ui.Undo, p.Edit)) _ui.Undo = null;
                    _ui.Messages.Toast("The server refused '" + p.Edit.Label + "' - your copy was out of date. Try again.", Tone.Danger);
                }
                else if (state == PendingState.TimedOut)
                {
                    _ui.Messages.Toast("No answer yet for '" + p.Edit.Label + "'. It may still arrive.", Tone.Warn);
                }
            }
        }
    }
}
