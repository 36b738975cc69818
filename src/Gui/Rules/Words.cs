/*
 * Turns identifier-style names into spaced text. It puts a space before a capital that follows a
 * non-capital and lower-cases that capital, turns underscores into spaces, and keeps the first
 * character as it is. Example: "iron_scrapPile" gives "iron scrap pile". It differs from
 * SettingsRules.Words, which capitalises the first letter and splits capital runs.
 */
using System.Text;

namespace Jalnolor.Gui.Rules
{
    internal static class Words
    {
        internal static string Spaced(string name)
        {
            if (string.IsNullOrEmpty(name))
                return string.Empty;
            var sb = new StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(name[i - 1]))
                    sb.Append(' ').Append(char.ToLowerInvariant(c));
                else if (c == '_')
                    sb.Append(' ');
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
