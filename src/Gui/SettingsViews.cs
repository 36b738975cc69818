/*
 * Builds the settings screen: a searchable list of config sections, plus detail views that show
 * and edit each BepInEx setting in place. All() finds every config entry on ModConfig by
 * reflection, caches the result, and hooks each distinct ConfigFile so that any change raises
 * Revision. The List view draws a search box and a matches row or an about row, then one row per
 * visible section with its hit count; DetailFor turns the selected key into a Group or About view.
 * Group picks an editor for each setting by its type. Every change goes through d.Do as an Edit,
 * and Reset keeps the prior value for its undo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using Jalnolor.Core;
using Jalnolor.Gui.Rules;
using Jalnolor.Ui;
using Jalnolor.Ui.Rules;
using UnityEngine;

namespace Jalnolor.Gui
{
    /// <summary>Every knob the mod reads, with the pages that show her and change her.</summary>
    internal static class SettingsViews
    {
        /// <summary>
        /// Section rows use this prefix plus the section name as their selection key, and DetailFor
        /// strips it off again to recover the section.
        /// </summary>
        private const string GroupPrefix = "group:";
        /// <summary>
        /// Key of the row that gathers matches from all sections; it is listed only while a search
        /// is typed and opens a Group with a null section.
        /// </summary>
        private const string MatchesKey = "matches";
        /// <summary>
        /// Key of the about row, which is listed only when the search box is empty.
        /// </summary>
        private const string AboutKey = "about";

        /// <summary>The setting whose key is being captured, or null.</summary>
        private static string _capturing;

        /// Goes up each time a setting changes.
        internal static long Revision { get; private set; }

        /// <summary>
        /// Filled on the first All() call and reused from then on.
        /// </summary>
        private static List<ConfigEntryBase> _all;

        /// Every setting the mod has, whether or not it is shown anywhere.
        internal static IReadOnlyList<ConfigEntryBase> All()
        {
            if (_all != null) return _all;
            _all = new List<ConfigEntryBase>();
            // Config files already hooked, so a file shared by many entries gets one handler and
            // Revision rises once per change rather than once per entry.
            var wired = new HashSet<ConfigFile>();
            // Scans ModConfig's static properties, public and non-public, because entries are
            // exposed there as properties.
            foreach (var prop in typeof(ModConfig).GetProperties(
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Skips properties whose declared type is not a config entry, before their getter
                // is run.
                if (!typeof(ConfigEntryBase).IsAssignableFrom(prop.PropertyType)) continue;
                // A null value fails the pattern and is skipped, so entries that return null are
                // never listed.
                if (!(prop.GetValue(null) is ConfigEntryBase entry)) continue;
                _all.Add(entry);
                // HashSet.Add returns false for a file already seen, which keeps the handler to
                // one per file.
                if (entry.ConfigFile != null && wired.Add(entry.ConfigFile))
                    entry.ConfigFile.SettingChanged += (_, __) => Revision++;
            }
            return _all;
        }

        /// Sections with something to show.
        internal static List<string> Groups()
        {
            // An ordinal sorted set removes repeated sections, since many entries share one, and
            // gives the same order under every culture.
            var set = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var entry in All())
                if (SettingsRules.Shown(entry.Definition.Section,
                    Core.FeatureGates.DevGallery)) set.Add(entry.Definition.Section);
            return new List<string>(set);
        }

        /// <summary>
        /// Returns the entries of one section that match the query; a null section means every
        /// shown section, which feeds both the match row's count and the all-sections Group.
        /// </summary>
        private static List<ConfigEntryBase> In(string section, string query)
        {
            var picked = new List<ConfigEntryBase>();
            foreach (var entry in All())
            {
                // With a named section, entries are filtered only by section and query and not by
                // Shown.
                if (section != null && entry.Definition.Section != section) continue;
                if (section == null && !SettingsRules.Shown(entry.Definition.Section,
                    Core.FeatureGates.DevGallery)) continue;
                if (Matches(entry, query)) picked.Add(entry);
            }
            return picked;
        }

        /// <summary>
        /// The query is tried against the spaced name, the raw key, the description (which may be
        /// null) and the section's label.
        /// </summary>
        private static bool Matches(ConfigEntryBase entry, string query) =>
            Picks.Match(query, NameOf(entry), entry.Definition.Key,
                entry.Description?.Description,
                SettingsRules.SectionLabel(entry.Definition.Section));

        private static string NameOf(ConfigEntryBase entry) =>
            SettingsRules.Words(entry.Definition.Key);

        /// <summary>
        /// True only while a network session exists and this side is not its server; with no
        /// session, or when hosting, it is false.
        /// </summary>
        internal static bool OnAServer => ZNet.instance != null && !ZNet.instance.IsServer();

        /// <summary>
        /// The third argument is always false here; the rules decide from whether the entry syncs
        /// and whether this side is off a server.
        /// </summary>
        private static bool Editable(ConfigEntryBase entry) =>
            SettingsRules.Editable(ModConfig.IsSynced(entry), !OnAServer, false);

        /// <summary>
        /// Reads MinValue and MaxValue by reflection so that any generic range type works without
        /// knowing its type argument. It returns null when no acceptable values are set, or when
        /// they have no such properties.
        /// </summary>
        private static float[] Range(ConfigEntryBase entry)
        {
            var accepted = entry.Description?.AcceptableValues;
            if (accepted == null) return null;
            var min = accepted.GetType().GetProperty("MinValue");
            var max = accepted.GetType().GetProperty("MaxValue");
            if (min == null || max == null) return null;
            // An int range of 1 to 10 gives {1f, 10f}.
            return new[] { Convert.ToSingle(min.GetValue(accepted)), Convert.ToSingle(max.GetValue(accepted)) };
        }

        /// <summary>
        /// Turns a value into readable text for labels, tooltips and messages; the entry argument
        /// is not read.
        /// </summary>
        private static string Shown(ConfigEntryBase entry, object value)
        {
            if (value is KeyCode key) return KeyGlyphs.Friendly(key.ToString());
            if (value is bool on) return on ? "on" : "off";
            // 0.5f gives "0.5", 2f gives "2" and 1.2345f gives "1.23".
            if (value is float f) return f.ToString("0.##", CultureInfo.InvariantCulture);
            if (value != null && value.GetType().IsEnum) return Rules.Words.Spaced(value.ToString());
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // ------------------------------------------------------------------ list

        internal sealed class List : ListView
        {
            internal override string Title => "Settings";
            internal override string Key => "Settings";
            internal override Signal Watches => Signal.Settings;
            /// <summary>
            /// One pinned row, the search box, is kept above the list.
            /// </summary>
            internal override int PinnedRows => 1;

            internal override void Pinned(Draw d, Pane pane)
            {
                // Keeps the view state so the query lambda in DetailFor can read the live search
                // text later.
                _state = d.State;
                if (pane.Pinned(out Row row, "top"))
                    row.Search(d.State, W.Fill, "Search every setting");
            }

            internal override void Draw(Draw d, Pane pane)
            {
                _state = d.State;
                var query = d.State.Search;
                var searching = !string.IsNullOrEmpty(query);

                // The matches row exists only while searching, and its count covers every shown
                // section.
                if (searching
                    && pane.TryListRow(MatchesKey, d.State.Selected == MatchesKey, out Row found,
                        () => d.Select(MatchesKey)))
                {
                    var hits = In(null, query).Count;
                    found.Label($"Every match ({hits})", W.Fill,
                        hits == 0 ? Tone.Muted : Tone.Accent);
                }

                if (!searching && pane.TryListRow(AboutKey, d.State.Selected == AboutKey, out Row about,
                    () => d.Select(AboutKey)))
                {
                    about.Label("About Jalnolor", W.Fill, Tone.Accent);
                    about.Label("Free edition", W.Of(Size.L), Tone.Muted, align: TextAnchor.MiddleRight);
                }

                // Counts the sections that pass the filter, even when TryListRow declines to draw
                // their row, so the count label stays correct.
                int shown = 0;
                foreach (var section in Groups())
                {
                    var hits = In(section, query).Count;
                    // While searching, sections with no hits are dropped from the list.
                    if (searching && hits == 0) continue;
                    shown++;

                    var key = GroupPrefix + section;
                    if (!pane.TryListRow(key, d.State.Selected == key, out Row row, () => d.Select(key)))
                        continue;
                    row.Label(SettingsRules.SectionLabel(section), W.Fill);
                    // A section tied to a locked feature gets a tag but can still be selected.
                    var locked = Locks.ForConfigSection(section);
                    if (FeatureGates.Locked(locked)) LockedViews.Tag(row, locked);
                    row.Label(hits.ToString(), W.Of(Size.XS), Tone.Muted, align: TextAnchor.MiddleRight);
                }

                if (searching && shown == 0) pane.Empty("No setting matches.");
                pane.CountLabel = searching ? $"{shown} groups match" : $"{shown} groups";
            }

            internal override View DetailFor(Draw d, string key)
            {
                // The lambda reads _state at call time, so an open detail view follows later edits
                // to the search box rather than keeping the text it was opened with.
                Func<string> query = () => _state?.Search;
                if (key == MatchesKey) return new Group(null, query);
                if (key == AboutKey) return new About();
                // Keys that fit none of the three forms give no detail view.
                return key.StartsWith(GroupPrefix, StringComparison.Ordinal)
                    ? new Group(key.Substring(GroupPrefix.Length), query)
                    : null;
            }

            internal override View Overview(Draw d) => new Lambda("Settings", "SettingsOverview", (dd, pane) =>
            {
                // The (world) hint is shown only to a client on a server, the only case where
                // synced entries are locked.
                pane.Paragraph(OnAServer
                    ? "Changes apply at once and are saved to the config file. Settings marked (world) are the server's."
                    : "Changes apply at once and are saved to the config file. Hover a setting's name for what it does.",
                    2, Tone.Muted);
            });

            /// <summary>
            /// Set by Pinned and Draw, and null until the list first draws; until then the query
            /// lambda yields null.
            /// </summary>
            private ViewState _state;
        }

        // ------------------------------------------------------------------ detail

        internal sealed class About : View
        {
            internal override string Title => "About Jalnolor";
            internal override string Key => "Settings:about";
            internal override Signal Watches => Signal.Settings;

            internal override void Draw(Draw d, Pane pane)
            {
                if (pane.TryRow(out Row name, "about:name"))
                {
                    name.Caption("Jalnolor", null);
                    name.Label("0.8.3 - Free edition", W.Fill);
                }
                pane.Paragraph(
                    "A villager colony for Valheim: villagers who live at your hearth, keep your chests and do the work you give them.",
                    2, Tone.Body, "about:what");

                if (pane.TryRow(out Row link, "about:link"))
                {
                    link.Caption("Patreon", null);
                    link.Label("https://patreon.com/ExampleCreator", W.Fill, Tone.Muted);
                    link.Button("Copy link", W.Of(Size.M), () => LockedViews.Copy(d), Look.Primary,
                        enabled: true, tip: null, key: "about:copy");
                }

                // The section header is written once, before the first locked feature. When no
                // feature is locked, a thank-you note is shown instead.
                var wip = false;
                foreach (var feature in Locks.All)
                {
                    if (!FeatureGates.Locked(feature)) continue;
                    if (!wip) pane.Section("Work in progress - being tested on Patreon");
                    wip = true;
                    if (pane.TryRow(out Row row, "about:wip:" + feature))
                    {
                        row.Label(Locks.Title(feature), W.Of(Size.L), Tone.Accent);
                        row.Label(Locks.Blurb(feature), W.Fill, Tone.Muted, Locks.Blurb(feature));
                        row.Button("?", W.Of(Size.XS), () => LockedViews.Info(d, feature), Look.Flat,
                            enabled: true, tip: null, key: "about:info:" + feature);
                    }
                }
                if (!wip)
                    pane.Paragraph("Thank you for supporting the mod - this build carries everything, the work in progress included.",
                        2, Tone.Good, "about:thanks");
            }
        }

        /// <summary>
        /// Lists and edits the settings of one section, or of every shown section when the section
        /// is null.
        /// </summary>
        internal sealed class Group : View
        {
            private readonly string _section;
            /// <summary>
            /// Supplies the current search text on each draw; it may be null, which means no filter
            /// text.
            /// </summary>
            private readonly Func<string> _query;

            internal Group(string section, Func<string> query)
            {
                _section = section;
                _query = query;
            }

            internal override string Title =>
                _section == null ? "Every match" : SettingsRules.SectionLabel(_section);
            /// <summary>
            /// "*" gives the all-sections view a key that no section name alone produces.
            /// </summary>
            internal override string Key => "Settings:" + (_section ?? "*");
            internal override Signal Watches => Signal.Settings;

            internal override string Subtitle(Draw d)
            {
                var query = _query?.Invoke();
                // A query of "speed" gives the subtitle matching "speed".
                return string.IsNullOrEmpty(query) ? null : "matching \"" + query + "\"";
            }

            internal override void Draw(Draw d, Pane pane)
            {
                var query = _query?.Invoke();
                var settings = In(_section, query);
                if (settings.Count == 0)
                {
                    pane.Empty(string.IsNullOrEmpty(query)
                        ? "Nothing here."
                        : "No setting here matches.");
                    return;
                }

                // The all-sections view never shows a lock banner. A locked section shows one and
                // makes the whole pane read-only.
                var locked = _section == null ? Rules.Locked.None : Locks.ForConfigSection(_section);
                if (FeatureGates.Locked(locked))
                {
                    LockedViews.Banner(pane, locked);
                    pane.ReadOnly = true;
                }

                // Holds the last header written. A header is added whenever consecutive entries
                // change section, so headers repeat if sections alternate in All() order.
                string section = null;
                foreach (var entry in settings)
                {
                    if (_section == null && entry.Definition.Section != section)
                    {
                        section = entry.Definition.Section;
                        pane.Section(SettingsRules.SectionLabel(section));
                    }
                    // The row key joins section and key so that equal keys in different sections
                    // do not collide.
                    if (!pane.TryRow(out Row row, "entry:" + entry.Definition.Section + "/" + entry.Definition.Key))
                        continue;
                    Editor(d, row, entry);
                }
            }

            private static void Editor(Draw d, Row row, ConfigEntryBase entry)
            {
                var synced = ModConfig.IsSynced(entry);
                // What the option does, from its own description.
                var meaning = entry.Description?.Description;
                // The name takes 42% of the row and shows the entry's description as its tooltip.
                row.Label(NameOf(entry) + (synced ? " (world)" : string.Empty), W.Fr(0.42f),
                    Tone.Body, tip: meaning);
                var type = entry.SettingType;
                var value = entry.BoxedValue;

                // A setting that cannot be edited shows its value as text with a tooltip. A small
                // spacer takes the place of the reset button.
                if (!Editable(entry))
                {
                    row.Label(Shown(entry, value), W.Fill, Tone.Accent, "Set by the server.");
                    row.Spacer(W.Of(Size.XS));
                    return;
                }

                if (type == typeof(bool))
                {
                    row.Check((bool)value, on => Set(on), key: "check");
                    row.Spacer(W.Fill);   // a checkbox is not a slider - out on the left, not full width
                }
                else if (type == typeof(KeyCode))
                {
                    // "capture" means listening for a key
                    var capturing = d.Ui.Capture != null && _capturing == entry.Definition.Key;
                    // The button asks for a key only while capture is active and this entry owns
                    // it.
                    row.Button(capturing ? "Press a key... (Esc cancels)" : KeyGlyphs.Friendly(value.ToString()),
                        W.Fill, () =>
                        {
                            // _capturing is static and shared by every key editor, so it records
                            // which entry the next captured key belongs to.
                            _capturing = entry.Definition.Key;
                            d.Ui.Capture = key =>
                            {
                                Set(key);
                                d.Say(NameOf(entry) + ": " + KeyGlyphs.Friendly(key.ToString()) + ".", Tone.Good);
                            };
                            // Redraws so the button switches to its prompt at once.
                            d.Refresh();
                        }, capturing ? Look.Primary : Look.Secondary, tip: "Click, then press the key to use",
                        key: "capture", selected: capturing);
                }
                else if (type.IsEnum)
                {
                    // Names and their spaced labels share indexes, so the chosen index maps back
                    // to the real name for Enum.Parse.
                    var names = Enum.GetNames(type);
                    var words = new string[names.Length];
                    for (int i = 0; i < names.Length; i++) words[i] = Rules.Words.Spaced(names[i]);
                    // IndexOf gives -1 when the value's text is not a single name, such as a
                    // combined flags value.
                    row.Choice(words, Array.IndexOf(names, value.ToString()),
                        i => Set(Enum.Parse(type, names[i])), W.Fill, key: "choice");
                }
                else if ((type == typeof(float) || type == typeof(int)) && Range(entry) is float[] range)
                {
                    // Integer settings step by at least 1: if the rule's step for an int range
                    // were 0.25, 1 is used instead.
                    var whole = type == typeof(int);
                    var step = whole ? Mathf.Max(1f, SettingsRules.Step(range[0], range[1]))
                                     : SettingsRules.Step(range[0], range[1]);
                    // Values are boxed as int or float to match the setting's type, because a
                    // boxed float cannot be cast to int when the value is stored.
                    row.Slider(Convert.ToSingle(value), range[0], range[1], step,
                        v => whole ? Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture)
                                   : v.ToString("0.##", CultureInfo.InvariantCulture),
                        v => Set(whole ? Mathf.RoundToInt(v) : (object)v),
                        W.Fill, key: "slider");
                }
                else
                {
                    // strings, lists, anything that is not a tidy number
                    row.TextField(Convert.ToString(value, CultureInfo.InvariantCulture),
                        text => Commit(d, entry, text, v => Set(v)), W.Fill, key: "text");
                }
                // Every editable row ends with a reset button or a spacer of the same width, which
                // keeps the columns aligned.
                Reset(d, row, entry);

                // Shared by every editor; each change becomes a named edit run through d.Do.
                void Set(object v)
                {
                    // An equal value is ignored, so a redraw or an unchanged commit records no
                    // edit.
                    if (Equals(entry.BoxedValue, v)) return;
                    d.Do(Edit.Of("Change " + NameOf(entry), () =>
                    {
                        entry.BoxedValue = v;
                        return Result.Done(null);
                    }));
                }
            }

            private static void Reset(Draw d, Row row, ConfigEntryBase entry)
            {
                // At its default, the setting gets a spacer instead of the button.
                if (Equals(entry.BoxedValue, entry.DefaultValue))
                {
                    row.Spacer(W.Of(Size.S));
                    return;
                }
                // The value as it stood when the row was drawn; Undo restores it.
                var was = entry.BoxedValue;
                row.Button("Reset", W.Of(Size.S), () => d.Do(new Edit
                {
                    Label = "Reset " + NameOf(entry),
                    Run = () =>
                    {
                        entry.BoxedValue = entry.DefaultValue;
                        return Result.Done(NameOf(entry) + " is back to " + Shown(entry, entry.DefaultValue) + ".");
                    },
                    Undo = () =>
                    {
                        entry.BoxedValue = was;
                        return Result.Done(NameOf(entry) + " is " + Shown(entry, was) + " again.");
                    }
                }), Look.Flat, tip: "Back to the default: " + Shown(entry, entry.DefaultValue), key: "reset");
            }

            /// A typed line becomes the setting's own kind of value, or a warning.
            private static void Commit(Draw d, ConfigEntryBase entry, string text, Action<object> set)
            {
                var type = entry.SettingType;
                // Null text counts as empty and whitespace is trimmed, so " 5 " parses as 5.
                var raw = (text ?? string.Empty).Trim();
                // String settings take the trimmed text as it is, including empty.
                if (type == typeof(string)) { set(raw); return; }
                if (type == typeof(int))
                {
                    // Invariant culture means the result does not depend on the player's locale.
                    if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                        set(n);
                    else d.Say("'" + raw + "' is not a whole number.", Tone.Warn);
                    return;
                }
                if (type == typeof(float))
                {
                    // NumberStyles.Float has no thousands separator, so "1,5" is refused rather
                    // than read as a number.
                    if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                        set(f);
                    else d.Say("'" + raw + "' is not a number.", Tone.Warn);
                    return;
                }
                // Other types go through BepInEx's TOML converter; any exception it raises, for
                // bad text or a type it cannot convert, becomes a warning and leaves the value
                // unchanged.
                try { set(TomlTypeConverter.ConvertToValue(raw, type)); }
                catch (Exception) { d.Say("'" + raw + "' is not a value this setting takes.", Tone.Warn); }
            }
        }
    }
}
