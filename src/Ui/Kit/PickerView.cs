using System;
using System.Collections.Generic;
using Jalnolor.Ui.Rules;

namespace Jalnolor.Ui.Kit;

/// <summary>
/// <para>One picker, whatever it chooses: a search over one or more lists, in
/// single or multiple mode. A single pick commits and goes back; a multiple
/// pick toggles and commits on every change.</para>
/// <para>It holds no business data: it shows the options it is given
/// (<see cref="Option"/>), keeps only what the player did while looking, and
/// hands every change to the caller's commit.</para>
/// </summary>
internal sealed class PickerView : View
{
    private readonly string _title, _key;
    private readonly Func<string, List<Option>> _search;
    private readonly Func<string, Option> _describe;
    private readonly bool _multiple;
    private readonly Action<List<string>> _commit;
    private List<string> _chosen;

    // The list the player chose from last time, per picker, so it opens there
    // again rather than having to be chosen again.
    private static readonly Dictionary<string, string> LastSource = new();

    /// <summary>Null for a choice nothing can grow.</summary>
    private readonly Func<string, string> _createLabel;
    private readonly Action<Draw, string> _create;

    /// <summary>What the player can choose from: the main list first, then
    /// any others the caller passed. Kept apart, never folded into one
    /// search.</summary>
    private readonly List<PickerSource> _sources =
        new List<PickerSource>();

    /// <summary>The player's own belongings, offered as further lists.</summary>
    private readonly List<HeldItems> _held =
        new List<HeldItems>();

    private readonly List<PickerFacet> _facets =
        new List<PickerFacet>();

    internal PickerView(string title, string key, Func<string, List<Option>> search,
        Func<string, Option> describe, IEnumerable<string> chosen, bool multiple,
        Action<List<string>> commit, IEnumerable<PickerSource> sources = null,
        bool held = true, string searchName = "All", string searchEmpty = null,
        Func<string, string> createLabel = null, Action<Draw, string> create = null,
        IEnumerable<PickerFacet> facets = null)
    {
        if (facets != null) _facets.AddRange(facets);
        _createLabel = createLabel;
        _create = create;
        _title = title;
        _key = key;
        _search = search;
        _describe = describe;
        _multiple = multiple;
        _commit = commit;
        // A copy, so toggling never changes the caller's collection; null starts empty.
        _chosen = new List<string>(chosen ?? Array.Empty<string>());
        // The main list is always first, so Showing always has offered[0] to fall back on.
        _sources.Add(new PickerSource(searchName, search, searchEmpty));
        if (sources != null) _sources.AddRange(sources);
        if (held)
        {
            // A held item counts when any list offered here knows it.
            List<PickerSource> lists = _sources;
            Func<string, List<Option>> accepts = query =>
            {
                var all = new List<Option>();
                foreach (PickerSource list in lists)
                {
                    List<Option> found = list.Search(query);
                    // A list that answers null adds nothing rather than failing the others.
                    if (found != null) all.AddRange(found);
                }
                return all;
            };
            // One per kind of holding, made whether or not anything is carried; Offered shows only
            // the ones that hold something.
            foreach (PickerHolding holding in PickerHolding.All)
                _held.Add(new HeldItems(holding, accepts));
        }
    }

    internal override string Title
    {
        get => _title;
    }

    internal override string Key
    {
        get => "Picker:" + _key;
    }

    internal override Signal Watches
    {
        // Inventory changes redraw too, since the held lists and their counts come from what is
        // carried.
        get => Signal.Stock | Signal.Inventory;
    }

    /// <summary>
    /// <para>The search row, the chosen row in multiple mode, the source row
    /// when there is more than one list, and the facet row when it shows.</para>
    /// </summary>
    internal override int PinnedRows
    {
        // _facetRow is whatever the last FacetRow pass found. Multiple mode, two lists and a facet
        // row: 2 + 1 + 1 = 4.
        get => (_multiple ? 2 : 1) + (Offered().Count > 1 ? 1 : 0) + (_facetRow ? 1 : 0);
    }

    /// <summary>
    /// <para>What a draw offers: the lists that were passed, then whatever the
    /// player is carrying that any of them accepts.</para>
    /// </summary>
    private List<PickerSource> Offered()
    {
        // A copy, so adding held lists never grows _sources.
        List<PickerSource> offered = new List<PickerSource>(_sources);
        foreach (HeldItems held in _held)
            if (held.Current().Count > 0)
                offered.Add(new PickerSource(held.Place.Name, held.Search,
                    held.Place.Empty));
        return offered;
    }

    /// <summary>
    /// <para>What this frame draws from, remembered in session state the way
    /// a search is: the sources arrive new every frame, a reference kept
    /// between frames would point at nothing.</para>
    /// </summary>
    private PickerSource Showing(Draw d, List<PickerSource> offered)
    {
        // This frame's choice first, then the one last used with this key, then the main list.
        string wanted = d.State.Get("source");
        if (wanted is null && LastSource.TryGetValue(_key, out string remembered))
            wanted = remembered;
        // A remembered list that is no longer offered, such as a holding just emptied, falls back
        // to the main list.
        return offered.Find(s => s.Name == wanted) ?? offered[0];
    }

    internal override string Subtitle(Draw d)
    {
        if (!_multiple) return null;
        return _chosen.Count == 0 ? "none chosen" : _chosen.Count + " chosen";
    }

    internal override void Pinned(Draw d, Pane pane)
    {
        // Multiple mode: a search does not clear what is chosen, so the
        // player always sees the whole pick at the top, one chip each, and
        // toggles a value off from here as well as in the list.
        if (_multiple && pane.Pinned(out Row chosen, "chosen"))
        {
            if (_chosen.Count == 0)
                chosen.Label("Nothing chosen yet - pick below.", W.Fill, Tone.Muted);
            else
            {
                // The width the chips may use before they would push the
                // rest of the row off: room is kept for the "+N more" badge
                // unless the last chip fits in its place.
                float width = pane.Box.W;
                if (_chosen.Count > 1)
                {
                    // Offered only once the pick is worth clearing as a whole:
                    // one chip is already reachable through its own X.
                    chosen.Danger("Clear all", W.Of(Size.M), new Edit
                    {
                        Label = "Clear all",
                        Confirm = Confirm.TwoPress,
                        ArmedLabel = "Clear?",
                        Run = () =>
                        {
                            Change(new List<string>());
                            // A fixed sentence.
                            return Result.Done("Cleared.");
                        },
                    });
                    // The Clear all button's width plus an 8-pixel gap.
                    width -= Metrics.Width(Size.M) + 8f;
                }
                // Room for the badge at its "+99 more" width, plus 20 of padding and an 8-pixel
                // gap.
                float stay = TextMeasure.Width("+99 more", d.Theme.Bold, 14,
                    UnityEngine.FontStyle.Normal) + 20f + 8f;
                width -= stay;
                int shown = 0;
                for (int n = 0; n < _chosen.Count; n++)
                {
                    string id = _chosen[n];
                    Option option = _describe?.Invoke(id);
                    // Numbered from 1 in pick order; an id the describer does not know shows as
                    // itself.
                    string text = (n + 1) + ". " + (option?.Label ?? id);
                    // Measured with the remove mark, as the chip draws it.
                    float needed = TextMeasure.Width(text + "  ×", d.Theme.Bold, 14,
                        UnityEngine.FontStyle.Normal) + 20f + 8f;
                    bool last = n == _chosen.Count - 1;
                    // The last chip may also use the badge's room, since no badge follows it.
                    // Width 300, reserve 80: chips of 150 then 160 leave 150 + 80 = 230, 70 + 80 =
                    // 150 < 160, so one chip and "+1 more". Stops at the first chip that does not
                    // fit, so chips never skip out of pick order.
                    if (needed > width + (last ? stay : 0f)) break;
                    width -= needed;
                    shown++;
                    chosen.Chip(text, Tone.Body,
                        () => Change(PickRules.Toggle(_chosen, id, true)),
                        "Remove " + (option?.Label ?? id), "chip:" + id);
                }
                if (shown < _chosen.Count)
                {
                    // The rest are counted, not drawn, and named in full on
                    // hover.
                    List<string> rest = new List<string>();
                    for (int n = shown; n < _chosen.Count; n++)
                        rest.Add(_describe?.Invoke(_chosen[n])?.Label ?? _chosen[n]);
                    chosen.Badge("+" + rest.Count + " more", Tone.Muted, string.Join(", ", rest.ToArray()));
                }
                chosen.Spacer(W.Fill);
            }
        }

        // Several lists show as a segmented choice, no dropdown around it,
        // so the other list is one click away instead of behind a menu. A
        // holding the player is carrying something from shows its count.
        List<PickerSource> offered = Offered();
        // The same condition PinnedRows counts the source row by.
        if (offered.Count > 1 && pane.Pinned(out Row source, "sources"))
        {
            PickerSource showing = Showing(d, offered);
            string[] names = new string[offered.Count];
            for (int i = 0; i < offered.Count; i++)
            {
                // Held lists are told apart by name to add their count.
                HeldItems held = _held.Find(h => h.Place.Name == offered[i].Name);
                names[i] = held != null
                    ? held.Place.Name + " (" + held.Current().Count + ")"
                    : offered[i].Name;
            }
            source.Segmented(names, offered.IndexOf(showing),
                i =>
                {
                    // Kept for this session and for the next opening of this picker; the page
                    // resets so the new list starts at its top.
                    d.State.Set("source", offered[i].Name);
                    LastSource[_key] = offered[i].Name;
                    d.State.Page = 0;
                }, W.Fill, tip: "Where to choose from", key: "sources");
        }

        // Sets _facetRow, which PinnedRows reads.
        FacetRow(d, pane);

        if (pane.Pinned(out Row search, "search"))
        {
            search.Search(d.State, W.Fill, "Search");
            // Multiple only: picking everything shown is the point of a
            // multi-select choice, and nothing would offer it otherwise.
            if (_multiple) AllShownButton(d, search);
        }
    }

    /// <summary>
    /// <para>One button that commits the whole list as it stands, the search
    /// and every filter included: a large source is only usable if the player
    /// can have it all.</para>
    /// <para>Everything enabled that is shown here and now
    /// (<see cref="PickRules.AllShown"/>). A switch: when all of it is already
    /// chosen, the same button takes it back out.</para>
    /// </summary>
    private void AllShownButton(Draw d, Row row)
    {
        List<string> shown = new List<string>();
        List<Option> filtered = Filtered(
            d, Showing(d, Offered()).Search(d.State.Search ?? string.Empty)
               ?? new List<Option>());
        for (int i = 0; i < filtered.Count; i++)
            if (filtered[i].Enabled && !string.IsNullOrEmpty(filtered[i].Id))
                shown.Add(filtered[i].Id);
        // With fewer than two, a bulk button adds nothing a single click does not.
        if (shown.Count < 2) return;

        // When every one is already chosen, the same button and key take them back out.
        bool every = PickRules.EveryShown(_chosen, shown);
        Action run = () => Change(PickRules.AllShown(_chosen, shown));
        // With the number, so the word stays honest on every list.
        row.Button(every
            ? "None of these (" + shown.Count + ")"
            : "All shown (" + shown.Count + ")", W.Of(Size.L),
            run, Look.Secondary, true,
            every
                ? "Take every option shown out of the choice (Ctrl+A)"
                : "Pick every option shown - narrow it with the search "
                  + "and filters first (Ctrl+A)", "allshown", false);
        // The same action from the keyboard.
        d.Hotkey(UnityEngine.KeyCode.A, run, true,
            every ? "none shown" : "all shown");
    }

    /// <summary>
    /// <para>Which values of each facet the current list holds, counted, in
    /// the order the list meets them, for the facets that are worth showing
    /// (<see cref="FacetRules.Shows"/>).</para>
    /// </summary>
    private List<KeyValuePair<PickerFacet, List<KeyValuePair<string, int>>>>
        ShownFacets(List<Option> options)
    {
        var shown = new List<KeyValuePair<PickerFacet, List<KeyValuePair<string, int>>>>();
        foreach (PickerFacet facet in _facets)
        {
            // One entry per option, null where the option has no value for this facet.
            var of = new List<System.Collections.Generic.IList<string>>(options.Count);
            foreach (Option option in options) of.Add(option.ValuesOf(facet.Name));
            List<KeyValuePair<string, int>> values = FacetRules.Values(of);
            if (FacetRules.Shows(options.Count, values.Count))
                shown.Add(new KeyValuePair<PickerFacet,
                    List<KeyValuePair<string, int>>>(facet, values));
        }
        return shown;
    }

    /// <summary>
    /// <para>The value the player chose for this facet, empty for every
    /// value.</para>
    /// </summary>
    private static string ChosenFor(Draw d, PickerFacet facet)
        => d.State.Get("facet:" + facet.Name) ?? string.Empty;

    private bool _facetRow;

    private void FacetRow(Draw d, Pane pane)
    {
        // Reset first, so PinnedRows never counts a row that was not drawn this pass.
        _facetRow = false;
        if (_facets.Count == 0) return;

        List<Option> options = Showing(d, Offered())
                .Search(d.State.Search ?? string.Empty) ?? new List<Option>();
        var shown = ShownFacets(options);
        if (shown.Count == 0 || !pane.Pinned(out Row facets, "facets")) return;
        _facetRow = true;

        for (int n = 0; n < shown.Count; n++)
        {
            PickerFacet facet = shown[n].Key;
            var values = shown[n].Value;
            // Index 0 is the facet's every-value entry, so values sit one place on. With Wood 3
            // and Stone 2: [Every, "Wood (3)", "Stone (2)"], and picking 2 stores "Stone".
            var labels = new string[values.Count + 1];
            labels[0] = facet.Every;
            string chosen = ChosenFor(d, facet);
            int selected = 0;
            for (int i = 0; i < values.Count; i++)
            {
                labels[i + 1] = values[i].Key + " (" + values[i].Value + ")";
                if (values[i].Key == chosen) selected = i + 1;
            }
            // A stored value this list no longer offers would hide everything while the dropdown
            // shows Every, so it is cleared to match.
            if (selected == 0 && chosen.Length > 0)
                d.State.Set("facet:" + facet.Name, string.Empty);
            facets.Dropdown(labels, selected,
                i =>
                {
                    d.State.Set("facet:" + facet.Name,
                        i == 0 ? string.Empty : values[i - 1].Key);
                    d.State.Page = 0;
                }, W.Fill, true, "Show only one " + facet.Name.ToLowerInvariant(),
                "facet:" + facet.Name);
        }
    }

    /// <summary>
    /// <para>The options that match the chosen value of every facet.</para>
    /// </summary>
    private List<Option> Filtered(Draw d, List<Option> options)
    {
        // Without facets the same list comes back, not a copy.
        if (_facets.Count == 0) return options;
        List<Option> kept = new List<Option>(options.Count);
        foreach (Option option in options)
        {
            bool matched = true;
            foreach (PickerFacet facet in _facets)
            {
                // An option must match every facet; the first miss drops it.
                if (FacetRules.Matches(ChosenFor(d, facet), option.ValuesOf(facet.Name))) continue;
                matched = false;
                break;
            }
            if (matched) kept.Add(option);
        }
        return kept;
    }

    /// <summary>
    /// <para>The button to create the typed name is the first row while the
    /// search is not an exact match, then the filtered options, sectioned,
    /// each with its icon, label and detail.</para>
    /// </summary>
    internal override void Draw(Draw d, Pane pane)
    {
        string search = d.State.Search ?? string.Empty;
        PickerSource source = Showing(d, Offered());
        List<Option> raw = source.Search(search) ?? new List<Option>();
        List<Option> options = Filtered(d, raw);
        // A search of spaces alone offers nothing to create.
        string typed = search.Trim();

        // The one offer a player cannot get wrong: the name they typed
        // themselves. Hidden the moment the name already names something
        // in the list, so it cannot be made twice.
        if (_create is not null && typed.Length > 0
            && !options.Exists(option => string.Equals(option.Label, typed,
                System.StringComparison.OrdinalIgnoreCase))
            && pane.TryRow(out Row create, "create"))
        {
            string label = _createLabel is not null
                ? _createLabel(typed) : "+ Make \"" + typed + "\"";
            create.Button(label, W.Fill, () =>
            {
                // The picker is left before the typed name is handed on.
                d.Back();
                _create(d, typed);
            }, Look.Primary, key: "create");
        }

        if (options.Count == 0)
            pane.Empty(raw.Count > 0
                ? "Nothing here with these filters - choose Every to see all."
                : string.IsNullOrEmpty(search) ? source.Empty ?? "Type to search."
                    : "Nothing matches \"" + search + "\".");
        else
        {
            string currentSection = null;
            foreach (Option option in options)
            {
                // A heading is drawn only when the section changes, so options must arrive
                // grouped; one with no section stays under the heading before it.
                if (option.Section != currentSection && !string.IsNullOrEmpty(option.Section))
                {
                    currentSection = option.Section;
                    pane.Section(currentSection);
                }

                bool isOn = _chosen.Contains(option.Id);
                // Captured per row for the handlers below.
                string choice = option.Id;
                // A row that cannot be chosen is still drawn, greyed, so the
                // player sees it exists.
                Action pick = option.Enabled
                    ? () => Pick(d, choice)
                    : (Action)null;
                // A row the pane does not draw, such as one on another page, is skipped.
                if (!pane.TryListRow(choice, false, out Row row, activate: pick, picked: isOn)) continue;

                if (_multiple)
                    row.Check(isOn, _ => Pick(d, choice), enabled: option.Enabled,
                        key: "check");
                if (!string.IsNullOrEmpty(option.Icon))
                    row.Icon(ItemIcons.For(option.Icon));
                // A marked row shows which place in the pick it holds.
                if (_multiple && isOn)
                    row.Badge((_chosen.IndexOf(choice) + 1).ToString(), Tone.Accent);
                row.Label(option.Label, W.Fill, option.Enabled ? Tone.Body : Tone.Muted);
                if (!string.IsNullOrEmpty(option.Detail))
                    row.Label(option.Detail, W.Fr(0.35f), Tone.Muted, null,
                        UnityEngine.TextAnchor.MiddleRight);
            }

            pane.CountLabel = options.Count != 1 ? options.Count + " matches" : "1 match";
        }
    }

    private void Pick(Draw d, string choice)
    {
        if (!_multiple)
        {
            // Single mode leaves the picker, then commits the one id.
            d.Back();
            _commit(new List<string>{ choice });
        }
        else
            Change(PickRules.Toggle(_chosen, choice, true));
    }

    private void Change(List<string> next)
    {
        _chosen = next;
        // The commit gets a copy, so whatever the caller keeps cannot change _chosen.
        _commit(new List<string>(_chosen));
    }

    /// <summary>Picks as a click would, for tests.</summary>
    internal void ChooseForTest(Draw d, string id) => Pick(d, id);
}
