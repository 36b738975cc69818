using System;
using System.Collections.Generic;
using System.Text;

namespace Jalnolor.Ui.Rules;

/// <summary>
/// Whether a piece of text can stand in a box, and what to show in its place when it cannot.
/// </summary>
internal static class FitRules
{
    internal const string Ellipsis = "\u2026";

    internal static string Shorten(string text, float width, Func<string, float> measure, string ellipsis = Ellipsis)
    {
        // Text that fits is returned unchanged, tags included.
        if (string.IsNullOrEmpty(text) || measure(text) <= width) return text ?? string.Empty;

        string bare = StripTags(text);
        // Tags can add width, so the plain text alone may already fit.
        if (measure(bare) <= width) return bare;

        // When even the ellipsis does not fit, nothing is shown.
        if (measure(ellipsis) > width) return string.Empty;
        int lo = 0, hi = bare.Length;
        while (lo < hi)
        {
            // The midpoint rounds up so the loop always moves forward and stops at the longest
            // prefix that fits.
            int mid = (lo + hi + 1) / 2;
            // Trailing spaces are removed before the ellipsis is added, so "ab …" becomes "ab…".
            if (measure(bare.Substring(0, mid).TrimEnd() + ellipsis) <= width) lo = mid; else hi = mid - 1;
        }
        return bare.Substring(0, lo).TrimEnd() + ellipsis;
    }

    /// <summary>
    /// As many of these parts as fit, and a count of the rest.
    /// </summary>
    internal static string AsManyAsFit(IReadOnlyList<string> parts, float width, Func<string, float> measure, string separator = ", ", string moreFormat = "+{0} more")
    {
        if (parts == null || parts.Count == 0) return string.Empty;

        string full = string.Join(separator, parts);
        if (measure(full) <= width) return full;

        // The first attempt keeps as many parts as possible; for five parts that is four plus "+1
        // more".
        for (int keep = parts.Count - 1; keep >= 1; keep--)
        {
            var builder = new StringBuilder();
            for (int i = 0; i < keep; i++) { if (i > 0) builder.Append(separator); builder.Append(parts[i]); }
            string withMore = builder + separator + string.Format(moreFormat, parts.Count - keep);
            if (measure(withMore) <= width) return withMore;
        }
        string alone = string.Format(moreFormat, parts.Count);
        // Even the count alone can be cut short in a very narrow box.
        return measure(alone) <= width ? alone : Shorten(alone, width, measure);
    }

    /// <summary>A name kept together with its key rather than cut between them; the head is what yields.</summary>
    internal static string HeadAndTail(string head, string tail, float width, Func<string, float> measure)
    {
        if (string.IsNullOrEmpty(tail)) return Shorten(head, width, measure);
        string joined = head + " " + tail;
        if (measure(joined) <= width) return joined;

        // Spare is the width left for the head after the tail and its space.
        float spare = width - measure(" " + tail);
        if (spare <= measure(Ellipsis)) return Shorten(tail, width, measure);   // not worth keeping
        return Shorten(head, spare, measure) + " " + tail;
    }

    /// <summary>
    /// The text without its rich-text tags.
    /// </summary>
    internal static string StripTags(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0) return text ?? string.Empty;
        var sb = new StringBuilder(text.Length);
        bool inTag = false;
        foreach (char c in text)
        {
            // A stray '>' outside a tag stays in the text, while an unclosed '<' removes
            // everything after it.
            if (c == '<') { inTag = true; continue; }
            if (c == '>' && inTag) { inTag = false; continue; }
            if (!inTag) sb.Append(c);
        }
        return sb.ToString();
    }
}
