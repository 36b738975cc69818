// Plain stand-in for Unity's uGUI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events),
// written from the plug-in's calls: the widgets keep the values given so that they can be read
// back, and pressing, typing and picking fire their events as the real ones do.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public partial class UnityEvent
    {
        private readonly List<Action> _listeners = new List<Action>();
        public void AddListener(Action call) => _listeners.Add(call);
        public void RemoveListener(Action call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke()
        {
            foreach (var call in _listeners.ToArray()) call();
        }
    }

    public partial class UnityEvent<T0>
    {
        private readonly List<Action<T0>> _listeners = new List<Action<T0>>();
        public void AddListener(Action<T0> call) => _listeners.Add(call);
        public void RemoveListener(Action<T0> call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke(T0 arg)
        {
            foreach (var call in _listeners.ToArray()) call(arg);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour { }

    public partial class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) => currentInputModule = eventSystem;
        public EventSystem currentInputModule { get; }
    }

    public partial class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public GameObject pointerEnter { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public partial class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        private void OnEnable()
        {
            if (current == null) current = this;
        }

        private void OnDisable()
        {
            if (current == this) current = null;
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (currentSelectedGameObject == selected) return;
            var old = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            // Only ends the typing of an InputField on the old object. Unity's event system also
            // sends deselect and select events to the old and new objects.
            if (old != null && old.TryGetComponent(out UI.InputField field)) field.DeactivateInputField();
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;
    using UnityEngine.Events;

    public abstract partial class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
    }

    public abstract partial class MaskableGraphic : Graphic { }

    public partial class Text : MaskableGraphic
    {
        public string text { get; set; } = string.Empty;
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public float preferredWidth => TextGenerator.Width(text, fontSize, fontStyle, supportRichText);
    }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float fillAmount { get; set; } = 1f;
    }

    public partial struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
    }

    public partial struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
    }

    public partial class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; }
        public Graphic targetGraphic { get; set; }
        public Image image
        {
            get => targetGraphic as Image;
            set => targetGraphic = value;
        }

        public virtual void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
    }

    public partial class Button : Selectable, IPointerClickHandler
    {
        public partial class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            // Ignores which pointer button clicked. Unity's button only reacts to the left button.
            if (isActiveAndEnabled && interactable) onClick.Invoke();
        }
    }

    public partial class InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public partial class OnChangeEvent : UnityEvent<string> { }
        public partial class SubmitEvent : UnityEvent<string> { }

        private string _text = string.Empty;

        public string text
        {
            get => _text;
            set
            {
                // No characterLimit, content type or line type is applied to the new text. Unity's
                // field trims and filters the text by these settings.
                value ??= string.Empty;
                if (_text == value) return;
                _text = value;
                if (textComponent != null) textComponent.text = value;
                if (placeholder != null) placeholder.enabled = value.Length == 0;
                onValueChanged.Invoke(value);
            }
        }

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public bool isFocused { get; private set; }

        public void ActivateInputField()
        {
            if (!isActiveAndEnabled || !interactable) return;
            EventSystem.current?.SetSelectedGameObject(gameObject);
            // Focus comes at once here. Unity's field only becomes focused at its next LateUpdate.
            isFocused = true;
        }

        public void OnPointerClick(PointerEventData eventData) => ActivateInputField();

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(_text);
        }

        // Enter or Escape ends the typing, as the real field does.
        private void Update()
        {
            if (isFocused && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Escape)))
                DeactivateInputField();
        }
    }

    public partial class Dropdown : Selectable
    {
        public partial class OptionData
        {
            public OptionData(string text) => this.text = text;
            public string text { get; set; }
        }

        public partial class DropdownEvent : UnityEvent<int> { }

        private int _value;

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public Text captionText { get; set; }

        public int value
        {
            get => _value;
            set
            {
                value = options.Count == 0 ? 0 : Mathf.Clamp(value, 0, options.Count - 1);
                if (_value == value) return;
                _value = value;
                RefreshShownValue();
                onValueChanged.Invoke(value);
            }
        }

        public void SetValueWithoutNotify(int input)
        {
            _value = options.Count == 0 ? 0 : Mathf.Clamp(input, 0, options.Count - 1);
            RefreshShownValue();
        }

        /// <summary>
        /// Leaves value and caption as they were. Unity's ClearOptions also resets value to 0 and
        /// refreshes the caption.
        /// </summary>
        public void ClearOptions() => options.Clear();

        public void AddOptions(List<string> texts)
        {
            foreach (var t in texts) options.Add(new OptionData(t));
        }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = _value < options.Count ? options[_value].text : string.Empty;
        }

        /// <summary>Opens the list: a child named "Dropdown List", as the real one makes.</summary>
        public void Show()
        {
            if (transform.Find("Dropdown List") == null) new GameObject("Dropdown List").transform.SetParent(transform, false);
        }

        public void Hide()
        {
            var list = transform.Find("Dropdown List");
            // Removed at once, where Unity fades the list out and destroys it shortly after.
            if (list != null) Object.DestroyImmediate(list.gameObject);
        }
    }

    public partial class Slider : Selectable
    {
        public partial class SliderEvent : UnityEvent<float> { }

        private float _value;

        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public RectTransform fillRect { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float value
        {
            get => _value;
            set
            {
                value = Mathf.Clamp(wholeNumbers ? Mathf.Round(value) : value, minValue, maxValue);
                if (_value == value) return;
                _value = value;
                // Nothing is moved: fillRect keeps its layout, while Unity's slider resizes the
                // fill to match the value.
                onValueChanged.Invoke(value);
            }
        }

        public void SetValueWithoutNotify(float input) =>
            _value = Mathf.Clamp(wholeNumbers ? Mathf.Round(input) : input, minValue, maxValue);
    }
}
