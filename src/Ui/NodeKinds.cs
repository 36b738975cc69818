/*
 * Builds and updates the uGUI objects behind each node of a UI surface. Make creates a GameObject
 * hung from its top-left corner with the components its kind needs. It wires player events so
 * UiEvents.Input hears first and the node's Changed, Committed or Fire runs after. Apply copies a
 * cell's box, handlers and style onto that node every pass. The node's Suppress flag, shared by
 * both, keeps Apply's own writes from being reported as player input, while the style hash,
 * LastText and equality checks skip writes that would change nothing.
 */
using System;
using System.Globalization;
using Jalnolor.Ui.Rules;
using UnityEngine;
using UnityEngine.UI;

namespace Jalnolor.Ui
{
    /// <summary>The uGUI behind each kind of node: <see cref="Make"/> builds it once, <see cref="Apply"/>
    /// writes a cell onto it every pass, touching Unity only where something changed.</summary>
    internal static class NodeKinds
    {
        /// <summary>
        /// A kind with no case in the switch gets only its RectTransform and HoverTip.
        /// </summary>
        internal static Node Make(NodeKind kind, Transform parent, Theme theme)
        {
            var go = new GameObject(kind.ToString(), typeof(RectTransform));
            // Passing false keeps the new object's local values instead of preserving a world
            // position under the panel.
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            // Boxes are in panel pixels from the top left, so every node hangs from that corner.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            // The node keeps every component reference, because Apply reaches Unity only through
            // these fields.
            var node = new Node { Go = go, Rect = rect, Kind = kind };

            switch (kind)
            {
                case NodeKind.Label:
                    node.Text = AddText(go, theme);
                    break;
                case NodeKind.Button:
                    // The Image must exist before AddButton, which looks it up on the same object
                    // as the button's target graphic; Check and Plate keep the same order.
                    node.Image = AddImage(go, theme.Button);
                    node.Button = AddButton(go, node);
                    // The caption sits in a child stretched over the button and inset 6 pixels on
                    // each side.
                    node.Text = AddText(Child(go, "Text"), theme);
                    node.Text.alignment = TextAnchor.MiddleCenter;
                    break;
                case NodeKind.Check:
                    node.Image = AddImage(go, theme.Checkbox);
                    node.Mark = AddImage(Child(go, "Mark"), theme.CheckMark);
                    node.Button = AddButton(go, node);
                    break;
                case NodeKind.Field:
                    node.Image = AddImage(go, theme.Field);
                    node.Input = go.AddComponent<InputField>();
                    node.Input.targetGraphic = node.Image;
                    node.Input.placeholder = AddText(Child(go, "Placeholder"), theme);
                    node.Text = AddText(Child(go, "Text"), theme);
                    node.Input.textComponent = node.Text;
                    // The listener captures the node, so it sees Suppress and whatever Changed
                    // handler the latest Apply installed.
                    node.Input.onValueChanged.AddListener(typed =>
                    {
                        if (!node.Suppress) node.Changed?.Invoke(typed);
                    });
                    node.Input.onEndEdit.AddListener(typed =>
                    {
                        // Escape leaves the field without taking what was typed.
                        bool canceled = UnityEngine.Input.GetKeyDown(KeyCode.Escape);
                        if (!KeyRules.ShouldCommit(node.Suppress, canceled, node.Bound, typed)) return;
                        // Bound becomes the committed text, so the next ShouldCommit check is made
                        // against what was just sent.
                        node.Bound = typed;
                        UiEvents.Input?.Invoke(node);
                        node.Committed?.Invoke(typed);
                    });
                    break;
                case NodeKind.Dropdown:
                    node.Image = AddImage(go, theme.Button);
                    node.Dropdown = go.AddComponent<Dropdown>();
                    node.Dropdown.targetGraphic = node.Image;
                    node.Text = AddText(Child(go, "Label"), theme);
                    node.Dropdown.captionText = node.Text;
                    node.Dropdown.onValueChanged.AddListener(index =>
                    {
                        if (node.Suppress) return;
                        UiEvents.Input?.Invoke(node);
                        // The picked index travels as an invariant-culture string, so index 2
                        // reaches Changed as "2".
                        node.Changed?.Invoke(index.ToString(CultureInfo.InvariantCulture));
                    });
                    break;
                case NodeKind.Slider:
                    node.Image = AddImage(go, theme.Field);
                    // The fill image has no sprite, so it draws as a plain rectangle that the
                    // slider stretches through fillRect.
                    node.Fill = (RectTransform)AddImage(Child(go, "Fill"), null).transform;
                    node.Slider = go.AddComponent<Slider>();
                    node.Slider.targetGraphic = node.Image;
                    node.Slider.fillRect = node.Fill;
                    node.Slider.onValueChanged.AddListener(value =>
                    {
                        if (node.Suppress) return;
                        UiEvents.Input?.Invoke(node);
                        // The "R" round-trip format with the invariant culture gives a string that
                        // parses back to the same float, using '.' as the decimal point.
                        node.Changed?.Invoke(value.ToString("R", CultureInfo.InvariantCulture));
                    });
                    break;
                case NodeKind.Plate:
                    node.Image = AddImage(go, null);
                    node.Button = AddButton(go, node);
                    break;
                case NodeKind.Icon:
                    node.Image = AddImage(go, null);
                    break;
                case NodeKind.Bar:
                    node.Image = AddImage(go, null);
                    // Image is the bar's background, Mark is its coloured fill, and Fill is Mark's
                    // rect, which Fraction resizes in Apply.
                    node.Image.color = theme.Plate;
                    node.Mark = AddImage(Child(go, "Fill"), null);
                    node.Fill = node.Mark.rectTransform;
                    node.Text = AddText(Child(go, "Text"), theme);
                    node.Text.alignment = TextAnchor.MiddleCenter;
                    break;
                case NodeKind.Ring:
                    node.Image = AddImage(go, theme.Button);
                    node.Image.color = theme.FocusRing;
                    // The ring ignores raycasts, so the pointer reaches the node it surrounds.
                    node.Image.raycastTarget = false;
                    break;
            }

            // Every kind gets a hover tip pointing back at its node; Apply updates the tip's text.
            node.Tip = go.AddComponent<HoverTip>();
            node.Tip.Node = node;
            return node;
        }

        /// <summary>
        /// Handlers are replaced on every pass, so a cell without a Click also clears the node's
        /// old one.
        /// </summary>
        internal static void Apply(Node node, Cell cell, Theme theme)
        {
            node.Box = cell.Box;
            node.Click = cell.Click;
            node.Changed = cell.Changed;
            node.Committed = cell.Committed;
            if (node.Tip != null) node.Tip.Text = cell.Tip;

            // Writes below are the host's, not the player's.
            node.Suppress = true;
            // Box Y grows downward, while uGUI's anchored Y grows upward, so a box at (10, 20)
            // sits at anchoredPosition (10, -20).
            Vector2 at = new Vector2(cell.Box.X, -cell.Box.Y), size = new Vector2(cell.Box.W, cell.Box.H);
            // Comparing before each write leaves an unmoved node's layout untouched.
            if (node.Rect.anchoredPosition != at) node.Rect.anchoredPosition = at;
            if (node.Rect.sizeDelta != size) node.Rect.sizeDelta = size;

            int style = Style(cell);
            // Only fields covered by the style hash are gated by restyle; text, value, colour and
            // options are checked on every pass.
            bool restyle = style != node.LastStyle;
            node.LastStyle = style;

            switch (node.Kind)
            {
                case NodeKind.Label:
                    if (restyle) Style(node.Text, cell, theme.Of(cell.Tone));
                    SetText(node, cell, theme);
                    break;
                case NodeKind.Button:
                    if (restyle)
                    {
                        // A selected button always takes the Primary look, whatever look its cell
                        // asks for.
                        node.Button.colors = theme.Buttons(cell.Selected ? Look.Primary : cell.Look, cell.Armed);
                        node.Button.interactable = cell.Enabled;
                        Style(node.Text, cell, cell.Enabled ? theme.Of(cell.Tone) : theme.Muted);
                        // Alignment is forced back to centre after Style has applied the cell's
                        // own Align.
                        node.Text.alignment = TextAnchor.MiddleCenter;
                    }
                    SetText(node, cell, theme);
                    break;
                case NodeKind.Check:
                    if (restyle) node.Button.interactable = cell.Enabled;
                    // The mark follows On on every pass, whatever the style.
                    node.Mark.enabled = cell.On;
                    break;
                case NodeKind.Field:
                    if (restyle)
                    {
                        node.Input.interactable = cell.Enabled;
                        node.Input.contentType = cell.Content;
                        Style(node.Text, cell, cell.Enabled ? theme.Text : theme.Muted);
                        ((Text)node.Input.placeholder).text = cell.Placeholder ?? string.Empty;
                        node.Input.placeholder.color = theme.Muted;
                    }
                    // What the host holds now is what a commit is compared against; the field
                    // itself is not written while the player types in it.
                    node.Bound = cell.Text;
                    // A null cell text is written as an empty string.
                    if (KeyRules.ShouldWriteField(node.Input.isFocused, node.Input.text, cell.Text)) node.Input.text = cell.Text ?? string.Empty;
                    break;
                case NodeKind.Dropdown:
                    if (restyle)
                    {
                        node.Dropdown.interactable = cell.Enabled;
                        Style(node.Text, cell, cell.Enabled ? theme.Text : theme.Muted);
                    }
                    // The options are joined into one string and stored in LastText, so the list
                    // is rebuilt only when its contents change.
                    string options = cell.Options == null ? string.Empty : string.Join("\n", cell.Options);
                    if (options != node.LastText)
                    {
                        node.LastText = options;
                        node.Dropdown.ClearOptions();
                        if (cell.Options != null) node.Dropdown.AddOptions(new System.Collections.Generic.List<string>(cell.Options));
                    }
                    // SetValueWithoutNotify does not raise onValueChanged, so the host's index
                    // never comes back to it as a pick.
                    node.Dropdown.SetValueWithoutNotify(cell.Index);
                    break;
                case NodeKind.Slider:
                    if (restyle)
                    {
                        node.Slider.interactable = cell.Enabled;
                        node.Slider.minValue = cell.Min;
                        node.Slider.maxValue = cell.Max;
                        node.Fill.GetComponent<Image>().color = cell.Enabled ? theme.Accent : theme.Muted;
                    }
                    node.Slider.SetValueWithoutNotify(cell.Value);
                    // Value is mapped onto Min..Max, so Min 0, Max 10 and Value 2.5 fill a
                    // quarter. When Max is not above Min, the fill is 0 and no division by zero
                    // happens.
                    Fraction(node.Fill, cell.Max > cell.Min ? (cell.Value - cell.Min) / (cell.Max - cell.Min) : 0f);
                    break;
                case NodeKind.Plate:
                    // An explicit Colour wins. Otherwise selected comes before On, and On comes
                    // before plain.
                    node.Image.color = cell.Colour ?? (cell.Selected ? theme.RowSelected : cell.On ? theme.RowPicked : theme.RowPlain);
                    // A plate without a click is a backdrop; a blocking one still stops the pointer.
                    node.Button.interactable = cell.Click != null;
                    // A Primary plate with no click still catches raycasts, so it blocks what lies
                    // beneath it.
                    node.Image.raycastTarget = cell.Click != null || cell.Look == Look.Primary;
                    break;
                case NodeKind.Icon:
                    node.Image.sprite = cell.Sprite;
                    // With no sprite the image is turned off instead of drawing as a blank
                    // rectangle.
                    node.Image.enabled = cell.Sprite != null;
                    node.Image.color = cell.Colour ?? (cell.Enabled ? Color.white : theme.Muted);
                    break;
                case NodeKind.Bar:
                    node.Mark.color = cell.Colour ?? theme.Of(cell.Tone);
                    // A bar's Value is already a fraction; Fraction clamps it to 0..1.
                    Fraction(node.Fill, cell.Value);
                    if (restyle) Style(node.Text, cell, theme.Text);
                    node.Text.alignment = TextAnchor.MiddleCenter;
                    SetText(node, cell, theme);
                    break;
                case NodeKind.Ring:
                    // The ring only needs the position and size already written above.
                    break;
            }
            // Suppress is lifted only after every write, so events raised by those writes are
            // ignored.
            node.Suppress = false;
        }

        // The player's use of a pressable node: the surface hears of it first, then the node acts.
        private static Button AddButton(GameObject go, Node node)
        {
            var button = go.AddComponent<Button>();
            button.targetGraphic = go.GetComponent<Image>();
            // With navigation off, arrow keys and pads do not move the selection from one button
            // to the next.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(() =>
            {
                // A click raised while Apply holds Suppress is dropped before the surface hears of
                // it.
                if (node.Suppress) return;
                UiEvents.Input?.Invoke(node);
                node.Fire();
            });
            return button;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            // The child stretches over its parent, inset 6 pixels at left and right and flush at
            // top and bottom.
            rect.SetParent(parent.transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(6f, 0f);
            rect.offsetMax = new Vector2(-6f, 0f);
            return go;
        }

        private static Text AddText(GameObject go, Theme theme)
        {
            var text = go.AddComponent<Text>();
            text.font = theme.Bold;
            // Text does not catch raycasts, so clicks pass through to the button, field or plate
            // behind it.
            text.raycastTarget = false;
            return text;
        }

        private static Image AddImage(GameObject go, Sprite sprite)
        {
            var image = go.AddComponent<Image>();
            image.sprite = sprite;
            // A sprite is drawn sliced so its borders keep their size when the box stretches;
            // without one the image is a plain rectangle.
            image.type = sprite != null ? Image.Type.Sliced : Image.Type.Simple;
            return image;
        }

        private static void Style(Text text, Cell cell, Color colour)
        {
            text.fontSize = cell.FontSize;
            // The bold font carries the weight, so the style is always reset to Normal.
            text.fontStyle = FontStyle.Normal;
            text.alignment = cell.Align;
            text.supportRichText = cell.Rich;
            text.color = colour;
            // A line that does not wrap is cut to fit by SetText, so it may overflow its box.
            text.horizontalOverflow = cell.Wrap ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
            text.verticalOverflow = cell.Wrap ? VerticalWrapMode.Truncate : VerticalWrapMode.Overflow;
        }

        // The text as the font can draw it, cut with the theme's ellipsis where one line would
        // run past its box.
        private static void SetText(Node node, Cell cell, Theme theme)
        {
            string text = theme.Printable(cell.Text ?? string.Empty);
            if (!cell.Wrap)
                text = FitRules.Shorten(text, cell.Box.W, TextMeasure.For(theme.Bold, cell.FontSize), theme.Ellipsis);
            // Label, Button and Bar nodes keep the last text here. Repeated passes with the same
            // shortened string leave the Text component alone.
            if (text == node.LastText) return;
            node.LastText = text;
            node.Text.text = text;
        }

        private static void Fraction(RectTransform fill, float fraction)
        {
            fill.anchorMin = Vector2.zero;
            // Only the right anchor moves, so 0.25 fills the left quarter of the parent. Zero
            // offsets pin the fill's edges to its anchors.
            fill.anchorMax = new Vector2(Mathf.Clamp01(fraction), 1f);
            fill.offsetMin = fill.offsetMax = Vector2.zero;
        }

        // Everything Apply styles from, folded into one number, so an unchanged style is not
        // written again.
        private static int Style(Cell cell) => HashCode.Combine(
            HashCode.Combine(cell.Tone, cell.Look, cell.Enabled, cell.Selected, cell.Armed),
            HashCode.Combine(cell.FontSize, cell.Align, cell.Rich, cell.Wrap, cell.Content),
            HashCode.Combine(cell.Placeholder, cell.Min, cell.Max));
    }
}
