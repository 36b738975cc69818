using System;
using Jalnolor.Ui.Rules;
using UI = UnityEngine.UI;

namespace Jalnolor.Ui
{
    /// <summary>One built widget, kept so the next pass can compare against what it put there last
    /// time instead of assigning again. A line that does not change does not call into Unity.</summary>
    internal sealed class Node
    {
        internal UnityEngine.GameObject Go;
        internal UnityEngine.RectTransform Rect;
        internal NodeKind Kind;
        internal string Key;

        /// <summary>The pass this node was built in.</summary>
        internal int Frame;

        internal UI.Text Text;
        internal UI.Button Button;
        internal UI.InputField Input;
        internal UI.Image Image;
        internal UI.Image Mark;
        internal UI.Dropdown Dropdown;
        internal UI.Slider Slider;
        internal UnityEngine.RectTransform Fill;
        internal Action Click;
        internal Action<string> Changed;
        internal Action<string> Committed;
        /// <summary>What the host last said about a value, kept apart from anything depending on it.</summary>
        internal string Bound;

        /// <summary>Set by <see cref="Reconciler"/> while it writes <i>to</i> a widget, so the write does
        /// not come straight back as a player's edit.</summary>
        internal bool Suppress;

        internal Box Box;
        internal HoverTip Tip;

        /// <summary>What was last put where, so the next pass can compare instead of assigning.</summary>
        internal string LastText;
        /// <summary>
        /// Compared with the new style so an unchanged style is not assigned again.
        /// </summary>
        internal int LastStyle;

        internal void Fire() { Click?.Invoke(); }
    }
}
