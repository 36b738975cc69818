using System;

namespace Jalnolor.Ui;

/// <summary>
/// One entity group in the sidebar: its list, its badge, and whether it shows.
/// </summary>
internal sealed class SectionDef
{
    internal string Id;
    internal string Label;
    internal Func<ListView> List;
    internal Func<Draw, string> Badge;
    internal Func<Draw, Tone> BadgeTone;
    /// <summary>
    /// Left at -1 to mean the section has no number key; a real digit replaces it.
    /// </summary>
    internal int Digit = -1;
    internal Func<bool> Shown = () => true;
}
