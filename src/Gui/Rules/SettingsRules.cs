/*
 * Helpers for the settings screen. They decide whether an entry can be edited, turn config keys
 * and section names into labels, hide the release and development sections, and choose a slider
 * step size.
 */
using System;
using System.Text;

namespace Jalnolor.Gui.Rules
{
    internal static class SettingsRules
    {
        internal const string DevelopmentSection = "9 - Development";
        internal const string ReleaseSection = "7 - Release";

        /// <summary>
        /// Synced settings can be changed only on the server or by an admin. Unsynced ones are
        /// always editable.
        /// </summary>
        internal static bool Editable(bool synced, bool server, bool admin) => !synced | server | admin;

        /// <summary>
        /// Splits camel case into lower-case words and capitalises the first letter. A capital run
        /// stays together until its last capital, which starts the next word when a lower-case
        /// letter follows. Examples: "maxItemCount" gives "Max item count", and "UIScale" gives "UI
        /// scale".
        /// </summary>
        internal static string Words(string key)
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;
            var sb = new StringBuilder(key.Length + 8);
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                bool wordStart = i > 0 && char.IsUpper(c)
                    && (!char.IsUpper(key[i - 1]) || i + 1 < key.Length && char.IsLower(key[i + 1]));
                if (wordStart)
                    sb.Append(' ');
                sb.Append(i == 0 ? char.ToUpperInvariant(c) : wordStart ? char.ToLowerInvariant(c) : c);
            }
            return sb.ToString();
        }

        internal static string SectionLabel(string section)
        {
            if (string.IsNullOrEmpty(section))
                return string.Empty;
            // Strips the "N - " prefix. Example: "5 - Combat" gives "Combat". A name without the
            // separator comes back unchanged.
            int dash = section.IndexOf(" - ", StringComparison.Ordinal);
            return dash < 0 ? section : section.Substring(dash + 3);
        }

        /// <summary>
        /// The release section is always hidden. The development section shows only in developer
        /// mode.
        /// </summary>
        internal static bool Shown(string section, bool developer) =>
            section != ReleaseSection && (developer || section != DevelopmentSection);

        /// <summary>
        /// Aims for about 60 steps across the range and rounds the step up to 1, 2, 5 or 10 times a
        /// power of ten. Example: 0 to 100 gives rough 1.667 and magnitude 1, so 2 is the first
        /// factor at least that big. An empty or inverted range falls back to 1.
        /// </summary>
        internal static float Step(float min, float max)
        {
            float range = max - min;
            if (range <= 0f)
                return 1f;
            float rough = range / 60f;
            float magnitude = (float)Math.Pow(10d, Math.Floor(Math.Log10(rough)));
            foreach (float factor in new[] { 1f, 2f, 5f, 10f })
            {
                if (factor * magnitude >= rough)
                    return factor * magnitude;
            }
            return 10f * magnitude;
        }
    }
}
