/*
 * Builds a settings menu over BepInEx config entries. The top screen lists each shown section with
 * its entry count and an Open button that pushes a section screen. The section screen draws one
 * row per entry through ModSettings.Draw and hands it host.Refresh, so every change redraws the
 * rows. ModSettings gathers the entries once by reflection over ModConfig and caches them, and
 * Sections and In filter that cached list. Draw picks a widget from the setting's type and whether
 * this player may edit it, and typed text goes through Commit, which parses it or reports an error
 * without touching the value.
 */
using System;
using System.Linq;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Gui
{
    /// <summary>The mod's own settings, reachable from the game's main menu.</summary>
    internal sealed class SettingsScreen : ScreenView
    {
        internal override string Title => "Mod settings";
        /// <summary>
        /// Re-read on each access, so the subtitle follows whether this game is currently a client
        /// of a server.
        /// </summary>
        internal override string Subtitle => ModSettings.OnAServer ? "World settings are the server's; an admin may change them from here." : "Saved to the config file as you change it.";

        internal override void Build(ColonyScreen host, Column column)
        {
            foreach (var section in ModSettings.Sections())
            {
                // When TryRow yields no row, that section is skipped and the loop carries on with
                // the next one.
                if (!column.TryRow(out var row)) continue;
                Widgets.Caption(row, Rules.SettingsRules.SectionLabel(section), 300f);
                Widgets.Caption(row, ModSettings.In(section).Count.ToString(), 80f);
                // The Open lambda captures this per-section copy, so each button pushes the screen
                // for its own section.
                var chosen = section;
                Widgets.Button(row, "Open", 160f, () => host.Push(new SettingsSectionScreen(chosen)));
            }
        }
    }

    /// <summary>One section's settings — changing one updates the row in place.</summary>
    internal sealed class SettingsSectionScreen : ScreenView
    {
        private readonly string _section;

        internal SettingsSectionScreen(string section)
        {
            _section = section;
        }

        internal override string Title => Rules.SettingsRules.SectionLabel(_section);
        internal override string Subtitle => "Changes apply at once. '?' says what a setting does. '(world)' is the server's.";

        internal override void Build(ColonyScreen host, Column column)
        {
            foreach (var entry in ModSettings.In(_section))
            {
                if (!column.TryRow(out var row)) continue;
                // Passing host.Refresh lets Draw redraw the rows after a value or a reset changes.
                ModSettings.Draw(row, entry, host.Refresh);
            }
        }
    }

    /// <summary>
    /// The settings behind the screens, gathered from ModConfig's config entry
    /// properties by reflection.
    /// </summary>
    internal static class ModSettings
    {
        private static System.Collections.Generic.List<BepInEx.Configuration.ConfigEntryBase> _all;

        internal static System.Collections.Generic.IReadOnlyList<BepInEx.Configuration.ConfigEntryBase> All()
        {
            // The list is built on the first call and reused afterwards, so properties are read
            // only once.
            if (_all != null) return _all;
            _all = new System.Collections.Generic.List<BepInEx.Configuration.ConfigEntryBase>();
            foreach (var f in typeof(ModConfig).GetProperties(
                         System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public |
                         System.Reflection.BindingFlags.NonPublic))
            {
                // Only properties whose type derives from ConfigEntryBase are kept, and a property
                // whose value is null fails the pattern and is skipped.
                if (!typeof(BepInEx.Configuration.ConfigEntryBase).IsAssignableFrom(f.PropertyType)) continue;
                if (f.GetValue(null) is BepInEx.Configuration.ConfigEntryBase entry) _all.Add(entry);
            }
            return _all;
        }

        internal static System.Collections.Generic.List<string> Sections()
        {
            // The ordinal SortedSet removes duplicate section names and orders them by character
            // code, so "B" sorts before "a".
            var set = new System.Collections.Generic.SortedSet<string>(StringComparer.Ordinal);
            foreach (var entry in All())
                if (Rules.SettingsRules.Shown(entry.Definition.Section, FeatureGates.DevGallery))
                    set.Add(entry.Definition.Section);
            return new System.Collections.Generic.List<string>(set);
        }

        internal static System.Collections.Generic.List<BepInEx.Configuration.ConfigEntryBase> In(string section)
        {
            var rows = new System.Collections.Generic.List<BepInEx.Configuration.ConfigEntryBase>();
            foreach (var entry in All())
                if (entry.Definition.Section == section) rows.Add(entry);
            return rows;
        }

        /// <summary>
        /// False whenever ZNet.instance is null, and also when this process is itself the server.
        /// </summary>
        internal static bool OnAServer => ZNet.instance != null && !ZNet.instance.IsServer();

        /// <summary>
        /// Who may change it. A synced value belongs to the server: only the
        /// server's, or a client an admin has let in, may. Everything else is
        /// this player's own.
        /// </summary>
        private static bool Editable(BepInEx.Configuration.ConfigEntryBase entry)
        {
            // The second argument is true when this is not a client of a server, and a missing
            // SynchronizationManager counts as not admin.
            return Rules.SettingsRules.Editable(ModConfig.IsSynced(entry), !OnAServer,
                Jotunn.Managers.SynchronizationManager.Instance != null &&
                Jotunn.Managers.SynchronizationManager.Instance.PlayerIsAdmin);
        }

        /// <summary>One setting as a row. A text box for the types that have no slider.</summary>
        internal static void Draw(Row row, BepInEx.Configuration.ConfigEntryBase entry, Action refresh)
        {
            // Every widget writes through here, so each change is followed by a redraw.
            void set(object v)
            {
                entry.BoxedValue = v;
                refresh();
            }

            var synced = ModConfig.IsSynced(entry);
            // A synced entry named "MaxCount" would show as its Words form followed by " (world)".
            var name = Rules.SettingsRules.Words(entry.Definition.Key) + (synced ? " (world)" : string.Empty);
            var type = entry.SettingType;
            var value = entry.BoxedValue;

            // A setting the server has set shows them the value.
            if (!Editable(entry))
            {
                Widgets.Caption(row, name, 300f);
                // Read-only rows show the current value as text, with the help line prefixed by
                // "Set by the server.".
                Widgets.Label(row, Convert.ToString(value), 150f, Jotunn.Managers.GUIManager.Instance.ValheimOrange);
                Widgets.Help(row, "Set by the server. " + (entry.Description?.Description ?? string.Empty));
                return;
            }

            // An int without a min/max range gets a text box, while an int with a range gets a
            // slider.
            var asText = type == typeof(string) || type == typeof(KeyCode) ||
                         ((type == typeof(float) || type == typeof(int)) && Range(entry) == null);
            if (asText)
            {
                Widgets.Caption(row, name, 300f);
                // For text rows the trailers come before the field, unlike the other widgets,
                // which get them after.
                Trailers(row, entry, refresh);
                Widgets.Field(row, Convert.ToString(value), text => Commit(entry, text, set), "");
                return;
            }

            if (type == typeof(bool))
                Widgets.Flag(row, name, (bool)value, v => set(v));
            else if (type.IsEnum)
            {
                var names = Enum.GetNames(type);
                // The index is -1 when the current value's name is not one of the enum's names.
                var index = Array.IndexOf(names, value.ToString());
                Widgets.Cycle(row, name, names, index, i => set(Enum.Parse(type, names[i])));
            }
            else
            {
                var whole = type == typeof(int);
                // Range is non-null here for float and int, because a null range already sent them
                // to the text branch.
                var range = Range(entry);
                var step = Rules.SettingsRules.Step(range[0], range[1]);
                // The format shows a float 3.14159 as "3.14", and an int slider rounds 7.6 to 8
                // both for display and when saved.
                Widgets.Number(row, name, Convert.ToSingle(value), range[0], range[1], step,
                    v => whole ? Mathf.RoundToInt(v).ToString() : v.ToString("0.##"),
                    v => set(whole ? (object)Mathf.RoundToInt(v) : v));
            }
            Trailers(row, entry, refresh);
        }

        /// <summary>Reset, and the real help line — here so every type has them.</summary>
        private static void Trailers(Row row, BepInEx.Configuration.ConfigEntryBase entry, Action refresh)
        {
            // The static Equals compares the boxed values, so Reset appears only while the value
            // differs from the default.
            if (!Equals(entry.BoxedValue, entry.DefaultValue))
                Widgets.Button(row, "Reset", 80f, () =>
                {
                    entry.BoxedValue = entry.DefaultValue;
                    refresh();
                });
            var help = entry.Description?.Description;
            if (!string.IsNullOrEmpty(help)) Widgets.Help(row, help);
        }

        /// <summary>Turn what the player typed into the setting's type.</summary>
        private static void Commit(BepInEx.Configuration.ConfigEntryBase entry, string text, Action<object> set)
        {
            var type = entry.SettingType;
            // Null input becomes an empty string, and surrounding spaces are trimmed before
            // parsing.
            var t = (text ?? string.Empty).Trim();
            if (type == typeof(string))
            {
                set(t);
                return;
            }
            if (type == typeof(KeyCode))
            {
                // Parsing ignores case, so "f5" becomes F5, and a failed parse leaves the value
                // unchanged.
                if (Enum.TryParse<KeyCode>(t, true, out var key)) set(key);
                else Report.Say("'" + t + "' is not a key name. Try one like F5, LeftBracket or Backslash.");
                return;
            }
            if (type == typeof(int))
            {
                // int.TryParse uses the current culture, while the float parse below uses the
                // invariant one.
                if (int.TryParse(t, out var i)) set(i);
                else Report.Say("'" + t + "' is not a whole number.");
                return;
            }
            // With the invariant culture, "1.5" parses on any machine locale, but "1,5" fails and
            // is reported.
            if (float.TryParse(t, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var f))
                set(f);
            else
                Report.Say("'" + t + "' is not a number.");
        }

        /// <summary>A slider's limits from the config's own description — null if there are none.</summary>
        private static float[] Range(BepInEx.Configuration.ConfigEntryBase entry)
        {
            var aa = entry.Description?.AcceptableValues;
            if (aa == null) return null;
            // The limits are read by name via reflection, so any acceptable-values object without
            // both MinValue and MaxValue properties yields null.
            var min = aa.GetType().GetProperty("MinValue");
            var max = aa.GetType().GetProperty("MaxValue");
            if (min == null || max == null) return null;
            return new[] { Convert.ToSingle(min.GetValue(aa)), Convert.ToSingle(max.GetValue(aa)) };
        }
    }
}
