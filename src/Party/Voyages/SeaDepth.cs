using System;

namespace Jalnolor.Party.Voyages;

// Water depth as the charts read it: where a keel touches, what shallow water
// costs a course, and how a depth is kept in one byte.
internal static class SeaDepth
{
    // Water under her keel she keeps as a margin, on top of her draft.
    internal const float KeelClearance = 0.4f;

    // A byte keeps a quarter metre, 127 being sea level: -31.75 m of land to
    // 31.75 m of water. 255 is kept for a cell not charted yet and never written.
    private const float Step = 0.25f;
    private const int Level = 127;
    internal const byte Unknown = 255;

    // The depth a hull of that draft needs to float: the karve's 0.6 m asks
    // for 1 m of water.
    internal static float KeelLine(float draft) => Math.Max(0f, draft) + KeelClearance;

    internal static bool Floats(float depth, float draft) => depth >= KeelLine(draft);

    // Deeper than the chart can say is kept as the deepest it can say, land
    // higher than it can say as the highest.
    internal static byte Encode(float depth)
    {
        int steps = (int)Math.Round(depth / Step) + Level;
        return (byte)Math.Max(0, Math.Min(Unknown - 1, steps));
    }

    // A cell not charted yet reads as the deepest water the byte can hold,
    // so ground nobody has looked at never closes a course by itself.
    internal static float Decode(byte depth) => (depth - Level) * Step;

    // What shallow water adds to a cell, the way nearness to land does: nothing
    // at SeaChart.ClearanceCap or deeper, and rising as the water thins.
    internal static float ShallowCost(float depth)
        => SeaChart.ClearanceWeight * Math.Max(0f, 1f / Math.Max(depth, 0.5f) - 1f / SeaChart.ClearanceCap);
}
