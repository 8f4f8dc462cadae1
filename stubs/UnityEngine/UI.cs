// Stand-in for Unity's uGUI and event system (UnityEngine.UI, UnityEngine.EventSystems,
// UnityEngine.Events): the components the plugin builds, with working events.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T>(T value);
    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }
    public class UnityEvent<T>
    {
        readonly List<UnityAction<T>> calls = new List<UnityAction<T>>();
        public void AddListener(UnityAction<T> call) => calls.Add(call);
        public void Invoke(T value) { foreach (var c in calls.ToArray()) c(value); }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        public bool used { get; private set; }
        public void Use() => used = true;
    }
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button { get; set; }
    }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }
    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public float lineSpacing { get; set; } = 1f;
        public FontStyle fontStyle { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; }
        public int resizeTextMaxSize { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }
    public class Image : Graphic { public Sprite sprite { get; set; } }
    /// <summary>
    /// Selectable is empty in this stub; Unity's Selectable carries interactable state, transitions
    /// and navigation.
    /// </summary>
    public class Selectable : MonoBehaviour { }
    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
        /// <summary>A player's click on the button.</summary>
        public void Press() => onClick.Invoke();
    }
    /// <summary>
    /// Focus changes at once here: ActivateInputField sets isFocused in the same call, whereas
    /// Unity's InputField only takes focus on its next LateUpdate and does nothing without a text
    /// component and font.
    /// </summary>
    public class InputField : Selectable
    {
        public class OnChangeEvent : Events.UnityEvent<string> { }
        string value = "";
        public string text { get => value; set { value = value ?? ""; if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit); if (value == this.value) return; this.value = value; if (textComponent != null) textComponent.text = value; onValueChanged.Invoke(value); } }
        public bool isFocused { get; private set; }
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        /// <summary>A player's click into the field gives it focus.</summary>
        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField(bool clearSelection = false) => isFocused = false;
    }
}
