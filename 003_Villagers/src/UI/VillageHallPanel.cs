/*
 * Draws the Village Hall screen as a single on-screen panel, reached through a static instance
 * that Awake registers and Open uses. The canvas is built on the first Show and is then reused:
 * ten list rows and ten job buttons are refilled instead of recreated. Update closes the panel
 * when the player walks away, the hall's ZDO is gone or a close key is pressed, and otherwise
 * calls Refresh every half second. Refresh sorts the villagers, fills the current page and then
 * fills the right side. That side shows the village summary by default, or the job choices while
 * `_choosingFor` is set, which the row Job buttons toggle and the choice, Back and Leave buttons
 * clear.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Villagers.UI;

// The Village Hall panel: lists the villagers with their talent, job, health, food, warmth and mood,
// lets the player give or take away each one's job or call them to the Village Horn, and sums up
// the village beside the list.
internal class VillageHallPanel : MonoBehaviour
{
    private const float Width = 1600f, Height = 880f;
    /// <summary>
    /// Distance in world units between the player and the hall beyond which Update closes the
    /// panel.
    /// </summary>
    private const float MaxDistance = 12f;
    /// <summary>
    /// Seconds of unscaled time between automatic refreshes.
    /// </summary>
    private const float RefreshInterval = 0.5f;
    private const int RowsPerPage = 10;
    private const float RowHeight = 54f;
    private const float ListX = 40f, ListWidth = 1040f, RowsTop = 196f;
    private const float SideX = 1110f, SideWidth = 450f;
    /// <summary>
    /// Number of job buttons built and the most workplaces RefreshChoices will offer at once.
    /// </summary>
    private const int JobChoices = 10;

    private static VillageHallPanel s_instance;
    /// <summary>
    /// Frame on which the panel last closed. It starts at -10 so that BlocksInput is false on the
    /// first frames of the game.
    /// </summary>
    private static int s_closedFrame = -10;

    private GameObject _canvas;
    private VillageHall _hall;
    /// <summary>
    /// Frame on which Show ran. Update ignores close keys until two frames later.
    /// </summary>
    private int _openedFrame;
    private float _refreshTimer;
    private int _page;
    /// <summary>
    /// Villager whose job is being picked. While set, the side shows choices instead of the
    /// summary.
    /// </summary>
    private Villager _choosingFor;
    private readonly List<Row> _rows = new();
    private TextMeshProUGUI _subtitle, _pageLabel, _summary, _sideTitle, _choiceInfo;
    private Button _prev, _next, _back, _noJob;
    private readonly Button[] _choices = new Button[JobChoices];
    private readonly TextMeshProUGUI[] _choiceLabels = new TextMeshProUGUI[JobChoices];
    /// <summary>
    /// Workplace IDs behind each choice button, kept so OnChoice can act on the button that was
    /// clicked.
    /// </summary>
    private readonly ZDOID[] _choiceTargets = new ZDOID[JobChoices];

    /// <summary>
    /// True while a hall is shown, and also for one frame after closing. For example, if the panel
    /// closes on frame 100, input stays blocked on frames 100 and 101 and is free again on 102.
    /// </summary>
    internal static bool BlocksInput
        => (s_instance != null && s_instance._hall != null) || Time.frameCount - s_closedFrame <= 1;

    /// <summary>
    /// Entry point from outside. It needs the instance that Awake registered and only logs a
    /// warning if there is none.
    /// </summary>
    internal static void Open(VillageHall hall)
    {
        if (s_instance == null) { VillagersPlugin.Log.LogWarning("Village Hall panel not available."); return; }
        s_instance.Show(hall);
    }

    private void Awake() => s_instance = this;
    private void OnDestroy()
    {
        if (_canvas != null) Object.Destroy(_canvas);
        if (s_instance == this) s_instance = null;
    }

    /// <summary>
    /// Builds the canvas lazily, then resets the page and selection so every opening starts on page
    /// one showing the summary.
    /// </summary>
    private void Show(VillageHall hall)
    {
        if (_canvas == null) Build();
        _hall = hall;
        _page = 0;
        _choosingFor = null;
        _openedFrame = Time.frameCount;
        _canvas.SetActive(true);
        Refresh();
    }

    private void Close()
    {
        // Returns early if the panel is already closed, so repeated calls don't move
        // `s_closedFrame` forward and stretch the input block.
        if (_hall == null && (_canvas == null || !_canvas.activeSelf)) return;
        _hall = null;
        _choosingFor = null;
        s_closedFrame = Time.frameCount;
        if (_canvas != null) _canvas.SetActive(false);
    }

    private void Update()
    {
        // With no hall, only a canvas left visible needs hiding.
        if (_hall == null)
        {
            if (_canvas != null && _canvas.activeSelf) Close();
            return;
        }
        Player player = Player.m_localPlayer;
        // Closes when the local player is gone, when the hall no longer has a ZDO, or when the
        // player is more than MaxDistance away.
        if (player == null || VillageWorld.GetZdo(_hall) == null ||
            Vector3.Distance(player.transform.position, _hall.transform.position) > MaxDistance)
        {
            Close();
            return;
        }
        // Close keys are ignored on the opening frame and the frame after it, so the same Use
        // press that opened the panel cannot close it again.
        if (Time.frameCount > _openedFrame + 1 && (Input.GetKeyDown(KeyCode.Escape) ||
                                                   ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyButtonB")))
        {
            Close();
            return;
        }
        // Uses unscaled time, so the countdown keeps running when the game's time scale is
        // changed.
        _refreshTimer -= Time.unscaledDeltaTime;
        if (_refreshTimer <= 0f) { _refreshTimer = RefreshInterval; Refresh(); }
    }

    private void Refresh()
    {
        if (_hall == null) return;
        // Sorts villagers without a job first (key 0), then by worker title (empty for the idle
        // ones), then by name, so idle villagers sit at the top in name order.
        var villagers = _hall.Villagers()
            .OrderBy(v => v.HasJob() ? 1 : 0)
            .ThenBy(v => v.HasJob() ? Workplace.WorkerTitleOf(v.GetJobKind()) : "")
            .ThenBy(v => v.GetHoverName())
            .ToList();

        // Page count is at least 1. For example, 23 villagers give ceil(2.3) = 3 pages and 0
        // villagers give 1 page. The clamp then pulls `_page` back when the list shrinks.
        int pages = Mathf.Max(1, Mathf.CeilToInt(villagers.Count / (float)RowsPerPage));
        _page = Mathf.Clamp(_page, 0, pages - 1);
        int idle = villagers.Count(v => !v.HasJob());
        _subtitle.text = villagers.Count == 0
            ? "No villagers around yet: blow the Village Horn to call some"
            : $"{villagers.Count} villager(s)   ·   " + (idle > 0 ? $"<color=#FFB060>{idle} without a job</color>" : "<color=#8FE08F>all at work</color>");

        // Each of the fixed ten rows takes the villager at its slot on this page. Rows with no
        // villager are hidden and their Villager is set to null, which the row buttons check.
        var pageVillagers = villagers.Skip(_page * RowsPerPage).Take(RowsPerPage).ToList();
        for (int i = 0; i < RowsPerPage; i++)
        {
            Row row = _rows[i];
            row.Villager = i < pageVillagers.Count ? pageVillagers[i] : null;
            row.Root.gameObject.SetActive(row.Villager != null);
            if (row.Villager != null) FillRow(row, row.Villager);
        }
        // The pager and its label appear only when there is more than one page. Previous and Next
        // are disabled at either end.
        _pageLabel.text = pages > 1 ? $"Page {_page + 1} / {pages}" : "";
        _prev.gameObject.SetActive(pages > 1);
        _next.gameObject.SetActive(pages > 1);
        _prev.interactable = _page > 0;
        _next.interactable = _page < pages - 1;

        // Drops the selection if that villager died or is no longer in the hall's list, so the
        // side falls back to the summary.
        if (_choosingFor != null && (_choosingFor.IsDead() || !villagers.Contains(_choosingFor))) _choosingFor = null;
        if (_choosingFor != null) RefreshChoices(_choosingFor);
        else RefreshSummary(villagers);
    }

    /// <summary>
    /// Fills one row from the villager's current state. A row is highlighted while its villager is
    /// the one being given a job.
    /// </summary>
    private void FillRow(Row row, Villager v)
    {
        Aptitude talent = v.GetAptitude();
        bool busy = v.HasJob();
        JobKind kind = v.GetJobKind();
        row.Name.text = v.GetHoverName();
        row.Talent.text = talent != null ? talent.Rich(false) : "";
        // The talent bonus is shown only when the talent's kind matches the current job. For
        // example, a Bonus of 0.25 is shown as "+25%".
        row.Job.text = !busy ? "<color=#FFB060>No job</color>"
            : Workplace.WorkerTitleOf(kind) + (talent != null && talent.Kind == kind ? $" <color=#8FE08F>+{talent.Bonus * 100f:0}%</color>" : "");
        row.Doing.text = v.DescribeStateText();
        // The divisor is kept at 1 or more, so a zero or negative max health cannot divide by
        // zero.
        float maxHealth = Mathf.Max(1f, v.GetMaxHealth());
        row.Health.text = Percent(v.GetHealth() / maxHealth * 100f);
        row.Food.text = Percent(v.GetFood());
        row.Warmth.text = Percent(v.GetWarmth());
        row.Morale.text = Percent(v.GetMorale());
        bool selected = v == _choosingFor;
        row.Background.color = selected
            ? new Color(0.35f, 0.26f, 0.1f, 0.6f)
            : (!busy ? new Color(0.3f, 0.14f, 0.06f, 0.45f) : new Color(0f, 0f, 0f, 0.3f));
        row.ButtonLabel.text = selected ? "<color=#FFC85C>Choosing</color>" : "Job";
    }

    /// <summary>
    /// Colors a 0–100 value green at 60 or above, amber from 30, and red below 30. The test uses
    /// the raw value, so 59.6 is shown as "60" but colored amber.
    /// </summary>
    private static string Percent(float value)
    {
        string color = value >= 60f ? "#A0E0A0" : value >= 30f ? "#FFC85C" : "#FF7060";
        return $"<color={color}>{value:0}</color>";
    }

    /// <summary>
    /// Builds the summary text from pieces within the configured hall radius around the hall. It
    /// covers people, beds, pantry, storehouse, workplaces and upkeep, and hides the choice
    /// controls first.
    /// </summary>
    private void RefreshSummary(List<Villager> villagers)
    {
        _sideTitle.text = "THE VILLAGE";
        SetChoicesVisible(false);
        Vector3 center = _hall.transform.position;
        float radius = ModConfig.HallRadius.Value;
        var lines = new List<string>();

        // Counts villagers from the global list who are alive, flagged as wanderers and within the
        // radius. They show as "at the horn".
        int wanderers = Villager.All.Count(v => v != null && !v.IsDead() && v.IsWanderer &&
                                                Vector3.Distance(v.transform.position, center) <= radius);
        // Beds claimed by a player are left out. A bed counts as free when its claim holder name
        // is empty.
        var beds = VillageWorld.FindPieces<Bed>(center, radius).Where(b => !VillageWorld.IsClaimedByPlayer(b)).ToList();
        int freeBeds = beds.Count(b => VillageWorld.BedClaim.GetHolderName(b).Length == 0);
        int withoutBed = villagers.Count(v => !v.HasBed());
        lines.Add(Head("People"));
        lines.Add($"Villagers {villagers.Count}   ·   working {villagers.Count(v => v.HasJob())}" +
                  (wanderers > 0 ? $"   ·   at the horn {wanderers}" : ""));
        lines.Add($"Beds {beds.Count}, free {freeBeds}" + (withoutBed > 0 ? $"   ·   <color=#FF9060>{withoutBed} without a bed</color>" : ""));
        // Averages are skipped when there are no villagers, because LINQ Average throws on an
        // empty sequence.
        if (ModConfig.NeedsEnabled.Value && villagers.Count > 0)
            lines.Add($"Average food {villagers.Average(v => v.GetFood()):0}%   ·   warmth {villagers.Average(v => v.GetWarmth()):0}%   ·   morale {villagers.Average(v => v.GetMorale()):0}%");

        var pantries = VillageWorld.FindPieces<Pantry>(center, radius).ToList();
        // Only items that the pantry itself accepts as edible are counted. A pantry with a null
        // inventory adds nothing.
        var food = pantries.SelectMany(p => (p.Inventory?.GetAllItems() ?? new List<ItemDrop.ItemData>()).Where(p.IsEdible))
            .ToList();
        lines.Add(Head("Pantry"));
        if (pantries.Count == 0) lines.Add("<color=#FF9060>No pantry</color>");
        else if (food.Count == 0) lines.Add("<color=#FF9060>Empty: the villagers have nothing to eat</color>");
        else lines.Add($"{food.Sum(i => i.m_stack)} food: " + Top(food, 4));

        var storehouses = VillageWorld.FindPieces<Storehouse>(center, radius).ToList();
        lines.Add(Head("Storehouse"));
        if (storehouses.Count == 0) lines.Add("<color=#FF9060>No storehouse: the goods are left by the beds</color>");
        else
        {
            var items = storehouses.SelectMany(s => s.Inventory?.GetAllItems() ?? new List<ItemDrop.ItemData>()).ToList();
            // Slots are width times height summed over every storehouse. Each item entry counts as
            // one used slot, whatever its stack size.
            int slots = storehouses.Sum(s => s.Inventory != null ? s.Inventory.GetWidth() * s.Inventory.GetHeight() : 0);
            int used = storehouses.Sum(s => s.Inventory?.GetAllItems().Count ?? 0);
            lines.Add($"{used} / {slots} slots used" + (used >= slots ? "   <color=#FF9060>full</color>" : ""));
            if (items.Count > 0) lines.Add(Top(items, 6));
        }

        var workplaces = _hall.Workplaces();
        lines.Add(Head("Workplaces"));
        if (workplaces.Count == 0) lines.Add("None built yet");
        // Groups workplaces by kind in enum order. A workplace is staffed when its work claim has
        // a holder name, and each group lists its distinct problems on a second line.
        foreach (var group in workplaces.GroupBy(w => w.Kind).OrderBy(g => g.Key))
        {
            int staffed = group.Count(w => VillageWorld.WorkClaim.GetHolderName(w).Length > 0);
            var problems = group.Select(Problem).Where(p => p != null).Distinct().ToList();
            lines.Add($"{Workplace.TitleOf(group.Key)} {group.Count()}   ·   "
                + (staffed < group.Count() ? $"<color=#FFB060>{group.Count() - staffed} without a worker</color>" : "all staffed")
                + (problems.Count > 0 ? "\n   <color=#FF9060>" + string.Join(", ", problems) + "</color>" : ""));
        }

        // Fires count as low when CaretakerTasks.WantsFuel says so. Worn tools are summed over
        // every tool source near the hall.
        var fires = CaretakerTasks.Fires(center);
        int lowFires = fires.Count(CaretakerTasks.WantsFuel);
        int damaged = CaretakerTasks.Damaged(center).Count;
        int worn = CaretakerTasks.ToolSources(center).Sum(s => CaretakerTasks.WornIn(s).Count);
        lines.Add(Head("Upkeep"));
        lines.Add($"Fires and torches {fires.Count}" + (lowFires > 0 ? $", <color=#FFB060>{lowFires} low</color>" : "")
                  + $"   ·   damaged pieces {damaged}   ·   worn tools {worn}");

        _summary.text = string.Join("\n", lines);
    }

    private static string Head(string text) => $"<color=#FFC85C><size=110%>{text}</size></color>";

    /// <summary>
    /// Merges items by shared name and sums their stacks, then keeps the largest `count` groups.
    /// For example, stacks of 20 and 30 of the same item become one entry of 50.
    /// </summary>
    private static string Top(IEnumerable<ItemDrop.ItemData> items, int count) =>
        string.Join(", ", items.GroupBy(i => i.m_shared.m_name)
            .Select(g => (Name: Localization.instance.Localize(g.Key), Stack: g.Sum(i => i.m_stack)))
            .OrderByDescending(g => g.Stack).Take(count).Select(g => $"{g.Name} {g.Stack}"));

    // What a workplace still needs: a missing tool, or no machines near the stoker's shed.
    private static string Problem(Workplace w)
    {
        // Woodcutters and stonecutters report their own tool name when they have no usable tool.
        // Farmers report a missing cultivator, and stokers need at least one station around the
        // shed. Any other kind reports nothing.
        switch (w.Kind)
        {
            case JobKind.Woodcutter:
            case JobKind.Stonecutter:
                return w.GetBestTool() != null ? null : "no " + w.ToolName;
            case JobKind.Farmer:
                return w.GetBestTool() != null ? null : "no cultivator";
            case JobKind.Stoker:
                return StokerStations.Around(w.transform.position).Count > 0 ? null : "no machines near the shed";
        }
        return null;
    }

    /// <summary>
    /// Fills the side with up to ten workplaces for one villager and stores each workplace's ID
    /// next to its button for OnChoice.
    /// </summary>
    private void RefreshChoices(Villager v)
    {
        Aptitude talent = v.GetAptitude();
        _sideTitle.text = "WORK FOR " + v.GetHoverName().ToUpperInvariant();
        _summary.text = "";
        SetChoicesVisible(true);
        _choiceInfo.text = (talent != null ? talent.Rich(true) + "\n" : "")
                           + (v.HasJob() ? "Now: " + Workplace.WorkerTitleOf(v.GetJobKind()) : "<color=#FFB060>Now: no job</color>");

        // Orders workplaces as follows: the villager's current job first, then ones matching its
        // talent, then ones free for it, then the nearest. Only the first JobChoices are kept.
        var jobs = _hall.Workplaces()
            .OrderBy(w => VillageWorld.GetId(w) == v.GetJobId() ? 0 : 1)
            .ThenBy(w => talent != null && w.Kind == talent.Kind ? 0 : 1)
            .ThenBy(w => VillageWorld.WorkClaim.IsFreeFor(w, v.GetId()) ? 0 : 1)
            .ThenBy(w => Vector3.Distance(w.transform.position, v.transform.position))
            .Take(JobChoices).ToList();

        var myId = v.GetId();
        for (int i = 0; i < JobChoices; i++)
        {
            bool has = i < jobs.Count;
            _choices[i].gameObject.SetActive(has);
            if (!has) continue;
            Workplace w = jobs[i];
            ZDOID id = VillageWorld.GetId(w);
            bool current = id == v.GetJobId();
            string holder = VillageWorld.WorkClaim.GetHolderName(w);
            string fit = talent != null && w.Kind == talent.Kind ? $" <color=#8FE08F>+{talent.Bonus * 100f:0}%</color>" : "";
            // A workplace that is not free names the current holder it would replace. The current
            // job's button is disabled, so it cannot be re-ordered.
            string state = current ? "<color=#FFC85C>its job</color>"
                : (VillageWorld.WorkClaim.IsFreeFor(w, myId) ? "<color=#A0E0A0>free</color>" : $"<color=#FFB060>replaces {holder}</color>");
            _choiceTargets[i] = id;
            _choiceLabels[i].text = w.Title + fit + "   ·   " + state;
            _choices[i].interactable = !current;
        }
        // Runs after SetChoicesVisible(true) has turned this button on, and hides it again for a
        // villager with no job.
        _noJob.gameObject.SetActive(v.HasJob());
    }

    private void SetChoicesVisible(bool visible)
    {
        _choiceInfo.gameObject.SetActive(visible);
        _back.gameObject.SetActive(visible);
        _noJob.gameObject.SetActive(visible);
        // Hiding turns off every choice button. Showing leaves each button for RefreshChoices to
        // turn on or off.
        if (!visible) foreach (Button b in _choices) b.gameObject.SetActive(false);
        _summary.gameObject.SetActive(!visible);
    }

    private void OnJobButton(Row row)
    {
        if (row.Villager == null) return;
        // Clicking the same row again cancels the selection. Clicking another row moves the
        // selection to that villager.
        _choosingFor = row.Villager == _choosingFor ? null : row.Villager;
        Refresh();
    }

    private void OnChoice(int index)
    {
        // Does nothing if the selection was cleared or the slot holds no ID.
        if (_choosingFor == null || _choiceTargets[index].IsNone()) return;
        // The workplace is looked up before the order is given, only to name the new job in the
        // message. It falls back to "new job" when the piece is not found.
        var target = VillageWorld.GetPiece<Workplace>(_choiceTargets[index]);
        _choosingFor.OrderJob(_choiceTargets[index]);
        var hud = MessageHud.instance;
        if (hud != null)
            hud.ShowMessage(MessageHud.MessageType.Center,
                _choosingFor.GetHoverName() + ": " + (target != null ? target.WorkerTitle.ToLowerInvariant() : "new job"));
        _choosingFor = null;
        // Besides the immediate Refresh, this sets the next timed refresh 0.4 s away instead of a
        // full interval.
        _refreshTimer = 0.4f;
        Refresh();
    }

    private void OnNoJob()
    {
        if (_choosingFor == null) return;
        // Ordering ZDOID.None takes the job away.
        _choosingFor.OrderJob(ZDOID.None);
        var hud = MessageHud.instance;
        if (hud != null)
            hud.ShowMessage(MessageHud.MessageType.Center, _choosingFor.GetHoverName() + " leaves its job");
        _choosingFor = null;
        _refreshTimer = 0.4f;
        Refresh();
    }

    private void OnCall(Row row)
    {
        Villager v = row.Villager;
        if (v == null || _hall == null) return;
        // Uses the horn nearest the hall within the hall radius. If there is none, the player is
        // told and nothing is ordered.
        VillageHorn horn = VillageWorld
            .FindPieces<VillageHorn>(_hall.transform.position, ModConfig.HallRadius.Value)
            .OrderBy(h => Vector3.Distance(h.transform.position, _hall.transform.position))
            .FirstOrDefault();
        if (horn == null)
        {
            var hud = MessageHud.instance;
            if (hud != null) hud.ShowMessage(MessageHud.MessageType.Center, "No Village Horn near the hall to call them to");
            return;
        }
        v.OrderRecall(horn.SpotByTheHorn());
        var msg = MessageHud.instance;
        if (msg != null) msg.ShowMessage(MessageHud.MessageType.Center, v.GetHoverName() + " is called to the horn");
        // There is no immediate Refresh here, only the shortened timer, so the row updates on the
        // next timed refresh.
        _refreshTimer = 0.4f;
    }

    private void OnBack()
    {
        _choosingFor = null;
        Refresh();
    }

    private void Build()
    {
        // The canvas is kept across scene loads and destroyed in OnDestroy.
        _canvas = new GameObject("VillageHallCanvas", typeof(RectTransform));
        Object.DontDestroyOnLoad(_canvas);
        var canvas = _canvas.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // The canvas scales against 1920×1080, weighting width and height equally. All positions
        // below are in that reference space.
        canvas.sortingOrder = 121;
        var scaler = _canvas.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        _canvas.AddComponent<GraphicRaycaster>();

        var dim = UiKit.Fill(_canvas.transform, "dim", 0);
        // A full-screen dim layer that takes raycasts, so clicks cannot reach anything behind the
        // panel.
        UiKit.Image(dim, null, new Color(0f, 0f, 0f, 0.6f)).raycastTarget = true;

        var panel = UiKit.Rect(_canvas.transform, "panel", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        panel.sizeDelta = new Vector2(Width, Height);
        // Tries several sprite names in turn. If none is found, the panel falls back to a solid
        // dark brown.
        var frame = UiKit.Sprite("woodpanel_trophys", "woodpanel_settings", "woodpanel_512x512", "woodpanel_large", "woodpanel_highres");
        UiKit.Image(panel, frame, frame != null ? Color.white : new Color(0.16f, 0.11f, 0.08f, 0.98f));
        var board = UiKit.Fill(panel, "board", 22);
        UiKit.Image(board, UiKit.Sprite("panel_interior_bkg_128", "panel_bkg_128_transparent"), new Color(0f, 0f, 0f, 0.35f));

        var title = UiKit.Text(UiKit.Place(panel, "title", 46f, 26f, 900f, 60f), "Village Hall", 52f, UiKit.Gold, true);
        title.alignment = TextAlignmentOptions.Left;
        title.enableWordWrapping = false;
        _subtitle = UiKit.Text(UiKit.Place(panel, "subtitle", 48f, 88f, 1000f, 30f), "", 21f, UiKit.Parchment, false);
        _subtitle.alignment = TextAlignmentOptions.Left;
        UiKit.Image(UiKit.Place(panel, "braid", 30f, 122f, 1540f, 22f), UiKit.Sprite("BraidLineHorisontalMedium", "panel_separator"), Color.white, true);

        var close = UiKit.Button(panel, "close", 1530f, 24f, 44f, 44f, "", Close, out _);
        var closeIcon = UiKit.Sprite("x_no");
        // Uses a plain "X" label if the icon sprite is missing.
        if (closeIcon != null) UiKit.Image(UiKit.Fill(close.transform, "x", 9), closeIcon, UiKit.Parchment);
        else close.GetComponentInChildren<TextMeshProUGUI>().text = "X";

        UiKit.SectionTitle(panel, "Villagers", ListX, 140f, ListWidth);
        // Columns
        var columns = new[] { ("Name", 12f, 162f), ("Talent", 176f, 168f), ("Job", 346f, 148f), ("Doing", 496f, 178f),
                              ("Health", 676f, 50f), ("Food", 728f, 50f), ("Warm", 780f, 50f), ("Mood", 832f, 50f) };
        foreach (var c in columns)
        {
            var h = UiKit.Text(UiKit.Place(panel, "col_" + c.Item1, ListX + c.Item2, 178f, c.Item3, 20f), c.Item1, 15f, UiKit.Muted);
            // The numeric columns, at offset 676 or more, are centered like their cells.
            h.alignment = c.Item2 >= 676f ? TextAlignmentOptions.Center : TextAlignmentOptions.Left;
        }
        // Builds the ten reusable rows, each 54 units below the last, starting at y 200.
        for (int i = 0; i < RowsPerPage; i++)
            _rows.Add(BuildRow(panel, 200f + i * RowHeight, i));

        float pagerY = 744f;
        _prev = UiKit.Button(panel, "prev", ListX, pagerY, 130f, 38f, "Previous", () => { _page--; Refresh(); }, out _);
        _next = UiKit.Button(panel, "next", 950f, pagerY, 130f, 38f, "Next", () => { _page++; Refresh(); }, out _);
        _pageLabel = UiKit.Text(UiKit.Place(panel, "page", 180f, pagerY + 6f, 760f, 28f), "", 18f, UiKit.Muted, false, TextAlignmentOptions.Center);

        // Right side: summary / job choices
        _sideTitle = UiKit.Text(UiKit.Place(panel, "side_title", SideX, 140f, SideWidth, 34f), "", 26f, UiKit.Gold, true);
        _sideTitle.alignment = TextAlignmentOptions.Left;
        _sideTitle.enableWordWrapping = false;
        UiKit.Image(UiKit.Place(panel, "side_separator", SideX - 6f, 174f, SideWidth + 12f, 10f), UiKit.Sprite("panel_separator", "BraidLineHorisontalMedium"), new Color(1f, 1f, 1f, 0.9f));
        _summary = UiKit.Text(UiKit.Place(panel, "summary", SideX, 194f, SideWidth, 616f), "", 17f, UiKit.Parchment, false);
        _summary.alignment = TextAlignmentOptions.Left;
        _summary.overflowMode = TextOverflowModes.Truncate;
        _choiceInfo = UiKit.Text(UiKit.Place(panel, "choice_info", SideX, 192f, SideWidth, RowHeight), "", 17f, UiKit.Parchment, false);
        _choiceInfo.alignment = TextAlignmentOptions.Left;
        for (int i = 0; i < JobChoices; i++)
        {
            // Copies the loop variable so each lambda keeps its own index. All iterations of a C#
            // for loop share the one `i`, so lambdas capturing it would all see 10.
            int index = i;
            // Buttons sit 44 units apart. The tenth starts at 252 + 9 × 44 = 648 and ends at 686,
            // above the bottom buttons at 698.
            _choices[i] = UiKit.Button(panel, "choice_" + i, SideX, 252f + i * 44f, SideWidth, 38f, "", () => OnChoice(index), out _choiceLabels[i]);
            _choiceLabels[i].fontSize = 16f;
        }
        float bottomY = 698f;
        _noJob = UiKit.Button(panel, "no_job", SideX, bottomY, 219f, 38f, "Leave its job", OnNoJob, out var noJobLabel);
        noJobLabel.color = UiKit.Ember;
        _back = UiKit.Button(panel, "back", 1341f, bottomY, 219f, 38f, "Back", OnBack, out _);

        var hint = UiKit.Text(UiKit.Place(panel, "hint", 0f, 836f, Width, 24f), "", 16f, UiKit.Muted, false, TextAlignmentOptions.Center);
        // Localization replaces `$KEY_Use` with the key bound to Use.
        hint.text = Localization.instance.Localize("Villagers take a job only when you give them one.   [<color=#FFC85C>$KEY_Use</color>] or [<color=#FFC85C>Esc</color>] close");

        // The canvas is built hidden. Show turns it on.
        _canvas.SetActive(false);
    }

    /// <summary>
    /// Builds one row 48 units tall (RowHeight minus 6). Its buttons capture the Row object, so
    /// they act on whatever villager the row holds at click time.
    /// </summary>
    private Row BuildRow(Transform panel, float y, int index)
    {
        var row = new Row { Root = UiKit.Place(panel, "row_" + index, ListX, y, ListWidth, RowHeight - 6f) };
        row.Background = UiKit.Image(row.Root, UiKit.Sprite("panel_interior_bkg_128", "sunken"), new Color(0f, 0f, 0f, 0.3f));
        row.Background.raycastTarget = false;
        row.Name = Cell("name", 12f, 162f, 19f, UiKit.Parchment);
        row.Talent = Cell("talent", 176f, 168f, 16f, UiKit.Parchment);
        row.Job = Cell("job", 346f, 148f, 17f, UiKit.Parchment);
        row.Doing = Cell("doing", 496f, 178f, 14f, UiKit.Muted);
        row.Health = Cell("health", 676f, 50f, 17f, UiKit.Parchment, TextAlignmentOptions.Center);
        row.Food = Cell("food", 728f, 50f, 17f, UiKit.Parchment, TextAlignmentOptions.Center);
        row.Warmth = Cell("warmth", 780f, 50f, 17f, UiKit.Parchment, TextAlignmentOptions.Center);
        row.Morale = Cell("morale", 832f, 50f, 17f, UiKit.Parchment, TextAlignmentOptions.Center);
        row.Button = UiKit.Button(row.Root, "job_button", 890f, 6f, 70f, 36f, "Job", () => OnJobButton(row), out row.ButtonLabel);
        UiKit.Button(row.Root, "call_button", 964f, 6f, 70f, 36f, "Call", () => OnCall(row), out _);
        return row;

        TextMeshProUGUI Cell(string name, float x, float w, float size, Color color, TextAlignmentOptions alignment = TextAlignmentOptions.Left)
        {
            var t = UiKit.Text(UiKit.Place(row.Root, name, x, 3f, w, RowHeight - 12f), "", size, color, false, alignment);
            // Only the "doing" cell wraps its text. The other cells stay on one line.
            t.enableWordWrapping = name == "doing";
            return t;
        }
    }

    /// <summary>
    /// Holds one reusable list row. A null Villager means the row is hidden and its buttons do
    /// nothing.
    /// </summary>
    private sealed class Row
    {
        internal RectTransform Root;
        internal Image Background;
        internal TextMeshProUGUI Name, Talent, Job, Doing, Health, Food, Warmth, Morale, ButtonLabel;
        internal Button Button;
        internal Villager Villager;
    }
}
