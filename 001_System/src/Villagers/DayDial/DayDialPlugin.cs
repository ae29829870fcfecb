/*
 * A BepInEx plugin that paints a round day/night dial on the HUD through Unity's immediate-mode
 * GUI, placed under the small minimap or in a fixed top-right spot. Awake binds the settings. On
 * each repaint, OnGUI checks ShouldShow, rebuilds all textures through BuildTextures when the
 * power-of-two texture size changes, and re-bakes the scene through BakeScene only when the day
 * fraction enters a new 1/256 step. It then draws scene, twinkling stars and ring in that order.
 * BuildTextures allocates the shared _px buffer and resets _sceneStep, so every bake lands in the
 * current scene texture; SunAngle keeps sun, moon and stars in agreement.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Villagers.DayDial
{
    [BepInPlugin("milano.villagers.daydial", "Villagers.DayDial", "0.1.0")]
    public class DayDialPlugin : BaseUnityPlugin
    {
        private ConfigEntry<bool> _enabled, _followMinimap;
        private ConfigEntry<float> _size, _offX, _offY;
        private Texture2D _scene, _ring, _star;
        /// <summary>
        /// _sceneStep starts at -1, which no real step (0..255) equals, so the first repaint always
        /// bakes.
        /// </summary>
        private int _texSize, _sceneStep = -1;
        /// <summary>
        /// Parallel per-star arrays indexed together; the star count is the length of _starPos.
        /// </summary>
        private readonly Vector2[] _starPos = new Vector2[22];
        private readonly float[] _starPhase = new float[22], _starSpeed = new float[22], _starSize = new float[22];

        // ------------------------------------------------------------------ util

        // migrate the config filename from the original GUID
        static DayDialPlugin()
        {
            // The copy runs only when the new file is absent, so existing settings are never
            // overwritten; any IO error is swallowed so loading continues.
            try
            {
                string dir = BepInEx.Paths.ConfigPath;
                string oldPath = System.IO.Path.Combine(dir, "olduser.villagers.daydial.cfg");
                string newPath = System.IO.Path.Combine(dir, "milano.villagers.daydial.cfg");
                if (System.IO.File.Exists(oldPath) && !System.IO.File.Exists(newPath))
                    System.IO.File.Copy(oldPath, newPath);
            }
            catch (Exception) { }
        }

        private void Awake()
        {
            _enabled = Config.Bind("DayDial", "Enabled", true, "Show the day/night dial");
            _size = Config.Bind("DayDial", "Size", 90f, "Dial diameter in pixels at 1080p (scales with screen height)");
            _followMinimap = Config.Bind("DayDial", "FollowMinimap", true,
                "Place the dial right under the small minimap (falls back to the top-right corner if it can't be found)");
            _offX = Config.Bind("DayDial", "OffsetX", 0f, "Extra horizontal offset in pixels (+ = left)");
            _offY = Config.Bind("DayDial", "OffsetY", 8f, "Extra vertical offset in pixels below the minimap (+ = down)");
            Logger.LogInfo("Villagers.DayDial loaded");
        }

        /// <summary>
        /// Hides the dial when disabled, with no local player or environment manager, when the
        /// minimap is not the visible small map, or when a menu, inventory, console, text input or
        /// store is open, or the HUD is hidden by the user.
        /// </summary>
        private bool ShouldShow()
        {
            if (!_enabled.Value || !Player.m_localPlayer || !EnvMan.instance) return false;
            // only while the STANDARD small minimap is actually up — dial follows it
            Minimap mm = Minimap.instance;
            if (!mm || mm.m_mode != Minimap.MapMode.Small || !mm.m_smallRoot || !mm.m_smallRoot.activeInHierarchy) return false;
            if (Menu.IsVisible() || Hud.IsUserHidden() || (InventoryGui.instance && InventoryGui.IsVisible())
                || Console.IsVisible() || TextInput.IsVisible() || StoreGui.IsVisible())
                return false;
            return true;
        }

        private Rect _lastMapRect;
        private float _mapT;
        /// <summary>
        /// Recomputes the minimap rectangle at most once per second of unscaled time and otherwise
        /// returns the cached one; it is valid only if wider than one pixel. After an exception the
        /// cache is zeroed, so calls return false until the next refresh.
        /// </summary>
        private bool MapRect(out Rect r)
        {
            r = _lastMapRect;
            if (Time.unscaledTime < _mapT) return r.width > 1f;
            _mapT = Time.unscaledTime + 1f;
            try
            {
                RectTransform rt = Minimap.instance.m_smallRoot.GetComponent<RectTransform>();
                if (!rt) return false;
                Canvas c = rt.GetComponentInParent<Canvas>();
                // Overlay canvases need a null camera for WorldToScreenPoint; other render modes
                // use the canvas's world camera.
                Camera cam = (c && c.renderMode != RenderMode.ScreenSpaceOverlay) ? c.worldCamera : null;
                Vector3[] corners = new Vector3[4];
                rt.GetWorldCorners(corners);   // bl, tl, tr, br
                Vector2 bl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
                Vector2 tr = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
                // Screen y grows upward but GUI y grows downward, so the top is flipped: with
                // Screen.height 1080, tr.y 1000 and bl.y 800 the rect starts at y 80 with height
                // 200.
                r = new Rect(bl.x, Screen.height - tr.y, tr.x - bl.x, tr.y - bl.y);
                _lastMapRect = r;
                return r.width > 1f;
            }
            catch { _lastMapRect = default; return false; }
        }

        /// <summary>
        /// Clamped smoothstep: x at or below a gives 0, at or above b gives 1; for a=0, b=1,
        /// x=0.25, t=0.25 and the result is 0.15625.
        /// </summary>
        private static float Smooth(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Steps is both the bake granularity per day and the largest texture size.
        /// </summary>
        private const int Steps = 256;
        /// <summary>
        /// HorizonY and ArcR are fractions of the dial size, measured from the bottom as in texture
        /// space.
        /// </summary>
        private const float HorizonY = 0.4f;
        private const float ArcR = 0.4f;

        // sun's arc angle as a pure function of the day fraction (shared by scene, ring and stars)
        private static float SunAngle(float frac) { return (frac - 0.25f) * Mathf.PI * 2f; }
        /// <summary>
        /// Stars are fully visible once sin(SunAngle) is at or below -0.22 and gone at 0.04 and
        /// above; at midnight (frac 0) the angle is -π/2, sin is -1 and alpha is 1.
        /// </summary>
        private static float StarAlpha(float frac)
        {
            return 1f - Smooth(-0.22f, 0.04f, Mathf.Sin(SunAngle(frac)));
        }

        // ---------------------------------------------------------------- draw

        private void OnGUI()
        {
            // OnGUI also runs for layout and input events; drawing only on Repaint avoids drawing
            // several times per frame.
            if (Event.current.type != EventType.Repaint || !ShouldShow()) return;

            float scale = Screen.height / 1080f;
            // The size setting is clamped to 30..400 at 1080p, then scaled: 90 on a
            // 1440-pixel-high screen gives 120.
            float sz = Mathf.Clamp(_size.Value, 30f, 400f) * scale;
            // texture resolution: next power of two above the dial size
            int n = Mathf.Clamp(Mathf.NextPowerOfTwo(Mathf.CeilToInt(sz)), 64, Steps);
            // For sz 120, CeilToInt gives 120, NextPowerOfTwo gives 128 and the clamp keeps 128,
            // so textures rebuild only when sz crosses a power of two.
            if (!_ring || n != _texSize) BuildTextures(n);

            // one step per day fraction, not per frame — the horizon arc barely moves frame to frame
            float frac = Mathf.Repeat(EnvMan.instance.GetDayFraction(), 1f);
            // The modulo keeps step in 0..255; frac 0.5 gives step 128.
            int step = Mathf.FloorToInt(frac * Steps) % Steps;
            // Baking at the step's centre, e.g. (128+0.5)/256 ≈ 0.502, renders the middle of the
            // 1/256-day interval.
            if (step != _sceneStep) { _sceneStep = step; BakeScene((step + 0.5f) / Steps); }

            Rect r;
            // Following the minimap aligns the dial's right edge with the map's right edge minus
            // OffsetX and its top with the map's bottom plus OffsetY; otherwise it sits 20 pixels
            // plus OffsetX from the right and 280 plus OffsetY down, all scaled.
            if (_followMinimap.Value && MapRect(out Rect map))
                r = new Rect(map.xMax - sz - _offX.Value * scale, map.yMax + _offY.Value * scale, sz, sz);
            else
                r = new Rect(Screen.width - sz - (20f + _offX.Value) * scale, (280f + _offY.Value) * scale, sz, sz);
            GUI.DrawTexture(r, _scene);

            // twinkling star sprites fading in at night
            float starA = StarAlpha(frac);
            if (starA > 0.01f)
            {
                // ang equals the moon's angle, so cos(ang) = -cos(angle) reproduces BakeScene's
                // moon x; y is flipped to top-down. At midnight c = (0.5, 0.2), top centre.
                float ang = SunAngle(frac) + Mathf.PI;   // the moon sits opposite the sun
                Vector2 c = new Vector2(0.5f - Mathf.Cos(ang) * ArcR, 1f - (HorizonY + Mathf.Sin(ang) * ArcR));
                Color prev = GUI.color;
                float now = Time.unscaledTime;
                for (int i = 0; i < _starPos.Length; i++)
                {
                    Vector2 p = _starPos[i];
                    // Distances are in dial units, so stars within 14% of the dial size from the
                    // moon are skipped.
                    if ((p - c).magnitude < 0.14f) continue;   // the moon's light hides them nearby
                    // tw swings between 0.45 and 1 at each star's own speed and phase.
                    float tw = 0.45f + 0.55f * (0.5f + 0.5f * Mathf.Sin(now * _starSpeed[i] + _starPhase[i]));
                    float s = sz * _starSize[i];
                    GUI.color = new Color(1f, 1f, 1f, starA * tw);
                    // Star positions are dial fractions scaled by sz, and the sprite is centred on
                    // that point.
                    GUI.DrawTexture(new Rect(r.x + p.x * sz - s / 2f, r.y + p.y * sz - s / 2f, s, s), _star);
                }
                // Restoring GUI.color keeps the ring and later GUI drawing untinted.
                GUI.color = prev;
            }

            // gold rim + blackout last, so the edges stay crisp on top of the scene and stars
            GUI.DrawTexture(r, _ring);
        }

        /// <summary>
        /// Also called by BuildTextures to free old textures; HideAndDontSave textures are not
        /// unloaded automatically, so they must be destroyed explicitly.
        /// </summary>
        private void OnDestroy()
        {
            if (_scene) UnityEngine.Object.Destroy(_scene);
            if (_ring) UnityEngine.Object.Destroy(_ring);
            if (_star) UnityEngine.Object.Destroy(_star);
        }

        // ---------------------------------------------------------- texturing

        private static Texture2D NewTex(int w, int h)
        {
            // Single mip level, so no mipmaps are generated.
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        // edge-aligned circle coverage with a one-pixel soft edge
        private static float Cover(float dist, float edge)
        {
            // The coverage ramps over one pixel centred on the edge: with edge 10, dist 9.5 gives
            // 1, 10 gives 0.5 and 10.5 gives 0.
            return Mathf.Clamp01(edge - dist + 0.5f);
        }

        // rings + star + star field — cheap, at resolution-change granularity
        private void BuildTextures(int n)
        {
            OnDestroy();
            // Resetting _sceneStep forces the next repaint to bake into the fresh, still empty
            // scene texture.
            _texSize = n; _sceneStep = -1;
            _scene = NewTex(n, n);
            // _px is sized here and reused by every BakeScene call at this size.
            _px = new Color[n * n];
            // R is one pixel short of the half-size so the soft edge fits inside the texture;
            // n=128 gives R=63.
            float R = n / 2f - 1f;
            float cx = n / 2f, cy = n / 2f;

            // ring frame: thin gold band just inside the rim, near-black between ring and scene
            _ring = NewTex(n, n);
            Color[] rp = new Color[n * n];
            Color gold = new Color(0.85f, 0.70f, 0.35f), dark = new Color(0.08f, 0.06f, 0.04f);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // outer minus inner leaves an opaque annulus from R inward by max(2, 3.5% of
                    // n), 4.48 pixels at n=128, and the centre stays transparent so the scene
                    // shows through.
                    float outer = Cover(dist, R);
                    float inner = Cover(dist, R - Mathf.Max(2f, n * 0.035f));
                    // The gold band lies between 1.2% and 2.4% of n inside the rim; elsewhere the
                    // ring colour stays dark.
                    float band = Cover(dist, R - n * 0.012f) - Cover(dist, R - n * 0.024f);
                    Color c = Color.Lerp(dark, gold, Mathf.Clamp01(band));
                    c.a = Mathf.Clamp01(outer - inner) * 0.95f;
                    rp[y * n + x] = c;
                }
            // Apply with makeNoLongerReadable true frees the CPU copy, since the ring is never
            // rewritten until the next rebuild.
            _ring.SetPixels(rp); _ring.Apply(false, true);

            // soft 4-point star used by the night-time star field
            int sn = 16;
            _star = NewTex(sn, sn);
            Color[] sp = new Color[sn * sn];
            for (int y = 0; y < sn; y++)
                for (int x = 0; x < sn; x++)
                {
                    // fx and fy run from -1 to 1 across the sprite.
                    float fx = (x + 0.5f - sn / 2f) / (sn / 2f), fy = (y + 0.5f - sn / 2f) / (sn / 2f);
                    float rr = Mathf.Sqrt(fx * fx + fy * fy);
                    float a = Mathf.Clamp01(1f - rr / 0.35f);
                    // A squared falloff core of radius 0.35 plus two half-strength axis spikes,
                    // 0.08 wide, that fade towards the sprite edges.
                    a = a * a + (Mathf.Clamp01(1f - Mathf.Abs(fx) / 0.08f) * Mathf.Clamp01(1f - Mathf.Abs(fy)) * 0.5f)
                              + (Mathf.Clamp01(1f - Mathf.Abs(fy) / 0.08f) * Mathf.Clamp01(1f - Mathf.Abs(fx)) * 0.5f);
                    sp[y * sn + x] = new Color(1f, 0.97f, 0.88f, Mathf.Clamp01(a));
                }
            _star.SetPixels(sp); _star.Apply(false, true);

            // stars in the upper half, reject-sampled to stay near the dial's centre
            var rnd = new System.Random(4242);
            // The constant seed gives the same star layout on every rebuild, so a resize does not
            // reshuffle the sky.
            for (int i = 0; i < _starPos.Length; i++)
            {
                Vector2 p;
                int tries = 0;
                // y is limited to the upper half in top-down dial units; after 50 rejected tries
                // the last sample is kept even if it lies outside radius 0.4.
                do { p = new Vector2((float)rnd.NextDouble(), (float)rnd.NextDouble() * 0.5f); tries++; }
                while (tries < 50 && (p - new Vector2(0.5f, 0.5f)).magnitude > 0.4f);
                _starPos[i] = p;
                // Phase covers 0..2π, speed 1.2..3.5 radians per second, size 3.5%..7% of the
                // dial.
                _starPhase[i] = (float)rnd.NextDouble() * 6.283f;
                _starSpeed[i] = 1.2f + (float)rnd.NextDouble() * 2.3f;
                _starSize[i] = 0.035f + (float)rnd.NextDouble() * 0.035f;
            }
        }

        // ------------------------------------------------------------- scene

        private static Color Lerp3(Color night, Color day, Color warm, float dayness, float warmth)
        {
            return Color.Lerp(Color.Lerp(night, day, dayness), warm, warmth);
        }

        // fixed multi-octave sine terrain
        private static float Hill(float u, float a, float b, float c)
        {
            // Amplitudes total 1.9b, so the height stays within a ± 1.9b; for the near range at
            // n=128 that is -7.68 ± 7.30 pixels around the horizon.
            return a + b * Mathf.Sin(u * 7.1f + c) + b * 0.6f * Mathf.Sin(u * 13.7f + c * 2.3f)
                     + b * 0.3f * Mathf.Sin(u * 29.3f + c * 0.7f);
        }

        // (re)paint the whole sky scene for one day fraction: round sky, sun+halo, moon,
        // far and near mountain masses
        private Color[] _px;

        /// <summary>
        /// Needs BuildTextures first for _texSize, _px and _scene; it fills every pixel of _px,
        /// then uploads it.
        /// </summary>
        private void BakeScene(float frac)
        {
            int n = _texSize;
            float R = n / 2f - 1f, cx = n / 2f, cy = n / 2f;
            float angle = SunAngle(frac);
            float sin = Mathf.Sin(angle);
            // smooth dayness through dawn/dusk, plus a warm glow that just follows the sun's height
            float dayness = Smooth(-0.12f, 0.30f, sin);
            // warmth is a bell curve peaking at 1 when the sun is on the horizon and about 0.37 at
            // sin ±0.2.
            float warmth = Mathf.Exp(-(sin / 0.2f) * (sin / 0.2f));

            // sun arcs over the HORIZON: it breaks the rim left, rides up over the top, sets at the right
            float horizonY = HorizonY * n;
            // In bottom-up texture space; at frac 0.25 the angle is 0, so the sun sits on the
            // horizon at the left, and at frac 0.5 at the top of its arc.
            Vector2 sun = new Vector2(cx - Mathf.Cos(angle) * ArcR * n, horizonY + sin * ArcR * n);
            Vector2 moon = new Vector2(cx + Mathf.Cos(angle) * ArcR * n, horizonY - sin * ArcR * n);  // sun + π, same arc
            // Disc radius is 7.5% of n, 9.6 pixels at n=128.
            float celR = n * 0.075f;

            // palette: night -> day, pulled towards a warm tone at dawn/dusk
            Color skyTop = Lerp3(new Color(0.02f, 0.03f, 0.10f), new Color(0.16f, 0.42f, 0.86f), new Color(0.28f, 0.22f, 0.45f), dayness, warmth * 0.45f);
            Color skyBot = Lerp3(new Color(0.07f, 0.09f, 0.20f), new Color(0.62f, 0.82f, 0.98f), new Color(1.00f, 0.55f, 0.25f), dayness, warmth * 0.85f);
            Color far = Lerp3(new Color(0.22f, 0.24f, 0.28f), new Color(0.36f, 0.62f, 0.32f), new Color(0.45f, 0.3f, 0.25f), dayness, warmth * 0.5f);
            Color near = Lerp3(new Color(0.13f, 0.14f, 0.17f), new Color(0.20f, 0.48f, 0.16f), new Color(0.30f, 0.20f, 0.14f), dayness, warmth * 0.5f);
            Color sunC = Color.Lerp(new Color(1.0f, 0.55f, 0.2f), new Color(1.0f, 0.93f, 0.55f), Smooth(0.0f, 0.4f, sin));
            Color moonC = new Color(0.9f, 0.91f, 0.85f);

            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f;
                    float dx = px - cx, dy = py - cy;
                    float cover = Cover(Mathf.Sqrt(dx * dx + dy * dy), R);   // silhouette + edge alpha
                    // Pixels outside the circle are cleared and skip the scene work.
                    if (cover <= 0f) { _px[y * n + x] = Color.clear; continue; }

                    // Pixels below the horizon clamp to t=0 and get the bottom sky colour.
                    float t = Mathf.Clamp01((py - horizonY) / (n - horizonY));  // 0 at the horizon, 1 at the top edge

                    // sky: vertical gradient + a soft horizon glow that follows the sun
                    Color c = Color.Lerp(skyBot, skyTop, Mathf.Pow(t, 0.8f));
                    // along is a horizontal bell around the sun's x; glow also fades with height
                    // above the horizon.
                    float along = Mathf.Exp(-Mathf.Pow((px - sun.x) / (n * 0.35f), 2));
                    float glow = warmth * along * Mathf.Exp(-t * 2.5f);
                    c = Color.Lerp(c, new Color(1.0f, 0.62f, 0.30f), glow * 0.6f);

                    // sun: gradient disc + halo (with the horizon clip)
                    float dsun = (new Vector2(px, py) - sun).magnitude;
                    // Sun and moon are drawn only while their centre is above two radii below the
                    // horizon; the hills painted afterwards cover what lies below.
                    if (sun.y > horizonY - celR * 2f)
                    {
                        // The halo reaches 3.2 disc radii at up to 35% strength, then the disc
                        // itself is blended on top.
                        c = Color.Lerp(c, sunC, Mathf.Clamp01(1.0f - dsun / (celR * 3.2f)) * 0.35f);
                        c = Color.Lerp(c, sunC, Cover(dsun, celR));
                    }
                    // moon: flat disc + a crescent bite on the upper-right
                    float dmoon = (new Vector2(px, py) - moon).magnitude;
                    if (moon.y > horizonY - celR * 2f)
                    {
                        // The moon's halo weakens as dayness rises, vanishing in full day.
                        c = Color.Lerp(c, moonC, Mathf.Clamp01(1.0f - dmoon / (celR * 2.6f)) * 0.15f * (1f - dayness));
                        float dbite = (new Vector2(px, py) - (moon + new Vector2(celR * 0.55f, celR * 0.25f))).magnitude;
                        c = Color.Lerp(c, moonC, Cover(dmoon, celR * 0.95f) * (1f - Cover(dbite, celR * 0.85f)));
                    }

                    // two silhouette ranges
                    float u = px / n;
                    float yFar = horizonY + Hill(u, 0.02f * n, 0.035f * n, 1.3f);
                    float yNear = horizonY + Hill(u, -0.06f * n, 0.030f * n, 4.1f);
                    // A pixel below a ridge is covered, with a one-pixel soft edge; the near range
                    // is blended last so it hides the far one.
                    float aFar = Mathf.Clamp01(yFar - py + 0.5f);
                    float aNear = Mathf.Clamp01(yNear - py + 0.5f);
                    c = Color.Lerp(c, far, aFar);
                    // The near colour is scaled by 0.85 to 1 as py rises towards the ridge, so the
                    // ground is darker towards the bottom of the dial.
                    c = Color.Lerp(c, near * (0.85f + 0.15f * Mathf.Clamp01(py / Mathf.Max(1f, yNear))), aNear);

                    // Alpha comes only from the circle coverage, which gives the dial its soft
                    // round edge.
                    c.a = cover;
                    _px[y * n + x] = c;
                }
            _scene.SetPixels(_px);
            // The scene stays readable because SetPixels rewrites it at every new step.
            _scene.Apply(false, false);
        }
    }
}
