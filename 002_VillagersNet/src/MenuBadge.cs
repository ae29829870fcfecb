/*
 * Adds a title and version text under the main menu's logo when the client config allows it and a
 * screen is present. Bind must run before OnMenu, or OnMenu does nothing. OnMenu attaches one
 * Placer to the startup object. Every half second the Placer builds the text once, then shows or
 * hides it along with the main menu. For the first 20 seconds it also searches for the logo and
 * places the text beside it, or at a fixed point if no logo is found. It then lifts the text above
 * the menu buttons whenever the two would overlap.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace Villagers.Net
{
    /// <summary>
    /// The "ValheimNet" title under the Valheim logo on the main menu, drawn as text by one
    /// MonoBehaviour attached to FejdStartup.
    /// </summary>
    public static class MenuBadge
    {
        public static ConfigEntry<bool> CfgOn;
        /// <summary>
        /// Until this runs, CfgOn stays null and OnMenu returns without adding anything.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            CfgOn = c.Bind("Menu", "ShowBadge", true,
                "Client: show the ValheimNet title under the Valheim logo on the main menu.");
        }
        /// <summary>
        /// Batch mode or a null graphics device means nothing is drawn, so the badge is skipped.
        /// </summary>
        public static bool Headless => Application.isBatchMode
                                    || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        public static void OnMenu(FejdStartup fs)
        {
            try
            {
                // The `!fs` style checks use Unity's object truth test, which also treats
                // destroyed objects as absent.
                if (Headless || CfgOn == null || !CfgOn.Value || !fs || !fs.m_mainMenu) return;
                // Idempotent: if this instance already carries the badge, don't wire a second copy.
                if (fs.GetComponent<Placer>()) return;
                // Init must follow AddComponent: until _fs is set, Placer.Update returns at once.
                fs.gameObject.AddComponent<Placer>().Init(fs);
            }
            catch (Exception e) { Debug.LogWarning("[ValheimNet] menu badge: " + e.Message); }
        }

        /// <summary>
        /// Searches every loaded TMP font asset, including inactive ones, and prefers a name
        /// containing "norsebold" over one containing "norse". It returns null when neither
        /// matches, and Text then leaves the component's default font.
        /// </summary>
        static TMP_FontAsset NorseFont()
        {
            var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            return all.FirstOrDefault(f => f && f.name.IndexOf("norsebold", StringComparison.OrdinalIgnoreCase) >= 0)
                 ?? all.FirstOrDefault(f => f && f.name.IndexOf("norse", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>The logo graphic: among active logo-like images in the upper half of the screen,
        /// the one with the lowest bottom edge.</summary>
        static RectTransform FindLogo(Transform root)
        {
            RectTransform best = null; float lowestBottom = float.MaxValue;
            foreach (var g in root.GetComponentsInChildren<Graphic>(true))
            {
                if (!(g is Image || g is RawImage)) continue;
                // A RawImage has no sprite, so its sprite part is empty. The signature joins the
                // object, sprite and parent names, so a match in any one of them qualifies.
                var img = g as Image; string sn = img && img.sprite ? img.sprite.name : "";
                string sig = g.name + "|" + sn + "|" + (g.transform.parent ? g.transform.parent.name : "");
                if (sig.IndexOf("logo", StringComparison.OrdinalIgnoreCase) < 0
                    && sig.IndexOf("deepnorth", StringComparison.OrdinalIgnoreCase) < 0
                    && sig.IndexOf("deep_north", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (!g.gameObject.activeInHierarchy) continue;
                // Screen-space overlay canvases need a null camera for the world-to-screen
                // conversion; other render modes use the canvas's world camera.
                var cv = g.canvas; var cam = cv && cv.renderMode != RenderMode.ScreenSpaceOverlay ? cv.worldCamera : null;
                var corners = new Vector3[4]; g.rectTransform.GetWorldCorners(corners);
                // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 0
                // gives the bottom edge and index 1 the top.
                float btm = RectTransformUtility.WorldToScreenPoint(cam, corners[0]).y;
                float top = RectTransformUtility.WorldToScreenPoint(cam, corners[1]).y;
                // On a 1080-pixel-high screen the cutoff is 486, so a graphic whose vertical
                // centre sits at 400 is skipped.
                if ((btm + top) * 0.5f < Screen.height * 0.45f) continue;   // bottom-half chrome, not a title graphic
                // Strict less-than means that on equal bottoms the first graphic found is kept.
                if (btm < lowestBottom) { lowestBottom = btm; best = g.rectTransform; }
            }
            return best;
        }

        sealed class Placer : MonoBehaviour
        {
            /// <summary>
            /// _until ends the search-and-place window, _next throttles Update to twice a second,
            /// the two flags make one-time logs, and _how holds the last logged placement mode.
            /// </summary>
            FejdStartup _fs; GameObject _go; RectTransform _logo;
            float _until, _next; bool _logged, _rectLogged;
            string _how = "";
            public void Init(FejdStartup fs) { _fs = fs; _until = Time.realtimeSinceStartup + 20f; }

            void Update()
            {
                // Real time since startup keeps advancing even when game time is scaled or paused.
                if (!_fs || Time.realtimeSinceStartup < _next) return;
                _next = Time.realtimeSinceStartup + 0.5f;
                // Build is retried on each tick until the menu's transform is a RectTransform.
                if (!_go) Build();
                if (!_go) return;
                bool show = _fs.m_mainMenu && _fs.m_mainMenu.activeInHierarchy;
                if (_go.activeSelf != show) _go.SetActive(show);
                // After the window closes, the badge keeps its last position and only its
                // visibility is updated.
                if (Time.realtimeSinceStartup < _until)
                {
                    // Searching from the root covers every canvas under it. A failed search is
                    // retried on each tick until the window ends.
                    if (!_logo) _logo = FindLogo(_fs.m_mainMenu.transform.root);
                    if (show) Place();
                }
            }

            void Build()
            {
                var canvasRT = _fs.m_mainMenu.transform as RectTransform;
                if (!canvasRT) return;
                _go = new GameObject("ValheimNetBadge", typeof(RectTransform));
                var rt = (RectTransform)_go.transform;
                rt.SetParent(canvasRT, false);
                // With centre anchors, anchoredPosition is measured from the parent's rect centre,
                // which is why Place subtracts parent.rect.center.
                rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(560, 96);
                // The 40-degree tilt is also why BadgeHalfExtent measures the rotated screen
                // bounds rather than sizeDelta.
                rt.localEulerAngles = new Vector3(0f, 0f, 40f);
                var font = NorseFont();
                // The children hang from the badge's top centre. The title's box is 56 × 1.3 =
                // 72.8 units tall, and the version line starts 70 units below the top.
                Text(rt, "Title", "ValheimNet", 56, font, new Color(1f, 0.78f, 0.42f), glow: true).GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 0);
                Text(rt, "Version", "v0.6.3", 20, font, new Color(1f, 0.92f, 0.8f, 0.8f), false).GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -70);
                // Without this, the texts would catch pointer events meant for menu elements under
                // them.
                foreach (var g in _go.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
                Place();   // so the first visible frame is already in place
                if (!_logged) { _logged = true; Debug.Log("[ValheimNet] menu badge created (font " + (font ? font.name : "default") + ")"); }
            }

            static Rect ScreenRect(RectTransform r)
            {
                var cv = r.GetComponentInParent<Canvas>();
                var cam = cv && cv.renderMode != RenderMode.ScreenSpaceOverlay ? cv.worldCamera : null;
                var c = new Vector3[4]; r.GetWorldCorners(c);
                // Corners 0 and 2 are diagonally opposite; taking the min and max keeps the width
                // and height positive whatever the rotation.
                Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, c[0]), b = RectTransformUtility.WorldToScreenPoint(cam, c[2]);
                return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
            }

            /// <summary>Positions the badge relative to the logo when its screen rect looks sane, otherwise at a
            /// fixed screen point, then lifts it above the menu buttons if it would overlap them.</summary>
            void Place()
            {
                var rt = (RectTransform)_go.transform;
                var parent = (RectTransform)rt.parent;
                // Fallback point: at 1920×1080 it is (960 + 129.6, 680.4), to the right of centre
                // and above the middle.
                Vector2 screenPos = new Vector2(Screen.width * 0.5f + Screen.height * 0.12f, Screen.height * 0.63f);
                string how = "screen";
                if (_logo)
                {
                    Rect l = ScreenRect(_logo);
                    // use the logo only if its rect looks sane
                    if (l.height > 1f && l.height < Screen.height * 0.9f && l.width < Screen.width * 0.95f)
                    {
                        // For a logo rect with xMin 600, width 700, yMin 600 and height 300, this
                        // gives (1146, 756).
                        screenPos = new Vector2(l.xMin + l.width * 0.78f, l.yMin + l.height * 0.52f);
                        how = "logo";
                    }
                    if (!_rectLogged)
                    {
                        _rectLogged = true;
                        Debug.Log("[ValheimNet] menu logo '" + _logo.name + "' screen rect " + l
                                  + " on " + Screen.width + "x" + Screen.height);
                    }
                }
                // Keep the badge's lower edge above the menu buttons' top plus a margin
                if (_fs.m_menuList)
                {
                    float menuTop = ScreenRect((RectTransform)_fs.m_menuList.transform).yMax;
                    // The 8-pixel margin is added to the badge's rotated half-height.
                    float halfExt = BadgeHalfExtent(rt) + 8f;
                    // If y is 600, halfExt is 68 and menuTop is 560, then 532 < 560, so y becomes
                    // 628 and the mode reads "+lifted".
                    if (screenPos.y - halfExt < menuTop) { screenPos.y = menuTop + halfExt; how += "+lifted"; }
                }
                var cv = parent.GetComponentInParent<Canvas>();
                var cam = cv && cv.renderMode != RenderMode.ScreenSpaceOverlay ? cv.worldCamera : null;
                // If the conversion fails, the badge keeps its previous anchoredPosition.
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screenPos, cam, out Vector2 local))
                    rt.anchoredPosition = local - parent.rect.center;   // screen coords map through the canvas scaler
                // Logs only when the placement mode changes, not on every half-second tick.
                if (how != _how) { _how = how; Debug.Log("[ValheimNet] menu badge placed (" + how + ") at " + screenPos + (_logo ? " near '" + _logo.name + "'" : "")); }
            }

            /// <summary>Half the screen height of the rotated badge's bounding rect.</summary>
            static float BadgeHalfExtent(RectTransform rt) => ScreenRect(rt).height * 0.5f;

            /// <summary>
            /// Creates a top-anchored, non-wrapping TMP child. When glow is set and a material
            /// exists, it gets its own copy of the font material, so other texts using the shared
            /// font material are unaffected.
            /// </summary>
            static TextMeshProUGUI Text(RectTransform parent, string name, string s, float size, TMP_FontAsset font, Color col, bool glow)
            {
                var go = new GameObject(name, typeof(RectTransform));
                var rt = (RectTransform)go.transform;
                rt.SetParent(parent, false);
                rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.sizeDelta = new Vector2(560, size * 1.3f);
                var t = go.AddComponent<TextMeshProUGUI>();
                if (font) t.font = font;
                t.text = s;
                t.fontSize = size;
                t.alignment = TextAlignmentOptions.Center;
                t.color = col;
                t.textWrappingMode = TextWrappingModes.NoWrap;
                if (glow && t.fontSharedMaterial)
                {
                    var m = new Material(t.fontSharedMaterial); m.name = "ValheimNetGlow";
                    m.EnableKeyword("UNDERLAY_ON");   // soft halo, keeps the gold dark and readable
                    // Each property is checked first because the font's shader may not define it.
                    if (m.HasProperty(ShaderUtilities.ID_UnderlayColor)) m.SetColor(ShaderUtilities.ID_UnderlayColor, new Color(1f, 0.45f, 0.1f, 0.85f));
                    if (m.HasProperty(ShaderUtilities.ID_UnderlaySoftness)) m.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.6f);
                    if (m.HasProperty(ShaderUtilities.ID_UnderlayDilate)) m.SetFloat(ShaderUtilities.ID_UnderlayDilate, 0.5f);
                    // The outline width is set only when the outline colour property exists.
                    if (m.HasProperty(ShaderUtilities.ID_OutlineColor))
                    {
                        m.SetColor(ShaderUtilities.ID_OutlineColor, new Color(0.35f, 0.12f, 0.02f, 1f));
                        m.SetFloat(ShaderUtilities.ID_OutlineWidth, 0.12f);
                    }
                    t.fontSharedMaterial = m;
                }
                return t;
            }
        }
    }
}
