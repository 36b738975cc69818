/*
 * Lays out one pane for a single drawing pass, turning requests for pinned rows, ordinary rows,
 * paragraphs, headings and warnings into Row objects placed inside the pane's box. Ordinary rows
 * take slots from a running cursor, and only rows whose slot falls on the current page of the
 * shared ViewState get a Row; the others still use up their slots. Each new row first closes and
 * flushes the previous open one. Finish closes the last row and draws a pager whose arrows change
 * ViewState.Page directly. Bind wraps callbacks so Draw.State points at this pane's state when
 * they run.
 */
using Jalnolor.Ui.Rules;
using UnityEngine;

namespace Jalnolor.Ui
{
    // One Pane carries the scope, the page offset, the pinned band, and the row it is stacking cells
    // into right now.
    internal sealed class Pane
    {
        private readonly string _scope;
        private readonly int _pinned;
        private readonly ViewState _state;

        // The row being filled.
        private Row _open;

        // _pinnedUsed counts pinned reservations, _cursor is the next free slot of the normal rows,
        // _rows counts registrations.
        private int _pinnedUsed;
        private int _cursor;
        private int _rows;

        internal readonly Rules.PaneId Id;
        internal readonly Rules.Box Box;
        internal readonly Draw D;
        internal readonly int PerPage;

        internal bool ReadOnly;
        internal string CountLabel;

        /// <summary>
        /// -1 means no selected row was registered this pass; otherwise it holds that row's slot
        /// start.
        /// </summary>
        internal int SelectedStart = -1;

        internal Pane(Draw draw, Rules.PaneId id, Rules.Box box, string scope, ViewState state, int pinned)
        {
            D = draw;
            Id = id;
            Box = box;
            _scope = scope;
            _state = state;
            // A negative request clamps to zero, so -1 reserves no pinned band.
            _pinned = System.Math.Max(0, pinned);
            // Page size is fixed at construction from the box and the clamped pinned count.
            PerPage = Rules.Geometry.RowsPerPage(box, _pinned);
        }

        // Read through, never cached.
        internal int Page => _state.Page;
        internal int PinnedCount => _pinned;
        internal ViewState State => _state;

        // Rebinds Draw.State to this pane's own state before the callback runs.
        internal System.Action Bind(System.Action action)
        {
            // A null callback stays null instead of being wrapped.
            if (action == null) return null;
            var state = _state;
            var draw = D;
            // Whatever Draw.State holds when the callback fires, it is set to this pane's state
            // first.
            return () => { draw.State = state; action(); };
        }

        // The page count of the rows drawn this pass.
        internal int Pages => Rules.PageRules.Pages(_cursor, PerPage);
        internal int TotalRows => _rows;

        // Whether the stored offset points past the rows drawn.
        internal bool Overran => _state.Page > 0 && _state.Page >= Pages;

        internal bool Pinned(out Row row, string key = null)
        {
            Close();
            // Once the reserved count is used up, every further call warns and yields no row; with
            // zero pinned rows every call fails.
            if (_pinnedUsed >= _pinned)
            {
                Core.Chatter.Warn("[ui] pinned " + _scope, $"[ui] {_scope} drew more pinned rows than it asked for");
                row = null; return false;
            }
            var box = new Rules.Box(Box.X, Rules.Geometry.HeaderRowY(Box, _pinnedUsed), Box.W, 30f);
            // The index is the pinned ordinal, so pinned rows take indices 0 to _pinned-1, ahead
            // of ordinary rows.
            row = _open = new Row(this, box, _scope + "/p" + (key ?? _pinnedUsed.ToString()), _pinnedUsed);
            _pinnedUsed++;
            return true;
        }

        internal bool TryRow(out Row row, string key = null, int size = 1)
        {
            Close();
            int slots = size;
            int start = Rules.PageRules.NextSlotStart(_cursor, slots, PerPage);
            // The cursor advances whether or not the row is on the current page, so every row gets
            // the same slot on each pass. The advance is clamped to 1..PerPage: a size of 0 still
            // takes 1 slot, and a size of 10 with PerPage 6 takes 6.
            _cursor = start + System.Math.Max(1, System.Math.Min(slots, PerPage));
            // Every registration counts, including off-page ones, and the default key uses this
            // count, so default keys run r1, r2 and so on.
            _rows++;
            // An off-page row returns false after it has consumed its slots.
            if (!Rules.PageRules.OnPage(start, _state.Page, PerPage)) { row = null; return false; }

            int local = Rules.PageRules.Position(start, PerPage);
            int height = System.Math.Max(1, System.Math.Min(slots, PerPage));
            // Each extra slot adds 38 to the height, so a three-slot row is 30 + 2*38 = 106 tall.
            var box = new Rules.Box(Box.X, Rules.Geometry.RowY(Box, _pinned, local), Box.W, 30f + (height - 1) * 38f);
            // Ordinary row indices start after the pinned ones.
            row = _open = new Row(this, box, _scope + "/" + (key ?? "r" + _rows), _pinned + local);
            return true;
        }

        // One ordinary list entry: a full-width plate behind the row, bound to this pane and focusable.
        // SelectedStart is recorded before TryRow, so it holds whichever page the row lands on.
        internal bool TryListRow(string key, bool selected, out Row row, System.Action activate,
                                 bool picked = false, string tip = null)
        {
            // The slot start is computed with the same cursor, size 1 and page size that TryRow
            // will use, so it equals the row's start slot.
            if (selected) SelectedStart = Rules.PageRules.NextSlotStart(_cursor, 1, PerPage);
            if (!TryRow(out row, key, 1)) return false;
            activate = Bind(activate);
            var cell = new Cell
            {
                Kind = NodeKind.Plate, Key = row.Scope + "/plate",
                Selected = selected, On = picked, Click = activate, Tip = tip,
                Box = new Rules.Box(row.Box.X - 4, row.Box.Y - 3, row.Box.W + 8, 36f)
            };
            // The plate node is placed under D.Content rather than inside the row.
            var node = D.Nodes.Touch(D.Content, cell.Key, NodeKind.Plate, D.Theme);
            NodeKinds.Apply(node, cell, D.Theme);
            D.Focus.Add(new FocusEntry
            {
                Spot = new Rules.Focusable(cell.Key, Id, row.Index, 0, true, Rules.Axis.None),
                Node = node, Activate = activate
            });
            row.ColStart = 1;
            return true;
        }

        internal void Paragraph(string text, int lines = 2, Tone tone = Tone.Muted, string key = null)
        {
            // The line count is passed as the slot size, so a two-line paragraph takes two slots.
            if (TryRow(out Row r, key ?? "para", lines))
                r.Paragraph(text, tone);
        }

        internal void Section(string heading)
        {
            // Two sections with the same heading produce the same key.
            if (TryRow(out Row r, "section:" + heading, 1))
                r.Label(heading, W.Fill, Tone.Accent, null, TextAnchor.MiddleLeft, 18);
        }

        internal void Empty(string sentence)
        {
            // The key is fixed, so a second empty notice in the same pane repeats it.
            if (TryRow(out Row r, "empty", 1))
                r.Label(sentence, W.Fill, Tone.Muted, null, TextAnchor.MiddleLeft, 16);
        }

        internal void Warning(string text, Tone tone, string action = null, System.Action onAction = null, string key = null)
        {
            // Without an explicit key, the warning text itself keys the row.
            if (!TryRow(out Row r, key ?? "warn:" + text, 1)) return;
            r.Label(text, W.Fill, tone, null, TextAnchor.MiddleLeft, 16);
            if (action != null)
                r.Button(action, W.Of(Rules.Size.L), onAction, Look.Primary, true);
        }

        internal void Close()
        {
            // Calling Close again is harmless, because _open is already null.
            _open?.Flush();
            _open = null;
        }

        // A one-page view draws no pager; the count label alone still draws.
        internal void Finish()
        {
            Close();
            int pages = Pages;
            // The pager is skipped only when there is at most one page and no count label.
            if (pages <= 1 && string.IsNullOrEmpty(CountLabel)) return;

            var box = Rules.Geometry.Pager(Box);
            // Index 99 marks the pager row. A List pane focuses into ListPager, and any other pane
            // into DetailPager.
            var row = new Row(this, new Rules.Box(box.X, box.Y, box.W, 30f), _scope + "/pager", 99)
            {
                FocusPane = Id == Rules.PaneId.List ? Rules.PaneId.ListPager : Rules.PaneId.DetailPager
            };
            if (pages > 1)
            {
                var state = _state;
                // The previous arrow gets a null callback on the first page, and the next arrow
                // gets one on the last. Both callbacks change the captured state directly.
                row.Button("‹", W.Of(Rules.Size.XS), state.Page > 0 ? () => state.Page-- : null, Look.Secondary, true, null, "prev");
                row.Label($"{state.Page + 1} / {pages}", W.Of(Rules.Size.S), Tone.Muted, null, TextAnchor.MiddleCenter, 16);
                row.Button("›", W.Of(Rules.Size.XS), state.Page < pages - 1 ? () => state.Page++ : null, Look.Secondary, true, null, "next");
            }
            // When there are several pages, an empty label is still drawn if CountLabel is null.
            row.Label(CountLabel ?? string.Empty, W.Fill, Tone.Muted, null, TextAnchor.MiddleRight, 16);
            row.Flush();
        }
    }
}
