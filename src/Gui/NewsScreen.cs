/*
 * Lists every WorldNews.Recent line in the order the collection gives them. Each line is cut to 78
 * characters with JobListScreen.Fit, and the list stops when the column runs out of rows.
 */
using Jalnolor.Npc;
using UnityEngine;

namespace Jalnolor.Gui;

internal sealed class NewsScreen : ScreenView
{
    internal override string Title => "News";

    internal override string Subtitle => "newest first";

    internal override bool StillValid(ColonyScreen host)
    {
        return host.Colony != null;
    }

    internal override void Build(ColonyScreen host, Column column)
    {
        // An empty collection gets a placeholder row instead of a blank screen.
        if (WorldNews.Recent.Count == 0)
        {
            if (column.TryRow(out Row empty)) Widgets.Label(empty, "Nothing has happened yet.", Color.gray);
            return;
        }

        foreach (string line in WorldNews.Recent)
        {
            if (!column.TryRow(out Row row)) break;
            Widgets.Label(row, JobListScreen.Fit(line, 78), Color.gray);
        }
    }
}
