using System;
using System.Collections.Generic;
using Jalnolor.Ui;
using Jalnolor.Ui.Kit;
using Jalnolor.Ui.Rules;
using UnityEngine;

namespace Jalnolor.Gui
{
    /// <summary>
    /// The shared editor for an ordered list of items on a page: each item with what it is, and an
    /// "Add" at the end opening the searchable picker. A job's work-order lines use it
    /// (<see cref="LineCard"/>).
    /// </summary>
    internal static class LineEditor
    {
        /// <summary>
        /// Draws the editor into one pane under one key. <paramref name="commit"/> receives the
        /// whole new list and is the caller's to store. <paramref name="inline"/> adds per-row
        /// controls beside an item's remove; <paramref name="tools"/> sits beside "Add…".
        /// </summary>
        internal static void Draw(Draw d, Pane pane, string key, IReadOnlyList<string> items,
                                  Action<List<string>> commit, string empty, Words words,
                                  Action<Pane, int> under = null, int most = 256,
                                  Action<Row, int> inline = null, Action<Row> tools = null)
        {
            for (int i = 0; i < items.Count; i++)
            {
                string id = items[i];
                // Row keys include the item id, so a duplicate id in the list would reuse the same
                // key.
                if (pane.TryRow(out Row row, key + ":line:" + id))
                {
                    // The index is copied so the ✕ closure removes the row it was drawn for, not
                    // the final loop value.
                    int at = i;
                    string says = words.Describe(id);
                    row.Icon(global::Jalnolor.Ui.Kit.ItemIcons.For(words.IconOf(id)));
                    if (inline != null)
                    {
                        row.Label(words.LabelOf(id), W.FillBy(1f), Tone.Body, words.LabelOf(id) + " - " + says);
                        inline(row, i);
                    }
                    else
                    {
                        row.Label(words.LabelOf(id), W.Fill, Tone.Body, says);
                        row.Label(says, W.Of(Size.XL), Tone.Muted);
                    }
                    row.Button("✕", W.Of(Size.XS), () =>
                    {
                        List<string> next = new List<string>(items);
                        // The bounds check covers a list that shrank before the click was handled;
                        // in that case the list is committed unchanged.
                        if (at < next.Count) next.RemoveAt(at);
                        commit(next);
                    }, Look.Flat, true, words.DropTip, "drop", false);
                }
                if (under != null) under(pane, i);
            }

            if (!pane.TryRow(out Row tooled, key + ":add")) return;
            // The picker starts from a copy of the current items, so its own edits do not touch
            // the list drawn here.
            List<string> chosen = new List<string>(items);
            if (items.Count == 0) tooled.Label(empty, W.Fill, Tone.Muted);
            else tooled.Spacer(W.Fill);
            if (tools != null) tools(tooled);
            tooled.Button(items.Count == 0 ? "Choose items ›" : "Change items ›", W.Of(Size.XL),
                () => d.Open(new PickerView(words.Title, key + ":pick", words.Options, words.Chip, chosen, true,
                                            picked => commit(picked.Count > most ? picked.GetRange(0, most) : picked),
                                            null, true, words.SearchName, "Nothing matches.",
                                            null, null, words.Facets)),
                items.Count == 0 ? Look.Primary : Look.Secondary, true, null, "chooseorder", false);
        }

        /// <summary>
        /// What the search box names, and how each thing a list can hold is spoken of. One value is
        /// one catalogue - items - and this is the only place that has to change when it grows;
        /// <see cref="Options"/> and the draw pass stay the same calls.
        /// </summary>
        internal sealed class Words
        {
            internal string Title;
            internal string SearchName;       // the box's placeholder: "Search items"
            internal string DropTip;          // the ✕ on a taken one
            internal Func<string, List<Option>> Options;
            internal Func<string, string> Describe;
            internal IReadOnlyList<PickerFacet> Facets;
            /// <summary>How a taken id reads, when the catalogue knows more than its id string.</summary>
            internal Func<string, string> Label;
            /// <summary>The icon-board key a taken id is painted with.</summary>
            internal Func<string, string> Icon;

            internal string LabelOf(string id) => Label != null ? Label(id) : ItemCatalogue.Label(id);
            internal string IconOf(string id) => Icon != null ? Icon(id) : id;
            /// <summary>
            /// Without a custom label or icon the picker's shared description is used; otherwise a
            /// chip is built from this catalogue's own label and icon.
            /// </summary>
            internal Option Chip(string id) => Label == null && Icon == null ? Picks.Describe(id)
                : new Option(id, LabelOf(id), null, IconOf(id));
        }
    }
}
