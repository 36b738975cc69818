using System;
using System.Text;

namespace Jalnolor.Ui.Rules
{
    /// <summary>
    /// How a key reads to a player, and which keys may be bound. Works on the key's name, so it
    /// is testable without the engine.
    /// </summary>
    internal static class KeyGlyphs
    {
        /// <summary>
        /// A key's name as a player says it: "Alpha1" is "1", "Keypad1" is "Num 1", "LeftShift" is
        /// "Left Shift", "Return" is "Enter", "None" is "Not set".
        /// </summary>
        internal static string Friendly(string key)
        {
            if (string.IsNullOrEmpty(key) || key == "None") return "Not set";
            switch (key)
            {
                case "Return": return "Enter";
                case "Escape": return "Esc";
                case "Backspace": return "Backspace";
                case "KeypadEnter": return "Num Enter";
                case "Mouse0": return "Left mouse";
                case "Mouse1": return "Right mouse";
                case "Mouse2": return "Middle mouse";
            }
            if (key.Length == 6 && key.StartsWith("Alpha", StringComparison.Ordinal)) return key.Substring(5);
            if (key.StartsWith("Keypad", StringComparison.Ordinal)) return "Num " + Spaced(key.Substring(6));
            return Spaced(key);
        }

        /// <summary>The key with its modifiers, as "Ctrl + Shift + G".</summary>
        internal static string Combo(string key, bool ctrl, bool shift, bool alt)
        {
            var sb = new StringBuilder();
            if (ctrl) sb.Append("Ctrl + ");
            if (shift) sb.Append("Shift + ");
            if (alt) sb.Append("Alt + ");
            return sb.Append(Friendly(key)).ToString();
        }

        /// <summary>A hover hint in the game's own style: the key in yellow brackets, then what it does.</summary>
        internal static string Hint(string key, string verb) =>
            "[<color=yellow><b>" + key + "</b></color>] " + verb;

        /// <summary>
        /// Whether a pressed key may be bound. Not the mouse, whose click starts the capture; not
        /// Escape, which cancels it; not a modifier, which only changes another key.
        /// </summary>
        internal static bool Capturable(string key)
        {
            if (string.IsNullOrEmpty(key) || key == "None" || key == "Escape") return false;
            if (key.StartsWith("Mouse", StringComparison.Ordinal) || key.StartsWith("Joystick", StringComparison.Ordinal)) return false;
            return !(key.EndsWith("Shift", StringComparison.Ordinal) || key.EndsWith("Control", StringComparison.Ordinal)
                || key.EndsWith("Alt", StringComparison.Ordinal) || key.EndsWith("Command", StringComparison.Ordinal));
        }

        // A space before each capital that follows a lower-case letter or a digit.
        private static string Spaced(string name)
        {
            var sb = new StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1])) sb.Append(' ');
                sb.Append(name[i]);
            }
            return sb.ToString();
        }
    }
}
