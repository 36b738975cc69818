using System;
using System.Collections.Generic;

namespace Jalnolor.Ui.Rules
{
    /// <summary>
    /// What a sizing names before it becomes a pixel.
    /// </summary>
    internal enum WKind
    {
        /// <summary>Constant pixels.</summary>
        Px,

        /// <summary>A fraction of the container.</summary>
        Fraction,

        /// <summary>Whatever the widget needs for its content.</summary>
        Content,

        /// <summary>A weighted remainder, shared out in proportion to its weight.</summary>
        Fill
    }

    /// <summary>One track's wanted size.</summary>
    internal readonly struct W
    {
        internal readonly WKind Kind;
        internal readonly float Value;

        private W(WKind kind, float value)
        {
            Kind = kind;
            Value = value;
        }

        /// <summary>Constant size in pixels for a named size.</summary>
        internal static W Of(Size size)
        {
            return new W(WKind.Px, Metrics.Width(size));
        }

        /// <summary>The plain remainder of the container.</summary>
        internal static W Fill
        {
            get { return new W(WKind.Fill, 1f); }
        }

        /// <summary>A remainder that grows in proportion to <paramref name="weight"/>; 1 is the plain remainder.</summary>
        internal static W FillBy(float weight)
        {
            // A zero or negative weight becomes 1 rather than a track that never grows.
            return new W(WKind.Fill, weight <= 0f ? 1f : weight);
        }

        /// <summary>A share of the container.</summary>
        internal static W Fr(float share)
        {
            return new W(WKind.Fraction, share);
        }

        /// <summary>The caption's share of the container.</summary>
        internal static W Caption
        {
            get { return W.Fr(Metrics.CaptionShare); }
        }

        /// <summary>The widget's own wanted width, capped at what is available.</summary>
        internal static W Content
        {
            get { return new W(WKind.Content, 0f); }
        }

        /// <summary>Constant pixels, for a width known to be right whatever the window holds.</summary>
        internal static W Px(float px)
        {
            return new W(WKind.Px, px);
        }

        internal bool IsFill
        {
            get { return Kind == WKind.Fill; }
        }

        public override string ToString()
        {
            return string.Format("{0}:{1:0.##}", Kind, Value);
        }
    }

    internal static class LayoutMath
    {
        /// <summary>
        /// Divides <paramref name="available"/> among <paramref name="wants"/>, shedding from the right.
        /// </summary>
        /// <remarks>
        /// When the container is too narrow for every track, the leftmost tracks win and the
        /// rightmost are dropped first; the remaining space is shared among fill tracks by weight.
        /// </remarks>
        internal static float[] Resolve(IReadOnlyList<W> wants,
            IReadOnlyList<float> contentWidths, float available, float gap, out int dropped)
        {
            int n = wants.Count;
            float[] actual = new float[n];
            dropped = 0;
            if (n == 0) return actual;

            int shown = n;
            // This sheds the rightmost track one at a time until the rest fit. It can go down to
            // zero shown tracks.
            while (shown > 0)
            {
                float fixedSum = 0f;
                float flexWeight = 0f;
                for (int i = 0; i < shown; i++)
                {
                    W w = wants[i];
                    if (w.IsFill) flexWeight += w.Value;
                    else fixedSum += Fixed(w, i, contentWidths, available);
                }
                float gaps = gap * (shown - 1);
                float remainder = available - fixedSum - gaps;

                // Fits, or no flex to soften against; otherwise probe one shorter.
                bool fits = remainder >= -0.5f && (flexWeight <= 0f || remainder >= Metrics.MinimumFill);
                if (fits)
                    break;
                shown--;
            }

            dropped = n - shown;
            if (shown == 0) return actual;

            float used = 0f;
            float weight = 0f;
            for (int i = 0; i < shown; i++)
            {
                if (wants[i].IsFill)
                {
                    weight += wants[i].Value;
                    continue;
                }
                actual[i] = Fixed(wants[i], i, contentWidths, available);
                used += actual[i];
            }
            // Spare is clamped at 0, so fill tracks get zero width rather than a negative one when
            // fixed tracks already overfill.
            float spare = Math.Max(0f, available - used - gap * (shown - 1));
            for (int i = 0; i < shown; i++)
                if (wants[i].IsFill)
                    actual[i] = weight > 0f ? spare * wants[i].Value / weight : 0f;
            return actual;
        }

        private static float Fixed(W w, int index, IReadOnlyList<float> content, float available)
        {
            switch (w.Kind)
            {
                case WKind.Fraction:
                    return Math.Max(0f, available * w.Value);
                case WKind.Content:
                    // A Content track without a measured width takes 0, and one with a measurement
                    // never exceeds the container.
                    return content != null && index < content.Count ? Math.Min(content[index], available) : 0f;
                default:
                    return Math.Max(0f, w.Value);
            }
        }

        internal static float[] Lefts(float[] widths, float left, float gap)
        {
            float[] out_ = new float[widths.Length];
            float next = left;
            for (int i = 0; i < widths.Length; i++)
            {
                out_[i] = next;
                // Only non-empty tracks spend a gap - an empty trailing track costs nothing.
                if (widths[i] > 0f) next += widths[i] + gap;
            }
            return out_;
        }
    }

    /// <summary>Every number the layout is built from.</summary>
    internal static class Metrics
    {
        internal const int BodySize = 16;
        internal const int SmallSize = 14;
        internal const int SectionSize = 18;
        internal const int TitleSize = 24;

        internal const float Gap = 8f;

        /// <summary>The pane inset. Row backgrounds and the header share it.</summary>
        internal const float Pad = 10f;

        /// <summary>One line of text plus a little air.</summary>
        internal const float RowHeight = 30f;

        /// <summary>Row to row: a line plus a little air. Header rows use this pitch too.</summary>
        internal const float Pitch = 38f;

        /// <summary>The pager strip at the foot of a paginated pane.</summary>
        internal const float PagerHeight = RowHeight;

        internal const float CaptionShare = 0.38f;

        /// <summary>The least room fill tracks must keep before the rightmost tracks are shed.</summary>
        internal const float MinimumFill = 24f;

        internal static float Width(Size size)
        {
            switch (size)
            {
                case Size.XS:
                    return 34f;
                case Size.S:
                    return 70f;
                case Size.M:
                    return 120f;
                case Size.L:
                    return 180f;
                default:
                    return 260f;
            }
        }
    }

    /// <summary>Pure paging arithmetic for the renderer; no engine dependency.</summary>
    internal static class PageRules
    {
        /// <summary>
        /// The first index a slot may start at without straddling a page boundary:
        /// the cursor itself, or the start of the next page.
        /// </summary>
        internal static int NextSlotStart(int cursor, int slots, int perPage)
        {
            // A slot wider than a page is treated as one page long, so it cannot loop forward
            // forever.
            slots = Math.Max(1, Math.Min(slots, perPage));
            int within = cursor % perPage;
            // For example, with perPage 10, cursor 8 and slots 3, 8 + 3 > 10, so the slot starts
            // at 10, the start of the next page.
            return within + slots <= perPage ? cursor : cursor + (perPage - within);
        }

        /// <summary>Whether a slot starting at <paramref name="slotStart"/> is on page <paramref name="page"/>.</summary>
        internal static bool OnPage(int slotStart, int page, int perPage)
        {
            return slotStart >= page * perPage && slotStart < (page + 1) * perPage;
        }

        /// <summary>Position of a slot within its page.</summary>
        internal static int Position(int slotStart, int perPage)
        {
            return slotStart % perPage;
        }

        /// <summary>How many pages cover <paramref name="totalSlots"/>; at least one so an empty panel still paints its pager.</summary>
        internal static int Pages(int totalSlots, int perPage)
        {
            // For example, 25 slots at 10 per page gives 3 pages, and 0 slots still gives 1. A
            // perPage below 1 counts as 1.
            return Math.Max(1, (int)Math.Ceiling(totalSlots / (double)Math.Max(1, perPage)));
        }

        /// <summary>A page clamped into <c>[0, pages)</c>.</summary>
        internal static int Clamp(int page, int pages)
        {
            // A page count of 0 or less is treated as 1, so the result is always 0 or more.
            return Math.Max(0, Math.Min(page, Math.Max(1, pages) - 1));
        }

        /// <summary>
        /// The page holding <paramref name="slotStart"/>; a negative slot start counts as zero.
        /// </summary>
        internal static int PageOf(int slotStart, int perPage)
        {
            return Math.Max(0, slotStart) / Math.Max(1, perPage);
        }

        /// <summary>The page a data row lands on, given its row index and the per-render slot list.</summary>
        internal static int PageOfRow(int rowIndex, IReadOnlyList<int> slotStarts, int perPage)
        {
            // An out-of-range row, including any row when the slot list is empty, maps to page 0.
            if (rowIndex < 0 || rowIndex >= slotStarts.Count) return 0;
            return PageOf(slotStarts[rowIndex], perPage);
        }
    }

    /// <summary>The shape a choice takes, and the toggles that change it.</summary>
    internal static class PickRules
    {
        /// <summary>Four options or fewer read flat.</summary>
        internal const int SegmentedMost = 4;

        /// <summary>Up to ten options fit a dropdown; more go to a picker.</summary>
        internal const int DropdownMost = 10;

        /// <summary>Names the shape an offered pick takes. Multiple choice always uses a picker.</summary>
        internal static ChoiceShape Shape(int options, bool multiple)
        {
            if (multiple) return ChoiceShape.Picker;
            if (options <= SegmentedMost) return ChoiceShape.Segmented;
            if (options <= DropdownMost) return ChoiceShape.Dropdown;
            return ChoiceShape.Picker;
        }

        /// <summary>
        /// The chosen ids after a click on <paramref name="id"/>. A multiple-choice field grows and
        /// shrinks; an exclusive single pick is always exactly the clicked id - you always choose.
        /// </summary>
        internal static List<string> Toggle(IReadOnlyList<string> chosen, string id, bool multiple)
        {
            // A copy is always returned, so the caller's list is never changed.
            var next = new List<string>(chosen ?? Array.Empty<string>());
            if (!multiple)
            {
                next.Clear();
                next.Add(id);
                return next;
            }
            // Remove drops only the first match. Duplicates already in chosen would each need
            // their own click.
            if (next.Contains(id)) next.Remove(id);
            else next.Add(id);
            return next;
        }

        /// <summary>
        /// Adds every shown candidate at once, or removes them all when every one is already chosen.
        /// </summary>
        internal static List<string> AllShown(IReadOnlyList<string> chosen, IReadOnlyList<string> shown)
        {
            var next = new List<string>(chosen ?? Array.Empty<string>());
            if (shown == null || shown.Count == 0) return next;
            // This is all-or-nothing: a partial selection is completed, and only a full one is
            // cleared.
            if (EveryShown(next, shown))
            {
                foreach (string id in shown) next.Remove(id);
                return next;
            }
            foreach (string id in shown)
            {
                if (!next.Contains(id)) next.Add(id);
            }
            return next;
        }

        /// <summary>Whether every shown candidate is already part of <paramref name="chosen"/>.</summary>
        internal static bool EveryShown(IReadOnlyList<string> chosen, IReadOnlyList<string> shown)
        {
            if (shown == null || shown.Count == 0 || chosen == null) return false;
            foreach (string id in shown)
            {
                bool held = false;
                foreach (string have in chosen)
                {
                    // String == compares ordinally, matching how chosen ids are tested elsewhere.
                    if (have != id) continue;
                    held = true;
                    break;
                }
                if (!held) return false;
            }
            return true;
        }

        /// <summary>
        /// The chosen ids with the entry at <paramref name="index"/> moved one place: down when
        /// <paramref name="delta"/> is positive, up when negative. Both ends are clamped to the list -
        /// an entry already at the end it is asked to leave simply stays put, so its arrow can be
        /// rendered unconditionally.
        /// </summary>
        internal static List<string> Move(IReadOnlyList<string> chosen, int index, int delta)
        {
            var next = new List<string>(chosen ?? Array.Empty<string>());
            int others = index + delta;
            // Out-of-range moves return an unchanged copy, which is what makes unconditional
            // arrows possible.
            if (index < 0 || index >= next.Count || others < 0 || others >= next.Count)
                return next;
            string moved = next[index];
            next.RemoveAt(index);
            next.Insert(others, moved);
            return next;
        }
    }

    /// <summary>
    /// How often a live window is worth rebuilding.
    /// </summary>
    /// <remarks>
    /// Input, structural changes and due live updates always rebuild at once; only changed data
    /// waits for the interval to pass since the last render.
    /// </remarks>
    internal static class ThrottleRules
    {
        /// <summary>Four times a second: the clock still reads as ticking.</summary>
        internal const double DataInterval = 0.25;

        /// <summary>How long a typed filter waits before it takes effect on its own.</summary>
        internal const double SearchDebounce = 0.15;

        /// <summary>
        /// Whether this call should rebuild the window.
        /// </summary>
        internal static bool Render(bool input, bool structure, bool data, bool liveDue,
            double now, double lastRender, double minInterval = DataInterval)
        {
            // Input, structure and due live updates always rebuild. Data changes alone wait
            // minInterval, for example 0.25 s since the last render.
            return input || structure || liveDue || (data && now - lastRender >= minInterval);
        }

        /// <summary>Whether a pending typed filter has waited out its debounce.</summary>
        /// <remarks>A negative <paramref name="typedAt"/> means nothing is pending.</remarks>
        internal static bool DebounceDue(double typedAt, double now, double delay = SearchDebounce)
        {
            // A negative typedAt is the "nothing pending" marker, so 0 is a valid timestamp.
            return typedAt >= 0 && now - typedAt >= delay;
        }
    }
}
