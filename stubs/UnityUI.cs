// Stand-in for Unity's UI modules (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events,
// RectTransform, Canvas, IMGUI Event) and TextMeshPro: plain components that keep their state and
// raise their events when the host clicks or types; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> listeners = new List<Action>();
        public void AddListener(Action listener) => listeners.Add(listener);
        public void RemoveListener(Action listener) => listeners.Remove(listener);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (var l in listeners.ToList()) l(); }
    }
    public class UnityEvent<T>
    {
        private readonly List<Action<T>> listeners = new List<Action<T>>();
        public void AddListener(Action<T> listener) => listeners.Add(listener);
        public void RemoveListener(Action<T> listener) => listeners.Remove(listener);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke(T value) { foreach (var l in listeners.ToList()) l(value); }
    }
}

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        /// <summary>
        /// In Unity, anchoredPosition is measured from the anchor reference point. This stub reads
        /// and writes localPosition directly, ignoring the anchors.
        /// </summary>
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        public Vector2 offsetMin
        {
            get => anchoredPosition - V2Scale(sizeDelta, pivot);
            set { var delta = value - offsetMin; sizeDelta -= delta; anchoredPosition += V2Scale(delta, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + V2Scale(sizeDelta, Vector2.one - pivot);
            set { var delta = value - offsetMax; sizeDelta += delta; anchoredPosition += V2Scale(delta, pivot); }
        }
        /// <summary>
        /// In Unity, rect also grows by the anchor spread times the parent's size. This stub uses
        /// sizeDelta alone.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
        private static Vector2 V2Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        internal RectTransform CopyRect() => new RectTransform
        {
            anchorMin = anchorMin, anchorMax = anchorMax, pivot = pivot, sizeDelta = sizeDelta, name = name,
        };
    }


    public sealed class Canvas : Behaviour
    {
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.gameObject.GetComponent<Canvas>() is Canvas c) root = c;
                return root;
            }
        }
        public float scaleFactor { get; set; } = 1f;
    }

    public sealed class CanvasGroup : Component
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    /// <summary>IMGUI key event, as InputField receives it.</summary>
    public sealed class Event
    {
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        /// <summary>
        /// Unity's KeyboardEvent also reads modifier prefixes from the string. This stub parses a
        /// KeyCode name only, and any other string gives KeyCode.None.
        /// </summary>
        public static Event KeyboardEvent(string key) => new Event { keyCode = Enum.TryParse<KeyCode>(key, true, out var k) ? k : KeyCode.None };
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }

    public class BaseEventData
    {
        public bool used { get; private set; }
        public void Use() => used = true;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button { get; set; }
        public Vector2 scrollDelta { get; set; }
        public Vector2 position { get; set; }
    }

    public sealed class EventSystem : MonoBehaviour
    {
        private static EventSystem currentValue;
        public static EventSystem current
        {
            get
            {
                // Unity's EventSystem.current is null when no event system exists. This stub
                // creates one on first access.
                if (!currentValue) currentValue = new GameObject("EventSystem").AddComponent<EventSystem>();
                return currentValue;
            }
        }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected)
        {
            var before = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            // Unity sends deselect and select events to the handlers of both objects. This stub
            // only clears focus on an InputField that loses selection.
            if (before && before != selected && before.GetComponent<UI.InputField>() is UI.InputField field) field.Deselected();
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public abstract class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float fillAmount { get; set; } = 1f;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; }
        public int resizeTextMaxSize { get; set; }
        public TextAnchor alignment { get; set; }
    }

    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;
        public void Select() => EventSystem.current.SetSelectedGameObject(gameObject);
    }

    public class Button : Selectable
    {
        public sealed class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; private set; } = new ButtonClickedEvent();
        /// <summary>A pointer click: only an interactable, active button reacts.</summary>
        public void Click() { if (interactable && isActiveAndEnabled) onClick.Invoke(); }
        internal override void OnCloned(Dictionary<object, object> map) => onClick = new ButtonClickedEvent();
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public sealed class OnChangeEvent : UnityEvent<string> { }
        private string textValue = "";
        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }
        public int caretPosition { get; set; }
        public bool isFocused { get; private set; }
        public Graphic placeholder { get; set; }
        public Text textComponent { get; set; }
        public OnChangeEvent onValueChanged { get; private set; } = new OnChangeEvent();
        public OnChangeEvent onEndEdit { get; private set; } = new OnChangeEvent();
        public string text
        {
            get => textValue;
            set { if (SetTextWithoutNotify(value)) onValueChanged.Invoke(textValue); }
        }
        /// <summary>
        /// Unity also checks characters against contentType when setting text. This stub only
        /// applies characterLimit.
        /// </summary>
        public bool SetTextWithoutNotify(string value)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == textValue) return false;
            textValue = value;
            return true;
        }
        public void ActivateInputField()
        {
            EventSystem.current.SetSelectedGameObject(gameObject);
            isFocused = true;
        }
        /// <summary>
        /// Unity's DeactivateInputField also raises onEndEdit. This stub only clears the focus
        /// flag.
        /// </summary>
        public void DeactivateInputField() => isFocused = false;
        internal void Deselected() => isFocused = false;

        /// <summary>Typing: each key goes through KeyPressed, as the keyboard would send it.</summary>
        public void Type(string value)
        {
            foreach (var c in value) KeyPressed(new Event { character = c });
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected void KeyPressed(Event evt)
        {
            // Unity edits at the caret, honors contentType, and on Return ends editing and drops
            // focus. This stub edits only at the end, moves the caret to the end, and stays
            // focused after Return.
            if (evt.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); }
            else if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter) onEndEdit.Invoke(text);
            else if (evt.character != '\0' && evt.character != '\t') text += evt.character;
            caretPosition = text.Length;
        }
        /// <summary>A key event delivered to the focused field.</summary>
        public void SendKey(Event evt) { if (isFocused) KeyPressed(evt); }
        internal override void OnCloned(Dictionary<object, object> map)
        {
            onValueChanged = new OnChangeEvent();
            onEndEdit = new OnChangeEvent();
        }
    }

    public class Dropdown : Selectable
    {
        public sealed class OptionData
        {
            public string text;
            public OptionData(string text) { this.text = text; }
        }
        public sealed class DropdownEvent : UnityEvent<int> { }
        private int valueField;
        public List<OptionData> options { get; private set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; private set; } = new DropdownEvent();
        public int value
        {
            get => valueField;
            set
            {
                var v = Math.Max(0, Math.Min(value, options.Count - 1));
                if (v == valueField) return;
                valueField = v;
                onValueChanged.Invoke(v);
            }
        }
        public void ClearOptions() { options = new List<OptionData>(); valueField = 0; }
        public void AddOptions(List<string> values) => options.AddRange(values.Select(v => new OptionData(v)));
        internal override void OnCloned(Dictionary<object, object> map)
        {
            onValueChanged = new DropdownEvent();
            options = options.ToList();
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight, BottomLeft, Bottom, BottomRight }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 18;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public FontStyles fontStyle { get; set; }
    }
    public class TextMeshProUGUI : TMP_Text { }
}
