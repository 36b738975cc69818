using System;
using System.Collections.Generic;
using Jalnolor.Ui.Rules;

namespace Jalnolor.Ui
{
    /// <summary>One node's pad behaviour, registered while it was being built.
    ///
    /// <para>A closure rather than an interface because every node kind wants something slightly
    /// different. <see cref="Activate"/> is what Select does: a button presses, an input opens for
    /// typing, a toggle flips. <see cref="Adjust"/> is what left and right do to a value, and is null
    /// on everything that is not one.</para></summary>
    internal sealed class FocusEntry
    {
        internal Focusable Spot;
        internal Node Node;
        internal Action Activate;
        internal Action<int> Adjust;
    }

    /// <summary>Every control on the panel, in reading order.
    ///
    /// <para>A flat list rather than a grid, on purpose: what moves down is the order things were
    /// built in.</para></summary>
    internal sealed class FocusMap
    {
        // Two lists over the same controls, because the rules want a list of <i>spots</i> and the
        // drawing wants the <i>nodes</i>. Kept together by index, which is why Begin and Add are the
        // only writers.

        internal IReadOnlyList<Focusable> Spots => _spots;

        private readonly List<FocusEntry> _entries = new List<FocusEntry>();
        internal IReadOnlyList<FocusEntry> Entries => _entries;

        private readonly List<Focusable> _spots = new List<Focusable>();

        /// <summary>
        /// Clears both lists together so their indexes keep matching.
        /// </summary>
        internal void Begin() { _entries.Clear(); _spots.Clear(); }

        internal void Add(FocusEntry entry)
        {
            _entries.Add(entry);
            _spots.Add(entry.Spot);
        }

        /// <summary>Where <paramref name="key"/> stands on the list, or -1.</summary>
        internal int IndexOf(string key)
        {
            if (string.IsNullOrEmpty(key)) return -1;
            for (int i = 0; i < _entries.Count; i++)
            {
                // Returns the first match, so a duplicate key further down is never found.
                if (_entries[i].Spot.Key == key) return i;
            }
            return -1;
        }

        /// <summary>The first control on <paramref name="pane"/> whose key ends with
        /// <paramref name="suffix"/>. -1 if none.</summary>
        internal int FindSuffix(string suffix, PaneId pane)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                // Ordinal comparison, so the match is byte-for-byte with no culture rules.
                if (_entries[i].Spot.Pane == pane && _entries[i].Spot.Key.EndsWith(suffix, StringComparison.Ordinal))
                    return i;
            }
            return -1;
        }
    }
}
