/*
 * Walks the live nodes of a surface once and records a finding for each box outside the panel for
 * the given layout mode, each single-line label wider than its box, and each child text squeezed
 * to no width. It then compares every pair of kept nodes for overlap. Nodes with a null key or an
 * overlay-style key are exempt from every check. Findings come back in discovery order, so all
 * per-node findings precede the overlaps.
 */
using System.Collections.Generic;
using Jalnolor.Ui.Rules;
using UnityEngine;
using UnityEngine.UI;

namespace Jalnolor.Ui;

/// <summary>A place one node did not fit into its box, overlapped another, or sat outside the window.</summary>
internal readonly struct Finding
{
    internal readonly string Kind, What;
    internal Finding(string kind, string what) { Kind = kind; What = what; }
    public override string ToString() => Kind + ": " + What;
}

/// <summary>
/// Reads what each node was laid out to occupy and answers three questions: did the text fit, did anything sit over something else, and did anything land outside the window.
/// </summary>
internal static class UiAudit
{
    /// <summary>
    /// One pixel of slack on every check: a box 0.8 px past the panel edge still counts as inside.
    /// </summary>
    private const float Tolerance = 1f;

    internal static List<Finding> Inspect(Surface surface, LayoutMode mode)
    {
        var found = new List<Finding>();
        Box panel = Geometry.Panel(mode);

        var all = new List<Node>();

        foreach (Node n in surface.Nodes.Live)
        {
            if (n?.Go == null || !n.Go.activeInHierarchy) continue;
            if (Overlaid(n.Key)) continue;

            if (!panel.Contains(n.Box, Tolerance))
                found.Add(new Finding("outside", n.Key + " " + n.Box));

            if (n.Kind == NodeKind.Label && n.Text != null
                && !string.IsNullOrEmpty(n.Text.text)
                && n.Text.horizontalOverflow == HorizontalWrapMode.Overflow
                && n.Text.preferredWidth > n.Box.W + Tolerance)
                found.Add(new Finding("clipped",
                    $"{n.Key} '{n.Text.text}' wants {n.Text.preferredWidth:0} of {n.Box.W:0}"));

            // Inactive children are skipped; a child text whose rect is at most 1 px wide is
            // reported as having no room.
            foreach (Text t in n.Go.GetComponentsInChildren<Text>(false))
            {
                if (string.IsNullOrEmpty(t.text) || t.rectTransform.rect.width > Tolerance) continue;
                found.Add(new Finding("no room", $"{n.Key} '{t.text}' has {t.rectTransform.rect.width:0} px"));
            }

            // Plate and Ring nodes, and nodes of zero width, stay out of the pairwise overlap
            // test.
            if (n.Kind != NodeKind.Plate && n.Kind != NodeKind.Ring && n.Box.W > 0f) all.Add(n);
        }

        // Each unordered pair is checked once, so the cost grows with the square of the kept
        // nodes.
        for (int i = 0; i < all.Count; i++)
            for (int j = i + 1; j < all.Count; j++)
            {
                if (!all[i].Box.Overlaps(all[j].Box, Tolerance)) continue;
                // An overlap involving an empty label is not reported.
                if ((all[i].Kind == NodeKind.Label && string.IsNullOrEmpty(all[i].Text?.text))
                    || (all[j].Kind == NodeKind.Label && string.IsNullOrEmpty(all[j].Text?.text))) continue;
                found.Add(new Finding("overlap", all[i].Key + " × " + all[j].Key));
            }

        return found;
    }

    private static bool Overlaid(string key) =>
        key == null || key.StartsWith("modal:") || key.StartsWith("M/") || key.StartsWith("tip")
            || key.StartsWith("toast") || key.StartsWith("log") || key == "focus-ring" || key.EndsWith(":text");
}
