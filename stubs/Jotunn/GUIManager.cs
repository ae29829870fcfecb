// Stand-in for Jotunn's GUIManager: builds plain UI objects (panels, texts, buttons, input fields, scroll views).
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        private static GameObject _front;
        private static int _blocks;

        public Color ValheimOrange = new Color(1f, 0.631f, 0.235f, 1f);
        public Color ValheimBeige = new Color(0.902f, 0.871f, 0.804f, 1f);
        public Color ValheimYellow = new Color(1f, 0.82f, 0.2f, 1f);
        public ColorBlock ValheimScrollbarHandleColorBlock = ColorBlock.defaultColorBlock;
        public Font AveriaSerif = new Font("AveriaSerif");
        public Font AveriaSerifBold = new Font("AveriaSerifBold");

        /// <summary>The canvas in front of the game's HUD; made with the game's GUI.</summary>
        public static GameObject CustomGUIFront
        {
            get
            {
                if (IsHeadless()) return null;
                if (!_front) { _front = new GameObject("CustomGUIFront"); _front.AddComponent<RectTransform>(); _front.AddComponent<Canvas>(); }
                return _front;
            }
        }

        public static bool IsHeadless() => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
        public static void BlockInput(bool block) { _blocks = Mathf.Max(0, _blocks + (block ? 1 : -1)); }

        private static GameObject Make(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name);
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax; rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            return go;
        }

        /// <summary>
        /// Here the panel is a bare RectTransform and draggable is ignored; Jotunn also gives it
        /// the game's wood image and, if draggable, a drag handler.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f, bool draggable = true)
        {
            var go = Make("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            return go;
        }

        /// <summary>
        /// outline, outlineColor and addContentSizeFitter are ignored here; Jotunn adds an Outline
        /// and a ContentSizeFitter when they are set.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = Make("Text", parent, anchorMin, anchorMax, position, width, height);
            var t = go.AddComponent<Text>();
            t.text = text; t.font = font; t.fontSize = fontSize; t.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 160f, float height = 30f)
        {
            var go = Make("Button", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Button>();
            CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, ValheimOrange, true, Color.black, width, height, false);
            return go;
        }

        /// <summary>
        /// placeholderText is ignored here; Jotunn shows it in a placeholder text.
        /// </summary>
        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = "", int fontSize = 16, float width = 160f, float height = 30f)
        {
            var go = Make("InputField", parent, anchorMin, anchorMax, position, width, height);
            var text = CreateText("", go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerif, fontSize, ValheimBeige, false, Color.black, width, height, false);
            var f = go.AddComponent<InputField>();
            f.contentType = contentType;
            f.textComponent = text.GetComponent<Text>();
            return go;
        }

        /// <summary>
        /// The scrollbar arguments are ignored here; Jotunn builds scrollbars from them.
        /// </summary>
        public GameObject CreateScrollView(Transform parent, bool showHorizontalScrollbar, bool showVerticalScrollbar, float handleSize, float handleDistanceToBorder, ColorBlock handleColors, Color slidingAreaBackgroundColor, float width, float height)
        {
            var go = Make("ScrollView", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height);
            var view = Make("Viewport", go.transform, Vector2.zero, Vector2.one, Vector2.zero, width, height);
            var content = Make("Content", view.transform, new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.zero, width, 0f);
            content.AddComponent<VerticalLayoutGroup>();
            var sr = go.AddComponent<ScrollRect>();
            sr.content = (RectTransform)content.transform;
            sr.horizontal = showHorizontalScrollbar; sr.vertical = showVerticalScrollbar;
            return go;
        }
    }
}
