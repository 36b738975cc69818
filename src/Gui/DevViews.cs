/*
 * A developer list view titled Dev that draws one button opening the widget gallery, but only when
 * the pane grants a row; DetailFor always returns null.
 */
using Jalnolor.Ui;

namespace Jalnolor.Gui
{
    internal static class DevViews
    {
        internal sealed class List : ListView
        {
            internal override string Title { get { return "Dev"; } }

            internal override void Draw(Draw d, Pane pane)
            {
                if (pane.TryRow(out Row row, null, 1))
                    row.Button("Open the widget gallery", Ui.Rules.W.Of(Ui.Rules.Size.XL), () => Ui.Kit.GalleryApp.Open(), Look.Primary, true, null, null, false);
            }

            internal override View DetailFor(Draw d, string key) { return null; }
        }
    }
}
