// Stand-in for TextMesh Pro: text fields keep their text and settings; nothing is drawn.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, Justified = 520, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, Midline = 4610, MidlineLeft = 4609, MidlineRight = 4612, CenterGeoAligned = 34 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        /// <summary>
        /// Only a bool is kept, so both PreserveWhitespace modes read back as Normal.
        /// </summary>
        public TextWrappingModes textWrappingMode { get => enableWordWrapping ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; set => enableWordWrapping = value != TextWrappingModes.NoWrap; }
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
        public Material fontSharedMaterial { get; set; }
        public void SetText(string t) => text = t;
    }

    public class TextMeshProUGUI : TMP_Text { }

    // Shader property ids of the text materials.
    public static class ShaderUtilities
    {
        public static readonly int ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
        public static readonly int ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
        public static readonly int ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
        public static readonly int ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
        public static readonly int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    /// <summary>
    /// Derives from Component rather than TMP_Text as in TextMesh Pro, so it shares none of
    /// TMP_Text's members or its enabled state.
    /// </summary>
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
}
