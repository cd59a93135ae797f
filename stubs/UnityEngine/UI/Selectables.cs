// Stand-in for the Unity engine (not the engine): UI controls (Selectable, Button, Toggle, InputField, Slider, Scrollbar, ScrollRect) with their values and events.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
        public Color disabledColor;
        public float fadeDuration;

        /// <summary>
        /// Unity's ColorBlock also has a colorMultiplier, which defaults to 1; this stub has no
        /// such field, so no default multiplier is set.
        /// </summary>
        public static ColorBlock defaultColorBlock
        {
            get
            {
                return new ColorBlock
                {
                    normalColor = new Color32(255, 255, 255, 255),
                    highlightedColor = new Color32(245, 245, 245, 255),
                    pressedColor = new Color32(200, 200, 200, 255),
                    selectedColor = new Color32(245, 245, 245, 255),
                    disabledColor = new Color32(200, 200, 200, 128),
                    fadeDuration = 0.1f,
                };
            }
        }
    }

    /// <summary>Base of the controls: the interactable flag (also closed by a parent CanvasGroup
    /// that is not interactable) and the transition settings, held as set.</summary>
    public partial class Selectable : UIBehaviour, IPointerDownHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }

        private bool isInteractable = true;

        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic { get; set; }

        public Image image
        {
            get { return targetGraphic as Image; }
            set { targetGraphic = value; }
        }

        public bool interactable
        {
            get { return isInteractable; }
            set
            {
                if (isInteractable == value) return;
                isInteractable = value;
                if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
            }
        }

        /// <summary>The flag, and no CanvasGroup above (up to one that ignores its parents) closing it.</summary>
        public virtual bool IsInteractable()
        {
            return isInteractable && CanvasGroup.Allows(transform, false);
        }

        public virtual void Select()
        {
            if (EventSystem.current == null) return;
            EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
        }

        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    /// <summary>A button: a left click on an active, interactable button invokes onClick.</summary>
    public partial class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        private void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }

        /// <summary>
        /// Unity's Button also handles Submit events from the event system and presses itself on
        /// them. This stub implements only the pointer click, so Submit never invokes onClick.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }
    }

    /// <summary>A toggle: isOn fires onValueChanged when it changes; a click flips it.</summary>
    public partial class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        private bool on;

        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public Graphic graphic { get; set; }

        public bool isOn
        {
            get { return on; }
            set { Set(value, true); }
        }

        public void SetIsOnWithoutNotify(bool value) { Set(value, false); }

        /// <summary>
        /// In Unity, a change of value also fades graphic in or out and is passed to the toggle's
        /// ToggleGroup. Here only the flag and the callback change, and graphic is never touched.
        /// </summary>
        private void Set(bool value, bool sendCallback)
        {
            if (on == value) return;
            on = value;
            if (sendCallback) onValueChanged.Invoke(on);
        }

        private void InternalToggle()
        {
            if (!IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            InternalToggle();
        }
    }

    /// <summary>A text field. Setting text applies the line type, the content type's character
    /// check and the limit, then fires onValueChanged (as typing would); the label shows it
    /// (masked for a password). A click focuses it; Enter or leaving it ends the edit (onEndEdit).</summary>
    public partial class InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }

        [Serializable]
        public class EndEditEvent : UnityEvent<string> { }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        private const char AsteriskChar = '*';

        private string value = string.Empty;
        private bool focused;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public EndEditEvent onEndEdit { get; set; } = new EndEditEvent();
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public bool isFocused { get { return focused; } }

        internal bool IsPassword { get { return contentType == ContentType.Password || contentType == ContentType.Pin; } }

        public string text
        {
            get { return value; }
            set { SetText(value); }
        }

        private void SetText(string input)
        {
            string v = input ?? string.Empty;
            if (lineType == LineType.SingleLine || contentType != ContentType.Standard && contentType != ContentType.Autocorrected && contentType != ContentType.Custom)
                v = v.Replace("\0", string.Empty).Replace("\n", string.Empty).Replace("\t", string.Empty);
            var kept = new System.Text.StringBuilder();
            foreach (char c in v)
            {
                char ok = Validate(kept, c);
                if (ok != '\0') kept.Append(ok);
            }
            v = kept.ToString();
            if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
            if (value == v) return;
            value = v;
            if (textComponent != null) textComponent.text = IsPassword ? new string(AsteriskChar, value.Length) : value;
            if (placeholder != null) placeholder.enabled = value.Length == 0;
            onValueChanged.Invoke(value);
        }

        /// <summary>The character the content type lets through at the end of text, or '\0'.</summary>
        private char Validate(System.Text.StringBuilder text, char ch)
        {
            int pos = text.Length;
            char prev = pos > 0 ? text[pos - 1] : '\0';
            switch (contentType)
            {
                case ContentType.IntegerNumber:
                case ContentType.Pin:
                    if (ch >= '0' && ch <= '9') return ch;
                    return ch == '-' && pos == 0 && contentType == ContentType.IntegerNumber ? ch : '\0';
                case ContentType.DecimalNumber:
                    if (ch >= '0' && ch <= '9') return ch;
                    if (ch == '-' && pos == 0) return ch;
                    return (ch == '.' || ch == ',') && text.ToString().IndexOfAny(new[] { '.', ',' }) < 0 ? ch : '\0';
                case ContentType.Alphanumeric:
                    return (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') ? ch : '\0';
                case ContentType.Name:
                    if (char.IsLetter(ch)) return pos == 0 || prev == ' ' ? char.ToUpperInvariant(ch) : char.ToLowerInvariant(ch);
                    return (ch == ' ' || ch == '\'') && pos > 0 && prev != ' ' && prev != '\'' ? ch : '\0';
                case ContentType.EmailAddress:
                    if (ch < 0x80 && char.IsLetterOrDigit(ch)) return ch;
                    if (ch == '@') return text.ToString().IndexOf('@') < 0 ? ch : '\0';
                    if ("!#$%&'*+-/=?^_`{|}~".IndexOf(ch) >= 0) return ch;
                    return ch == '.' && pos > 0 && prev != '.' ? ch : '\0';
            }
            return ch;
        }

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            // Unity defers focus to the field's next update and refuses when the text component or
            // its font is missing. This stub sets isFocused at once and checks only active and
            // interactable.
            focused = true;
        }

        public void DeactivateInputField()
        {
            if (!focused) return;
            focused = false;
            onEndEdit.Invoke(value);
        }

        /// <summary>
        /// Empty in this stub, unlike Unity, which moves the caret to the end of the text and
        /// extends the selection when shift is true.
        /// </summary>
        public void MoveTextEnd(bool shift) { }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        /// <summary>What typing the whole text and leaving the field does: onValueChanged as the
        /// text changes, then onEndEdit with the final text. False when the field takes no input.</summary>
        internal bool TypeText(string input)
        {
            if (!IsActive() || !IsInteractable()) return false;
            focused = true;
            text = input;
            focused = false;
            onEndEdit.Invoke(value);
            return true;
        }

        /// <summary>Enter in the focused single-line (or submit-on-Enter) field ends its edit, as the
        /// field's key handling does; run before each frame's scripts.</summary>
        internal static void ProcessKeys()
        {
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            InputField field = selected != null ? selected.GetComponent<InputField>() : null;
            if (field == null || !field.focused || field.lineType == LineType.MultiLineNewline) return;
            InputSystem.Keyboard k = InputSystem.Keyboard.current;
            // Unity's field also handles Escape, restoring the text from before the edit by
            // default. Here only Enter ends an edit, and the typed text is always kept.
            if (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame) field.DeactivateInputField();
        }
    }

    /// <summary>A slider: value clamped to min/max (rounded when wholeNumbers), onValueChanged on change.</summary>
    public partial class Slider : Selectable
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }

        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        private float current;
        private float min;
        private float max = 1f;
        private bool whole;

        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float minValue
        {
            get { return min; }
            set { min = value; Set(current); }
        }

        public float maxValue
        {
            get { return max; }
            set { max = value; Set(current); }
        }

        public bool wholeNumbers
        {
            get { return whole; }
            set { whole = value; Set(current); }
        }

        public virtual float value
        {
            get { return whole ? Mathf.Round(current) : current; }
            set { Set(value); }
        }

        private void Set(float input)
        {
            float v = Mathf.Clamp(input, min, max);
            if (whole) v = Mathf.Round(v);
            if (current == v) return;
            // Unity's Slider also moves fillRect and handleRect to show the new value. This stub
            // leaves both untouched.
            current = v;
            onValueChanged.Invoke(v);
        }
    }

    /// <summary>A scrollbar: value 0..1, size 0..1; its ScrollRect follows its value.</summary>
    public partial class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }

        [Serializable]
        public class ScrollEvent : UnityEvent<float> { }

        private float current;
        private float barSize = 0.2f;

        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

        public float size
        {
            get { return barSize; }
            set { barSize = Mathf.Clamp01(value); }
        }

        public float value
        {
            get { return current; }
            set { Set(value, true); }
        }

        internal void Set(float input, bool sendCallback)
        {
            float v = Mathf.Clamp01(input);
            if (current == v) return;
            // As with the Slider, Unity would also move handleRect here; this stub only stores the
            // value.
            current = v;
            if (sendCallback) onValueChanged.Invoke(v);
        }
    }

    /// <summary>A scroll view: the vertical normalized position (or its scrollbar) moves the content
    /// inside the viewport (1 shows the top, 0 the bottom). Dragging, inertia and elasticity are
    /// held settings.</summary>
    public partial class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1, AutoHideAndExpandViewport = 2 }

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        private Scrollbar vBar;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        public Scrollbar verticalScrollbar
        {
            get { return vBar; }
            set
            {
                if (vBar != null) vBar.onValueChanged.RemoveListener(SetVerticalFromBar);
                vBar = value;
                if (vBar != null) vBar.onValueChanged.AddListener(SetVerticalFromBar);
            }
        }

        private void SetVerticalFromBar(float v) { SetVertical(v, false); }

        private RectTransform ViewRect
        {
            get { return viewport != null ? viewport : transform as RectTransform; }
        }

        /// <summary>The content's and the viewport's bottom and height, in the viewport's space.</summary>
        private bool Spans(out float contentMin, out float contentSize, out float viewMin, out float viewSize)
        {
            contentMin = contentSize = viewMin = viewSize = 0f;
            RectTransform view = ViewRect;
            if (content == null || view == null) return false;
            Rect c = content.rect;
            Vector3 origin = view.InverseTransformPoint(content.TransformPoint(Vector3.zero));
            Vector3 unit = view.InverseTransformPoint(content.TransformPoint(Vector3.up)) - origin;
            float scale = unit.magnitude > 0f ? unit.magnitude : 1f;
            contentMin = origin.y + c.yMin * scale;
            contentSize = c.height * scale;
            viewMin = view.rect.yMin;
            viewSize = view.rect.height;
            return true;
        }

        public float verticalNormalizedPosition
        {
            get
            {
                if (!Spans(out float cMin, out float cSize, out float vMin, out float vSize)) return 0f;
                if (cSize <= vSize) return vMin > cMin ? 1f : 0f;
                return (vMin - cMin) / (cSize - vSize);
            }
            set { SetVertical(value, true); }
        }

        private void SetVertical(float value, bool updateBar)
        {
            if (!Spans(out float cMin, out float cSize, out float vMin, out float vSize)) return;
            float delta = vMin - value * (cSize - vSize) - cMin;
            if (Mathf.Abs(delta) < 0.001f) return;
            MoveContent(new Vector2(0f, delta));
            // Unity brings the scrollbar up to date in its late update, and also sets the bar's
            // size to the visible fraction of the content. Here only the value is pushed, without
            // a callback so the bar's listener does not move the content again, and size keeps
            // whatever was set.
            if (updateBar && vBar != null) vBar.Set(value, false);
        }

        private void MoveContent(Vector2 viewDelta)
        {
            Vector2 shift = viewDelta;
            if (content.parent != null)
            {
                Transform parent = content.parent;
                RectTransform view = ViewRect;
                shift = (Vector2)(parent.InverseTransformPoint(view.TransformPoint(viewDelta)) - parent.InverseTransformPoint(view.TransformPoint(Vector3.zero)));
            }
            content.anchoredPosition += shift;
            // Unity raises onValueChanged from its late update, once per frame in which the
            // content moved, and passes both axes. Here it fires at once on each move, and x is
            // always 0.
            onValueChanged.Invoke(new Vector2(0f, verticalNormalizedPosition));
        }
    }
}
