using System;
using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Ui.Kit;

/// <summary>
/// <para>The player's own belongings as a <see cref="PickerView"/> source.</para>
/// <para>Only what the picker's own lists accept is offered: each held prefab
/// is resolved through those same lists, so the bar holds exactly what they
/// hold. Each kind of holding comes from <see cref="PickerHolding.All"/>.</para>
/// </summary>
internal sealed class HeldItems
{
    internal readonly PickerHolding Place;
    private readonly Func<string, List<Option>> _accepts;
    private bool _warned;

    internal HeldItems(PickerHolding place, Func<string, List<Option>> accepts)
    {
        Place = place;
        _accepts = accepts;
    }

    private readonly Dictionary<string, Option> _verdicts = new(StringComparer.Ordinal);

    /// <summary>Memoised per prefab, not recomputed per item per refresh, so
    /// every slot holding the same prefab gets the same verdict.</summary>
    private Option Verdict(Held one)
    {
        // A slot with no prefab gets no verdict and nothing is memoised for it.
        if (string.IsNullOrEmpty(one.Prefab)) return null;
        if (_verdicts.TryGetValue(one.Prefab, out var known)) return known;
        Option verdict = null;
        try
        {
            // The lists are searched by the held label, but only the option whose Id is the held
            // prefab counts, so a label shared by other items cannot lend them its verdict.
            verdict = _accepts(one.Label)?.Find(o => o.Id == one.Prefab);
        }
        catch (Exception)
        {
            // A source that cannot describe one item must not empty the rest.
        }
        // A null verdict is memoised too, so a prefab the lists reject, or that threw, is not
        // asked about again while this object lives.
        return _verdicts[one.Prefab] = verdict;
    }

    private List<Option> _found = new();
    private int _frame = -1;

    /// <summary>
    /// <para>Rebuilt at most once a frame.</para>
    /// <para>Reading a holding allocates the whole backpack on every call, and
    /// this is called to search, to count and to draw.</para>
    /// </summary>
    internal List<Option> Current()
    {
        // Callers within one frame share this same list instance, so they must not change it.
        if (_frame == Time.frameCount) return _found;
        _frame = Time.frameCount;

        List<Held> held;
        try
        {
            held = Place.Read();
        }
        catch (Exception e)
        {
            // Warned once per holding; after that a failing read leaves the bar empty without
            // logging again.
            if (!_warned)
                Log.Warning("[picker] could not read " + Place.Name + ": " + e.Message);
            _warned = true;
            held = null;
        }

        var found = new List<Option>();
        if (held != null && _accepts != null)
            foreach (Held one in held)
            {
                var verdict = Verdict(one);
                if (verdict == null) continue;
                // The prefab drives the icon; the label and whether it can be
                // chosen come from the source's own verdict.
                found.Add(new Option(one.Prefab, verdict.Label, icon: one.Prefab, detail: one.Detail)
                {
                    Enabled = verdict.Enabled,
                });
            }
        found.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
        return _found = found;
    }

    /// <summary>What was asked for, from the same list the count shows.</summary>
    internal List<Option> Search(string query)
    {
        List<Option> all = Current();
        // A copy, so a caller may change the result without touching the list cached for this
        // frame.
        if (string.IsNullOrEmpty(query)) return new List<Option>(all);
        return all.FindAll(o => o.Label is not null && o.Label.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
    }
}
