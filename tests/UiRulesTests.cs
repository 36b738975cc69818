/*
 * Pins the pure UI rule helpers with literal inputs and expected outputs: track layout, paging,
 * choice picking, render throttling, text fitting, focus navigation, slot keys, undo, dispatch,
 * pending, arming, back steps, panel geometry, glyph fallback, facets and key names. Each test
 * calls static functions directly, and F, Is and Chars keep the cases short. The one piece of
 * shared state is Geometry's panel size. AtPanel sets it for a body and puts it back afterwards,
 * so a test that resizes the panel does not change the size other Geometry tests see.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalnolor.Ui;
using Jalnolor.Ui.Rules;
using Xunit;

namespace Jalnolor.Tests
{
    public class UiRulesTests
    {
        /// <summary>
        /// Measures a string as one unit per character. In the FitRules tests a width limit is
        /// therefore a character count, and it counts tags, spaces and the ellipsis too.
        /// </summary>
        private static readonly Func<string, float> Chars = s => s.Length;

        /// <summary>
        /// Slots are enabled and have no axis unless the test says otherwise. A slot's position in
        /// the array is the index that NavResult.Target and Recover return.
        /// </summary>
        private static Focusable F(string key, PaneId pane, int row, int col, bool enabled = true, Axis axis = Axis.None)
            => new Focusable(key, pane, row, col, enabled, axis);

        /// <summary>
        /// In the cases below, a target of -1 with a delta of 0 means the rule picked no slot.
        /// </summary>
        private static void Is(NavAct act, int target, int delta, NavResult r)
        {
            Assert.Equal(act, r.Act);
            Assert.Equal(target, r.Target);
            Assert.Equal(delta, r.Delta);
        }

        /// <summary>
        /// Each edge is compared to three decimal places, so float rounding in the layout sums does
        /// not fail a case.
        /// </summary>
        private static void Is(float x, float y, float w, float h, Box b)
        {
            Assert.Equal(x, b.X, 3);
            Assert.Equal(y, b.Y, 3);
            Assert.Equal(w, b.W, 3);
            Assert.Equal(h, b.H, 3);
        }

        // Geometry keeps the panel's size in static state; run the body at a known size, then put it back.
        private static void AtPanel(float width, float height, Action body)
        {
            // The old size is read before Resize so that the finally block can restore it even if
            // body throws.
            float w = Geometry.PanelWidth, h = Geometry.PanelHeight;
            try { Geometry.Resize(width, height); body(); }
            finally { Geometry.Resize(w, h); }
        }

        // ---- LayoutMath ----

        [Fact]
        public void TracksTakeTheirWantedSizesAndFillSharesTheRestByWeight()
        {
            // The second array holds measured sizes by index, so only the Content track at index 2
            // uses its 50. Fr(0.25) takes a quarter of the whole container (250), not of the
            // remainder. The expected 120 is what Size.M resolves to.
            var wants = new[] { W.Px(100), W.Fr(0.25f), W.Content, W.FillBy(1), W.FillBy(3), W.Of(Size.M) };
            // Passing dropped out here and reusing it below checks that every call sets it again,
            // not only the calls that shed a track.
            float[] got = LayoutMath.Resolve(wants, new float[] { 0, 0, 50, 0, 0, 0 }, 1000, 10, out int dropped);
            Assert.Equal(0, dropped);
            // 100 + 250 + 50 + 120 fixed and 5 gaps leave 430, shared 1 : 3.
            Assert.Equal(new[] { 100f, 250f, 50f, 107.5f, 322.5f, 120f }, got);

            // A zero or negative weight grows like the plain remainder.
            Assert.Equal(new[] { 50f, 50f, 50f }, LayoutMath.Resolve(new[] { W.FillBy(0), W.FillBy(-2), W.Fill }, null, 150, 0, out _));

            // Content is capped at the container, and takes nothing unmeasured; a negative share takes nothing.
            Assert.Equal(new[] { 500f }, LayoutMath.Resolve(new[] { W.Content }, new float[] { 2000 }, 500, 10, out _));
            Assert.Equal(new[] { 0f, 0f }, LayoutMath.Resolve(new[] { W.Content, W.Fr(-1) }, null, 500, 0, out _));

            // An empty list of wants gives an empty array and resets dropped to 0, even though the
            // previous call set it.
            Assert.Empty(LayoutMath.Resolve(new W[0], null, 500, 10, out dropped));
            Assert.Equal(0, dropped);

            // Lefts: an empty track spends no gap.
            Assert.Equal(new[] { 10f, 118f, 118f, 176f }, LayoutMath.Lefts(new[] { 100f, 0f, 50f, 20f }, 10, 8));
        }

        [Fact]
        public void ANarrowContainerShedsTheRightmostTracksUntilFillKeepsItsMinimum()
        {
            // 244 is 100 + 100 plus two gaps of 10, which leaves 24 for the fill. So 24 is the
            // smallest fill share that keeps all three tracks.
            var wants = new[] { W.Px(100), W.Fill, W.Px(100) };
            // Exactly the minimum fill keeps every track.
            Assert.Equal(new[] { 100f, 24f, 100f }, LayoutMath.Resolve(wants, null, 244, 10, out int dropped));
            Assert.Equal(0, dropped);
            // At 243 the fill would get 23, so the rightmost track is shed. With one gap fewer,
            // the fill then gets 243 − 100 − 10 = 133. The shed track stays in the result with
            // width 0, so the array keeps one entry per want.
            Assert.Equal(new[] { 100f, 133f, 0f }, LayoutMath.Resolve(wants, null, 243, 10, out dropped));
            Assert.Equal(1, dropped);

            // Without fill, half a pixel of overflow is tolerated and more is not.
            var fixedOnly = new[] { W.Px(100), W.Px(100) };
            // Two tracks of 100 and a gap of 10 need 210. At 209.5 the overflow is 0.5, which is
            // within tolerance. At 209 it is 1, and the second track is shed.
            LayoutMath.Resolve(fixedOnly, null, 209.5f, 10, out dropped);
            Assert.Equal(0, dropped);
            Assert.Equal(new[] { 100f, 0f }, LayoutMath.Resolve(fixedOnly, null, 209, 10, out dropped));
            Assert.Equal(1, dropped);

            // It can shed every track.
            Assert.Equal(new[] { 0f }, LayoutMath.Resolve(new[] { W.Px(100) }, null, 50, 10, out dropped));
            // A lone fixed track wider than its container is shed as well, leaving a single 0 and
            // dropped at 1.
            Assert.Equal(1, dropped);
        }

        // ---- PageRules ----

        [Fact]
        public void ASlotThatWouldStraddleAPageStartsOnTheNextAndThereIsAlwaysAPage()
        {
            // The arguments are start, length and page size. A slot at 8 of length 3 would cover 8
            // to 10 and cross the page break at 10, so it moves to 10. At 7 it ends on 9, and at
            // 13 it ends on 15, so both stay where they are.
            Assert.Equal(10, PageRules.NextSlotStart(8, 3, 10));
            Assert.Equal(7, PageRules.NextSlotStart(7, 3, 10));
            Assert.Equal(13, PageRules.NextSlotStart(13, 3, 10));
            // A slot wider than a page counts as one page long.
            Assert.Equal(0, PageRules.NextSlotStart(0, 15, 10));
            // With its length counted as 10, a slot at 0 fills page 0 exactly. At 5 it would cross
            // 10, so it starts at 10.
            Assert.Equal(10, PageRules.NextSlotStart(5, 15, 10));
            // A slot of no length still takes one.
            Assert.Equal(9, PageRules.NextSlotStart(9, 0, 10));

            // Pages cover every slot and are never fewer than one.
            Assert.Equal(3, PageRules.Pages(25, 10));
            // The page count is rounded up: 25 slots in pages of 10 make 3 pages and 20 make 2. A
            // page size of 0 acts as one slot per page, so 5 slots give 5 pages.
            Assert.Equal(2, PageRules.Pages(20, 10));
            Assert.Equal(1, PageRules.Pages(0, 10));
            Assert.Equal(5, PageRules.Pages(5, 0));

            // Clamps a page into 0 to count − 1. A count of 0 still gives page 0.
            Assert.Equal(2, PageRules.Clamp(5, 3));
            Assert.Equal(0, PageRules.Clamp(-1, 3));
            Assert.Equal(0, PageRules.Clamp(2, 0));

            // 25 / 10 is page 2. A negative index falls to page 0. A page size of 0 again acts as
            // 1, so index 3 is on page 3.
            Assert.Equal(2, PageRules.PageOf(25, 10));
            Assert.Equal(0, PageRules.PageOf(-15, 10));
            Assert.Equal(3, PageRules.PageOf(3, 0));

            // The row's start slot decides its page: row 1 starts at 10, which is page 1. Row 3,
            // row −1 and an empty starts array all give page 0.
            var starts = new[] { 0, 10, 20 };
            Assert.Equal(1, PageRules.PageOfRow(1, starts, 10));
            Assert.Equal(0, PageRules.PageOfRow(3, starts, 10));
            Assert.Equal(0, PageRules.PageOfRow(-1, starts, 10));
            Assert.Equal(0, PageRules.PageOfRow(0, new int[0], 10));

            // Page 1 with a size of 10 holds slots 10 to 19 inclusive, so 9 and 20 are off it.
            Assert.True(PageRules.OnPage(10, 1, 10));
            Assert.False(PageRules.OnPage(9, 1, 10));
            Assert.False(PageRules.OnPage(20, 1, 10));
            // Position is the offset inside a page, so slot 13 is third from the start of page 10.
            Assert.Equal(3, PageRules.Position(13, 10));
        }

        // ---- PickRules ----

        [Fact]
        public void AChoiceIsFlatUpToFourADropdownUpToTenThenAPicker()
        {
            // The second argument forces the picker whatever the count, so even two options use
            // it.
            Assert.Equal(ChoiceShape.Segmented, PickRules.Shape(4, false));
            Assert.Equal(ChoiceShape.Dropdown, PickRules.Shape(5, false));
            Assert.Equal(ChoiceShape.Dropdown, PickRules.Shape(10, false));
            Assert.Equal(ChoiceShape.Picker, PickRules.Shape(11, false));
            Assert.Equal(ChoiceShape.Picker, PickRules.Shape(2, true));
        }

        [Fact]
        public void AClickTogglesAMultipleChoiceAndReplacesASingleOne()
        {
            // Toggle returns a new list every time: the last assert in this test checks that
            // chosen is still a, b. In single mode the clicked entry replaces the whole choice,
            // even when it was already chosen. In multiple mode it is removed if present, or else
            // appended at the end.
            var chosen = new List<string> { "a", "b" };
            Assert.Equal(new[] { "c" }, PickRules.Toggle(chosen, "c", false));
            Assert.Equal(new[] { "a" }, PickRules.Toggle(chosen, "a", false));
            Assert.Equal(new[] { "b" }, PickRules.Toggle(chosen, "a", true));
            Assert.Equal(new[] { "a", "b", "c" }, PickRules.Toggle(chosen, "c", true));
            Assert.Equal(new[] { "a", "b" }, chosen);
            // A null choice is treated as empty, so toggling gives a one-entry list.
            Assert.Equal(new[] { "a" }, PickRules.Toggle(null, "a", true));
            // Only the first of two duplicates goes.
            Assert.Equal(new[] { "b", "a" }, PickRules.Toggle(new[] { "a", "b", "a" }, "a", true));
        }

        [Fact]
        public void ChoosingAllShownCompletesAPartSelectionAndClearsOnlyAFullOne()
        {
            // If some shown entries are missing, they are appended in shown order after the
            // existing choice. If all of them are already chosen (a, x, b), they are all removed
            // and the others stay. Null or empty shown leaves the choice as it is.
            var shown = new[] { "a", "b" };
            Assert.Equal(new[] { "x", "a", "b" }, PickRules.AllShown(new[] { "x", "a" }, shown));
            Assert.Equal(new[] { "x" }, PickRules.AllShown(new[] { "a", "x", "b" }, shown));
            Assert.Equal(new[] { "a" }, PickRules.AllShown(null, new[] { "a" }));
            Assert.Equal(new[] { "x" }, PickRules.AllShown(new[] { "x" }, new string[0]));
            Assert.Equal(new[] { "x" }, PickRules.AllShown(new[] { "x" }, null));

            // Order does not matter and matching is case-sensitive. A null choice is never
            // complete. An empty shown list is never counted as all chosen.
            Assert.True(PickRules.EveryShown(new[] { "b", "a" }, shown));
            Assert.False(PickRules.EveryShown(new[] { "a" }, shown));
            Assert.False(PickRules.EveryShown(new[] { "A", "b" }, shown));
            Assert.False(PickRules.EveryShown(null, shown));
            Assert.False(PickRules.EveryShown(new[] { "a" }, new string[0]));
        }

        [Fact]
        public void AChosenEntryMovesOnePlaceAndStaysPutAtEitherEnd()
        {
            // Move swaps the entry at an index with its neighbour in the given direction. At
            // either end, or with an index past the end, the returned list has the same content.
            // The input array is not changed.
            var chosen = new[] { "a", "b", "c" };
            Assert.Equal(new[] { "b", "a", "c" }, PickRules.Move(chosen, 0, 1));
            Assert.Equal(new[] { "a", "c", "b" }, PickRules.Move(chosen, 2, -1));
            Assert.Equal(chosen, PickRules.Move(chosen, 0, -1));
            Assert.Equal(chosen, PickRules.Move(chosen, 2, 1));
            Assert.Equal(chosen, PickRules.Move(chosen, 5, -1));
            Assert.Equal(new[] { "a", "b", "c" }, chosen);
        }

        // ---- ThrottleRules ----

        [Fact]
        public void InputRendersAtOnceWhileChangedDataWaitsAQuarterSecond()
        {
            // Each of the first, second and fourth flags renders at once. The third waits until
            // the current time is at least 0.25 after the last render: 10.2 − 10 is too soon and
            // 10.25 − 10 is due. With no flag set, 100 seconds still do not cause a render.
            Assert.True(ThrottleRules.Render(true, false, false, false, 10, 10));
            Assert.True(ThrottleRules.Render(false, true, false, false, 10, 10));
            Assert.True(ThrottleRules.Render(false, false, false, true, 10, 10));
            Assert.False(ThrottleRules.Render(false, false, true, false, 10.2, 10));
            Assert.True(ThrottleRules.Render(false, false, true, false, 10.25, 10));
            Assert.False(ThrottleRules.Render(false, false, false, false, 100, 0));

            // A typed filter waits out its debounce; a negative time means nothing is pending, 0 is a time.
            Assert.False(ThrottleRules.DebounceDue(-1, 100));
            // 0.15 seconds after a pending time of 0 the debounce is due, and 0.1 is too soon, so
            // the wait falls between the two.
            Assert.True(ThrottleRules.DebounceDue(0, 0.15));
            Assert.False(ThrottleRules.DebounceDue(0, 0.1));
        }

        // ---- FitRules ----

        [Fact]
        public void TextTooWideIsCutAtTheLongestPrefixThatFitsWithAnEllipsis()
        {
            // Null becomes empty. "<b>Iron</b>" is 11 characters with its tags, so at width 11 it
            // is kept exactly, tags and all.
            Assert.Equal(string.Empty, FitRules.Shorten(null, 5, Chars));
            Assert.Equal("<b>Iron</b>", FitRules.Shorten("<b>Iron</b>", 11, Chars));
            // The tags go before any letter does.
            Assert.Equal("Iron", FitRules.Shorten("<b>Iron</b>", 5, Chars));
            // The space before the cut is dropped: "Iron…", not "Iron …".
            Assert.Equal("Iron…", FitRules.Shorten("Iron sword", 6, Chars));
            // Width 1 holds only the ellipsis. Width 0 holds nothing, not even that.
            Assert.Equal("…", FitRules.Shorten("Iron sword", 1, Chars));
            Assert.Equal(string.Empty, FitRules.Shorten("Iron sword", 0, Chars));

            // A stray '>' stays; an unclosed '<' takes the rest.
            Assert.Equal("abc", FitRules.StripTags("a<b>b</b>c"));
            // A '>' with no open '<' before it is ordinary text. After an unclosed '<', everything
            // is dropped, so "ab<c" keeps only "ab".
            Assert.Equal("1 > 0", FitRules.StripTags("<b>1</b> > 0"));
            Assert.Equal("ab", FitRules.StripTags("ab<c"));
            Assert.Equal(string.Empty, FitRules.StripTags(null));
        }

        [Fact]
        public void PartsThatDoNotFitAreCountedAsMore()
        {
            // Parts are joined with ", ". 4 + 2 + 4 + 2 + 14 = 26, so width 26 shows all three.
            var parts = new[] { "Iron", "Wood", "Stone and clay" };
            Assert.Equal("Iron, Wood, Stone and clay", FitRules.AsManyAsFit(parts, 26, Chars));
            // At 25 the third part is not cut. "Iron, Wood, " (12) plus "+1 more" (7) fits. At 18
            // those 19 characters do not fit, so one part fewer gives "Iron, +2 more" (13).
            Assert.Equal("Iron, Wood, +1 more", FitRules.AsManyAsFit(parts, 25, Chars));
            Assert.Equal("Iron, +2 more", FitRules.AsManyAsFit(parts, 18, Chars));
            // At 10 even one part with its count is 13, so only "+3 more" (7) is left. At 4 that
            // is cut like Shorten does: "+3 " plus the ellipsis, with the trailing space dropped.
            Assert.Equal("+3 more", FitRules.AsManyAsFit(parts, 10, Chars));
            Assert.Equal("+3…", FitRules.AsManyAsFit(parts, 4, Chars));
            // An empty or null list gives an empty string and no "+0 more".
            Assert.Equal(string.Empty, FitRules.AsManyAsFit(new string[0], 100, Chars));
            Assert.Equal(string.Empty, FitRules.AsManyAsFit(null, 100, Chars));
        }

        [Fact]
        public void ANameYieldsToItsKeyRatherThanBeingCutBetween()
        {
            // Name and key are joined by a space, and 9 + 1 + 3 = 13 fits. At 10 the key and the
            // space take 4, leaving 6 for the name: five letters and the ellipsis. At 7 the name
            // gets 3, which is "Lo…".
            Assert.Equal("Longsword [G]", FitRules.HeadAndTail("Longsword", "[G]", 13, Chars));
            Assert.Equal("Longs… [G]", FitRules.HeadAndTail("Longsword", "[G]", 10, Chars));
            Assert.Equal("Lo… [G]", FitRules.HeadAndTail("Longsword", "[G]", 7, Chars));
            // With no more than an ellipsis left for the name, only the key is shown.
            Assert.Equal("[G]", FitRules.HeadAndTail("Longsword", "[G]", 5, Chars));
            // With an empty key, no space is reserved, so the name gets all 5: "Long" and the
            // ellipsis.
            Assert.Equal("Long…", FitRules.HeadAndTail("Longsword", "", 5, Chars));
        }

        // ---- FocusRules ----

        [Fact]
        public void BackSectionAndPageKeysWorkOnAnEmptyPaneAndOnlyEnabledSlotsAreEntered()
        {
            var none = new Focusable[0];
            // The arguments are order, current index, key, current page and page count. Back and
            // the section keys answer even with an empty or null order, with a delta of ±1 for the
            // section keys. PageUp turns only from a page above 0, and PageDown only below the
            // last page. Other keys on an empty pane do nothing.
            Is(NavAct.None, -1, 0, FocusRules.Next(none, 0, NavKey.None, 0, 1));
            Is(NavAct.Back, -1, 0, FocusRules.Next(none, 0, NavKey.Back, 0, 1));
            Is(NavAct.Section, -1, 1, FocusRules.Next(null, 0, NavKey.NextSection, 0, 1));
            Is(NavAct.Section, -1, -1, FocusRules.Next(none, 0, NavKey.PrevSection, 0, 1));
            Is(NavAct.TurnPage, -1, -1, FocusRules.Next(none, 0, NavKey.PageUp, 1, 2));
            Is(NavAct.None, -1, 0, FocusRules.Next(none, 0, NavKey.PageUp, 0, 2));
            Is(NavAct.TurnPage, -1, 1, FocusRules.Next(none, 0, NavKey.PageDown, 0, 2));
            Is(NavAct.None, -1, 0, FocusRules.Next(none, 0, NavKey.PageDown, 1, 2));
            Is(NavAct.None, -1, 0, FocusRules.Next(none, 0, NavKey.Down, 0, 1));

            // No current slot yet: any key lands on the first enabled one.
            var order = new[] { F("a", PaneId.List, 0, 0, enabled: false), F("b", PaneId.List, 1, 0) };
            // A current index of −1, or one past the end (2 in a list of 2), counts as no focus.
            // Any key then moves to index 1, because slot 0 is disabled.
            Is(NavAct.Move, 1, 0, FocusRules.Next(order, -1, NavKey.Down, 0, 1));
            Is(NavAct.Move, 1, 0, FocusRules.Next(order, 2, NavKey.Accept, 0, 1));
            Is(NavAct.None, -1, 0, FocusRules.Next(new[] { F("a", PaneId.List, 0, 0, enabled: false) }, -1, NavKey.Down, 0, 1));

            // A disabled slot holding focus is never activated.
            Is(NavAct.Activate, 1, 0, FocusRules.Next(order, 1, NavKey.Accept, 0, 1));
            // Accept on the disabled slot 0 gives None, not a move elsewhere.
            Is(NavAct.None, -1, 0, FocusRules.Next(order, 0, NavKey.Accept, 0, 1));
        }

        [Fact]
        public void NextAndPrevWrapPastDisabledSlotsWhileFirstAndLastStayInThePane()
        {
            var order = new[]
            {
                F("a", PaneId.List, 0, 0), F("b", PaneId.List, 1, 0, enabled: false), F("c", PaneId.List, 2, 0),
                F("d", PaneId.Detail, 0, 0), F("e", PaneId.Detail, 1, 0),
            };
            // Next from a skips the disabled b and lands on c. Prev from c comes back to a the
            // same way. Next from the last slot, e, wraps to a in the other pane, and Prev from a
            // wraps to e. So Next and Prev follow array order and ignore panes.
            Is(NavAct.Move, 2, 0, FocusRules.Next(order, 0, NavKey.Next, 0, 1));
            Is(NavAct.Move, 0, 0, FocusRules.Next(order, 2, NavKey.Prev, 0, 1));
            Is(NavAct.Move, 0, 0, FocusRules.Next(order, 4, NavKey.Next, 0, 1));
            Is(NavAct.Move, 4, 0, FocusRules.Next(order, 0, NavKey.Prev, 0, 1));

            // A lone enabled slot focuses itself; none enabled, nothing.
            var lone = new[] { F("a", PaneId.List, 0, 0), F("b", PaneId.List, 1, 0, enabled: false) };
            // Next from the only enabled slot wraps around to itself.
            Is(NavAct.Move, 0, 0, FocusRules.Next(lone, 0, NavKey.Next, 0, 1));
            Is(NavAct.None, -1, 0, FocusRules.Next(new[] { F("a", PaneId.List, 0, 0, enabled: false) }, 0, NavKey.Next, 0, 1));

            // Last from a stops at c, the last enabled slot in the List pane, not at e. First from
            // e stops at d, the first slot in Detail.
            Is(NavAct.Move, 2, 0, FocusRules.Next(order, 0, NavKey.Last, 0, 1));
            Is(NavAct.Move, 3, 0, FocusRules.Next(order, 4, NavKey.First, 0, 1));
        }

        [Fact]
        public void LeftAndRightAdjustAHorizontalControlElseMoveAlongTheRowOrAcrossPanes()
        {
            var order = new[]
            {
                F("list", PaneId.List, 0, 0),
                F("d0", PaneId.Detail, 0, 0),
                F("d1", PaneId.Detail, 0, 1, enabled: false),
                F("d3", PaneId.Detail, 0, 3),
                F("d2", PaneId.Detail, 0, 2),
                F("slider", PaneId.Detail, 1, 0, axis: Axis.Horizontal),
                F("off", PaneId.Detail, 2, 0, enabled: false, axis: Axis.Horizontal),
                F("below", PaneId.Detail, 2, 5),
            };
            // The nearest enabled column, not the next in the list.
            Is(NavAct.Move, 4, 0, FocusRules.Next(order, 1, NavKey.Right, 0, 1));
            // From d2 at column 2, Right reaches d3 at column 3. From d3, Left comes back to d2,
            // even though d2 is later in the array.
            Is(NavAct.Move, 3, 0, FocusRules.Next(order, 4, NavKey.Right, 0, 1));
            Is(NavAct.Move, 4, 0, FocusRules.Next(order, 3, NavKey.Left, 0, 1));
            // d3 is the rightmost slot in its row, so Right neither wraps nor leaves the pane.
            Is(NavAct.None, -1, 0, FocusRules.Next(order, 3, NavKey.Right, 0, 1));

            // Left from the leftmost Detail column crosses to the list, and Right from the list
            // crosses to the detail. Both give no target index. Left from the list has nowhere to
            // go.
            Is(NavAct.ToList, -1, 0, FocusRules.Next(order, 1, NavKey.Left, 0, 1));
            Is(NavAct.ToDetail, -1, 0, FocusRules.Next(order, 0, NavKey.Right, 0, 1));
            Is(NavAct.None, -1, 0, FocusRules.Next(order, 0, NavKey.Left, 0, 1));

            // An enabled horizontal slot takes Left and Right itself: the target is the slider and
            // the delta is ±1.
            Is(NavAct.Adjust, 5, 1, FocusRules.Next(order, 5, NavKey.Right, 0, 1));
            Is(NavAct.Adjust, 5, -1, FocusRules.Next(order, 5, NavKey.Left, 0, 1));
            // A disabled horizontal control lets the key move focus.
            Is(NavAct.Move, 7, 0, FocusRules.Next(order, 6, NavKey.Right, 0, 1));
        }

        [Fact]
        public void UpAndDownFindTheNearestRowThenTheClosestColumnThenTurnThePage()
        {
            var order = new[]
            {
                F("a", PaneId.List, 0, 0),
                F("b", PaneId.List, 0, 2),
                F("c", PaneId.List, 3, 1),
                F("d", PaneId.List, 3, 3),
                F("e", PaneId.List, 5, 2, enabled: false),
                F("f", PaneId.Detail, 1, 0),
            };
            // Rows 1 and 2 are empty here (the detail's row 1 is another pane), so Down goes to row 3.
            Is(NavAct.Move, 2, 0, FocusRules.Next(order, 0, NavKey.Down, 0, 1));
            // Equal distance: the earlier slot.
            Is(NavAct.Move, 2, 0, FocusRules.Next(order, 1, NavKey.Down, 0, 1));
            // Up from d at column 3 to row 0: b at column 2 is 1 away and a is 3 away, so focus
            // goes to b.
            Is(NavAct.Move, 1, 0, FocusRules.Next(order, 3, NavKey.Up, 0, 1));

            // Past the last row, the page turns if there is one; the disabled row 5 does not count.
            Is(NavAct.TurnPage, -1, 1, FocusRules.Next(order, 2, NavKey.Down, 0, 2));
            // On the last page (1 of 2) there is no page below, so Down past the last row does
            // nothing. Up from row 0 turns back only when a page above exists.
            Is(NavAct.None, -1, 0, FocusRules.Next(order, 2, NavKey.Down, 1, 2));
            Is(NavAct.TurnPage, -1, -1, FocusRules.Next(order, 0, NavKey.Up, 1, 2));
            Is(NavAct.None, -1, 0, FocusRules.Next(order, 0, NavKey.Up, 0, 2));
        }

        [Fact]
        public void LostFocusLandsOnTheSameKeyElseTheNearestEnabledSlot()
        {
            var order = new[]
            {
                F("a", PaneId.List, 0, 0), F("b", PaneId.List, 1, 0, enabled: false), F("c", PaneId.Detail, 0, 0),
                F("d", PaneId.Detail, 1, 0, enabled: false), F("e", PaneId.Detail, 2, 0),
            };
            // An enabled slot with the same key wins wherever it is, so the old index 4 is
            // ignored.
            Assert.Equal(2, FocusRules.Recover(order, "c", 4));
            // A disabled match does not count; at equal distance the later slot wins.
            Assert.Equal(2, FocusRules.Recover(order, "b", 1));
            // "x" matches nothing. From 3, the disabled d is skipped, and c (2) and e (4) are both
            // 1 away, so the later one, 4, wins. 99 falls back to the last enabled slot and −3 to
            // the first.
            Assert.Equal(4, FocusRules.Recover(order, "x", 3));
            Assert.Equal(4, FocusRules.Recover(order, "x", 99));
            Assert.Equal(0, FocusRules.Recover(order, "x", -3));
            // With no enabled slot, or a null order, there is nothing to recover and the result is
            // −1.
            Assert.Equal(-1, FocusRules.Recover(new[] { F("a", PaneId.List, 0, 0, enabled: false) }, "a", 0));
            Assert.Equal(-1, FocusRules.Recover(null, "a", 0));

            // c at index 2 is the first slot in Detail. A pane with no slots gives −1.
            Assert.Equal(2, FocusRules.FirstIn(order, PaneId.Detail));
            Assert.Equal(-1, FocusRules.FirstIn(order, PaneId.Modal));
        }

        // ---- KeyRules ----

        [Fact]
        public void SlotKeysAreScopedAndRepeatsAreSuffixedFromTwo()
        {
            // Without an id, the key is scope/kind#index, and an empty id counts as none. With an
            // id, the key is scope/id, and the kind and index are left out.
            Assert.Equal("list/button#3", KeyRules.Slot("list", null, "button", 3));
            Assert.Equal("list/label#0", KeyRules.Slot("list", "", "label", 0));
            Assert.Equal("list/save", KeyRules.Slot("list", "save", "button", 3));

            // The count is how many times the key was already seen. 0 or less leaves the key as it
            // is, and n adds "~" with n + 1, so the second use is k~2.
            Assert.Equal("k", KeyRules.Dedupe("k", 0));
            Assert.Equal("k", KeyRules.Dedupe("k", -1));
            Assert.Equal("k~2", KeyRules.Dedupe("k", 1));
            Assert.Equal("k~3", KeyRules.Dedupe("k", 2));

            // Keeps, in list order, the entries that are not in the set. A set entry missing from
            // the list, like "z", has no effect.
            Assert.Equal(new[] { "a", "c" }, KeyRules.Sweep(new[] { "a", "b", "c" }, new HashSet<string> { "b", "z" }));
        }

        [Fact]
        public void AFieldIsRewrittenOnlyWhenUnfocusedAndCommittedOnlyOnAChange()
        {
            // A focused field is never rewritten. Otherwise the comparison is case-sensitive ("a"
            // and "A" differ), and null and "" count as equal.
            Assert.False(KeyRules.ShouldWriteField(true, "a", "b"));
            Assert.True(KeyRules.ShouldWriteField(false, "a", "b"));
            Assert.True(KeyRules.ShouldWriteField(false, "a", "A"));
            Assert.False(KeyRules.ShouldWriteField(false, "a", "a"));
            Assert.False(KeyRules.ShouldWriteField(false, "", null));
            Assert.False(KeyRules.ShouldWriteField(false, null, ""));

            // If either leading flag is set, nothing is committed. Otherwise only a real change
            // commits, with the same case-sensitive comparison and null equal to "".
            Assert.True(KeyRules.ShouldCommit(false, false, "a", "b"));
            Assert.True(KeyRules.ShouldCommit(false, false, "a", "A"));
            Assert.False(KeyRules.ShouldCommit(true, false, "a", "b"));
            Assert.False(KeyRules.ShouldCommit(false, true, "a", "b"));
            Assert.False(KeyRules.ShouldCommit(false, false, "a", "a"));
            Assert.False(KeyRules.ShouldCommit(false, false, null, ""));
        }

        // ---- UndoRules, DispatchRules, PendingRules, ArmRules ----

        [Fact]
        public void AnUndoIsOfferedForTenSecondsAndNotOnceSuperseded()
        {
            // A negative start means no undo is pending. The window is inclusive: from 10 it is
            // open at 20 and closed at 20.01. Superseding closes it early, at 12 here.
            Assert.False(UndoRules.Open(-1, 5));
            Assert.True(UndoRules.Open(0, 10));
            Assert.True(UndoRules.Open(10, 20));
            Assert.False(UndoRules.Open(10, 20.01));
            Assert.False(UndoRules.Open(10, 12, supersededSince: true));
        }

        [Fact]
        public void AnOutcomeSetsTheToneAndOnlyWhatGoesAheadIsTrackedOrOffersUndo()
        {
            Assert.Equal(Tone.Body, DispatchRules.ToneOf(Outcome.Done));
            Assert.Equal(Tone.Muted, DispatchRules.ToneOf(Outcome.Asked));
            Assert.Equal(Tone.Muted, DispatchRules.ToneOf(Outcome.Unchanged));
            Assert.Equal(Tone.Danger, DispatchRules.ToneOf(Outcome.Refused));
            Assert.Equal(Tone.Danger, DispatchRules.ToneOf(Outcome.Failed));

            // A pending order is tracked only for Asked with the flag set. Done is never tracked,
            // even with the flag set.
            Assert.True(DispatchRules.TracksPending(Outcome.Asked, true));
            Assert.False(DispatchRules.TracksPending(Outcome.Asked, false));
            Assert.False(DispatchRules.TracksPending(Outcome.Done, true));

            // Done and Asked let the follow-up run. Unchanged, Refused and Failed stop it.
            Assert.True(DispatchRules.RunsAfter(Outcome.Done));
            Assert.True(DispatchRules.RunsAfter(Outcome.Asked));
            Assert.False(DispatchRules.RunsAfter(Outcome.Unchanged));
            Assert.False(DispatchRules.RunsAfter(Outcome.Refused));
            Assert.False(DispatchRules.RunsAfter(Outcome.Failed));

            // Asked with the flag set offers undo. In the other two cases checked here, Done
            // without the flag and Unchanged with it, no undo is offered.
            Assert.True(DispatchRules.OffersUndo(Outcome.Asked, true));
            Assert.False(DispatchRules.OffersUndo(Outcome.Done, false));
            Assert.False(DispatchRules.OffersUndo(Outcome.Unchanged, true));
        }

        [Fact]
        public void AnOrderLandsIsRefusedByStalenessSinceItWasSentOrTimesOut()
        {
            // A landed order is Landed whatever the times. A staleness time at or after the send
            // time refuses the order, and 0 counts as a real time (0 against 0).
            Assert.Equal(PendingState.Landed, PendingRules.State(10, 20, true, 10, 5));
            Assert.Equal(PendingState.Refused, PendingRules.State(10, 11, false, 10, 5));
            Assert.Equal(PendingState.Refused, PendingRules.State(0, 1, false, 0, 5));
            // Staleness from before the order does not refuse it.
            Assert.Equal(PendingState.Waiting, PendingRules.State(10, 11, false, 9, 5));
            // With no staleness (−1), the order waits until the timeout of 5 runs out. 14.9 is
            // still waiting, and 15, exactly sent + 5, has timed out.
            Assert.Equal(PendingState.Waiting, PendingRules.State(10, 14.9, false, -1, 5));
            Assert.Equal(PendingState.TimedOut, PendingRules.State(10, 15, false, -1, 5));
        }

        [Fact]
        public void AnArmedControlFiresOnASecondPressWithinFourSeconds()
        {
            // The same non-empty key pressed again within 4 seconds fires, with the edge included:
            // 14 fires and 14.01 does not. A different key or an empty key never fires. Passing a
            // window replaces the 4.
            Assert.True(ArmRules.Fires("del", "del", 10, 14));
            Assert.False(ArmRules.Fires("del", "del", 10, 14.01f));
            Assert.False(ArmRules.Fires("del", "other", 10, 11));
            Assert.False(ArmRules.Fires("", "", 10, 11));
            Assert.True(ArmRules.Fires("del", "del", 0, 5, window: 6));

            // Pressing a different key clears the armed key. Pressing the same key keeps it.
            Assert.Equal(string.Empty, ArmRules.Disarm("del", "other"));
            Assert.Equal("del", ArmRules.Disarm("del", "del"));

            // An armed key expires only after more than 4 seconds. An empty or null key never
            // expires.
            Assert.False(ArmRules.Expired("del", 10, 14));
            Assert.True(ArmRules.Expired("del", 10, 14.01f));
            Assert.False(ArmRules.Expired("", 0, 100));
            Assert.False(ArmRules.Expired(null, 0, 100));
        }

        // ---- BackRules ----

        [Fact]
        public void BackTakesTheFirstStepThatApplies()
        {
            // The first three flags win in that order. In the cases checked here, the fourth,
            // fifth and sixth flags together give FocusList. The fourth and sixth without the
            // fifth give Close. With the sixth clear, the result is GoHome whether the fourth or
            // the fifth is set.
            Assert.Equal(BackStep.CloseModal, BackRules.Next(true, true, true, true, true, false));
            Assert.Equal(BackStep.BlurField, BackRules.Next(false, true, true, true, true, false));
            Assert.Equal(BackStep.PopDetail, BackRules.Next(false, false, true, true, true, false));
            Assert.Equal(BackStep.FocusList, BackRules.Next(false, false, false, true, true, true));
            Assert.Equal(BackStep.GoHome, BackRules.Next(false, false, false, true, false, false));
            Assert.Equal(BackStep.GoHome, BackRules.Next(false, false, false, false, true, false));
            Assert.Equal(BackStep.Close, BackRules.Next(false, false, false, true, false, true));

            // A selected row stands for a single detail page.
            Assert.True(BackRules.CanPop(2, true));
            // With a row selected, the depth must be over 1. Without one, a depth of 1 is enough
            // to pop.
            Assert.True(BackRules.CanPop(1, false));
            Assert.False(BackRules.CanPop(1, true));
            Assert.False(BackRules.CanPop(0, false));
        }

        // ---- Geometry and Box ----

        [Fact]
        public void ThePanelIsCarvedIntoHeaderTabsBodyAndFooterWithoutOverlap()
        {
            AtPanel(1200, 760, () =>
            {
                var m = LayoutMode.Split;
                // At 1200 by 760, the margin is 20 and most strips have 10 between them. The
                // header is 20 to 64, the tabs 74 to 108, the body 118 to 666 and the footer 676
                // to 740. The list is 408 wide, then 16 to the detail at 444, which ends at 1180.
                Is(20, 20, 1160, 44, Geometry.Header(m));
                Is(20, 74, 1160, 34, Geometry.Tabs(m));
                Is(20, 118, 1160, 548, Geometry.Body(m));
                Is(20, 676, 1160, 64, Geometry.Footer(m));
                Is(20, 118, 408, 548, Geometry.List(m));
                Is(444, 118, 736, 548, Geometry.Detail(m));
                // The footer is split into a 26-high message line and hints at 710, 8 below it.
                Is(20, 676, 1160, 26, Geometry.Message(m));
                Is(20, 710, 1160, 30, Geometry.Hints(m));

                foreach (LayoutMode mode in new[] { LayoutMode.Split, LayoutMode.Wide, LayoutMode.Single })
                {
                    var regions = new[] { Geometry.Header(mode), Geometry.Tabs(mode), Geometry.Body(mode), Geometry.Footer(mode), Geometry.List(mode), Geometry.Detail(mode) };
                    // Every region lies inside Inner with no tolerance. List and detail, body and
                    // footer, and header and body never overlap in any of the three modes.
                    Assert.All(regions, r => Assert.True(Geometry.Inner(mode).Contains(r, 0f), mode + " " + r));
                    Assert.False(Geometry.List(mode).Overlaps(Geometry.Detail(mode), 0f));
                    Assert.False(Geometry.Body(mode).Overlaps(Geometry.Footer(mode), 0f));
                    Assert.False(Geometry.Header(mode).Overlaps(Geometry.Body(mode), 0f));
                }

                // Single is the card, without tabs or list; Wide keeps the tabs but not the list.
                Is(20, 64, 0, 0, Geometry.Tabs(LayoutMode.Single));
                // Single puts the body straight under the header, at 74, as a 680 by 392 card. Its
                // tabs and list are zero-sized boxes at their start points.
                Is(20, 74, 680, 392, Geometry.Body(LayoutMode.Single));
                Is(20, 74, 0, 0, Geometry.List(LayoutMode.Single));
                Is(20, 118, 0, 0, Geometry.List(LayoutMode.Wide));
                Is(20, 118, 1160, 548, Geometry.Detail(LayoutMode.Wide));
            });
        }

        [Fact]
        public void APaneHoldsAsManyRowsAsFitAboveItsPager()
        {
            // One header row, eleven rows of 30 at a pitch of 38, then the pager: exactly 478.
            var pane = new Box(0, 100, 400, 478);
            // Each header row and body row takes a pitch of 38, and the pager is 30. 38 + 10 × 38
            // + 30 + 30 = 478, so one unit less leaves room for only 10 rows. With no header row,
            // 12 fit.
            Assert.Equal(11, Geometry.RowsPerPage(pane, 1));
            Assert.Equal(10, Geometry.RowsPerPage(new Box(0, 100, 400, 477), 1));
            Assert.Equal(12, Geometry.RowsPerPage(pane, 0));
            // A box with no height still reports at least 1 row.
            Assert.Equal(1, Geometry.RowsPerPage(new Box(0, 0, 400, 0), 3));

            Is(0, 548, 400, 30, Geometry.Pager(pane));
            // 100 plus one pitch of 38 is 138, where row 0 starts below one header row. Row 2 adds
            // two more pitches: 214.
            Assert.Equal(138f, Geometry.HeaderRowY(pane, 1));
            Assert.Equal(214f, Geometry.RowY(pane, 1, 2));
            // The last row ends right at the pager.
            Assert.Equal(Geometry.Pager(pane).Y, Geometry.RowY(pane, 1, 10) + Metrics.RowHeight);
        }

        [Fact]
        public void ThePanelTakesThePlayersScaleAndShrinksOnlyWhenEvenTheSmallestWouldNotFit()
        {
            // The arguments are screen width, screen height and the player's scale. These values
            // trace as 90% of the screen (1800 by 1080 here) divided by the scale, then kept
            // between 1000 by 680 and 1600 by 1000. A scale of 0 acts as 1, and 0.1 is raised to
            // 0.5.
            Geometry.Fit(2000, 1200, 1, out float w, out float h, out float s);
            Assert.Equal((1f, 1600f, 1000f), (s, w, h));
            Geometry.Fit(2000, 1200, 0, out w, out h, out s);
            Assert.Equal(1f, s);
            Geometry.Fit(2000, 1200, 0.1f, out w, out h, out s);
            Assert.Equal((0.5f, 1600f, 1000f), (s, w, h));
            // Scale 5 is lowered until the smallest panel just fits: 1080 / 680 ≈ 1.588. The width
            // then becomes 1800 / 1.588 ≈ 1133.33.
            Geometry.Fit(2000, 1200, 5, out w, out h, out s);
            Assert.Equal(1080f / 680f, s, 4);
            Assert.Equal(680f, h, 2);
            Assert.Equal(1133.33f, w, 1);
            // At 1000 by 700 the space is 900 by 630. Even at scale 1, a width of 1000 does not
            // fit, so the scale drops to 0.9. A tiny screen stops at 0.4.
            Geometry.Fit(1000, 700, 1, out w, out h, out s);
            Assert.Equal(0.9f, s, 4);
            Assert.Equal(1000f, w, 2);
            Assert.Equal(700f, h, 2);
            Geometry.Fit(400, 300, 1, out w, out h, out s);
            Assert.Equal((0.4f, 1000f, 680f), (s, w, h));

            AtPanel(1200, 760, () =>
            {
                // List widths of 408, 380 and 520 for panels 1200, 1000 and 2000 wide trace as 34%
                // of the width kept between 380 and 520.
                Assert.Equal(408f, Geometry.ListWidth, 3);
                // These values trace as min(1, (screen − 40) / panel) with a floor of 0.4. For 720
                // high: (720 − 40) / 760. Single measures against the card plus margins, 720 by
                // 432, so (740 − 40) / 720.
                Assert.Equal(680f / 760f, Geometry.FitScale(1280, 720, LayoutMode.Split), 4);
                Assert.Equal(1f, Geometry.FitScale(4000, 4000, LayoutMode.Split));
                Assert.Equal(0.4f, Geometry.FitScale(100, 100, LayoutMode.Split));
                // Single sizes against the card.
                Assert.Equal(700f / 720f, Geometry.FitScale(740, 600, LayoutMode.Single), 4);
            });
            AtPanel(900, 500, () =>
            {
                // Resizing to 900 by 500 gives a 1000 by 680 panel, so Resize does not go below
                // that size here.
                Assert.Equal((1000f, 680f), (Geometry.PanelWidth, Geometry.PanelHeight));
                Assert.Equal(380f, Geometry.ListWidth);
            });
            AtPanel(2000, 1200, () =>
            {
                Assert.Equal((2000f, 1200f), (Geometry.PanelWidth, Geometry.PanelHeight));
                Assert.Equal(520f, Geometry.ListWidth);
            });
        }

        [Fact]
        public void StripsAreCarvedFromABoxThatNeverGoesNegativeAndEdgesWithinToleranceCount()
        {
            var box = new Box(0, 0, 100, 50);
            // The constructor turns a negative size into 0. Inset(30) makes the height 50 − 60,
            // which also becomes 0.
            Is(0, 0, 0, 0, new Box(0, 0, -5, -5));
            Is(10, 10, 80, 30, box.Inset(10));
            Is(30, 30, 40, 0, box.Inset(30));

            // A strip takes what it asks for, and the rest starts after the gap: 20 + 5 = 25. A
            // strip larger than the box takes the whole box, and the rest is zero-sized at 50 + 5
            // = 55, past the box.
            Is(0, 0, 100, 20, box.TopStrip(20, 5, out Box rest));
            Is(0, 25, 100, 25, rest);
            Is(0, 0, 100, 50, box.TopStrip(80, 5, out rest));
            Is(0, 55, 100, 0, rest);

            // BottomStrip cuts from the bottom edge, so the rest keeps the top and has 50 − 20 − 5
            // = 25 of height.
            Is(0, 30, 100, 20, box.BottomStrip(20, 5, out rest));
            Is(0, 0, 100, 25, rest);
            Is(0, 0, 100, 50, box.BottomStrip(80, 5, out rest));
            Is(0, 0, 100, 0, rest);

            // LeftStrip works the same way along x: a strip of 30, then the rest at 40. A strip of
            // 200 takes all 100, and the rest is at 110 with no width.
            Is(0, 0, 30, 50, box.LeftStrip(30, 10, out rest));
            Is(40, 0, 60, 50, rest);
            Is(0, 0, 100, 50, box.LeftStrip(200, 10, out rest));
            Is(110, 0, 0, 50, rest);

            // Contains and Overlaps allow for the tolerance; touching edges do not overlap.
            var outer = new Box(0, 0, 100, 100);
            Assert.True(outer.Contains(outer, 0));
            // An edge 1 outside still fits with a tolerance of 1, but not with 0.5. A box reaching
            // 110 is 10 out, which exceeds 5.
            Assert.True(outer.Contains(new Box(-1, 0, 50, 50), 1));
            Assert.False(outer.Contains(new Box(-1, 0, 50, 50), 0.5f));
            Assert.False(outer.Contains(new Box(60, 60, 50, 50), 5));

            var a = new Box(0, 0, 10, 10);
            // Boxes that share only an edge do not overlap. Sharing 1 unit (9 to 10) counts with
            // no tolerance but not with a tolerance of 1.
            Assert.False(a.Overlaps(new Box(10, 0, 10, 10), 0));
            Assert.False(a.Overlaps(new Box(-10, 0, 10, 10), 0));
            Assert.True(a.Overlaps(new Box(9, 0, 10, 10), 0));
            Assert.False(a.Overlaps(new Box(9, 0, 10, 10), 1));
            Assert.False(a.Overlaps(new Box(5, 10, 10, 10), 0));
        }

        // ---- GlyphRules ----

        [Fact]
        public void SignsTheFontLacksFallBackToTheBestDrawableSpelling()
        {
            // has builds the font's character test from the characters listed, so has() finds
            // nothing.
            Func<char, bool> has(params char[] cs) => c => cs.Contains(c);

            // ✕ falls back to × when the font has it, and to x otherwise. ▾ becomes ↓, … becomes
            // "..." and ↺ becomes "<-".
            Assert.Equal("Close x", GlyphRules.Printable("Close ✕", has()));
            Assert.Equal("Close ×", GlyphRules.Printable("Close ✕", has('×')));
            Assert.Equal("↓", GlyphRules.Printable("▾", has('↓')));
            Assert.Equal("a...b<-", GlyphRules.Printable("a…b↺", has()));
            // An unknown sign stays as it is.
            Assert.Equal("★", GlyphRules.Printable("★", has()));

            // Text needing no change is the same string, and ASCII is never asked about.
            string text = "Close ✕";
            // When nothing has to change, the same instance is returned, not a copy. Only the
            // non-ASCII '…' is checked against the font, and 'a' and 'b' never are.
            Assert.Same(text, GlyphRules.Printable(text, has('✕')));
            var asked = new List<char>();
            GlyphRules.Printable("ab…", c => { asked.Add(c); return false; });
            Assert.Equal(new[] { '…' }, asked);

            // Null text gives null. A null font test leaves the sign as it is.
            Assert.Null(GlyphRules.Printable(null, has()));
            Assert.Equal("✕", GlyphRules.Printable("✕", null));
        }

        // ---- FacetRules ----

        [Fact]
        public void AFacetShowsForTwelveOptionsWhoseValuesDifferAndCountsEachValue()
        {
            // The first number is options and the second is distinct values. 12 options with 2
            // values show the facet. 11 options, or a single value, do not.
            Assert.True(FacetRules.Shows(12, 2));
            Assert.False(FacetRules.Shows(11, 5));
            Assert.False(FacetRules.Shows(12, 1));

            // A null or empty filter matches anything, even a null list. Otherwise the value must
            // be in the list, and a null list never matches.
            Assert.True(FacetRules.Matches(null, null));
            Assert.True(FacetRules.Matches("", new[] { "Iron" }));
            Assert.True(FacetRules.Matches("Iron", new[] { "Wood", "Iron" }));
            Assert.False(FacetRules.Matches("Iron", new[] { "Wood" }));
            Assert.False(FacetRules.Matches("Iron", null));

            var values = FacetRules.Values(new IList<string>[]
            {
                new[] { "Wood", "Iron" }, null, new[] { "iron", "", null, "Iron" }, new[] { "apple" },
            });
            // Null lists and null or empty entries are skipped, and counting is case-sensitive.
            // That gives four keys: "apple", "iron", "Iron" and "Wood". "apple" comes first and
            // "Wood" last, but the two irons are compared as a set because their order is not
            // fixed.
            Assert.Equal(4, values.Count);
            Assert.Equal("apple", values[0].Key);
            Assert.Equal(new[] { "Iron", "iron" }, values.Skip(1).Take(2).Select(v => v.Key).OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal("Wood", values[3].Key);
            Assert.Equal(2, values.Single(v => v.Key == "Iron").Value);
            Assert.Equal(1, values.Single(v => v.Key == "iron").Value);
        }

        // ---- KeyGlyphs ----

        [Fact]
        public void KeysReadAsAPlayerSaysThem()
        {
            // Null, empty and "None" all read "Not set". The other key names are mapped or split
            // into words: Alpha gives the digit, Keypad becomes "Num ", and LeftShift becomes
            // "Left Shift".
            Assert.Equal("Not set", KeyGlyphs.Friendly(null));
            Assert.Equal("Not set", KeyGlyphs.Friendly(""));
            Assert.Equal("Not set", KeyGlyphs.Friendly("None"));
            Assert.Equal("Enter", KeyGlyphs.Friendly("Return"));
            Assert.Equal("Esc", KeyGlyphs.Friendly("Escape"));
            Assert.Equal("Left mouse", KeyGlyphs.Friendly("Mouse0"));
            Assert.Equal("1", KeyGlyphs.Friendly("Alpha1"));
            Assert.Equal("Num 1", KeyGlyphs.Friendly("Keypad1"));
            Assert.Equal("Num Enter", KeyGlyphs.Friendly("KeypadEnter"));
            Assert.Equal("Num Plus", KeyGlyphs.Friendly("KeypadPlus"));
            Assert.Equal("Left Shift", KeyGlyphs.Friendly("LeftShift"));
            Assert.Equal("Page Down", KeyGlyphs.Friendly("PageDown"));
            Assert.Equal("F12", KeyGlyphs.Friendly("F12"));
            Assert.Equal("G", KeyGlyphs.Friendly("G"));

            // Modifiers always appear as Ctrl, Shift, Alt in that order. Each key is passed
            // through Friendly, so Alpha1 reads "1".
            Assert.Equal("Ctrl + Shift + Alt + G", KeyGlyphs.Combo("G", true, true, true));
            Assert.Equal("Alt + 1", KeyGlyphs.Combo("Alpha1", false, false, true));
            Assert.Equal("Ctrl + Num 1", KeyGlyphs.Combo("Keypad1", true, false, false));

            // Hint wraps the key in brackets with yellow bold tags. StripTags then removes only
            // the tags and leaves the brackets.
            string hint = KeyGlyphs.Hint("Ctrl + G", "pick");
            Assert.Equal("[<color=yellow><b>Ctrl + G</b></color>] pick", hint);
            Assert.Equal("[Ctrl + G] pick", FitRules.StripTags(hint));
        }

        [Fact]
        public void ModifiersMouseAndEscapeCannotBeBound()
        {
            // Plain keys, including Return, Space and the numpad Enter, can be bound. Unset keys,
            // Escape, mouse and joystick buttons, and every modifier key cannot.
            foreach (string key in new[] { "G", "Return", "F1", "Alpha1", "Space", "KeypadEnter", "Backspace" })
                Assert.True(KeyGlyphs.Capturable(key), key);
            foreach (string key in new[] { null, "", "None", "Escape", "Mouse0", "Mouse2", "Joystick1Button0",
                                           "LeftShift", "RightShift", "LeftControl", "RightControl", "LeftAlt", "RightAlt",
                                           "LeftCommand", "RightCommand" })
                Assert.False(KeyGlyphs.Capturable(key), key);
        }
    }
}
