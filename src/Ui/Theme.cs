/*
 * Builds one set of fonts, colours and sprites when constructed, reading accents, fonts and
 * sprites from the Jotunn GUIManager and keeping fixed values for text, rows and overlays. The
 * fields are readonly, so picking up different assets needs a new Theme. Of maps a tone to one of
 * these colours, Buttons tints the game's button colour block for a look, and Printable filters
 * text against the glyphs both faces carry, through a per-character cache.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using Jalnolor.Ui.Rules;
using UnityEngine;
using UnityEngine.UI;

namespace Jalnolor.Ui;

/// <summary>
/// Valheim's own skin, borrowed at open.
/// </summary>
internal sealed class Theme
{
    internal readonly Font Body, Bold, Title;
    internal readonly Color Text = new Color(0.92f, 0.90f, 0.85f);
    internal readonly Color Muted = new Color(0.66f, 0.64f, 0.60f);
    internal readonly Color Accent, Warn, Good = new Color(0.55f, 0.85f, 0.45f);
    internal readonly Color Danger = new Color(0.95f, 0.40f, 0.35f), FocusRing;

    /// <summary>
    /// Row and overlay colours are translucent so they shade whatever lies beneath; alpha runs from
    /// 0.10 for hover up to 0.6 for the dimming layer.
    /// </summary>
    internal readonly Color RowPlain = new Color(0, 0, 0, 0.18f), RowHover = new Color(1f, 0.8f, 0.45f, 0.10f);
    internal readonly Color RowSelected = new Color(1f, 0.62f, 0.20f, 0.26f), RowPicked = new Color(0.45f, 0.7f, 1f, 0.20f);
    internal readonly Color Plate = new Color(0, 0, 0, 0.35f), Dim = new Color(0, 0, 0, 0.6f);
    internal readonly Color TooltipBack = new Color(0.08f, 0.07f, 0.06f, 0.95f);

    internal readonly Sprite Button, ButtonSmall, Checkbox, CheckMark, Field, Panel;

    internal readonly string Ellipsis;
    internal readonly Sprite Dot;

    // A glyph the loaded fonts do not carry renders as a box. Probed once per character because the answer does not change at runtime.
    internal string Printable(string text) => GlyphRules.Printable(text, Has);
    /// <summary>
    /// A character passes only when every loaded face carries it, and a null face is skipped rather
    /// than failing the check.
    /// </summary>
    private bool Has(char c)
    {
        if (_glyphs.TryGetValue(c, out bool known)) return known;
        bool can = (Bold == null || Bold.HasCharacter(c)) && (Body == null || Body.HasCharacter(c));
        _glyphs[c] = can;
        return can;
    }
    private readonly Dictionary<char, bool> _glyphs = new Dictionary<char, bool>();

    // A filled disc.
    private static Sprite MakeDot()
    {
        const int size = 32;
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        // For size 32 the centre is 15.5 and the radius 15. A pixel 14 from the centre gets alpha
        // 1 after clamping, one at 15 gets 0.5, and the midpoints of the edges fall to zero.
        float c = (size - 1) / 2f, r = c - 0.5f;
        Color32[] px = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                float a = Mathf.Clamp01(r - d + 0.5f); // one pixel of feather so the edge is not a step
                px[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
        tex.SetPixels32(px);
        // Uploads the pixels without mipmaps and drops the CPU-side copy, so the texture cannot be
        // read or rewritten afterwards.
        tex.Apply(false, true);
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
    }

    internal Theme()
    {
        // Every font, accent colour and sprite below comes from the GUIManager singleton.
        GUIManager gui = GUIManager.Instance;
        Body = gui.AveriaSerif;
        Bold = gui.AveriaSerifBold;
        // Not the bold Averia: the game's own panel titles are set in Norse.
    Title = gui.Norse != null ? gui.NorseBold ?? gui.Norse : gui.AveriaSerifBold;
        Accent = gui.ValheimOrange;   Warn = gui.ValheimYellow;   FocusRing = gui.ValheimOrange;
        Button = gui.GetSprite("button");
        // Falls back to the plain button sprite when no small variant is returned.
        ButtonSmall = gui.GetSprite("button_small") ?? Button;
        Checkbox = gui.GetSprite("checkbox");
        CheckMark = gui.GetSprite("checkbox_marker");
        Field = gui.GetSprite("text_field");
        Panel = gui.GetSprite("woodpanel_settings");
        // A face that does not carry U+2026 would render it as a missing glyph, so three dots stand in.
        Ellipsis = Bold != null && Bold.HasCharacter('\u2026') ? "\u2026" : "...";
        Dot = MakeDot();
    }

    /// <summary>
    /// Body and any tone without its own case draw in the Text colour.
    /// </summary>
    internal Color Of(Tone tone) => tone switch {
            Tone.Muted => Muted,     Tone.Accent => Accent,     Tone.Good => Good,
            Tone.Warn => Warn,     Tone.Danger => Danger, _ => Text,
        };

    internal UnityEngine.UI.ColorBlock Buttons(Look look, bool armed = false)
    {
        ColorBlock cb = GUIManager.Instance.ValheimButtonColorBlock;
        // Arming overrides the requested look with Danger, so even an armed Flat button shows red.
        var shown = armed ? Look.Danger : look;
        // Each look multiplies the game's own normal colour rather than replacing it: Primary
        // warms it, Danger reddens it, and Flat zeroes its alpha.
        cb.normalColor = shown switch {
            Look.Primary => new Color(1f, 0.82f, 0.55f),
            Look.Danger => new Color(1f, 0.55f, 0.50f),
            Look.Flat => new Color(1f, 1f, 1f, 0f),
            _ => Color.white,
        } * cb.normalColor;
        // Keeps the tinted alpha except for an unarmed Flat button, whose normal state is fully
        // transparent.
        cb.normalColor = new Color(cb.normalColor.r, cb.normalColor.g, cb.normalColor.b,
            look == Look.Flat && !armed ? 0f : cb.normalColor.a);
        return cb;
    }
}
