using System;
using Jalnolor.Ui.Rules;
using UI = UnityEngine.UI;

namespace Jalnolor.Ui
{
    /// <summary>One node in a view to be. Built with a short vocabulary, then laid out.</summary>
    internal sealed class Cell
    {
        internal NodeKind Kind;
        internal string Key;
        internal W Width;
        internal string Text;
        internal bool Rich;
        internal bool Wrap;
        /// <summary>
        /// Defaults a view gets unless the vocabulary sets otherwise: 16-point text, middle-left,
        /// body tone, secondary look.
        /// </summary>
        internal int FontSize = 16;
        internal UnityEngine.TextAnchor Align = UnityEngine.TextAnchor.MiddleLeft;
        internal Tone Tone = Jalnolor.Ui.Tone.Body;
        internal Look Look = Jalnolor.Ui.Look.Secondary;
        internal bool Frozen;
        internal bool Enabled = true;
        internal bool Selected;
        internal bool Armed;        // a Delete waiting for its confirming press
        internal bool On;
        internal string Tip;
        internal bool Focusable;
        internal Axis Axis = Axis.None;     // which axis a stepper belongs to, so shift finds the right one
        /// <summary>
        /// Max defaults to 1, so a stepper left unset spans 0 to 1 with a step of 0.
        /// </summary>
        internal float Value, Min, Max = 1f, Step;
        internal UI.InputField.ContentType Content = UI.InputField.ContentType.Standard;
        internal string[] Options;
        internal int Index;
        internal string Placeholder;
        internal string Group;
        internal UnityEngine.Color? Colour;
        internal UnityEngine.Sprite Sprite;
        internal Action Click;
        internal Action<string> Changed;
        internal Action<string> Committed;
        internal Box Box;
    }
}
