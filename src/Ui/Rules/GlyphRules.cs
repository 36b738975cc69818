using System;
using System.Text;

namespace Jalnolor.Ui.Rules
{
    /// <summary>
    /// Decides which characters may be drawn as they are, and what to show instead.
    /// </summary>
    internal static class GlyphRules
    {
        /// <summary>Fallback spellings for signs the font may lack, best first.</summary>
        private static readonly System.ValueTuple<char, string[]>[] Fallbacks =
        {
            new System.ValueTuple<char, string[]>('…', new string[] { "..." }),
            new System.ValueTuple<char, string[]>('✕', new string[] { "×", "x" }),
            new System.ValueTuple<char, string[]>('✖', new string[] { "×", "x" }),
            new System.ValueTuple<char, string[]>('▲', new string[] { "↑", "^" }),
            new System.ValueTuple<char, string[]>('▼', new string[] { "↓", "v" }),
            new System.ValueTuple<char, string[]>('▾', new string[] { "▼", "↓", "v" }),
            new System.ValueTuple<char, string[]>('›', new string[] { ">" }),
            new System.ValueTuple<char, string[]>('‹', new string[] { "<" }),
            new System.ValueTuple<char, string[]>('●', new string[] { "•", "*" }),
            new System.ValueTuple<char, string[]>('•', new string[] { "*" }),
            new System.ValueTuple<char, string[]>('↺', new string[] { "↻", "<-" }),
            new System.ValueTuple<char, string[]>('→', new string[] { "->" }),
            new System.ValueTuple<char, string[]>('←', new string[] { "<-" }),
            new System.ValueTuple<char, string[]>('↑', new string[] { "^" }),
            new System.ValueTuple<char, string[]>('↓', new string[] { "v" }),
            new System.ValueTuple<char, string[]>('−', new string[] { "-" }),
            new System.ValueTuple<char, string[]>('–', new string[] { "-" }),
            new System.ValueTuple<char, string[]>('—', new string[] { "-" })
        };

        /// <summary>Rewrites <paramref name="text"/> so every non-ASCII sign <paramref name="has"/>
        /// cannot draw is replaced by a known fallback; unknown signs are left as they are.</summary>
        internal static string Printable(string text, Func<char, bool> has)
        {
            if (string.IsNullOrEmpty(text) || has == null) return text;

            StringBuilder written = null;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // ASCII is assumed drawable and never tested against has. Only signs at or above
                // 128 that has rejects are replaced.
                string replacement = c >= 128 && !has(c) ? Substitute(c, has) : null;
                if (replacement == null)
                {
                    if (written != null) written.Append(c);
                    continue;
                }
                // The builder is created only at the first replacement and seeded with the
                // untouched prefix, so text needing no change costs no allocation.
                if (written == null) written = new StringBuilder(text, 0, i, text.Length + 8);
                written.Append(replacement);
            }
            // When nothing was replaced, the same string instance is returned.
            return written != null ? written.ToString() : text;
        }

        /// <summary>
        /// The first spelling of <paramref name="sign"/> that <paramref name="has"/> can draw,
        /// or null when the sign has no fallbacks.
        /// </summary>
        private static string Substitute(char sign, Func<char, bool> has)
        {
            foreach (System.ValueTuple<char, string[]> pair in Fallbacks)
            {
                char target = pair.Item1;
                string[] preferences = pair.Item2;
                if (target != sign) continue;
                for (int i = 0; i < preferences.Length; i++)
                {
                    string option = preferences[i];
                    if (!Drawable(option, has)) continue;
                    return option;
                }
                // Nothing drawable: fall back to the last, plainest spelling.
                return preferences[preferences.Length - 1];
            }
            return null;
        }

        private static bool Drawable(string text, Func<char, bool> has)
        {
            foreach (char c in text)
                if (c >= 128 && !has(c)) return false;
            return true;
        }
    }
}
