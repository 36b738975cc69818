using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Ui;

/// <summary>
/// How wide a string of text renders, measured with the font the caller draws it in. A row that knows this can cut to fit rather than wrap.
/// </summary>
internal static class TextMeasure
{
    private static readonly TextGenerator Generator = new TextGenerator();
    private static readonly Dictionary<string, float> Cache =
        new Dictionary<string, float>();

    private const int CacheMost = 4096;

    /// <summary>
    /// Measurements are dropped when the world resets so a new session starts with an empty cache.
    /// </summary>
    static TextMeasure() { WorldScoped.OnReset(Cache.Clear); }
    // Keyed by the Font object rather than the same string, so a font swap cannot reuse another font's measurements.
    internal static float Width(string text, Font font, int size, FontStyle style = FontStyle.Normal)
    {
        // Empty text and a missing font both measure as zero and are never cached.
        if (string.IsNullOrEmpty(text) || font == null) return 0f;
        // The instance ID keeps two fonts that share a name apart, and size and style go in the
        // key because each changes the width.
        string key = font.GetInstanceID() + "|" + size + "|" + (int)style + "|" + text;
        if (Cache.TryGetValue(key, out float wide)) return wide;
        TextGenerationSettings settings = new TextGenerationSettings {
            font = font, fontSize = size, fontStyle = style, richText = true,
            scaleFactor = 1f, lineSpacing = 1f,
            horizontalOverflow = HorizontalWrapMode.Overflow,
            verticalOverflow = VerticalWrapMode.Overflow,
            generationExtents = new Vector2(10000f, 100f),
            pivot = Vector2.zero, textAnchor = TextAnchor.MiddleLeft,
            updateBounds = false };
        // Overflow modes with wide extents make the generator report the one-line width instead of
        // a wrapped one.
        wide = Generator.GetPreferredWidth(text, settings);
        // Cleared rather than evicted one at a time, because a bounded working set stops mattering once the cap is out of reach.
        if (Cache.Count >= CacheMost) Cache.Clear();
        Cache[key] = wide;
        return wide;
    }

    // The common case, measured with the normal face; bold is wider, so a caller about to draw bold says so itself.
    internal static System.Func<string, float> For(Font font, int size)
        => text => Width(text, font, size);
}
