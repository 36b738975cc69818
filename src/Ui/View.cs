using System;
using System.Collections.Generic;
using Jalnolor.Ui.Rules;

namespace Jalnolor.Ui;

/// <summary>
/// A page the window can show.
/// </summary>
internal abstract class View
{
    internal abstract string Title { get; }
    internal abstract void Draw(Draw d, Pane pane);
    /// <summary>
    /// Null means the page has no subtitle.
    /// </summary>
    internal virtual string Subtitle(Draw d) => null;

    /// <summary>
    /// By default every instance of a type shares one key.
    /// </summary>
    internal virtual string Key => GetType().Name;

    internal virtual LayoutMode Layout => LayoutMode.Split;

    internal virtual Signal Watches => Signal.All;

    /// <summary>
    /// Zero means the view never redraws on a timer.
    /// </summary>
    internal virtual float LiveSeconds => 0f;

    internal virtual bool Valid(Draw d) => true;

    /// <summary>
    /// Pinned rows are drawn by Pinned and sit outside the scrolled content.
    /// </summary>
    internal virtual int PinnedRows => 0;

    internal virtual void Pinned(Draw d, Pane pane) { }
}

/// <summary>
/// A list the window opens onto and details onto, multi-select included.
/// </summary>
internal abstract class ListView : View
{
    internal abstract View DetailFor(Draw d, string key);

    /// <summary>
    /// Null means the list has no overview page.
    /// </summary>
    internal virtual View Overview(Draw d) => null;

    internal virtual bool MultiSelect => false;

    /// <summary>
    /// Null means the list offers no batch page.
    /// </summary>
    internal virtual View BatchFor(Draw d, IReadOnlyCollection<string> keys) => null;
}

/// <summary>A view drawn by a delegate.</summary>
internal sealed class Lambda : View
{
    private readonly string _title, _key;
    private readonly Action<Draw, Pane> _draw;
    internal Lambda(string title, string key, Action<Draw, Pane> draw)
    { _title = title; _key = key; _draw = draw; }
    internal override string Title => _title;
    internal override string Key => _key;
    internal override void Draw(Draw d, Pane pane) => _draw(d, pane);
}

/// <summary>
/// Where the player is on a frame: the page, the search, the selection and the filter, so backing out returns the player to where they were.
/// </summary>
internal sealed class ViewState
{
    internal int Page;
    internal string Search = string.Empty, SearchDraft;
    /// <summary>
    /// -1 means nothing has been typed yet.
    /// </summary>
    internal float TypedAt = -1;
    internal string Selected;
    internal readonly HashSet<string> Picked = new HashSet<string>();
    internal string Filter = string.Empty;
    internal readonly Dictionary<string, string> Bag = new Dictionary<string, string>();
    internal string Get(string key, string otherwise = null) => Bag.TryGetValue(key, out string v) ? v : otherwise;
    /// <summary>
    /// Setting null removes the key, so Get then returns the fallback value.
    /// </summary>
    internal void Set(string key, string value) { if (value == null) Bag.Remove(key); else Bag[key] = value; }
}

/// <summary>What the stack holds: the view, and where the player is in it.</summary>
internal sealed class Frame
{
    internal readonly View View;
    internal readonly ViewState State;
    internal Frame(View view, ViewState state = null)
    { View = view; State = state ?? new ViewState(); }
}
