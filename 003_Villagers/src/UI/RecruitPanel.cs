/*
 * Shows a three-card hiring screen for a VillageHorn and keeps it in step with the horn while it
 * is open. One component instance registers itself as the static instance, and Open routes through
 * it to Show. Show builds the screen-space canvas on first use, and after that Update closes the
 * panel or calls Refresh every 0.3 unscaled seconds. Refresh rebuilds the cards only when the
 * packed candidate list changes, and on every call it updates the coins, the status line and the
 * hire buttons. Each shown candidate gets a live portrait: a stripped copy of the villager prefab
 * staged high above the player, with its own camera, light and render texture, swayed in
 * LateUpdate and torn down by ClearPortrait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Villagers.UI;

/// <summary>The three-card recruitment panel, opened at a village horn.</summary>
internal class RecruitPanel : MonoBehaviour
{
    // ── Layout, in panel pixels ────────────────────────────
    private const float Width = 1400f, Height = 850f;
    /// <summary>
    /// Vertical budget: the braid ends at 148, the cards span 158 to 744, the coin row starts at
    /// 766 and the hint ends at 830, all inside the 850-pixel panel.
    /// </summary>
    private const float CardWidth = 418f, CardHeight = 586f, CardGap = 28f, CardTop = 158f;
    /// <summary>
    /// World distance between the player and the horn; Update closes the panel once it is exceeded.
    /// </summary>
    private const float MaxDistance = 12f;
    /// <summary>
    /// Seconds between refreshes, counted in unscaled time so a changed time scale does not stall
    /// the panel.
    /// </summary>
    private const float RefreshInterval = 0.3f;
    /// <summary>
    /// Stage offsets in world units: card 2's candidate stands 500 above the player and 16 to the
    /// right of card 0's.
    /// </summary>
    private const float StageHeight = 500f;
    private const float StageSpacing = 8f;

    /// <summary>
    /// Holds the widgets that BuildCard creates once, plus the portrait objects that StartPortrait
    /// creates for each candidate and ClearPortrait frees.
    /// </summary>
    private sealed class Card
    {
        internal RectTransform Root;
        internal RawImage Portrait;
        internal TextMeshProUGUI Name, Kind, Traits, Price;
        internal Image PriceIcon;
        internal Button Hire;
        internal TextMeshProUGUI HireLabel;

        /// <summary>
        /// Null hides the card in Refresh and makes OnHire ignore its button.
        /// </summary>
        internal RecruitProfile Profile;
        internal GameObject Body;
        internal Camera Camera;
        internal Light Light;
        internal RenderTexture Texture;
        /// <summary>Where this candidate's portrait is staged, kept apart from the others.</summary>
        internal Vector3 Stage;
    }

    /// <summary>
    /// The card index is also the candidate index passed to TryHire.
    /// </summary>
    private readonly Card[] _cards = new Card[3];

    /// <summary>
    /// Set in Awake, and cleared in OnDestroy only when it still points at this instance.
    /// </summary>
    private static RecruitPanel s_instance;

    /// <summary>The frame on which the panel was last closed, kept for one more frame.</summary>
    private static int s_closedFrame = -10;

    /// <summary>
    /// Created lazily by Build, kept across scene loads and destroyed in OnDestroy.
    /// </summary>
    private GameObject _canvas;
    /// <summary>
    /// Non-null means the panel is open; Update, LateUpdate and BlocksInput all test it.
    /// </summary>
    private VillageHorn _horn;
    private int _openedFrame;
    /// <summary>
    /// OnHire sets this to zero after a refusal, so the next Update refreshes at once.
    /// </summary>
    private float _refreshTimer;
    /// <summary>What the cards currently show, so a change is rebuilt once rather than every frame.</summary>
    private string _shownKey;

    private TextMeshProUGUI _coins, _status;
    private Image _coinsIcon;

    /// <summary>True while the panel is on screen, to keep other mouse input from reaching the world.</summary>
    internal static bool BlocksInput =>
        s_instance?._horn != null ||
        UnityEngine.Time.frameCount - s_closedFrame <= 1;

    /// <summary>Opens the panel for a horn, or does nothing where it is unavailable.</summary>
    internal static void Open(VillageHorn horn)
    {
        // With no instance yet, opening only logs a warning.
        if (s_instance == null)
        {
            VillagersPlugin.Log.LogWarning("Recruit panel not available.");
            return;
        }
        s_instance.Show(horn);
    }

    private void Awake() => s_instance = this;

    private void OnDestroy()
    {
        // Close runs before the canvas goes, so portrait bodies, cameras and textures are freed
        // too.
        Close();
        if (_canvas != null) Destroy(_canvas);
        if (s_instance == this) s_instance = null;
    }

    private void Show(VillageHorn horn)
    {
        if (_canvas == null) Build();

        _horn = horn;
        _openedFrame = UnityEngine.Time.frameCount;
        // Close cleared the portraits but left each Profile, so resetting the key makes Refresh
        // rebuild every card even when the candidates are unchanged.
        _shownKey = null;

        _canvas.SetActive(true);
        // Fills the panel right away instead of waiting for the first timer tick.
        Refresh();
    }

    private void Close()
    {
        // Closing twice is a no-op, so a repeated call does not push s_closedFrame forward and
        // lengthen BlocksInput.
        if (_horn == null && (_canvas == null || !_canvas.activeSelf)) return;

        _horn = null;
        // BlocksInput stays true on this frame and the next, so the click or key that closed the
        // panel does not also reach the world.
        s_closedFrame = UnityEngine.Time.frameCount;
        if (_canvas != null) _canvas.SetActive(false);

        // Only the portraits are freed here; card texts and profiles stay until the next rebuild.
        foreach (Card card in _cards) ClearPortrait(card);
    }

    private void Update()
    {
        // The canvas can still be visible with no horn set, so it is hidden here.
        if (_horn == null)
        {
            if (_canvas != null && _canvas.activeSelf) Close();
            return;
        }

        Player player = Player.m_localPlayer;
        // Closes when the local player is gone, the horn reports invalid, or the player is more
        // than 12 units away.
        if (player == null || !_horn.IsValid ||
            Vector3.Distance(player.transform.position, _horn.transform.position) > MaxDistance)
        {
            Close();
            return;
        }

        // Letting go of the key the horn was opened with does not close it at once.
        if (Time.frameCount > _openedFrame + 1)
        {
            // Example: opened on frame 100, close keys are first checked on frame 102.
            if (Input.GetKeyDown(KeyCode.Escape) ||
                ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyButtonB"))
            {
                Close();
                return;
            }
        }

        _refreshTimer -= UnityEngine.Time.unscaledDeltaTime;
        if (_refreshTimer <= 0f)
        {
            // Reset to the full interval rather than added to, so one long frame triggers a single
            // refresh.
            _refreshTimer = RefreshInterval;
            Refresh();
        }
    }

    private void LateUpdate()
    {
        if (_horn == null) return;

        // Each candidate sways slowly about while turned toward its camera.
        for (int i = 0; i < _cards.Length; i++)
        {
            Card card = _cards[i];
            // Cards without a candidate, or whose portrait could not be started, have no body.
            if (card?.Body == null) continue;
            // Yaw swings ±22 degrees over about 10.5 seconds (2π / 0.6), with each card 1.7
            // radians out of phase; the base of 180 faces the camera, which sits on the negative z
            // side.
            float sway = UnityEngine.Mathf.Sin(Time.time * 0.6f + i * 1.7f) * 22f;
            card.Body.transform.rotation = Quaternion.Euler(0f, 180f + sway, 0f);
        }
    }

    private void Refresh()
    {
        VillageHorn horn = _horn;
        // There may be fewer than three candidates.
        List<RecruitProfile> candidates = horn.Candidates;

        // Any change in a candidate's packed data changes the key and rebuilds all three cards.
        string key = string.Join(";", candidates.Select(c => c.Pack()));
        if (key != _shownKey)
        {
            _shownKey = key;
            for (int i = 0; i < _cards.Length; i++)
                ShowCandidate(_cards[i], i < candidates.Count ? candidates[i] : null, i);
        }

        int coins = VillageHorn.CountCoins(Player.m_localPlayer);
        _coins.text = $"Your coins: <color=#FFC85C>{coins}</color>";
        _coinsIcon.sprite = VillageHorn.CoinIcon;
        // The icon is hidden when no coin sprite is available.
        _coinsIcon.enabled = _coinsIcon.sprite != null;

        // The first matching reason wins: pending hire, cooldown, no candidates, then MissingRoom;
        // null means hiring is allowed.
        string status =
            horn.Pending ? "Someone is already on the way" :
            horn.CooldownLeft() > 0f ? "The horn can call again in " + VillageHorn.FormatTime(horn.CooldownLeft()) :
            candidates.Count == 0 ? "Nobody answers now" :
            horn.MissingRoom();

        _status.text = status != null
            ? "<color=#FF9060>" + status + "</color>"
            : "Choose who joins the village: a little later they will be at the horn.";

        foreach (Card card in _cards)
        {
            RecruitProfile profile = card.Profile;
            card.Root.gameObject.SetActive(profile != null);
            if (profile == null) continue;

            bool afford = coins >= profile.Cost;
            // Example: with 40 coins and a cost of 50, the button is disabled, reads "Not enough
            // coins" and the price turns ember. While a status reason is shown, the label stays
            // "Hire" but the button is still disabled.
            card.Hire.interactable = status == null && afford;
            card.HireLabel.text = status != null ? "Hire" : afford ? "Hire" : "Not enough coins";
            card.Price.color = afford ? UiKit.Gold : UiKit.Ember;
        }
    }

    /// <summary>
    /// Shows one candidate, or clears the card when none is there.
    /// </summary>
    private void ShowCandidate(Card card, RecruitProfile profile, int index)
    {
        // Set before the early return, so a null profile also marks the card empty; the old
        // portrait is freed on every change.
        card.Profile = profile;
        ClearPortrait(card);

        if (profile == null) return;

        card.Name.text = profile.Name;

        List<Trait> traits = profile.TraitList;

        // Example: three traits with two good ones read "2 good · 1 bad". This count is shown only
        // when the profile has no aptitude.
        int good = traits.Count(t => t.Good);
        Aptitude aptitude = profile.TalentInfo;
        card.Kind.text = aptitude != null
            ? $"{(profile.Female ? "Woman" : "Man")}   ·   {aptitude.Rich(false)}"
            : $"{(profile.Female ? "Woman" : "Man")}   ·   <color=#8FE08F>{good} good</color>   ·   <color=#FF8070>{traits.Count - good} bad</color>";

        string talent = aptitude != null
            ? $"<color=#FFC85C>Talent:</color><size=85%><color=#B8AE9A> {aptitude.Description}</color></size>\n"
            : "";

        // Sorting on the bool descending lists good traits first; each trait takes a coloured name
        // line and a smaller description line.
        card.Traits.text = talent + string.Join("\n", traits.OrderByDescending(t => t.Good).Select(t =>
            "<color=" + (t.Good ? "#8FE08F" : "#FF8070") + ">" + (t.Good ? "+" : "-") + " " + t.Name + "</color>" +
            "\n<size=85%><color=#B8AE9A>   " + t.Description + "</color></size>"));

        card.Price.text = $"{profile.Cost}";
        card.PriceIcon.sprite = VillageHorn.CoinIcon;
        card.PriceIcon.enabled = card.PriceIcon.sprite != null;

        // Done last; it may skip the portrait without touching the texts.
        StartPortrait(card, profile, index);
    }

    /// <summary>Hires the candidate on a card, or shows why that was refused.</summary>
    private void OnHire(int index)
    {
        Card card = _cards[index];
        // Guards against a click arriving after the panel closed or the card emptied.
        if (_horn == null || card.Profile == null) return;

        string name = card.Profile.Name;
        // Null means the hire went through; otherwise the returned text is the reason for
        // refusing.
        string refuse = _horn.TryHire(index);

        if (refuse != null)
        {
            MessageHud hud = MessageHud.instance;
            if (hud != null) hud.ShowMessage(MessageHud.MessageType.Center, refuse, 0, null, false, true);
            // Forces a refresh on the next Update so the buttons and status reflect the refusal.
            _refreshTimer = 0f;
            return;
        }

        VillagersPlugin.Log.LogInfo($"Hiring {name} at the horn.");
        Close();
    }

    // ── Portraits ────────────────────────────────────────

    /// <summary>Draws a candidate to their card's image, turning slowly about.</summary>
    private void StartPortrait(Card card, RecruitProfile profile, int index)
    {
        Player player = Player.m_localPlayer;
        // Without the prefab or a local player, the card shows text only.
        if (VillagerFactory.Prefab == null || player == null) return;

        // A good way above the player, so the floor is well out of view, with each
        // candidate where their own card's camera sees them.
        card.Stage = player.transform.position + Vector3.up * StageHeight + Vector3.right * (index * StageSpacing);
        card.Body = MakeBody(profile, card.Stage);

        // A new 512×300 target with a 24-bit depth buffer is made for each candidate and released
        // in ClearPortrait.
        card.Texture = new RenderTexture(512, 300, 24) { name = "recruit_portrait_" + index };

        var camGo = new GameObject("RecruitPortraitCamera_" + index);
        card.Camera = camGo.AddComponent<Camera>();
        card.Camera.targetTexture = card.Texture;
        card.Camera.fieldOfView = 28f;
        card.Camera.nearClipPlane = 0.1f;
        // The narrow 28° view and 12-unit far plane frame a close head-and-shoulders shot.
        card.Camera.farClipPlane = 12f;
        // With a target texture set, the camera renders into the card's image and not onto the
        // screen; the low depth orders it before the main camera.
        card.Camera.depth = -50f;
        card.Camera.clearFlags = CameraClearFlags.SolidColor;
        card.Camera.backgroundColor = new Color(0.09f, 0.07f, 0.06f);

        // Borrow the main camera's culling mask, so the portrait draws the same layers.
        if (Camera.main != null)
            card.Camera.cullingMask = Camera.main.cullingMask;

        Vector3 head = card.Stage + Vector3.up * 1.32f;
        // Head height is 1.32 above the stage; the camera sits 2.5 behind it on negative z and
        // 0.12 higher, looking back at it.
        card.Camera.transform.position = head + Vector3.back * 2.5f + Vector3.up * 0.12f;
        card.Camera.transform.LookAt(head);

        var lightGo = new GameObject("RecruitPortraitLight_" + index);
        card.Light = lightGo.AddComponent<Light>();
        card.Light.type = LightType.Point;
        card.Light.range = 6f;
        card.Light.intensity = 2.2f;
        card.Light.color = new Color(1f, 0.82f, 0.6f);
        // A warm point light sits above, to the left and on the camera side of the head, within
        // its 6-unit range.
        lightGo.transform.position = head + Vector3.back * 1.6f + Vector3.up * 0.9f + Vector3.left * 0.7f;

        card.Portrait.texture = card.Texture;
    }

    /// <summary>Makes a posed copy of the villager for a portrait.</summary>
    private static GameObject MakeBody(RecruitProfile profile, Vector3 position)
    {
        // Instantiated under an inactive parent, so each child's Awake already sees a
        // switched-off platform and none of them claim a ZNetView of their own.
        var holder = new GameObject("RecruitPreviewHolder");
        holder.SetActive(false);

        // worldPositionStays false keeps the prefab's local transform under the holder.
        GameObject body = UnityEngine.Object.Instantiate(VillagerFactory.Prefab, holder.transform, false);

        // Scripts first, so nothing is destroyed while another is still looking for it.
        foreach (MonoBehaviour behaviour in body.GetComponentsInChildren<MonoBehaviour>(true).Reverse())
        {
            // VisEquipment is kept because ApplyLook needs it after activation.
            if (behaviour is VisEquipment or ZNetView) continue;
            UnityEngine.Object.DestroyImmediate(behaviour);
        }

        // Rigidbodies go after the scripts, then the colliders.
        foreach (Rigidbody r in body.GetComponentsInChildren<Rigidbody>(true))
            UnityEngine.Object.DestroyImmediate(r);

        // The stand-in has no physics of its own.
        foreach (Collider c in body.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.DestroyImmediate(c);

        body.name = "RecruitPreview";
        // Kept inactive when unparented, so leaving the inactive holder does not wake it early.
        body.SetActive(false);
        body.transform.SetParent(null, false);
        body.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, 180f, 0f));
        // The body is already detached, so destroying the holder does not take it along.
        UnityEngine.Object.Destroy(holder);

        // The animator would otherwise be culled, since the stage is out of the main
        // camera's view.
        foreach (Animator a in body.GetComponentsInChildren<Animator>(true))
        {
            a.updateMode = AnimatorUpdateMode.Normal;
            a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }

        // Held off so the prefab's own spawn code does not run on the stand-in.
        ZNetView.m_forceDisableInit = true;
        try { body.SetActive(true); }
        finally { ZNetView.m_forceDisableInit = false; }

        var visEquipment = body.GetComponent<VisEquipment>();
        // The look is applied only once the body is active.
        if (visEquipment != null)
            profile.ApplyLook(visEquipment, true);

        return body;
    }

    private static void ClearPortrait(Card card)
    {
        // Cards can be null before Build has run.
        if (card == null) return;

        if (card.Body != null) UnityEngine.Object.Destroy(card.Body);
        if (card.Camera != null) UnityEngine.Object.Destroy(card.Camera.gameObject);
        if (card.Light != null) UnityEngine.Object.Destroy(card.Light.gameObject);
        if (card.Texture != null)
        {
            // Release frees the GPU memory before the texture asset itself is destroyed.
            card.Texture.Release();
            UnityEngine.Object.Destroy(card.Texture);
        }

        // Cleared so later calls are no-ops and LateUpdate skips the card.
        card.Body = null;
        card.Camera = null;
        card.Light = null;
        card.Texture = null;
    }

    // ── Building ─────────────────────────────────────────

    private void Build()
    {
        _canvas = new GameObject("RecruitPanelCanvas", typeof(RectTransform));
        // Kept across scene loads; OnDestroy destroys it explicitly.
        UnityEngine.Object.DontDestroyOnLoad(_canvas);

        var canvas = _canvas.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Drawn over overlay canvases with a lower sorting order.
        canvas.sortingOrder = 121;

        var scaler = _canvas.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Scaled against 1920×1080 with width and height weighted equally, so the 1400×850 panel
        // keeps its share of the screen.
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;

        _canvas.AddComponent<GraphicRaycaster>();

        Image dim = UiKit.Image(UiKit.Fill(_canvas.transform, "dim", 0f), null, new Color(0f, 0f, 0f, 0.6f), false);
        // The full-screen dim layer catches clicks outside the panel.
        dim.raycastTarget = true;

        RectTransform panel = UiKit.Rect(_canvas.transform, "panel", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        panel.sizeDelta = new Vector2(Width, Height);
        Sprite wood = UiKit.Sprite("woodpanel_trophys", "woodpanel_settings", "woodpanel_512x512", "woodpanel_large", "woodpanel_highres");
        // Falls back to a plain dark wood colour when no sprite is found.
        UiKit.Image(panel, wood, wood != null ? Color.white : new Color(0.16f, 0.11f, 0.08f, 0.98f), false);
        UiKit.Image(UiKit.Fill(panel, "board", 22f), UiKit.Sprite("panel_interior_bkg_128", "panel_bkg_128_transparent"), new Color(0f, 0f, 0f, 0.35f), false);

        // Buildings announce themselves with a title.
        UiKit.Text(UiKit.Place(panel, "title", 0f, 28f, Width, 62f), "The Horn Is Answered", 54f, UiKit.Gold, true, TextAlignmentOptions.Center)
            .enableWordWrapping = false;
        UiKit.Text(UiKit.Place(panel, "subtitle", 0f, 92f, Width, 30f), "Three newcomers have come to the call. Each has a nature of their own, and a price.", 21f, UiKit.Parchment, false, TextAlignmentOptions.Center);

        // A carved braid along the head of the panel.
        UiKit.Image(UiKit.Place(panel, "braid", 30f, 126f, Width - 60f, 22f), UiKit.Sprite("BraidLineHorisontalMedium", "panel_separator"), Color.white, true);
        const float KnotWidth = 34f, KnotHeight = 38f;
        // Knots at x 18 and 1400 − 18 − 34 = 1348, over the two ends of the braid.
        foreach (float x in new float[] { 18f, Width - 18f - KnotWidth })
        {
            // A knot over each end of the braid.
            Image knot = UiKit.Image(UiKit.Place(panel, "knot", x, 118f, KnotWidth, KnotHeight), UiKit.Sprite("BraidKnotMedium"), Color.white, false);
            knot.preserveAspect = true;
        }

        // The 44-pixel close button sits 70 pixels from the right edge and calls Close directly.
        Button closeButton = UiKit.Button(panel, "close", Width - 70f, 24f, 44f, 44f, "", Close, out _);
        var xSprite = UiKit.Sprite("x_no");
        if (xSprite != null)
            UiKit.Image(UiKit.Fill(closeButton.transform, "x", 9f), xSprite, UiKit.Parchment, false);
        else
            closeButton.GetComponentInChildren<TextMeshProUGUI>().text = "X";

        // Example: (1400 − (418 × 3 + 28 × 2)) × 0.5 = 45, so the cards start at x 45, 491 and
        // 937, leaving 45 pixels on each side.
        float firstX = (Width - (CardWidth * _cards.Length + CardGap * (_cards.Length - 1))) * 0.5f;
        for (int i = 0; i < _cards.Length; i++)
            _cards[i] = BuildCard(panel, i, firstX + i * (CardWidth + CardGap));

        // Coins on the left below the cards, what blocks the next hire on the right.
        _coinsIcon = UiKit.Image(UiKit.Place(panel, "coins_icon", 48f, CardTop + CardHeight + 22f, 34f, 34f), null, Color.white, false);
        _coinsIcon.preserveAspect = true;
        _coins = UiKit.Text(UiKit.Place(panel, "coins", 90f, CardTop + CardHeight + 24f, 300f, 32f),
            "", 22f, UiKit.Parchment, false, TextAlignmentOptions.Left);
        _status = UiKit.Text(UiKit.Place(panel, "status", 380f, CardTop + CardHeight + 24f, Width - 430f, 32f),
            "", 20f, UiKit.Parchment, false, TextAlignmentOptions.Right);

        TextMeshProUGUI hint = UiKit.Text(UiKit.Place(panel, "hint", 0f, CardTop + CardHeight + 62f, Width, 24f),
            "", 16f, UiKit.Muted, false, TextAlignmentOptions.Center);
        // The text passes through Localization so the $KEY_Use token is replaced before display.
        hint.text = Localization.instance.Localize("[<color=#FFC85C>$KEY_Use</color>] or [<color=#FFC85C>Esc</color>] close");

        // Stays hidden until Show activates it.
        _canvas.SetActive(false);
    }

    private Card BuildCard(Transform panel, int index, float x)
    {
        var card = new Card();
        card.Root = UiKit.Place(panel, "card_" + index, x, CardTop, CardWidth, CardHeight);

        Image back = UiKit.Image(card.Root, UiKit.Sprite("panel_interior_bkg_128", "sunken"), new Color(0.12f, 0.09f, 0.07f, 0.92f), false);
        back.raycastTarget = false;
        // The Outline effect draws the card's gold border.
        var border = card.Root.gameObject.AddComponent<Outline>();
        border.effectColor = new Color(0.85f, 0.62f, 0.28f, 0.8f);
        border.effectDistance = new Vector2(2f, -2f);

        // The frame is 390×236; after a 4-pixel inset, the 382×228 portrait area (ratio about
        // 1.68) is close to the 512×300 texture (about 1.71).
        RectTransform frame = UiKit.Place(card.Root, "portrait_frame", 14f, 14f, CardWidth - 28f, 236f);
        UiKit.Image(frame, null, new Color(0.05f, 0.04f, 0.03f, 1f), false).raycastTarget = false;
        RectTransform inner = UiKit.Fill(frame, "portrait", 4f);
        card.Portrait = inner.gameObject.AddComponent<RawImage>();
        card.Portrait.raycastTarget = false;
        // The negative inset lets the edge overhang the frame by 3 pixels; it is hidden when its
        // sprite is missing.
        Image edge = UiKit.Image(UiKit.Fill(frame, "edge", -3f), UiKit.Sprite("selection_frame"), new Color(1f, 0.82f, 0.45f, 0.75f), false);
        edge.raycastTarget = false;
        edge.enabled = edge.sprite != null;

        card.Name = UiKit.Text(UiKit.Place(card.Root, "name", 14f, 258f, CardWidth - 28f, 44f),
            "", 36f, UiKit.Gold, true, TextAlignmentOptions.Center);
        card.Name.enableWordWrapping = false;
        card.Kind = UiKit.Text(UiKit.Place(card.Root, "kind", 14f, 300f, CardWidth - 28f, 24f),
            "", 17f, UiKit.Muted, false, TextAlignmentOptions.Center);

        UiKit.Image(UiKit.Place(card.Root, "separator", 14f, 328f, CardWidth - 28f, 10f), UiKit.Sprite("panel_separator", "BraidLineHorisontalMedium"), new Color(1f, 1f, 1f, 0.8f), false).raycastTarget = false;

        card.Traits = UiKit.Text(UiKit.Place(card.Root, "traits", 22f, 344f, CardWidth - 44f, 172f),
            "", 18f, UiKit.Parchment, false, TextAlignmentOptions.Left);
        // Long trait lists are cut off at the 172-pixel box instead of running over the price row.
        card.Traits.overflowMode = TMPro.TextOverflowModes.Truncate;

        card.PriceIcon = UiKit.Image(UiKit.Place(card.Root, "price_icon", 18f, 528f, 38f, 38f), null, Color.white, false);
        card.PriceIcon.preserveAspect = true;
        card.PriceIcon.raycastTarget = false;
        card.Price = UiKit.Text(UiKit.Place(card.Root, "price", 64f, 530f, 120f, 36f), "", 30f, UiKit.Gold, true, TextAlignmentOptions.Left);
        card.Price.enableWordWrapping = false;
        // The lambda captures this call's index parameter, so each button hires its own card's
        // candidate.
        card.Hire = UiKit.Button(card.Root, "hire", 194f, 526f, 210f, 44f, "Hire", () => OnHire(index), out card.HireLabel);
        card.HireLabel.fontSize = 20f;

        return card;
    }
}
