using Jalnolor.Ui.Rules;
using UI = UnityEngine.UI;
using UnityEngine;

namespace Jalnolor.Ui
{
    /// <summary>Keyboard input, read once, and translated.</summary>
    internal static class NavInput
    {
        internal static bool Ctrl
            => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
            || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);

        internal static bool Shift => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

        // Held-key repeat for the arrows.
        private const float RepeatDelay = 0.38f, RepeatEvery = 0.07f;
        private static KeyCode _held;
        private static float _heldSince, _lastRepeat;

        /// <summary>This frame's intent, translated and classified here so it can be tested.
        /// Tab moves between controls and Ctrl-Tab between pages, Shift going back; arrows move and
        /// repeat while held.</summary>
        internal static NavKey Read()
        {
            // Ctrl switches pages and Shift reverses, giving four meanings for Tab.
            if (Pressed(KeyCode.Tab)) return Ctrl ? (Shift ? NavKey.PrevSection : NavKey.NextSection) : (Shift ? NavKey.Prev : NavKey.Next);
            if (Pressed(KeyCode.Escape)) return NavKey.Back;
            if (Pressed(KeyCode.Return) || Pressed(KeyCode.KeypadEnter)) return NavKey.Accept;
            // Ctrl turns paging by rows into paging by pages.
            if (Pressed(KeyCode.PageUp)) return Ctrl ? NavKey.PrevSection : NavKey.PageUp;
            if (Pressed(KeyCode.PageDown)) return Ctrl ? NavKey.NextSection : NavKey.PageDown;
            if (Pressed(KeyCode.Home)) return NavKey.First;
            if (Pressed(KeyCode.End)) return NavKey.Last;
            if (Repeating(KeyCode.UpArrow)) return NavKey.Up;
            if (Repeating(KeyCode.DownArrow)) return NavKey.Down;
            if (Repeating(KeyCode.LeftArrow)) return NavKey.Left;
            if (Repeating(KeyCode.RightArrow)) return NavKey.Right;
            // An up rather than a window-focus event, because a key still marked held when the player
            // alt-tabs comes back as an immediate repeat.
            if (_held != KeyCode.None && !Input.GetKey(_held)) _held = KeyCode.None;
            return NavKey.None;
        }

        /// <summary>`0` through `9`, the lowest first on tied frames, or -1.</summary>
        internal static int Digit()
        {
            // Top-row digits only; the keypad digits are not read.
            for (int n = 0; n <= 9; n++)
                if (Input.GetKeyDown((KeyCode)((int)KeyCode.Alpha0 + n))) return n;
            return -1;
        }

        internal static bool Pressed(KeyCode key) => Input.GetKeyDown(key);

        private static bool Repeating(KeyCode key)
        {
            float now = Time.unscaledTime;
            // A fresh press fires at once and restarts the delay: the next repeat comes 0.38 s
            // later, then one every 0.07 s.
            if (Input.GetKeyDown(key)) { _held = key; _heldSince = now; _lastRepeat = now; return true; }
            // Only the most recently pressed arrow repeats; another held arrow stays quiet.
            if (_held != key || !Input.GetKey(key)) return false;
            if (now - _heldSince < RepeatDelay || now - _lastRepeat < RepeatEvery) return false;
            _lastRepeat = now;
            return true;
        }
    }
}
