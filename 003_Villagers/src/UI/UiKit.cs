/*
 * Builds Unity uGUI elements in code, styled with sprites and TextMeshPro fonts already loaded in
 * the game. Place and Fill wrap Rect to create child RectTransforms. Image and Text add the visual
 * components to them. SectionTitle, Bar, Slot and Button combine these into finished widgets.
 * Sprites and fonts are looked up by name among loaded assets and cached in static fields, so the
 * first lookups should happen after the game's assets are loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Villagers.UI
{
    /// <summary>
    /// Helpers for building the panel UI from code using Valheim's own assets, so it
    /// matches the look of the rest of the game: the carved "Norse" font for titles and
    /// Averia Serif for paragraphs, and the framed-parchment sprites (sunken, button,
    /// panel_separator...) found among the game's Sprite assets.
    ///
    /// Layout convention: anchor the element to its parent's top-left corner
    /// and position it in pixels, with positive y going down.
    /// </summary>
    internal static class UiKit
    {
        /// <summary>
        /// Gold is used for section titles and Parchment for button labels.
        /// </summary>
        internal static readonly Color Gold = new Color(1f, 0.78f, 0.36f, 1f);
        internal static readonly Color Parchment = new Color(0.93f, 0.88f, 0.78f, 1f);
        internal static readonly Color Muted = new Color(0.72f, 0.67f, 0.58f, 1f);
        internal static readonly Color Ember = new Color(1f, 0.55f, 0.25f, 1f);

        /// <summary>
        /// Maps sprite name to sprite and is filled once, on the first Sprite call. When names
        /// repeat, the first sprite found wins. The cache is never rebuilt, so sprites loaded later
        /// are not seen.
        /// </summary>
        static Dictionary<string, Sprite> s_sprites;

        static TMP_FontAsset s_titleFont;
        static TMP_FontAsset s_textFont;

        /// <summary>
        /// Only a non-null font is cached, so if no match exists yet, the next access searches
        /// again.
        /// </summary>
        internal static TMP_FontAsset TitleFont => s_titleFont != null ? s_titleFont : s_titleFont = FindFont("Norse");
        internal static TMP_FontAsset TextFont => s_textFont != null ? s_textFont : s_textFont = FindFont("Averia", "AveriaSerif", "Averia Serif");

        internal static Sprite Sprite(params string[] names)
        {
            if (s_sprites == null)
            {
                s_sprites = new Dictionary<string, Sprite>();
                foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
                {
                    if (sprite != null && !s_sprites.ContainsKey(sprite.name))
                        s_sprites[sprite.name] = sprite;
                }
            }
            // Names are tried in the order given, and the first one cached is returned. Null means
            // none exists, which callers handle: Image keeps its default type, and Button falls
            // back to a plain colour.
            foreach (var name in names)
            {
                if (s_sprites.TryGetValue(name, out var sprite))
                    return sprite;
            }
            return null;
        }

        /// <summary>
        /// For each part in turn, takes the first font whose name contains it (ignoring case) and
        /// does not contain "bold". If no part matches, returns any loaded font, or null when none
        /// are loaded.
        /// </summary>
        static TMP_FontAsset FindFont(params string[] parts)
        {
            var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            foreach (var part in parts)
            {
                var font = fonts.FirstOrDefault(f =>
                    f.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0
                    && f.name.IndexOf("bold", StringComparison.OrdinalIgnoreCase) < 0);
                if (font != null)
                    return font;
            }
            return fonts.FirstOrDefault();
        }

        internal static RectTransform Rect(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the new object's local layout values instead of preserving its
            // world position under the new parent.
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            return rect;
        }

        /// <summary>
        /// A box with its top-left corner at (x, y) pixels from the parent's top-left
        /// corner and the given width/height.
        /// </summary>
        internal static RectTransform Place(Transform parent, string name, float x, float y, float width, float height)
        {
            var rect = Rect(parent, name, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, Vector2.zero);
            rect.pivot = new Vector2(0f, 1f);
            // Unity's y axis points up, so y is negated. With y = 40, the top edge sits 40 px
            // below the parent's top.
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        /// <summary>A box that fills its parent, with an optional inset.</summary>
        internal static RectTransform Fill(Transform parent, string name, float inset = 0f)
        {
            // With inset 3, offsetMin is (3, 3) and offsetMax is (-3, -3), leaving a 3 px margin
            // on every side.
            return Rect(parent, name, Vector2.zero, Vector2.one, new Vector2(inset, inset), new Vector2(-inset, -inset));
        }

        internal static Image Image(RectTransform rect, Sprite sprite, Color color, bool tiled = false)
        {
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            // A sprite with a non-zero border is nine-sliced so its frame corners keep their size
            // when stretched. Tiled takes precedence over this. A null sprite leaves the default
            // image type.
            if (sprite != null)
                image.type = tiled ? UnityEngine.UI.Image.Type.Tiled : (sprite.border != Vector4.zero ? UnityEngine.UI.Image.Type.Sliced : UnityEngine.UI.Image.Type.Simple);
            return image;
        }

        internal static TextMeshProUGUI Text(RectTransform rect, string text, float size, Color color, bool title = false, TextAlignmentOptions alignment = TextAlignmentOptions.Left)
        {
            var field = rect.gameObject.AddComponent<TextMeshProUGUI>();
            var font = title ? TitleFont : TextFont;
            // If no font asset was found, TextMeshPro's default font stays in place.
            if (font != null) field.font = font;
            field.text = text;
            field.fontSize = size;
            field.color = color;
            field.alignment = alignment;
            field.richText = true;
            field.enableWordWrapping = true;
            field.overflowMode = TextOverflowModes.Ellipsis;
            // Text does not catch pointer events, so a label never blocks clicks meant for the
            // button or element under it.
            field.raycastTarget = false;
            return field;
        }

        /// <summary>Carved gold section title with a thin divider under it.</summary>
        internal static void SectionTitle(Transform parent, string text, float x, float y, float width)
        {
            // Object names come from the text, so two titles with the same text get identical
            // names. The separator starts 34 px below y, right under the 34 px title, and extends
            // 6 px past it on each side.
            Text(Place(parent, text + "_title", x, y, width, 34f), text.ToUpperInvariant(), 26f, Gold, title: true,
                alignment: TextAlignmentOptions.Left);
            Image(Place(parent, text + "_separator", x - 6f, y + 34f, width + 12f, 10f),
                Sprite("panel_separator", "BraidLineHorisontalMedium"), new Color(1f, 1f, 1f, 0.9f));
        }

        /// <summary>
        /// An inset bar with a filling part; the filling part's fillAmount is how much of
        /// it is filled. The current value is drawn in its middle.
        /// </summary>
        internal static Image Bar(Transform parent, string name, float x, float y, float width, float height, Color fillColor,
            out TextMeshProUGUI value)
        {
            var bar = Place(parent, name, x, y, width, height);
            Image(bar, Sprite("sunken", "item_background", "panel_interior_bkg_128"), new Color(0.15f, 0.12f, 0.1f, 0.95f));

            var fill = Fill(bar, "fill", 3f);
            var filling = Image(fill, Sprite("bar_gradient", "bar_gradient_16", "gradient"), fillColor);
            // Callers drive the bar through fillAmount on this Image. Filling from the left, an
            // amount of 0.25 shows the left quarter.
            filling.type = UnityEngine.UI.Image.Type.Filled;
            filling.fillMethod = UnityEngine.UI.Image.FillMethod.Horizontal;
            filling.fillOrigin = 0;
            // A faint highlight along the upper part of the bar.
            Image(Rect(fill, "shine", new Vector2(0f, 0.55f), Vector2.one, Vector2.zero, Vector2.zero),
                null, new Color(1f, 1f, 1f, 0.08f));

            // The value text is returned through the out parameter so callers can update the
            // number. No wrapping keeps it on one line.
            value = Text(Fill(bar, "value", 2f), "", 17f, Color.white, alignment: TextAlignmentOptions.Center);
            value.enableWordWrapping = false;
            return filling;
        }

        /// <summary>An inset placeholder for an icon; returns the Image to put the icon on.</summary>
        internal static Image Slot(Transform parent, string name, float x, float y, float size)
        {
            var slot = Place(parent, name, x, y, size, size);
            var frame = Sprite("sunken", "panel_interior_bkg_128");
            // When no frame sprite exists, a darker, more opaque colour is used so the slot still
            // shows as inset.
            var background = Image(slot, frame, frame != null ? new Color(0.3f, 0.24f, 0.18f) : new Color(0.1f, 0.08f, 0.06f, 0.92f));
            var outline = slot.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.85f, 0.62f, 0.28f, 0.9f);
            // The offset of 1.5 right and 1.5 down draws the outline toward the lower right.
            outline.effectDistance = new Vector2(1.5f, -1.5f);
            background.raycastTarget = false;
            // The icon is inset by 12% of the slot size. For example, size 64 gives a 7.68 px
            // margin.
            var icon = Image(Fill(slot, "icon", size * 0.12f), null, Color.white);
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            return icon;
        }

        /// <summary>A carved wooden button with a label; returns the Button.</summary>
        internal static Button Button(Transform parent, string name, float x, float y, float width, float height,
            string label, UnityAction onClick, out TextMeshProUGUI text)
        {
            var rect = Place(parent, name, x, y, width, height);
            var image = Image(rect, Sprite("button", "button_small"), Color.white);
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            var highlight = Sprite("button_highlight", "button_small_highlight");
            var pressed = Sprite("button_pressed", "button_small_pressed");
            var disabled = Sprite("button_disabled", "button_small_disabled");
            // Sprite swapping is enabled only when all three state sprites exist. Otherwise the
            // Button keeps its default transition. If even the base sprite is missing, a plain
            // brown fill stands in.
            if (highlight != null && pressed != null && disabled != null)
            {
                button.transition = Selectable.Transition.SpriteSwap;
                button.spriteState = new SpriteState
                {
                    highlightedSprite = highlight,
                    pressedSprite = pressed,
                    disabledSprite = disabled,
                    selectedSprite = highlight
                };
            }
            else if (image.sprite == null)
            {
                image.color = new Color(0.35f, 0.25f, 0.15f);
            }
            // The action runs on every click, added alongside any listeners registered later.
            button.onClick.AddListener(onClick);

            // The label is inset 6 px from the button's edges and centred. No wrapping keeps long
            // labels on one line, trimmed with an ellipsis.
            text = Text(Fill(rect, "label", 6f), label, 17f, Parchment, alignment: TextAlignmentOptions.Center);
            text.enableWordWrapping = false;
            return button;
        }
    }
}
