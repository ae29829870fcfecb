// Stand-in for UnityEngine.UI and TMPro: widgets keep their values and events; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction a) => _calls.Add(a);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke() { foreach (var a in _calls.ToArray()) a(); }
    }
    public class UnityEvent<T>
    {
        private readonly List<UnityAction<T>> _calls = new List<UnityAction<T>>();
        public void AddListener(UnityAction<T> a) => _calls.Add(a);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke(T v) { foreach (var a in _calls.ToArray()) a(v); }
    }
    public delegate void UnityAction();
    public delegate void UnityAction<T>(T arg);
}

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white, disabledColor = Color.white, colorMultiplier = 1f, fadeDuration = 0.1f };
    }

    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
        public bool raycastTarget { get; set; } = true;
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        // The height the text needs: its line count (wrapping at the rect width) times the line height.
        public float preferredHeight
        {
            get
            {
                float w = rectTransform != null && rectTransform.sizeDelta.x > 0f ? rectTransform.sizeDelta.x : 400f;
                int perLine = Mathf.Max(1, (int)(w / (fontSize * 0.5f)));
                int lines = 0;
                foreach (var l in (text ?? "").Split('\n')) lines += 1 + l.Length / perLine;
                return lines * fontSize * 1.15f;
            }
        }
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public class OnChangeEvent : UnityEvent<string> { }
        private string _text = "";
        public ContentType contentType { get; set; }
        public Text textComponent { get; set; }
        public int characterLimit { get; set; }
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public string text
        {
            get => _text;
            set
            {
                string v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (v == _text) return;
                _text = v;
                if (textComponent != null) textComponent.text = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content { get; set; }
        public bool horizontal { get; set; }
        public bool vertical { get; set; } = true;
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minHeight { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float minWidth { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    public class HorizontalOrVerticalLayoutGroup : MonoBehaviour
    {
        public float spacing { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Center = 514, Left = 513, Right = 516, Top = 258, Bottom = 1026 }

    public class TMP_FontAsset : Object { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TextMeshPro : Component
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public Color color { get; set; } = Color.white;
        public TextAlignmentOptions alignment { get; set; }
        public Color outlineColor { get; set; } = Color.black;
        public float outlineWidth { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public bool enabled { get; set; } = true;
    }

    public enum TextWrappingModes { NoWrap, Normal }

    // Shader property ids of the text materials.
    public static class ShaderUtilities
    {
        public static readonly int ID_UnderlayColor = "_UnderlayColor".GetHashCode();
        public static readonly int ID_UnderlaySoftness = "_UnderlaySoftness".GetHashCode();
        public static readonly int ID_UnderlayDilate = "_UnderlayDilate".GetHashCode();
        public static readonly int ID_OutlineColor = "_OutlineColor".GetHashCode();
        public static readonly int ID_OutlineWidth = "_OutlineWidth".GetHashCode();
    }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public Material fontSharedMaterial { get; set; }
    }
}
