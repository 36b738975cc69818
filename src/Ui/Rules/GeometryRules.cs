namespace Jalnolor.Ui.Rules;

/// <summary>What keyboard focus may land on, with where it sits.</summary>
internal readonly struct Focusable
{
    internal readonly string Key;
    internal readonly PaneId Pane;
    internal readonly int Row, Col;
    internal readonly bool Enabled;
    internal readonly Axis Axis;
    /// <summary>
    /// Enabled is true and Axis is None unless the caller gives other values.
    /// </summary>
    internal Focusable(string key, PaneId pane, int row, int col, bool enabled = true, Axis axis = Axis.None)
    { Key = key; Pane = pane; Row = row; Col = col; Enabled = enabled; Axis = axis; }
}

/// <summary>What a key or a wheel tick asks the window to do, and on what.</summary>
internal readonly struct NavResult
{
    internal readonly NavAct Act;
    internal readonly int Target;
    internal readonly int Delta;
    /// <summary>
    /// A target of -1 means no particular focusable is meant.
    /// </summary>
    internal NavResult(NavAct act, int target = -1, int delta = 0) { Act = act; Target = target; Delta = delta; }
    public override string ToString() => $"{Act} {Target} {Delta}";
}
