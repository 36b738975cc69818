using System.Collections.Generic;
using System.Text;

namespace Jalnolor.Core
{
    // Turns the words Valheim stores into words a human reads quickly in
    // the GUI.
    internal static class NameRules
    {
        // Written out where the code form does not read as a word itself.
        private static readonly Dictionary<string, string> BiomeWords = new Dictionary<string, string>
        {
            { "AshLands", "Ashlands" },
            { "Mountain", "Mountains" },
        };

        internal static string Biome(string code)
        {
            if (string.IsNullOrEmpty(code)) return string.Empty;
            // A code found in the table is used as written, with no spacing added.
            return BiomeWords.TryGetValue(code, out string words) ? words : Spaced(code);
        }

        // Every biome a comma-separated flag set names, each readable
        // name listed once.
        internal static List<string> Biomes(string flagsText)
        {
            List<string> words = new List<string>();
            if (string.IsNullOrEmpty(flagsText)) return words;

            foreach (string piece in flagsText.Split(','))
            {
                string code = piece.Trim();

                // Skip an empty piece, "None" & a numeric flag.
                if (code.Length == 0 || code == "None" || char.IsDigit(code[0]))
                {
                    continue;
                }
                string name = Biome(code);
                // Names are compared after translation, so two codes giving one readable name
                // appear once.
                if (!words.Contains(name)) words.Add(name);
            }
            return words;
        }

        // A prefab name made readable: spaced, with only its first letter upper case.
        internal static string Readable(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return string.Empty;
            // Underscores become spaces before case changes are spaced, then only the first letter
            // stays upper case.
            string spaced = Spaced(prefab.Replace('_', ' ')).Trim();
            if (spaced.Length == 0) return string.Empty;
            return char.ToUpperInvariant(spaced[0]) + spaced.Substring(1).ToLowerInvariant();
        }

        // One space at each change from lower case to upper - never numbers, & never an acronym inside a word.
        private static string Spaced(string text)
        {
            StringBuilder builder = new StringBuilder(text.Length + 4);
            for (int i = 0; i < text.Length; i++)
            {
                // Only lower-to-upper splits, so digits and a run of capitals stay joined.
                if (i > 0 && char.IsUpper(text[i]) && char.IsLower(text[i - 1]))
                {
                    builder.Append(' ');
                }
                builder.Append(text[i]);
            }
            return builder.ToString();
        }
    }
}
