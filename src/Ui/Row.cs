/*
 * Builds one row of a pane as a list of cells through chained calls such as Label, Button, Check,
 * Segmented, Slider and Number, then lays out and draws them in one Flush. Each call goes through
 * Add, which gives the cell a key from the row's scope, the caller's key, the cell's kind and a
 * per-kind ordinal, and marks it frozen when the pane is read-only. Flush gives ordinary cells one
 * slot each, gives a segmented group one shared slot, and lets a chip's text ride on its plate. It
 * resolves widths against the row's box, warns about and skips cells that do not fit, and wraps
 * every callback so it first puts the pane's state on the draw. It then touches a node for each
 * drawn cell and registers focusable ones in order from ColStart. Call the builders first and
 * Flush last, because Flush empties the cell list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jalnolor.Core;
using Jalnolor.Ui;
using Jalnolor.Ui.Rules;
using UnityEngine;

namespace Jalnolor.Ui
{
    /// <summary>One line of cells laid out left to right inside the row's box. A cell that does
    /// not fit is not drawn, and a warning says so.</summary>
    internal sealed class Row
    {
        private readonly Pane _pane;
        internal readonly Rules.Box Box;
        internal readonly string Scope;
        internal readonly int Index;
        /// <summary>
        /// The first focus column used by Flush; it rises by one for each focusable cell that is
        /// actually drawn.
        /// </summary>
        internal int ColStart;
        /// <summary>
        /// When set, focus entries are registered under this pane id instead of the owning pane's
        /// id.
        /// </summary>
        internal PaneId? FocusPane;
        private readonly List<Cell> _cells = new List<Cell>();
        /// <summary>
        /// Per-kind counters, keyed by the NodeKind name, that feed Add's ordinal. Two keyless
        /// buttons get ordinals 0 and 1, so their slot keys differ.
        /// </summary>
        private readonly Dictionary<string, int> _ordinals = new Dictionary<string, int>();
        /// <summary>
        /// Segmented groups with the width of their shared slot; Flush looks these up by id.
        /// </summary>
        private readonly List<Group> _groups = new List<Group>();
        /// <summary>
        /// Maps a text cell to the plate it is drawn over. The text cell takes no layout slot and
        /// receives the plate's box.
        /// </summary>
        private readonly Dictionary<Cell, Cell> _overlay = new Dictionary<Cell, Cell>();
        /// <summary>
        /// Arrow-key adjusters for Number fields, keyed by the field cell. In Flush they replace
        /// the default focus handling for that cell.
        /// </summary>
        private readonly Dictionary<Cell, Action<int>> _adjust = new Dictionary<Cell, Action<int>>();

        internal Row(Pane pane, Rules.Box box, string scope, int index)
        {
            _pane = pane;
            Box = box;
            Scope = scope;
            Index = index;
        }

        internal Draw D => _pane.D;
        internal Pane Pane => _pane;

        /// <summary>
        /// The ordinal is read before the counter is bumped, so the first cell of a kind gets 0.
        /// </summary>
        private Cell Add(NodeKind kind, W width, string key)
        {
            string role = kind.ToString();
            // On a kind's first use TryGetValue leaves ordinal at 0.
            _ordinals.TryGetValue(role, out int ordinal);
            _ordinals[role] = ordinal + 1;
            Cell cell = new Cell
            {
                Kind = kind,
                Width = width,
                Key = KeyRules.Slot(Scope, key, role, ordinal),
                // A read-only pane marks every cell frozen; Flush disables the frozen inputs.
                Frozen = _pane.ReadOnly,
            };
            _cells.Add(cell);
            return cell;
        }

        internal Row Label(string text, W? width = null, Tone tone = Tone.Body, string tip = null,
            TextAnchor align = TextAnchor.MiddleLeft, int size = 16, string key = null)
        {
            // With no width given, the label fills whatever space the row has left.
            Cell cell = Add(NodeKind.Label, width ?? W.Fill, key);
            cell.Text = text;
            cell.Tone = tone;
            cell.Tip = tip;
            cell.Align = align;
            cell.FontSize = size;
            return this;
        }

        internal Row Caption(string text, string tip = null) =>
            Label(text, W.Caption, Tone.Muted, tip, size: 16);

        internal Row Rich(string text, W width, string tip = null)
        {
            Cell cell = Add(NodeKind.Label, width, null);
            cell.Text = text;
            cell.Rich = true;
            cell.Tip = tip;
            return this;
        }

        internal Row Paragraph(string text, Tone tone = Tone.Muted, W? width = null)
        {
            Cell cell = Add(NodeKind.Label, width ?? W.Fill, null);
            cell.Text = text;
            cell.Tone = tone;
            cell.Wrap = true;
            cell.Align = TextAnchor.UpperLeft;
            return this;
        }

        internal Row Spacer(W width)
        {
            Cell cell = Add(NodeKind.Label, width, null);
            cell.Text = string.Empty;
            return this;
        }

        internal Row Button(string text, W width, Action onClick, Look look = Look.Secondary,
            bool enabled = true, string tip = null, string key = null, bool selected = false)
        {
            Cell cell = Add(NodeKind.Button, width, key);
            cell.Text = text;
            cell.Look = look;
            // A button with no handler is drawn disabled even when enabled is true.
            cell.Enabled = enabled && onClick != null;
            cell.Tip = tip;
            cell.Selected = selected;
            cell.Click = onClick;
            cell.Focusable = true;
            return this;
        }

        internal Row Danger(string text, W width, Edit edit, bool enabled = true, string tip = null, string key = null)
        {
            // Without a key, the slot key comes from the edit's label, or from the text when the
            // edit has none. For example, an edit labelled Delete gives "danger:Delete". This
            // keeps the key stable across redraws, so the armed check below can match it.
            Cell cell = Add(NodeKind.Button, width, key ?? ("danger:" + (edit?.Label ?? text)));
            // The button shows as armed only for a two-press edit whose key is the one the draw
            // currently holds as armed. It then shows the edit's armed label, or "Sure?" when
            // there is none.
            bool armed = edit != null && edit.Confirm == Confirm.TwoPress && D.Armed == cell.Key;
            cell.Text = armed ? edit.ArmedLabel ?? "Sure?" : text;
            cell.Look = Look.Danger;
            cell.Armed = armed;
            cell.Enabled = enabled && edit != null;
            cell.Tip = tip;
            // The final slot key is copied into a local, so the click hands Dispatch.Do the key
            // computed on this pass.
            string armKey = cell.Key;
            cell.Click = () => D.Dispatch.Do(edit, armKey);
            cell.Focusable = true;
            return this;
        }

        /// <summary>
        /// A flat extra-small "?" button that passes its tip to D.Say when pressed.
        /// </summary>
        internal Row Help(string tip) =>
            Button("?", W.Of(Size.XS), () => D.Say(tip, Tone.Body), Look.Flat, tip: tip);

        internal Row Check(bool on, Action<bool> changed, string label = null, bool enabled = true,
            string tip = null, string key = null)
        {
            // The box itself is a fixed 26 px cell. The click reports the opposite of the on value
            // captured here, so it inverts what this pass drew.
            Cell cell = Add(NodeKind.Check, W.Px(26), key);
            cell.On = on;
            cell.Enabled = enabled && changed != null;
            cell.Tip = tip;
            cell.Click = () => changed?.Invoke(!on);
            cell.Focusable = true;
            if (!string.IsNullOrEmpty(label))
            {
                // The label is muted when disabled. The cell just added is the label, so the last
                // entry in the list is the one that takes the box's click.
                Label(label, W.Fill, enabled ? Tone.Body : Tone.Muted, tip);
                // Tick on the row: the word next to the box is wired with it, so selecting the row
                // ticks the box the same way a click on it does.
                if (cell.Enabled && !cell.Frozen) _cells[_cells.Count - 1].Click = cell.Click;
            }
            return this;
        }

        internal Row Segmented(string[] options, int index, Action<int> chosen, W width,
            bool enabled = true, string tip = null, string key = null)
        {
            // Null or empty options add nothing to the row.
            if (options == null || options.Length == 0) return this;
            // The default group id includes the current cell count; with three cells already
            // present it is "seg3".
            string group = key ?? ("seg" + _cells.Count);
            for (int i = 0; i < options.Length; i++)
            {
                // Copies the loop index, so each segment's click reports its own position.
                int pick = i;
                // Each segment's own width is ignored in layout. Flush splits the group's single
                // slot evenly among the segments.
                Cell cell = Add(NodeKind.Button, W.FillBy(1), group + "/" + i);
                cell.Text = options[i];
                cell.Selected = i == index;
                cell.Look = Look.Secondary;
                cell.Enabled = enabled && chosen != null;
                cell.Tip = tip;
                cell.Click = () =>
                {
                    // Clicking the segment that is already chosen does nothing.
                    if (pick != index) chosen?.Invoke(pick);
                };
                cell.Group = group;
                cell.Value = i;
                if (index < 0)
                {
                    // No current pick: any segment will do, so each one stands alone as its own
                    // stop. Chained, none of them would ever receive the focus a row needs.
                    cell.Focusable = true;
                }
                else
                {
                    // Only the chosen segment carries focus on the pane: the group is one choice, not many.
                    cell.Focusable = i == index;
                    // Only the chosen segment carries the options, the index and a Changed
                    // handler. Flush uses them to step the choice with the arrow keys, passing the
                    // new index as invariant text that is parsed back here.
                    cell.Axis = Axis.Horizontal;
                    cell.Options = options;
                    cell.Index = index;
                    cell.Changed = s => chosen?.Invoke(int.Parse(s, CultureInfo.InvariantCulture));
                }
            }
            // Records the group with the caller's width, so the whole set occupies one slot of
            // that width.
            _groups.Add(new Group(group, width, options.Length));
            return this;
        }

        internal Row Dropdown(string[] options, int index, Action<int> chosen, W width,
            bool enabled = true, string tip = null, string key = null)
        {
            Cell cell = Add(NodeKind.Dropdown, width, key);
            cell.Options = options;
            // Clamps the index into the options. With three options an index of 7 becomes 2 and -1
            // becomes 0; with null options it becomes 0.
            cell.Index = Math.Max(0, Math.Min(index, (options?.Length ?? 1) - 1));
            // A dropdown with no options is drawn disabled.
            cell.Enabled = enabled && chosen != null && options != null && options.Length > 0;
            cell.Tip = tip;
            cell.Changed = s => chosen?.Invoke(int.Parse(s, CultureInfo.InvariantCulture));
            cell.Focusable = true;
            cell.Axis = Axis.Horizontal;
            return this;
        }

        internal Row Choice(string[] options, int index, Action<int> chosen, W width,
            bool enabled = true, string tip = null, string key = null)
        {
            // PickRules.Shape picks segments or a dropdown from the option count, treating null
            // options as zero.
            return PickRules.Shape(options?.Length ?? 0, false) == ChoiceShape.Segmented
                ? Segmented(options, index, chosen, width, enabled, tip, key)
                : Dropdown(options, index, chosen, width, enabled, tip, key);
        }

        internal Row Slider(float value, float min, float max, float step,
            Func<float, string> format, Action<float> changed, W width,
            bool typed = true, bool enabled = true, string tip = null, string key = null)
        {
            // The slider and its typed box share one group id; the box's key adds ":typed".
            string group = key ?? ("slider" + _cells.Count);
            Cell cell = Add(NodeKind.Slider, width, group);
            cell.Value = value;
            cell.Min = min;
            cell.Max = max;
            cell.Step = step;
            cell.Enabled = enabled && changed != null;
            cell.Tip = tip;
            cell.Focusable = true;
            cell.Axis = Axis.Horizontal;
            cell.Changed = s =>
            {
                // Incoming text is parsed invariantly and snapped. Changes within 0.0001 of the
                // current value are ignored, so a redraw echo does not fire changed.
                float picked = Snap(float.Parse(s, CultureInfo.InvariantCulture), min, max, step);
                if (Math.Abs(picked - value) > 0.0001f) changed?.Invoke(picked);
            };

            if (typed)
            {
                Cell field = Add(NodeKind.Field, W.Of(Size.S), group + ":typed");
                // Without a formatter, "0.##" shows 2.5 as "2.5" and 3 as "3".
                field.Text = format != null ? format(value) : value.ToString("0.##", CultureInfo.InvariantCulture);
                field.Enabled = cell.Enabled;
                // Standard content lets units such as % be typed; TryNumber strips them before
                // parsing.
                field.Content = UnityEngine.UI.InputField.ContentType.Standard;
                field.Committed = s =>
                {
                    // Text that does not parse is dropped and the value stays as it was.
                    if (TryNumber(s, out float typedValue))
                    {
                        float picked = Snap(typedValue, min, max, step);
                        if (Math.Abs(picked - value) > 0.0001f) changed?.Invoke(picked);
                    }
                };
                field.Focusable = true;
            }
            else if (format != null)
            {
                // With no typed box, a formatter still gives a right-aligned read-only value next
                // to the slider.
                Label(format(value), W.Of(Size.S), align: TextAnchor.MiddleRight);
            }
            return this;
        }

        /// <summary>Minus, a typeable box, plus: a number the keyboard can take and the arrows can
        /// step. The keyboard adjusts while the box is selected, the box commits when it closes.</summary>
        internal Row Number(int value, int min, int max, Action<int> changed, W? width = null, int step = 1,
            bool enabled = true, string tip = null, string key = null, string placeholder = null)
        {
            // The field takes the group id as its key, and the buttons take it with ":minus" and
            // ":plus".
            string group = key ?? ("num" + _cells.Count);
            bool adjustable = enabled && changed != null;

            // At the minimum the action is null, so Button draws minus disabled. Otherwise it
            // steps down and clamps: value 1, min 0, step 5 gives 0.
            Button("−", W.Of(Size.XS), adjustable && value > min ? () => changed(Math.Max(min, value - step)) : (Action)null,
                key: group + ":minus");

            Cell field = Add(NodeKind.Field, width ?? W.Of(Size.S), group);
            field.Text = value.ToString(CultureInfo.InvariantCulture);
            field.Content = UnityEngine.UI.InputField.ContentType.IntegerNumber;
            field.Enabled = adjustable;
            field.Tip = tip;
            field.Placeholder = placeholder;
            field.Committed = s =>
            {
                // Typed integers are clamped into range, so with max 10 typing 99 commits 10. An
                // equal value or unparsable text does nothing.
                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int typed))
                {
                    int picked = Math.Max(min, Math.Min(max, typed));
                    if (picked != value) changed(picked);
                }
            };
            field.Focusable = true;
            field.Axis = Axis.Horizontal;
            field.Value = value;
            field.Min = min;
            field.Max = max;
            field.Step = step;
            // Cleared so the field acts only on commit and through the arrow adjuster, never on
            // each keystroke or a click.
            field.Changed = null;
            field.Click = null;
            // Arrows step from the value drawn on this pass: value 4, step 2, delta 1 gives 6.
            // Flush multiplies delta by ten with Shift held, and the result is clamped into range.
            _adjust[field] = delta => changed(Math.Max(min, Math.Min(max, value + delta * step)));

            // Mirrors minus: disabled at the maximum, otherwise steps up and clamps.
            Button("+", W.Of(Size.XS), adjustable && value < max ? () => changed(Math.Min(max, value + step)) : (Action)null,
                key: group + ":plus");
            return this;
        }

        internal Row TextField(string value, Action<string> commit, W width,
            string placeholder = null, bool enabled = true, string tip = null, string key = null)
        {
            // The commit delegate is stored as is, and the field is disabled without one.
            Cell cell = Add(NodeKind.Field, width, key);
            cell.Text = value ?? string.Empty;
            cell.Placeholder = placeholder;
            cell.Enabled = enabled && commit != null;
            cell.Tip = tip;
            cell.Committed = commit;
            cell.Focusable = true;
            return this;
        }

        /// <summary>The screen's search box: typing updates the draft and its time, and the search
        /// itself only changes when the box commits.</summary>
        internal Row Search(ViewState state, W width, string placeholder = "Search")
        {
            // The fixed key keeps one search box per scope.
            Cell cell = Add(NodeKind.Field, width, "search");
            // The draft wins over the committed search, so text still being typed survives a
            // redraw.
            cell.Text = state.SearchDraft ?? state.Search ?? string.Empty;
            cell.Placeholder = placeholder;
            cell.Changed = typed =>
            {
                state.SearchDraft = typed;
                // Stamps each keystroke with unscaled time, so the stamp still moves when game
                // time is paused.
                state.TypedAt = Time.unscaledTime;
            };
            cell.Committed = typed =>
            {
                state.SearchDraft = typed;
                state.Search = typed;
                // A commit clears the typing stamp to -1 and returns to the first page, so the new
                // results start at the top.
                state.TypedAt = -1f;
                state.Page = 0;
            };
            cell.Focusable = true;
            return this;
        }

        internal Row Chip(string text, Tone tone = Tone.Body, Action onRemove = null,
            string tip = null, string key = null)
        {
            // A removable chip shows a trailing "×" and measures its width with it included.
            string label = onRemove != null ? text + "  ×" : text;
            // Width is the label measured in the theme's bold font at 14 px, plus 20 px of
            // padding.
            float width = TextMeasure.Width(label, D.Theme.Bold, 14) + 20f;
            // The pill and its words: two cells, the words drawn over the pill, cut the same.
            Cell pill = Add(NodeKind.Plate, W.Px(width), key);
            // The pill is the clickable part: a removal handler makes it focusable and gives it a
            // default tip.
            pill.Colour = D.Theme.Plate;
            pill.Click = onRemove;
            pill.Tip = tip ?? (onRemove != null ? "Remove " + text : null);
            pill.Focusable = onRemove != null;
            // The text cell is zero width because it never takes a slot; its key, when there is
            // one, adds ":text".
            Cell inner = Add(NodeKind.Label, W.Px(0), key == null ? null : key + ":text");
            inner.Text = label;
            inner.Tone = tone;
            inner.FontSize = 14;
            inner.Align = TextAnchor.MiddleCenter;
            // Registers the text as drawn over the pill, so Flush skips it in layout and gives it
            // the pill's box.
            _overlay[inner] = pill;
            return this;
        }

        internal Row Badge(string text, Tone tone = Tone.Accent, string tip = null) =>
            Chip(text, tone, null, tip);

        internal Row Bar(float fraction, string text, W width, Tone tone = Tone.Good,
            string tip = null, string key = null, Color? colour = default)
        {
            // The fraction and its name share the row's one bar: the name is drawn over it, not
            // beside it, so the bar stays the width the row gave it.
            Cell cell = Add(NodeKind.Bar, width, key);
            // The fraction travels in Value, and the text is drawn over the same cell.
            cell.Value = fraction;
            cell.Text = text;
            cell.Tone = tone;
            cell.Tip = tip;
            cell.Colour = colour;
            return this;
        }

        internal Row Dot(Tone tone, string tip = null)
        {
            // A 12 px dot whose colour is taken from the theme for the tone.
            Cell cell = Add(NodeKind.Icon, W.Px(12), null);
            cell.Sprite = D.Theme.Dot;
            cell.Colour = D.Theme.Of(tone);
            cell.Tip = tip;
            return this;
        }

        /// <summary>A small picture cell with an optional tip.</summary>
        internal Row Icon(Sprite sprite, string tip = null, bool enabled = true)
        {
            // A fixed 30 px picture cell.
            Cell cell = Add(NodeKind.Icon, W.Px(30), null);
            cell.Sprite = sprite;
            cell.Tip = tip;
            cell.Enabled = enabled;
            return this;
        }

        /// <summary>The kinds of cell a read-only pane disables: buttons, checks, fields,
        /// dropdowns and sliders.</summary>
        private static bool Frozen(NodeKind kind) =>
            kind == NodeKind.Button || kind == NodeKind.Check || kind == NodeKind.Field ||
            kind == NodeKind.Dropdown || kind == NodeKind.Slider;

        /// <summary>Lay the row out and draw it: cells left to right, each registered for focus
        /// in order.</summary>
        internal void Flush()
        {
            // An empty row draws nothing and registers no focus.
            if (_cells.Count == 0) return;
            // A read-only pane disables every frozen input before anything reads its enabled,
            // focusable or click.
            foreach (Cell cell in _cells)
                if (cell.Frozen && Frozen(cell.Kind)) cell.Enabled = false;
            // Each ungrouped cell takes one slot; the cells of a group share one slot.
            List<Cell> framed = new List<Cell>();
            // These three lists run in parallel with the framed cells: one entry per slot.
            List<W> widths = new List<W>();
            List<float> natural = new List<float>();
            // Maps a group id to its slot, so later members of the group are skipped.
            Dictionary<string, int> grouped = new Dictionary<string, int>();
            foreach (Cell cell in _cells)
            {
                if (_overlay.ContainsKey(cell)) continue; // the words of a plate: drawn over it
                string group = cell.Group;
                if (group != null)
                {
                    if (grouped.ContainsKey(group)) continue;
                    grouped[group] = framed.Count;
                    W width = W.Fill;
                    // The width comes from the last recorded group with this id, and is Fill if
                    // none matches.
                    foreach (Group g in _groups) if (g.Id == group) width = g.Width;
                    framed.Add(cell);
                    widths.Add(width);
                    natural.Add(0);
                }
                else
                {
                    framed.Add(cell);
                    widths.Add(cell.Width);
                    // Only content-sized cells get a natural width: the measured text plus 20 px.
                    natural.Add(cell.Width.Kind == WKind.Content
                        ? TextMeasure.Width(cell.Text, D.Theme.Bold, cell.FontSize) + 20f
                        : 0);
                }
            }

            // Resolves slot widths against the row's width with 8 px gaps. A slot that gets zero
            // or less width is counted in dropped.
            float[] left = LayoutMath.Resolve(widths, natural, Box.W, 8f, out int dropped);
            if (dropped > 0)
            {
                // The warning names the scope and the number of cells left out.
                Chatter.Warn("[ui] row overflow " + Scope, $"[ui] {dropped} cell(s) did not fit in a row of {Scope}; not drawn");
            }
            // Turns the widths into left edges, starting at the box's X and separated by the same
            // 8 px gap.
            float[] lefts = LayoutMath.Lefts(left, Box.X, 8f);

            Dictionary<Cell, Rules.Box> boxes = new Dictionary<Cell, Rules.Box>();
            for (int i = 0; i < framed.Count; i++)
            {
                if (left[i] <= 0) continue; // did not fit: reported above, not drawn below
                // Cells are 30 px tall unless they wrap, in which case they take the full row
                // height.
                Rules.Box cellBox = new Rules.Box(lefts[i], Box.Y, left[i],
                    framed[i].Wrap ? Box.H : 30f);
                Cell cell = framed[i];
                string group = cell.Group;
                if (group == null)
                {
                    boxes[cell] = cellBox;
                    continue;
                }
                // Splits the group's slot evenly between its members with 8 px gaps. A 200 px slot
                // with three segments gives (200 - 16) / 3 ≈ 61.33 px each, at offsets 0, 69.33
                // and 138.67.
                List<Cell> members = _cells.FindAll(c => c.Group == group);
                float each = (cellBox.W - 8f * (members.Count - 1)) / members.Count;
                for (int i2 = 0; i2 < members.Count; i2++)
                {
                    boxes[members[i2]] = new Rules.Box(cellBox.X + i2 * (each + 8f), cellBox.Y, each, cellBox.H);
                }
            }
            // A plate's words are the plate's box.
            foreach (KeyValuePair<Cell, Cell> overlay in _overlay)
                if (boxes.TryGetValue(overlay.Value, out Rules.Box overlayBox)) boxes[overlay.Key] = overlayBox;

            // Every action sets the pane's own state on the draw before it runs.
            ViewState state = _pane.State;
            // The state and the draw are captured once here, so every wrapped callback restores
            // this pane's state even when it runs after other panes have drawn.
            Draw draw = D;
            foreach (Cell c in _cells)
            {
                if (c.Click != null)
                {
                    Action click = c.Click;
                    c.Click = () => { draw.State = state; click(); };
                }
                if (c.Changed != null)
                {
                    Action<string> changed = c.Changed;
                    c.Changed = value => { draw.State = state; changed(value); };
                }
                if (c.Committed != null)
                {
                    Action<string> committed = c.Committed;
                    c.Committed = value => { draw.State = state; committed(value); };
                }
            }

            // Column numbers advance only for drawn focusable cells, so cells that do not fit
            // leave no gap.
            int col = ColStart;
            foreach (Cell cell in _cells)
            {
                // Cells with no box are skipped: dropped cells, and text whose plate was dropped.
                if (!boxes.TryGetValue(cell, out Rules.Box cellBox)) continue; // did not fit
                // The node is touched by the cell's key, and the cell's settings are then applied
                // to it.
                cell.Box = cellBox;
                Node node = D.Nodes.Touch(D.Content, cell.Key, cell.Kind, D.Theme);
                NodeKinds.Apply(node, cell, D.Theme);
                if (!cell.Focusable) continue;
                FocusEntry entry = new FocusEntry
                {
                    Spot = new Focusable(cell.Key, FocusPane ?? _pane.Id, Index, col++, cell.Enabled, cell.Axis),
                    Node = node,
                };
                // Activating a field moves input focus into it.
                if (cell.Kind == NodeKind.Field)
                {
                    entry.Activate = () => D.Host.FocusField(node);
                }
                else if (cell.Kind == NodeKind.Dropdown)
                {
                    // A dropdown has no activate action. The arrows step its index within the
                    // options: with three options, index 2 and delta +1 stays at 2 and fires
                    // nothing.
                    entry.Activate = null;
                    Cell dropdown = cell;
                    entry.Adjust = delta =>
                    {
                        int next = Math.Max(0, Math.Min((dropdown.Options?.Length ?? 1) - 1, dropdown.Index + delta));
                        if (next != dropdown.Index) dropdown.Changed?.Invoke(next.ToString(CultureInfo.InvariantCulture));
                    };
                }
                else if (cell.Kind == NodeKind.Slider)
                {
                    Cell slider = cell;
                    entry.Adjust = delta =>
                    {
                        // Without a step, one arrow press moves a twentieth of the range: 0 to 100
                        // gives 5, or 50 with Shift held. The result is snapped and clamped.
                        float span = slider.Step > 0 ? slider.Step : (slider.Max - slider.Min) / 20f;
                        float next = Snap(slider.Value + delta * span * (Input.GetKey(KeyCode.LeftShift) ? 10f : 1f),
                            slider.Min, slider.Max, slider.Step);
                        // The slider's own Changed handler ignores values within 0.0001 of the
                        // current one, so stepping against a limit fires nothing.
                        slider.Changed?.Invoke(next.ToString(CultureInfo.InvariantCulture));
                    };
                }
                else if (cell.Axis == Axis.Horizontal && cell.Kind == NodeKind.Button && cell.Options != null)
                {
                    // A segmented choice steps on the arrows too: the whole point of the two axes is
                    // that across adjusts, and stopping at the first push would make it decoration.
                    Cell segment = cell;
                    // The chosen segment both fires on activate and steps the choice with the
                    // arrows, clamped to the first and last option.
                    entry.Activate = node.Fire;
                    entry.Adjust = delta =>
                    {
                        int picked = Math.Max(0, Math.Min(segment.Options.Length - 1, segment.Index + delta));
                        if (picked != segment.Index) segment.Changed?.Invoke(picked.ToString(CultureInfo.InvariantCulture));
                    };
                }
                else
                {
                    entry.Activate = node.Fire;
                }
                // A Number field's adjuster overrides the field defaults above, with Shift
                // multiplying the step by ten.
                if (_adjust.TryGetValue(cell, out Action<int> adjust))
                {
                    entry.Adjust = delta => adjust(delta * (Input.GetKey(KeyCode.LeftShift) ? 10 : 1));
                    entry.Activate = () => D.Host.FocusField(node);
                }
                // Wrapped after the override, so every kind of adjuster also restores the pane's
                // state first.
                if (entry.Adjust != null)
                {
                    Action<int> adjusting = entry.Adjust;
                    entry.Adjust = delta => { draw.State = state; adjusting(delta); };
                }
                D.Focus.Add(entry);
            }

            // Empties the cell list after drawing, so the next fill of this row starts from no
            // cells.
            _cells.Clear();
        }

        /// <summary>
        /// Rounds to the nearest step counted from min, then clamps. For example, 0.37 on 0 to 1
        /// with step 0.1 gives 0.4.
        /// </summary>
        internal static float Snap(float value, float min, float max, float step)
        {
            if (step > 0) value = min + (float)Math.Round((value - min) / step) * step;
            // The clamp comes after rounding, so rounding past max cannot escape the range.
            return Math.Max(min, Math.Min(max, value));
        }

        private static bool TryNumber(string text, out float value)
        {
            // Trims the text and strips trailing %, m and spaces, so "45 %" parses as 45.
            string cleaned = (text ?? string.Empty).Trim().TrimEnd('%', 'm', ' ');
            return float.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// One segmented group: its id, the width of its single slot and its number of segments.
        /// </summary>
        private readonly struct Group
        {
            internal readonly string Id;
            internal readonly W Width;
            internal readonly int Count;
            internal Group(string id, W width, int count) { Id = id; Width = width; Count = count; }
        }
    }
}
