using System.Collections.Generic;
using Jalnolor.Ui.Rules;

namespace Jalnolor.Ui
{
    /// <summary>One side's place on a sectioned page. Nothing here is drawn.</summary>
    internal sealed class SectionPlace
    {
        internal ListView List;
        internal Frame Overview;
        internal bool Reveal;
        internal readonly ViewState ListState = new ViewState();
        internal readonly List<Frame> Detail = new List<Frame>();
    }

    /// <summary>Where the player is, with a stack rather than a single "Back".
    ///
    /// <para><b>One place, so that "which page am I on" cannot mean two things.</b> A list holds its
    /// selection and its detail trail together.</para>
    ///
    /// <para>One trail per side.</para></summary>
    internal sealed class Navigator
    {
        private readonly Dictionary<string, SectionPlace> _places = new Dictionary<string, SectionPlace>();

        /// <summary>Where <see cref="Previous"/> returns to.</summary>
        private readonly List<string> _history = new List<string>();

        internal string Section { get; private set; }

        internal SectionPlace Place(string section)
        {
            // A side is created on first ask, so Place never returns null.
            if (!_places.TryGetValue(section, out SectionPlace p))
            {
                p = new SectionPlace();
                _places[section] = p;
            }
            return p;
        }

        /// <summary>The side you can see. Null before the first <see cref="Switch"/>.</summary>
        internal SectionPlace Current => Section == null ? null : Place(Section);

        /// <summary>The topmost detail view of the visible side, or null on its overview.</summary>
        internal Frame DetailTop => Current is SectionPlace p && p.Detail.Count > 0 ? p.Detail[p.Detail.Count - 1] : null;

        /// <summary>How many detail views the visible side is stacked by.</summary>
        internal int DetailDepth => Current?.Detail.Count ?? 0;

        /// <summary>Show a side. <b>Does not change anything about another side.</b></summary>
        internal void Switch(string section, bool remember = true)
        {
            if (section == Section) return;
            // Only a change of side is remembered; switching to the side already shown does
            // nothing.
            if (remember && Section != null) _history.Add(Section);
            // Keeps the 32 most recent sides, dropping the oldest.
            if (_history.Count > 32) _history.RemoveAt(0);
            Section = section;
        }

        /// <summary>Select in the list, which also resets the detail trail to the given view.</summary>
        internal void Select(string key, View detail)
        {
            SectionPlace p = Current;
            if (p == null) return;
            p.ListState.Selected = key;
            // Selecting throws away the old detail trail, so Back does not return into another
            // item's views.
            p.Detail.Clear();
            if (detail != null) p.Detail.Add(new Frame(detail, null));
        }

        /// <summary>Show a detail view over whatever was last selected.</summary>
        internal void Push(View view)
        {
            SectionPlace p = Current;
            if (p == null || view == null) return;
            p.Detail.Add(new Frame(view, null));
        }

        /// <summary>Whether anything would answer <see cref="Pop"/> on the visible side.</summary>
        internal bool CanPop => Current is SectionPlace p && BackRules.CanPop(p.Detail.Count, p.ListState.Selected != null);

        /// <summary>Close the topmost detail view, down to the overview. False at a page's own overview.</summary>
        internal bool Pop()
        {
            SectionPlace p = Current;
            // CanPop may allow popping with a selection but no detail; removing from an empty list
            // would then throw.
            if (p == null || !CanPop) return false;
            p.Detail.RemoveAt(p.Detail.Count - 1);
            return true;
        }

        /// <summary>Empty the visible side's trail and set its root, which is how a whole page is drawn.</summary>
        internal void Root(View view)
        {
            SectionPlace p = Current;
            if (p == null) return;
            p.Detail.Clear();
            if (view != null) p.Detail.Add(new Frame(view, null));
        }

        internal string Previous()
        {
            // Null when there is no history, so the caller stays put.
            if (_history.Count == 0) return null;
            string last = _history[_history.Count - 1];
            _history.RemoveAt(_history.Count - 1);
            return last;
        }

        /// <summary>Forget everything it has held: every side's trail, the history and the visible side.</summary>
        internal void Reset()
        {
            _places.Clear();
            _history.Clear();
            Section = null;
        }
    }
}
