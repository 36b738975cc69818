using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Jalnolor.Ui;

/// <summary>
/// The hover tip the pointer is over, shown once it has rested there for a short delay.
/// </summary>
internal static class Tooltips
{
    internal const float Delay = 0.4f;
    private static HoverTip _over;
    private static float _since;

    /// <summary>
    /// The delay restarts on every enter, even when the pointer re-enters the same tip.
    /// </summary>
    internal static void Enter(HoverTip tip) { _over = tip; _since = Time.unscaledTime; }
    /// <summary>
    /// Only the current tip clears itself, so a late exit from an earlier tip cannot hide the new
    /// one.
    /// </summary>
    internal static void Exit(HoverTip tip) { if (_over == tip) _over = null; }

    // The node rather than the tip, so the owner can place a strip against the thing being explained and not against the cursor.
    internal static string Showing(out Node node)
    {
        node = null;
        // A tip whose component is disabled or whose text is empty counts as showing nothing.
        if (_over == null || string.IsNullOrEmpty(_over.Text) || !_over.isActiveAndEnabled) return null;
        if (Time.unscaledTime - _since < Delay) return null;
        node = _over.Node;
        return _over.Text;
    }

    /// <summary>
    /// True during the delay, so the owner can keep redrawing until the tip appears.
    /// </summary>
    internal static bool Waiting =>
        _over != null && Time.unscaledTime - _since < Delay;
    internal static void Clear() => _over = null;
}
