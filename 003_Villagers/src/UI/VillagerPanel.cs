/*
 * Builds its canvas on the first Show and reuses it, then redraws the villager's details every
 * RefreshInterval while open. Update closes the panel when the player walks off, the villager dies
 * or is gone, or Use, Esc or the gamepad B button is pressed. One instance is reached through the
 * static Open, and BlocksInput tells other code that the panel holds input.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Villagers.UI;

// The villager panel, opened with Use on a villager: its name, job, talent and traits, what it is
// doing, its health and needs, its home and what it carries. A wanderer waiting at the horn can be
// welcomed into the village or sent away from here.
internal class VillagerPanel : MonoBehaviour
{
    /// <summary>
    /// Panel size in the 1920x1080 reference units of the scaler; Build places the close button,
    /// braid and hint from these two values.
    /// </summary>
    private const float Width = 900f, Height = 660f;
    private const float MaxDistance = 12f;
    /// <summary>
    /// Seconds of unscaled time, so the bars keep updating when game time is slowed or paused.
    /// </summary>
    private const float RefreshInterval = 0.5f;

    /// <summary>
    /// Set in Awake and cleared in OnDestroy; Open only logs a warning while it is null.
    /// </summary>
    private static VillagerPanel s_instance;
    // Starts at -10 so that BlocksInput is false before the panel has ever closed.
    private static int s_closedFrame = -10;

    private GameObject _canvas;
    private Villager _villager;
    /// <summary>
    /// Frame of the last Show, so Update can ignore the Use press that opened the panel.
    /// </summary>
    private int _openedFrame;
    private float _refreshTimer;
    private TextMeshProUGUI _name, _subtitle, _talent, _traits, _doing, _home, _carrying, _question;
    private TextMeshProUGUI _healthValue, _foodValue, _warmthValue, _moraleValue;
    private Image _health, _food, _warmth, _morale;
    private Button _welcome, _sendAway;

    /// <summary>
    /// True while a villager is shown, and on the frame of closing and the one after: closed on
    /// frame 100, it is still true on 101 (101 - 100 = 1) and false on 102, so the key that closed
    /// the panel does not also reach other handlers.
    /// </summary>
    internal static bool BlocksInput
        => (s_instance != null && s_instance._villager != null) || Time.frameCount - s_closedFrame <= 1;

    internal static void Open(Villager villager)
    {
        if (s_instance == null) { VillagersPlugin.Log.LogWarning("Villager panel not available."); return; }
        s_instance.Show(villager);
    }

    private void Awake() => s_instance = this;
    private void OnDestroy()
    {
        if (_canvas != null) Object.Destroy(_canvas);
        if (s_instance == this) s_instance = null;
    }

    private void Show(Villager villager)
    {
        // The canvas is built once. A Show while already open only switches the villager and
        // restarts the opening-frame guard.
        if (_canvas == null) Build();
        _villager = villager;
        _openedFrame = Time.frameCount;
        _canvas.SetActive(true);
        Refresh();
    }

    private void Close()
    {
        // Repeated calls return here, so s_closedFrame keeps the frame of the real close.
        if (_villager == null && (_canvas == null || !_canvas.activeSelf)) return;
        _villager = null;
        s_closedFrame = Time.frameCount;
        if (_canvas != null) _canvas.SetActive(false);
    }

    private void Update()
    {
        if (_villager == null)
        {
            // A destroyed villager also compares equal to null in Unity, so a canvas still active
            // without a living target is hidden here.
            if (_canvas != null && _canvas.activeSelf) Close();
            return;
        }
        Player player = Player.m_localPlayer;
        // Closes when the player or the villager is gone, the villager died, or the player moved
        // more than MaxDistance away.
        if (player == null || _villager.IsDead() || VillageWorld.GetZdo(_villager) == null ||
            Vector3.Distance(player.transform.position, _villager.transform.position) > MaxDistance)
        {
            Close();
            return;
        }
        // The Use press that opened the panel must not close it again at once.
        if (Time.frameCount > _openedFrame + 1 && (Input.GetKeyDown(KeyCode.Escape) ||
                                                   ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyButtonB")))
        {
            Close();
            return;
        }
        // Counts down between redraws; Show has already drawn once, so the first tick needs no
        // reset.
        _refreshTimer -= Time.unscaledDeltaTime;
        if (_refreshTimer <= 0f) { _refreshTimer = RefreshInterval; Refresh(); }
    }

    private void Refresh()
    {
        Villager v = _villager;
        if (v == null) return;
        bool wanderer = v.IsWanderer;
        _name.text = v.GetHoverName();
        // A wanderer shows leaving, hired or waiting in that order; a settled villager shows its
        // job title, then being told to leave, then no job.
        _subtitle.text = wanderer
            ? (v.IsLeaving ? "<color=#FFB060>A wanderer, leaving</color>" : v.IsHired ? "Hired, on the way to the horn" : "A wanderer at the horn")
            : v.HasJob() ? Workplace.WorkerTitleOf(v.GetJobKind())
            : v.ManualIdle ? "<color=#FFB060>Told to leave its job</color>" : "<color=#FFB060>No job</color>";

        Aptitude talent = v.GetAptitude();
        _talent.text = talent != null ? talent.Rich(true) : "<color=#B8AE9A>No particular talent</color>";
        string traits = v.DescribeTraits(true);
        _traits.text = traits.Length > 0 ? traits : "<color=#B8AE9A>No particular traits</color>";
        _doing.text = v.DescribeStateText();

        // The floor of 1 keeps the division defined; with 0 max health and 30 health the bar gets
        // 3000, which SetBar clamps to full.
        float maxHealth = Mathf.Max(1f, v.GetMaxHealth());
        SetBar(_health, _healthValue, v.GetHealth() / maxHealth * 100f, $"{v.GetHealth():0} / {maxHealth:0}");
        // With needs turned off the three need bars stay full and show "-".
        bool needs = ModConfig.NeedsEnabled.Value;
        SetBar(_food, _foodValue, needs ? v.GetFood() : 100f, needs ? $"{v.GetFood():0}%" : "-");
        SetBar(_warmth, _warmthValue, needs ? v.GetWarmth() : 100f, needs ? $"{v.GetWarmth():0}%" : "-");
        SetBar(_morale, _moraleValue, needs ? v.GetMorale() : 100f, needs ? $"{v.GetMorale():0}%" : "-");

        // Three cases: no bed, a bed whose piece is loaded nearby, or a bed recorded but not
        // loaded.
        string bed = !v.HasBed() ? "<color=#FFB060>no bed</color>"
            : VillageWorld.GetPiece<Bed>(v.GetBedId()) != null ? "a bed of its own" : "a bed (not loaded)";
        _home.text = wanderer ? "Home: none yet"
            : $"Home: {Utils.DistanceXZ(v.GetHome(), v.transform.position):0} m away, {bed}" + (v.NoFood ? "\n<color=#FFB060>No food in the pantry</color>" : "")
              + (v.InDespair() ? "\n<color=#FF6060>Too unhappy to work</color>" : "");
        // Stacks with the same item name are summed, so stacks of 10 and 5 of one item read as
        // "15" followed by that item's localized name.
        var carried = v.GetCarriedItems();
        _carrying.text = carried.Count == 0 ? "Carrying nothing"
            : "Carrying " + string.Join(", ", carried.GroupBy(i => i.m_shared.m_name)
                .Select(g => $"{g.Sum(i => i.m_stack)} {Localization.instance.Localize(g.Key)}"));

        // Only a wanderer still waiting for an answer can be welcomed or sent away.
        bool ask = wanderer && !v.IsLeaving && !v.IsHired;
        _question.gameObject.SetActive(ask);
        _welcome.gameObject.SetActive(ask);
        _sendAway.gameObject.SetActive(ask);
    }

    private static void SetBar(Image fill, TextMeshProUGUI label, float percent, string text)
    {
        // The fill is clamped to 0..1 whatever percent comes in.
        fill.fillAmount = Mathf.Clamp01(percent / 100f);
        label.text = text;
    }

    private void Answer(bool welcome)
    {
        Villager v = _villager;
        // Checked again on click, since the villager can change during the up to half a second
        // since the last redraw.
        if (v == null || !v.IsWanderer || v.IsLeaving) return;
        v.AnswerWanderer(welcome);
        var hud = MessageHud.instance;
        if (hud != null)
            hud.ShowMessage(MessageHud.MessageType.Center, welcome
                ? v.GetHoverName() + " is welcomed into the village"
                : v.GetHoverName() + " is sent away");
        // Closing also sets s_closedFrame, so the click does not carry on to other input.
        Close();
    }

    private void Build()
    {
        _canvas = new GameObject("VillagerCanvas", typeof(RectTransform));
        // Kept across scene loads; OnDestroy removes it explicitly.
        Object.DontDestroyOnLoad(_canvas);
        var canvas = _canvas.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Draws above any overlay canvas with a lower sorting order.
        canvas.sortingOrder = 121;
        var scaler = _canvas.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // 0.5 scales evenly between width and height when the screen ratio differs from 16:9.
        scaler.matchWidthOrHeight = 0.5f;
        _canvas.AddComponent<GraphicRaycaster>();

        var dim = UiKit.Fill(_canvas.transform, "dim", 0);
        // The dim layer takes raycasts so clicks behind the panel do not reach the world UI.
        UiKit.Image(dim, null, new Color(0f, 0f, 0f, 0.6f)).raycastTarget = true;

        var panel = UiKit.Rect(_canvas.transform, "panel", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        panel.sizeDelta = new Vector2(Width, Height);
        var frame = UiKit.Sprite("woodpanel_trophys", "woodpanel_settings", "woodpanel_512x512", "woodpanel_large", "woodpanel_highres");
        // With no frame sprite found, a dark plain colour stands in as the panel background.
        UiKit.Image(panel, frame, frame != null ? Color.white : new Color(0.16f, 0.11f, 0.08f, 0.98f));
        var board = UiKit.Fill(panel, "board", 22);
        UiKit.Image(board, UiKit.Sprite("panel_interior_bkg_128", "panel_bkg_128_transparent"), new Color(0f, 0f, 0f, 0.35f));

        _name = UiKit.Text(UiKit.Place(panel, "name", 46f, 26f, 760f, 60f), "", 48f, UiKit.Gold, true);
        _name.enableWordWrapping = false;
        _subtitle = UiKit.Text(UiKit.Place(panel, "subtitle", 48f, 86f, 760f, 30f), "", 21f, UiKit.Parchment);
        UiKit.Image(UiKit.Place(panel, "braid", 30f, 120f, Width - 60f, 22f), UiKit.Sprite("BraidLineHorisontalMedium", "panel_separator"), Color.white, true);

        // Clicking calls Close, just as the keys in Update do.
        var close = UiKit.Button(panel, "close", Width - 70f, 24f, 44f, 44f, "", Close, out _);
        var closeFrame = UiKit.Sprite("x_no");
        // Without the icon sprite the button label shows a plain X instead.
        if (closeFrame != null) UiKit.Image(UiKit.Fill(close.transform, "x", 9), closeFrame, UiKit.Parchment);
        else close.GetComponentInChildren<TextMeshProUGUI>().text = "X";

        // Left: who it is. Right: how it fares.
        const float leftX = 46f, leftWidth = 430f, rightX = 510f, rightWidth = 344f;
        UiKit.SectionTitle(panel, "Talent", leftX, 146f, leftWidth);
        _talent = UiKit.Text(UiKit.Place(panel, "talent", leftX, 192f, leftWidth, 50f), "", 18f, UiKit.Parchment);
        UiKit.SectionTitle(panel, "Traits", leftX, 250f, leftWidth);
        _traits = UiKit.Text(UiKit.Place(panel, "traits", leftX, 296f, leftWidth, 110f), "", 17f, UiKit.Parchment);
        UiKit.SectionTitle(panel, "Doing", leftX, 414f, leftWidth);
        _doing = UiKit.Text(UiKit.Place(panel, "doing", leftX, 460f, leftWidth, 50f), "", 18f, UiKit.Parchment);

        UiKit.SectionTitle(panel, "Condition", rightX, 146f, rightWidth);
        // Index 0..3 is health, food, warmth, morale; the morale row is labelled Mood. Rows are 44
        // apart, at 196, 240, 284 and 328.
        string[] names = { "Health", "Food", "Warmth", "Mood" };
        var colors = new[] { new Color(0.75f, 0.2f, 0.15f), new Color(0.85f, 0.6f, 0.2f), new Color(0.9f, 0.45f, 0.2f), new Color(0.45f, 0.7f, 0.35f) };
        var fills = new Image[4];
        var values = new TextMeshProUGUI[4];
        for (int i = 0; i < 4; i++)
        {
            UiKit.Text(UiKit.Place(panel, "label_" + names[i], rightX, 196f + i * 44f, 90f, 32f), names[i], 18f, UiKit.Muted);
            fills[i] = UiKit.Bar(panel, "bar_" + names[i], rightX + 92f, 194f + i * 44f, rightWidth - 92f, 32f, colors[i], out values[i]);
        }
        _health = fills[0]; _food = fills[1]; _warmth = fills[2]; _morale = fills[3];
        _healthValue = values[0]; _foodValue = values[1]; _warmthValue = values[2]; _moraleValue = values[3];
        _home = UiKit.Text(UiKit.Place(panel, "home", rightX, 376f, rightWidth, 80f), "", 17f, UiKit.Parchment);
        _carrying = UiKit.Text(UiKit.Place(panel, "carrying", rightX, 460f, rightWidth, 50f), "", 16f, UiKit.Muted);

        _question = UiKit.Text(UiKit.Place(panel, "question", leftX, 524f, Width - 92f, 30f),
            "It waits at the horn for an answer: may it stay?", 19f, UiKit.Gold, false, TextAlignmentOptions.Center);
        // Two 220-wide buttons with a 20 gap around the centre at 450: one spans 220 to 440, the
        // other 460 to 680.
        _welcome = UiKit.Button(panel, "welcome", Width * 0.5f - 230f, 562f, 220f, 42f, "Welcome", () => Answer(true), out _);
        _sendAway = UiKit.Button(panel, "send_away", Width * 0.5f + 10f, 562f, 220f, 42f, "Send away", () => Answer(false), out var sendLabel);
        sendLabel.color = UiKit.Ember;

        var hint = UiKit.Text(UiKit.Place(panel, "hint", 0f, Height - 40f, Width, 24f), "", 16f, UiKit.Muted, false, TextAlignmentOptions.Center);
        // $KEY_Use is localized to the key bound to Use.
        hint.text = Localization.instance.Localize("[<color=#FFC85C>$KEY_Use</color>] or [<color=#FFC85C>Esc</color>] close");

        // Built hidden; Show activates it.
        _canvas.SetActive(false);
    }
}
