using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Debug;

/// <summary>
///  A read-only view of the colony panel - whether it exists, is open, which
///  section, selection and detail tab it shows - plus a way to close it, for
///  checks that drive the panel.
/// </summary>
internal sealed class PanelProbe
{
    internal void Close()
    {
        KolonyApp.Close();
    }

    internal bool IsOpen => KolonyApp.IsOpen;

    internal bool Exists => KolonyApp.Surface != null;

    /// <summary>
    /// False whenever the panel is missing or closed; a null key matches any selection in the
    /// section.
    /// </summary>
    internal bool Showing(string section, string? key)
    {
        var surface = KolonyApp.Surface;
        if (surface == null || !surface.IsOpen)
        {
            return false;
        }

        if (surface.Ui.Nav.Section != section)
        {
            return false;
        }

        return key is null
               || surface.Ui.Nav.Current?.ListState.Selected == key;
    }

    /// <summary>
    /// Null when there is no panel or no detail view; "Overview" when the detail view has no tab
    /// stored.
    /// </summary>
    internal string? Tab => KolonyApp.Surface?.Ui.Nav.DetailTop?.State.Get("tab", "Overview");

    internal string Where
    {
        get
        {
            var surface = KolonyApp.Surface;
            if (surface == null)
            {
                return "no panel";
            }

            // Reads section/selection/detail key, with "-" for each part that is absent.
            return surface.Ui.Nav.Section + "/" + (surface.Ui.Nav.Current?.ListState.Selected ?? "-") + "/" +
                   (surface.Ui.Nav.DetailTop?.View.Key ?? "-");
        }
    }

}
