using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Ui
{
    /// <summary>One line the panel has said, and when it said it.</summary>
    internal readonly struct Said
    {
        internal readonly string Text;
        internal readonly Tone Tone;
        internal readonly float At;
        internal Said(string text, Tone tone, float at) { Text = text; Tone = tone; At = at; }
    }

    /// <summary>Everything the panel has said, kept from when it first opened rather than from the last
    /// time somebody looked, so a person who looked away can still find what happened.</summary>
    internal sealed class MessageLog
    {
        private readonly List<Said> _lines = new List<Said>();
        private readonly List<Said> _toasts = new List<Said>();

        internal const int Kept = 20;
        internal const float ToastSeconds = 4f;

        internal bool LogOpen;
        internal IReadOnlyList<Said> Lines => _lines;
        internal IReadOnlyList<Said> Toasts => _toasts;
        internal Said? Latest => _lines.Count == 0 ? (Said?)null : _lines[_lines.Count - 1];

        internal void Say(string text, Tone tone = Tone.Body)
        {
            if (string.IsNullOrEmpty(text)) return;
            _lines.Add(new Said(text, tone, Time.unscaledTime));
            // Keeps the newest 20 lines, dropping the oldest first.
            if (_lines.Count > Kept) _lines.RemoveAt(0);
        }

        /// <summary>A line that is <i>about</i> something the player just did, not prose for the record.</summary>
        internal void Toast(string text, Tone tone = Tone.Body)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Remembered too, because what was seen vanishing needs to be findable afterwards.
            Say(text, tone);
            _toasts.Add(new Said(text, tone, Time.unscaledTime));
            // At most three toasts show; a fourth pushes out the oldest, which stays in the log.
            if (_toasts.Count > 3) _toasts.RemoveAt(0);
        }

        /// <summary>Lapse the toasts that have been up too long. Their lines stay in <see cref="Lines"/>.</summary>
        internal bool Expire()
        {
            float now = Time.unscaledTime;
            int before = _toasts.Count;
            // A toast lapses once it has been up more than 4 seconds of unscaled time.
            _toasts.RemoveAll(t => now - t.At > ToastSeconds);
            // True only when something lapsed, so a caller redraws just then.
            return _toasts.Count != before;
        }

        /// <summary>
        /// An index out of range is ignored.
        /// </summary>
        internal void Dismiss(int index) { if (index >= 0 && index < _toasts.Count) _toasts.RemoveAt(index); }

        /// <summary>
        /// Also closes the log view, so reopening starts empty and closed.
        /// </summary>
        internal void Clear() { _lines.Clear(); _toasts.Clear(); LogOpen = false; }
    }
}
