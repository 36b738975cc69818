using System.Collections.Generic;
using Jalnolor.Ui.Rules;
using UnityEngine;

namespace Jalnolor.Ui
{
    /// <summary>The one door a view shuts behind it.
    ///
    /// <para>Except for reading, a view reaches everything the panel can do through here and through
    /// <see cref="ViewState"/>, never through a field of the surface.</para></summary>
    internal sealed class Draw
    {
        internal Surface Host;
        internal UiState Ui;
        internal Theme Theme;
        internal Dispatcher Dispatch;
        internal Reconciler Nodes;
        internal FocusMap Focus;

        /// <summary>The state of the view being drawn.</summary>
        internal ViewState State;

        internal UnityEngine.Transform Content;
        internal string Armed => Ui.Armed;

        /// <summary>
        /// Clears the focus key so the new view starts without the old view's focused control.
        /// </summary>
        internal void Open(View view) { Ui.Nav.Push(view); Ui.FocusKey = null; Ui.Dirty = true; }
        internal void Show(View view) { Ui.Nav.Root(view); Ui.Dirty = true; }
        internal void Back() => Host.Back();
        internal void Select(string key) => Host.Select(key);
        internal void Jump(string section, string key = null, string filter = null)
            => Host.Jump(section, key, filter);

        internal void Say(string line, Tone tone = Tone.Body)
        {
            Ui.Messages.Say(line, tone);
            Ui.Dirty = true;
        }

        internal void Toast(string line, Tone tone = Tone.Body)
        {
            Ui.Messages.Toast(line, tone);
            Ui.Dirty = true;
        }

        internal void Confirm(string title, string text, string confirmLabel, System.Action yes,
            Look look = Look.Danger)
        {
            Ui.Modal = new ModalSpec { Title = title, Text = text, ConfirmLabel = confirmLabel, Yes = yes, Look = look };
            Ui.Dirty = true;
        }

        internal void Prompt(string title, string text, string value, System.Action<string> submit,
            string confirmLabel = "OK")
        {
            Ui.Modal = new ModalSpec
            {
                Title = title, Text = text, Value = value ?? string.Empty, Submit = submit,
                ConfirmLabel = confirmLabel,
            };
            Ui.Dirty = true;
        }

        /// <summary>
        /// Goes through the dispatcher without an arm key, so a two-press edit from here arms under
        /// a null key.
        /// </summary>
        internal void Do(Edit edit) => Dispatch.Do(edit);
        internal void Refresh() => Ui.Dirty = true;

        /// <summary>Every key registered anywhere, so the surface reads it once a frame instead of each
        /// view polling on its own.</summary>
        internal readonly List<Shortcut> Shortcuts = new List<Shortcut>();

        internal sealed class Shortcut
        {
            internal KeyCode Key;
            internal bool Ctrl;
            internal System.Action Action;
            internal string Hint;

            // Which view registered it.
            internal ViewState State;
        }

        internal void Hotkey(KeyCode key, System.Action action, bool ctrl = false, string hint = null)
        {
            // A null action registers nothing; each shortcut remembers the view state current when
            // it was added.
            if (action != null) Shortcuts.Add(new Shortcut { Key = key, Ctrl = ctrl, Action = action, Hint = hint, State = State });
        }
    }
}
