using System;

namespace Jalnolor.Ui.Rules;

/// <summary>
/// A rectangle the layout assigns its work to, in panel pixels with the origin at the top left. Not a Unity <see cref="UnityEngine.Rect"/> because every rule here should be provable in a test that never loads the engine.
/// </summary>
internal readonly struct Box
{
    internal readonly float X, Y, W, H;
    /// <summary>
    /// Widths and heights are clamped at zero, so an oversized gap or inset gives an empty box
    /// instead of a negative one.
    /// </summary>
    internal Box(float x, float y, float w, float h) { X = x; Y = y; W = Math.Max(0, w); H = Math.Max(0, h); }
    internal float Right => X + W;
    internal float Bottom => Y + H;

    internal Box Inset(float by) => new Box(X + by, Y + by, W - 2 * by, H - 2 * by);

    internal Box TopStrip(float h, float gap, out Box rest)
    {
        // A strip taller than the box takes the whole box, and the rest is then clamped to zero
        // height.
        float used = Math.Min(h, H);
        rest = new Box(X, Y + used + gap, W, H - used - gap);
        return new Box(X, Y, W, used);
    }

    internal Box BottomStrip(float h, float gap, out Box rest)
    {
        float used = Math.Min(h, H);
        rest = new Box(X, Y, W, H - used - gap);
        // The strip sits at the bottom edge; what remains keeps the top edge in place.
        return new Box(X, Bottom - used, W, used);
    }

    internal Box LeftStrip(float w, float gap, out Box rest)
    {
        float used = Math.Min(w, W);
        rest = new Box(X + used + gap, Y, W - used - gap, H);
        return new Box(X, Y, used, H);
    }

    /// Whether `inner` lies within this box, counting an edge within `tolerance` of the outer one as inside.
    internal bool Contains(Box inner, float tolerance)
        => inner.X >= X - tolerance && inner.Y >= Y - tolerance
           && inner.Right <= Right + tolerance && inner.Bottom <= Bottom + tolerance;

    /// Whether two boxes overlap by more than `tolerance` on both axes.
    internal bool Overlaps(Box other, float tolerance)
        => X < other.Right - tolerance && other.X < Right - tolerance
           && Y < other.Bottom - tolerance && other.Y < Bottom - tolerance;

    public override string ToString() => $"({X:0},{Y:0} {W:0}x{H:0})";
}
