using System;

namespace Jalnolor.Ui.Rules
{
    /// <summary>The panel's measurements, in one place.</summary>
    internal static class Geometry
    {
        internal const float MinWidth = 1000f;
        internal const float MinHeight = 680f;
        internal const float MaxWidth = 1600f;
        internal const float MaxHeight = 1000f;

        /// <summary>The share of the screen the panel tries to cover. Above this,
        /// scaling takes over instead of letting it run into the edge.</summary>
        internal const float ScreenShare = 0.9f;

        internal const float Margin = 20f;       // breathing room between panel edge and content
        internal const float HeaderHeight = 44f; // title bar
        internal const float TabsHeight = 34f;   // tab strip
        internal const float FooterHeight = 64f; // page-turn and message strip
        internal const float RegionGap = 10f;    // vertical gap between whole regions
        internal const float PaneGap = 16f;      // gap between the list and editor panes
        internal const float CardWidth = 720f;
        internal const float CardHeight = 560f;

        internal static float PanelWidth { get; private set; } = 1200f;
        internal static float PanelHeight { get; private set; } = 760f;

        /// <summary>The list pane's width: about a third of the panel, kept between 380 and 520.</summary>
        internal static float ListWidth
        {
            // For example, a 1200 px panel gives 1200 * 0.34 = 408, while 1600 gives 544, which is
            // capped to 520.
            get { return System.Math.Max(380f, System.Math.Min(520f, PanelWidth * 0.34f)); }
        }

        internal static Box Panel(LayoutMode mode)
        {
            return mode == LayoutMode.Single ? new Box(0f, 0f, CardWidth, CardHeight)
                                             : new Box(0f, 0f, PanelWidth, PanelHeight);
        }

        internal static Box Inner(LayoutMode mode)
        {
            return Panel(mode).Inset(Margin);
        }

        internal static Box Header(LayoutMode mode)
        {
            // One shape for both modes: the strip is carved out of the inner area.
            Box none;
            // The remainder below the strip is discarded here. Tabs and Body recompute it on their
            // own.
            return Inner(mode).TopStrip(HeaderHeight, RegionGap, out none);
        }

        internal static Box Tabs(LayoutMode mode)
        {
            if (mode == LayoutMode.Single)
            {
                float x = Inner(mode).X;
                // Single mode has no tab strip. A zero-size box at the header's bottom keeps
                // callers that read Tabs working.
                return new Box(x, Header(mode).Bottom, 0f, 0f);
            }
            Box below;
            Inner(mode).TopStrip(HeaderHeight, RegionGap, out below);
            Box rest;
            return below.TopStrip(TabsHeight, RegionGap, out rest);
        }

        internal static Box Footer(LayoutMode mode)
        {
            Box none;
            return Inner(mode).BottomStrip(FooterHeight, RegionGap, out none);
        }

        /// <summary>The message line at the top of the footer.</summary>
        internal static Box Message(LayoutMode mode)
        {
            Box rest;
            return Footer(mode).TopStrip(26f, 4f, out rest);
        }

        /// <summary>The hint strip at the bottom.</summary>
        internal static Box Hints(LayoutMode mode)
        {
            Box none;
            return Footer(mode).BottomStrip(30f, 0f, out none);
        }

        internal static Box Body(LayoutMode mode)
        {
            Box inner = Inner(mode);
            Box tabs = Tabs(mode);
            Box footer = Footer(mode);
            // One gap above and below the body, whatever the number of tabs.
            float top = mode == LayoutMode.Single ? Header(mode).Bottom + RegionGap : tabs.Bottom + RegionGap;
            return new Box(inner.X, top, inner.W, footer.Y - RegionGap - top);
        }

        internal static Box List(LayoutMode mode)
        {
            // Outside Split mode the list pane is a zero-size box at the body's origin, and Detail
            // takes the whole body.
            if (mode != LayoutMode.Split) return new Box(Body(mode).X, Body(mode).Y, 0f, 0f);
            Box rest;
            return Body(mode).LeftStrip(ListWidth, PaneGap, out rest);
        }

        internal static Box Detail(LayoutMode mode)
        {
            if (mode == LayoutMode.Split)
            {
                Box list;
                // The out value is what remains after the list strip and pane gap, so it is the
                // detail pane.
                Body(mode).LeftStrip(ListWidth, PaneGap, out list);
                return list;
            }
            return Body(mode);
        }

        /// <summary>How many row pitches fit in a pane after its header and pager.</summary>
        internal static int RowsPerPage(Box pane, int headerRows)
        {
            float available = pane.H - headerRows * Metrics.Pitch - Metrics.PagerHeight;
            // The pager is subtracted twice, and the +1 counts the first row. For example, with H
            // 500 and one header row: available = 500 - 38 - 30 = 432, then floor((432 - 30) / 38)
            // + 1 = 11. At least 1 is always returned.
            return System.Math.Max(1, (int)System.Math.Floor((available - Metrics.PagerHeight) / Metrics.Pitch) + 1);
        }

        /// <summary>The top of the <paramref name="index"/>-th header row.</summary>
        internal static float HeaderRowY(Box pane, int index)
        {
            return pane.Y + index * Metrics.Pitch;
        }

        /// <summary>The top of the <paramref name="position"/>-th data row, below <paramref name="headerRows"/>.</summary>
        internal static float RowY(Box pane, int headerRows, int position)
        {
            return pane.Y + (headerRows + position) * Metrics.Pitch;
        }

        internal static Box Pager(Box pane)
        {
            Box none;
            return pane.BottomStrip(Metrics.PagerHeight, 0f, out none);
        }

        /// <summary>
        /// The scale that fits the panel inside the visible canvas, never above 1.
        /// </summary>
        /// <remarks>
        /// Scaling keeps every control on screen instead of cutting off what runs past the edge;
        /// on a screen larger than the panel it stays at its authored size.
        /// </remarks>
        internal static float FitScale(float canvasWidth, float canvasHeight, LayoutMode mode)
        {
            Box panel = Panel(mode);
            const float margin = 40f; // keep the panel clear of the very edge
            // For example, a 1280 x 720 canvas with the 1200 x 760 panel gives w = 1240 / 1200 ≈
            // 1.03 and h = 680 / 760 ≈ 0.89, so the scale is 0.89.
            float w = (canvasWidth - margin) / panel.W;
            float h = (canvasHeight - margin) / panel.H;
            // The floor of 0.4 keeps text readable even if the panel then overflows a tiny canvas.
            return System.Math.Max(0.4f, System.Math.Min(1f, System.Math.Min(w, h)));
        }

        /// <summary>
        /// Sizes the panel to the visible canvas at the player's own UI scale (clamped to
        /// 0.5-2x), lowering the scale only when even the minimum panel would not fit.
        /// </summary>
        internal static void Fit(float canvasWidth, float canvasHeight, float playerScale,
            out float width, out float height, out float scale)
        {
            // A zero or negative player scale is treated as 1 before clamping to 0.5-2.
            scale = System.Math.Max(0.5f, System.Math.Min(2f, playerScale <= 0f ? 1f : playerScale));
            float availW = canvasWidth * ScreenShare;
            float availH = canvasHeight * ScreenShare;
            // If the available area can't even hold the minimum panel at the player's
            // chosen scale, scale down rather than letting the panel overflow the canvas.
            float maxFitScale = System.Math.Min(availW / MinWidth, availH / MinHeight);
            // For example, a 1000 x 700 canvas gives 900 x 630 available and a fit of min(0.9,
            // 0.926) = 0.9. A player scale of 1 therefore drops to 0.9, and the width becomes 900
            // / 0.9 = 1000.
            if (maxFitScale < scale) scale = System.Math.Max(0.4f, maxFitScale);
            // Dividing by the scale turns screen pixels into panel units. The result is then
            // clamped to the min and max panel size.
            width = System.Math.Max(MinWidth, System.Math.Min(MaxWidth, availW / scale));
            height = System.Math.Max(MinHeight, System.Math.Min(MaxHeight, availH / scale));
        }

        /// <summary>Called once the actual widget size is known, so rows that depend on
        /// the panel's width or height (e.g. how many rows fit per page) react to a
        /// resize without waiting for the next full render.</summary>
        internal static void Resize(float width, float height)
        {
            // Only the minimum is enforced here, so a widget larger than MaxWidth is kept as
            // reported.
            PanelWidth = System.Math.Max(MinWidth, width);
            PanelHeight = System.Math.Max(MinHeight, height);
        }
    }
}
