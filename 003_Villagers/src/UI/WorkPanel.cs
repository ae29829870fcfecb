/*
 * Shows one shared overlay window for whichever village piece was opened last: a workplace, the
 * farm, the stoker's shed, a field or the pantry. A static Open call records the target, builds
 * the canvas once if needed, then rebuilds the rows for that kind of target and fills them. After
 * that, Update keeps the panel alive only while the local player stays within reach of a target
 * that still exists, and redraws it every few tenths of a second. Each click handler changes the
 * target's own setting and redraws at once, so the panel holds no choice of its own. BlocksInput
 * lets other code keep the world still while the panel is open and for one frame after it closes.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Villagers.UI;

/// A window for the pieces the villagers work at.
/// On a workplace it picks what the worker makes.
/// On the farm it sets how the villagers share the free ground between crops.
/// On the stoker's shed it picks which machines nearby are tended.
/// On a field it picks which crops its ground becomes: none reads as "follow
/// the farm's priorities".
/// On the pantry it picks which food the villagers may eat.
///
/// It is a canvas of its own raised over the game's HUD. Esc or [$KEY_Use]
/// close it.
internal class WorkPanel : MonoBehaviour
{
	/// <summary>
	/// One row type serves every mode, and each mode fills only its own fields: product rows use
	/// Product, Requirement and a Choose button; farm rows use Crop and Priority; shed rows use
	/// Station; pantry rows use FoodKey; field rows use Crop, where a null Crop is the "Any crop"
	/// row.
	/// </summary>
	private sealed class Row
	{
		/// <summary>
		/// The row's own rect under the panel; BuildRows destroys its game object to remove the
		/// whole row.
		/// </summary>
		internal RectTransform Root;
		internal WorkProducts.Product Product;
		internal TextMeshProUGUI Label;
		internal TextMeshProUGUI Detail;
		internal TextMeshProUGUI Requirement;
		internal TextMeshProUGUI ToggleLabel;
		internal Image Background;
		/// <summary>
		/// In station, food and field rows the whole row is the button, with Background as its
		/// graphic; in product rows it is a separate Choose button.
		/// </summary>
		internal Button Toggle;
		internal FarmCrops.Crop Crop;
		internal TextMeshProUGUI Priority;
		internal Smelter Station;
		internal string FoodKey;
	}

	/// <summary>
	/// Height of one row in the two-column layouts; each row is drawn 8 units shorter, which leaves
	/// a gap between rows.
	/// </summary>
	private const float CropRowHeight = 76f;

	/// <summary>
	/// Width of one column; the left column starts at x 40 and the right at 40 + 455 + 10 = 505, so
	/// the right column ends at 960 inside the 1000-wide panel.
	/// </summary>
	private const float CropColumnWidth = 455f;
	private const float Width = 1000f;
	private const float RowHeight = 76f;
	/// <summary>
	/// Rows start below the progress bar, which sits at y 180 and is 24 high.
	/// </summary>
	private const float RowsTop = 236f;
	/// <summary>
	/// Distance from the player, in world units, past which Update closes the panel.
	/// </summary>
	private const float MaxDistance = 12f;
	/// <summary>
	/// Seconds between redraws, counted in unscaled time.
	/// </summary>
	private const float RefreshInterval = 0.3f;
	// Two columns of rows, like the crop lists: a long list is cut short and
	// only the first ones kept.
	private const int MaxStations = 16;

	/// <summary>
	/// Set in Awake; the static Open methods do nothing but log a warning until a WorkPanel exists.
	/// </summary>
	private static WorkPanel s_instance;
	// So the key press that closes the panel does not also reach the game:
	// set the frame the panel closes.
	private static int s_closedFrame = -10;

	/// <summary>
	/// Built once by Build and only shown or hidden afterwards; OnDestroy destroys it.
	/// </summary>
	private GameObject _canvas;
	private RectTransform _panel;
	/// <summary>
	/// At most one of these three holds the open target; Show sets all three and Close clears all
	/// three.
	/// </summary>
	private Workplace _workplace;
	private WoodcuttingZone _field;
	private Pantry _pantry;
	/// <summary>
	/// The frame Show ran; Update ignores the close keys on this frame and the next, so the press
	/// that opened the panel cannot close it again.
	/// </summary>
	private int _openedFrame;
	private float _refreshTimer;
	private TextMeshProUGUI _title;
	private TextMeshProUGUI _subtitle;
	private TextMeshProUGUI _now;
	private Image _progressBar;
	private TextMeshProUGUI _progressValue;
	private TextMeshProUGUI _hint;
	private readonly List<Row> _rows = new();

	/// <summary>
	/// The open target, or null when the panel is closed; Unity's null check also treats a
	/// destroyed workplace, field or pantry as null here.
	/// </summary>
	private Component Target
	{
		get
		{
			if (_workplace != null) return _workplace;
			if (_field != null) return _field;
			return _pantry;
		}
	}

	/// While a work panel is open, and the frame after it closed, the world
	/// behind it must not react to pointer and keyboard.
	internal static bool BlocksInput =>
		(s_instance != null && s_instance.Target != null) || Time.frameCount - s_closedFrame <= 1;

	/// <summary>
	/// Opens the panel on a workplace; its Kind later picks product, farm or shed layout.
	/// </summary>
	internal static void Open(Workplace workplace)
	{
		if (s_instance == null)
		{
			VillagersPlugin.Log.LogWarning("Work panel not available.");
			return;
		}

		s_instance.Show(workplace, null);
	}

	internal static void Open(WoodcuttingZone field)
	{
		if (s_instance == null)
		{
			VillagersPlugin.Log.LogWarning("Work panel not available.");
			return;
		}

		s_instance.Show(null, field);
	}

	/// The villagers' pantry: which food they may take.
	internal static void Open(Pantry pantry)
	{
		if (s_instance == null)
		{
			VillagersPlugin.Log.LogWarning("Work panel not available.");
			return;
		}

		s_instance.Show(null, null, pantry);
	}

	/// <summary>
	/// The last WorkPanel to wake becomes the one the static Open calls use.
	/// </summary>
	private void Awake() => s_instance = this;

	private void OnDestroy()
	{
		if (_canvas != null) Destroy(_canvas);
		// Only clears the static reference if no other panel has taken it over.
		if (s_instance == this) s_instance = null;
	}

	/// <summary>
	/// Order matters: the canvas must exist before BuildRows places rows on it, and the target
	/// fields must be set before BuildRows and Refresh read them.
	/// </summary>
	private void Show(Workplace workplace, WoodcuttingZone field, Pantry pantry = null)
	{
		if (_canvas == null) Build();

		_workplace = workplace;
		_field = field;
		_pantry = pantry;
		_openedFrame = Time.frameCount;
		BuildRows();
		_canvas.SetActive(true);
		Refresh();
	}

	private void Close()
	{
		// Returns early when already closed, so repeated calls from Update do not keep moving
		// s_closedFrame forward.
		if (Target == null && (_canvas == null || !_canvas.activeSelf)) return;

		_workplace = null;
		_field = null;
		_pantry = null;
		// BlocksInput stays true for this frame and the next.
		s_closedFrame = Time.frameCount;
		if (_canvas != null) _canvas.SetActive(false);
	}

	private void Update()
	{
		var target = Target;
		// A target that was destroyed while the panel was open reads as null here and hides the
		// canvas.
		if (target == null)
		{
			if (_canvas != null && _canvas.activeSelf) Close();
			return;
		}

		var player = Player.m_localPlayer;
		// Closes when there is no local player, when the target's world record is gone, or when
		// the player walked more than MaxDistance away.
		if (player == null || VillageWorld.GetZdo(target) == null
		                             || Vector3.Distance(player.transform.position, target.transform.position) > MaxDistance)
		{
			Close();
			return;
		}

		// With the panel opened on frame 100, the close keys are first checked on frame 102.
		if (Time.frameCount > _openedFrame + 1 &&
		    (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyButtonB")))
		{
			Close();
			return;
		}

		// Unscaled time keeps the redraw going even when the game's time scale is changed.
		_refreshTimer -= Time.unscaledDeltaTime;
		if (_refreshTimer > 0f) return;
		_refreshTimer = RefreshInterval;
		Refresh();
	}

	/// <summary>
	/// Dispatches on the open target: field, then pantry, then the workplace by its Kind; anything
	/// else is a product workplace and is drawn below.
	/// </summary>
	private void Refresh()
	{
		if (_field != null)
		{
			RefreshField(_field);
			return;
		}

		if (_pantry != null)
		{
			RefreshPantry(_pantry);
			return;
		}

		var workplace = _workplace;
		if (workplace.Kind == JobKind.Farmer)
		{
			RefreshFarm(workplace);
			return;
		}

		if (workplace.Kind == JobKind.Stoker)
		{
			RefreshStoker(workplace);
			return;
		}

		var tool = workplace.GetBestTool();
		// Tier -1 stands for no tool, so the check tier >= product.Tier fails for every product
		// whose Tier is zero or above.
		var tier = tool != null ? tool.m_shared.m_toolTier : -1;
		var worker = VillageWorld.WorkClaim.GetHolderName(workplace);

		_title.text = workplace.Title;
		// The durability share is rounded up and divided by at least 1, so a tool with 75 of 150
		// durability reads 50%.
		var toolLine = tool != null
			? $"{Localization.instance.Localize(tool.m_shared.m_name)} <color=#B8AE9A>(tier {tier}" +
				(tool.m_shared.m_useDurability ? $", {(int)Mathf.Ceil(tool.m_durability / Mathf.Max(1f, tool.GetMaxDurability()) * 100f)}%" : "") +
				")</color>"
			: $"<color=#FF9060>no {workplace.ToolName}: put one inside</color>";
		_subtitle.text = (worker.Length > 0 ? $"<color=#FFC85C>{worker}</color>" : "<color=#B8AE9A>No worker yet</color>") +
		                 $"   ·   {char.ToUpperInvariant(workplace.ToolName[0])}{workplace.ToolName.Substring(1)}: {toolLine}";

		var selected = workplace.SelectedProduct;
		// Without a tool nothing is asked for; CurrentProduct gives null when the workplace cannot
		// make anything now.
		var making = tool != null ? workplace.CurrentProduct(tier) : null;
		if (making != null)
		{
			_now.text = $"Now making: {making.Label}";
			_progressBar.fillAmount = workplace.Progress;
			_progressValue.text = $"{workplace.Progress * 100f:0}%";
		}
		else
		{
			// The cases are tried in order: no product chosen, no tool, a tool below the chosen
			// product's tier, and otherwise the remaining reason shown is a full workplace.
			_now.text = selected == null
				? "<color=#FFB060>Nothing it can make: check the config</color>"
				: tool == null
					? $"<color=#FFB060>Waiting for a {workplace.ToolName}</color>"
					: selected.Tier > tier
						? $"<color=#FFB060>{selected.Label} needs a better {workplace.ToolName} (tier {selected.Tier})</color>"
						: "<color=#FFB060>No room inside: empty it, or wait for the evening haul</color>";
			_progressBar.fillAmount = 0f;
			_progressValue.text = "";
		}

		foreach (var row in _rows)
		{
			var product = row.Product;
			var chosen = product == selected;
			// Products above the tool's tier stay listed but their requirement is drawn in red.
			var canMake = tier >= product.Tier;

			row.Detail.text = $"One every {product.Seconds:0} s of work   ·   {workplace.CountItem(product.Name)} inside";
			row.Requirement.text = $"<color={(canMake ? "#8FE08F" : "#FF8070")}>{char.ToUpperInvariant(workplace.ToolName[0])}{workplace.ToolName.Substring(1)} tier {product.Tier}</color>";
			row.ToggleLabel.text = chosen ? "<color=#8FE08F>MAKING</color>" : "<color=#C8C0B0>Choose</color>";
			row.Background.color = chosen ? new Color(0.2f, 0.32f, 0.16f, 0.55f) : new Color(0f, 0f, 0f, 0.3f);
		}
	}

	/// The farm: how the villagers share the free ground between the crops
	/// whose seeds are inside.
	private void RefreshFarm(Workplace farm)
	{
		var tool = farm.GetBestTool();
		var worker = VillageWorld.WorkClaim.GetHolderName(farm);

		_title.text = farm.Title;
		var toolLine = tool != null
			? Localization.instance.Localize(tool.m_shared.m_name)
			: "<color=#FF9060>none: it only harvests</color>";
		_subtitle.text = (worker.Length > 0 ? $"<color=#FFC85C>{worker}</color>" : "<color=#B8AE9A>No farmer yet</color>") +
		                 $"   ·   Cultivator: {toolLine}";

		// A crop counts as sown only if the farm holds at least SeedAmount of its seed.
		var sown = _rows.Where(r => farm.CountItem(r.Crop.SeedName) >= r.Crop.SeedAmount).ToList();
		var total = sown.Sum(r => farm.CropPriority(r.Crop));
		// Shares use integer division: priorities 3 and 1 give 3*100/4 = 75% and 1*100/4 = 25%,
		// while three crops at priority 1 each show 33%.
		_now.text = sown.Count == 0
			? "<color=#FFB060>No seeds inside: put inside what to sow</color>"
			: "Share of the free ground: " + string.Join(", ",
				sown.Select(r => $"{r.Crop.DisplayName} {farm.CropPriority(r.Crop) * 100 / total}%"));

		foreach (var row in _rows)
		{
			var inside = farm.CountItem(row.Crop.SeedName);
			var priority = farm.CropPriority(row.Crop);

			row.Detail.text = inside > 0
				? $"{inside} {row.Crop.SeedDisplayName} inside"
				: $"<color=#B8AE9A>No seeds inside</color>";
			row.Priority.text = $"<color=#FFC85C>{priority}</color>";
			// Greener the higher the priority: alpha is 0.25 at priority 1 and 0.65 at priority 5;
			// crops without enough seed stay dark.
			row.Background.color = inside >= row.Crop.SeedAmount
				? new Color(0.2f, 0.32f, 0.16f, 0.15f + 0.1f * priority)
				: new Color(0f, 0f, 0f, 0.3f);
		}
	}

	/// <summary>
	/// Adds delta, -1 or +1, to the crop's priority; the stored value is whatever SetCropPriority
	/// keeps.
	/// </summary>
	private void OnPriority(Row row, int delta)
	{
		if (_workplace == null) return;

		_workplace.SetCropPriority(row.Crop, _workplace.CropPriority(row.Crop) + delta);
		Refresh();
	}

	private void OnChoose(Row row)
	{
		if (_workplace == null) return;

		_workplace.Select(row.Product);
		Refresh();
	}

	/// <summary>
	/// Builds the canvas and the fixed parts of the panel once; the rows are added later by
	/// BuildRows for each target.
	/// </summary>
	private void Build()
	{
		_canvas = new GameObject("WorkPanelCanvas", typeof(RectTransform));
		// Keeps the canvas across scene loads, so OnDestroy must destroy it by hand.
		DontDestroyOnLoad(_canvas);

		var canvas = _canvas.AddComponent<Canvas>();
		canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		// Over every game window.
		canvas.sortingOrder = 122;

		var scaler = _canvas.AddComponent<CanvasScaler>();
		scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
		// Scales the layout from a 1920 by 1080 design, weighing width and height equally.
		scaler.referenceResolution = new Vector2(1920, 1080);
		scaler.matchWidthOrHeight = 0.5f;
		_canvas.AddComponent<GraphicRaycaster>();

		// Covers the whole screen and catches clicks, so nothing behind the panel receives them.
		var dim = UiKit.Image(UiKit.Fill(_canvas.transform, "dim"), null, new Color(0f, 0f, 0f, 0.6f));
		dim.raycastTarget = true;

		_panel = UiKit.Rect(_canvas.transform, "panel", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
			Vector2.zero, Vector2.zero);
		_panel.sizeDelta = new Vector2(Width, 600f);
		// When no wood sprite is found, back is null and a flat dark brown fill is used instead.
		var back = UiKit.Sprite("woodpanel_trophys", "woodpanel_settings", "woodpanel_512x512",
			"woodpanel_large", "woodpanel_highres");
		UiKit.Image(_panel, back, back != null ? Color.white : new Color(0.16f, 0.11f, 0.08f, 0.98f));
		UiKit.Image(UiKit.Fill(_panel, "board", 22f), UiKit.Sprite("panel_interior_bkg_128", "panel_bkg_128_transparent"),
			new Color(0f, 0f, 0f, 0.35f));

		_title = UiKit.Text(UiKit.Place(_panel, "title", 46f, 26f, 860f, 58f), "", 50f, UiKit.Gold, true);
		_title.enableWordWrapping = false;
		_subtitle = UiKit.Text(UiKit.Place(_panel, "subtitle", 48f, 86f, Width - 100f, 28f), "", 20f, UiKit.Parchment);

		UiKit.Image(UiKit.Place(_panel, "braid", 30f, 118f, Width - 60f, 22f),
			UiKit.Sprite("BraidLineHorisontalMedium", "panel_separator"), Color.white, true);

		_now = UiKit.Text(UiKit.Place(_panel, "now", 48f, 148f, Width - 96f, 28f), "", 20f, UiKit.Parchment);
		_progressBar = UiKit.Bar(_panel, "progress", 48f, 180f, 904f, 24f, new Color(0.95f, 0.72f, 0.3f),
			out _progressValue);

		var close = UiKit.Button(_panel, "close", Width - 70f, 24f, 44f, 44f, "", () => Close(), out _);
		var xsprite = UiKit.Sprite("x_no");
		// Falls back to a plain "X" label when the cross sprite is missing.
		if (xsprite != null) UiKit.Image(UiKit.Fill(close.transform, "x", 9f), xsprite, UiKit.Parchment);
		else close.GetComponentInChildren<TextMeshProUGUI>().text = "X";

		_hint = UiKit.Text(UiKit.Place(_panel, "hint", 0f, 556f, Width, 24f), "", 16f, UiKit.Muted, false,
			TextAlignmentOptions.Center);

		_canvas.SetActive(false);
	}

	/// <summary>
	/// Removes the previous target's rows and lays out new ones for the current target, resizing
	/// the panel and moving the hint to its bottom.
	/// </summary>
	private void BuildRows()
	{
		foreach (var row in _rows) Destroy(row.Root.gameObject);

		_rows.Clear();

		// True for every layout without timed output: field, pantry, farm and shed.
		var farm = _field != null || _pantry != null || _workplace.Kind == JobKind.Farmer ||
		           _workplace.Kind == JobKind.Stoker;

		// The progress bar only means something for a worker with timed output.
		_progressBar.transform.parent.gameObject.SetActive(!farm);
		// The status line gets 80 units of height in those layouts, room for several lines of
		// text.
		_now.rectTransform.sizeDelta = new Vector2(904f, farm ? 80f : 28f);

		if (_field != null)
		{
			BuildFieldRows();
			return;
		}

		if (_pantry != null)
		{
			BuildPantryRows();
			return;
		}

		if (_workplace.Kind == JobKind.Stoker)
		{
			BuildStokerRows();
			return;
		}

		if (farm)
		{
			BuildCropRows();
			return;
		}

		var products = WorkProducts.All(_workplace.Kind);
		for (var i = 0; i < products.Count; i++)
		{
			_rows.Add(BuildRow(products[i], RowsTop + i * RowHeight, i));
		}

		// Four products give 236 + 4*76 + 70 = 610 units of height, with the hint 44 units above
		// the bottom.
		var height = RowsTop + products.Count * RowHeight + 70f;
		_panel.sizeDelta = new Vector2(Width, height);
		_hint.rectTransform.anchoredPosition = new Vector2(0f, -(height - 44f));
		_hint.text = Localization.instance
			.Localize("Choose the material the worker should make: one piece at a time, finer materials take longer.   [<color=#FFC85C>$KEY_Use</color>] or [<color=#FFC85C>Esc</color>] close");
	}

	/// The farm's crops in two columns, with the priority buttons at the right
	/// edge of each row.
	private void BuildCropRows()
	{
		// Crop i goes to column i % 2 and row i / 2, so crops 0 and 1 share the first row.
		var crops = FarmCrops.All;
		for (var i = 0; i < crops.Count; i++)
		{
			_rows.Add(BuildCropRow(crops[i], 40f + (i % 2) * (CropColumnWidth + 10f), RowsTop + (i / 2) * CropRowHeight, i));
		}

		// Rounds the number of rows up: 5 crops need (5 + 1) / 2 = 3 rows, for 236 + 3*76 + 70 =
		// 534 units.
		var height = RowsTop + ((crops.Count + 1) / 2) * CropRowHeight + 70f;
		_panel.sizeDelta = new Vector2(Width, height);
		_hint.rectTransform.anchoredPosition = new Vector2(0f, -(height - 44f));
		_hint.text = Localization.instance
			.Localize("Priority 1-5: each crop gets a share of the free ground in proportion to it.   [<color=#FFC85C>$KEY_Use</color>] or [<color=#FFC85C>Esc</color>] close");
	}

	/// Two columns, nearest machines first: only the closest ones of a long
	/// fleet are shown.
	private void BuildStokerRows()
	{
		var origin = _workplace.transform.position;
		// Sorts by ground distance from the shed and keeps the nearest MaxStations.
		var stations = StokerStations.Around(origin)
			.OrderBy(s => Utils.DistanceXZ(s.transform.position, origin))
			.Take(MaxStations)
			.ToList();

		for (var i = 0; i < stations.Count; i++)
		{
			_rows.Add(BuildStationRow(stations[i], 40f + (i % 2) * (CropColumnWidth + 10f), RowsTop + (i / 2) * CropRowHeight, i));
		}

		// Keeps at least one row of height, so with no machines the panel is still 236 + 76 + 70 =
		// 382 units high.
		var height = RowsTop + Mathf.Max(1, (stations.Count + 1) / 2) * CropRowHeight + 70f;
		_panel.sizeDelta = new Vector2(Width, height);
		_hint.rectTransform.anchoredPosition = new Vector2(0f, -(height - 44f));
		_hint.text = Localization.instance
			.Localize("Click a machine to tend it or to leave it alone.   [<color=#FFC85C>$KEY_Use</color>] or [<color=#FFC85C>Esc</color>] close");
	}

	private Row BuildStationRow(Smelter station, float x, float y, int index)
	{
		var row = new Row
		{
			Station = station,
			Root = UiKit.Place(_panel, $"station_{index}", x, y, CropColumnWidth, CropRowHeight - 8f)
		};

		row.Background = UiKit.Image(row.Root, UiKit.Sprite("panel_interior_bkg_128", "sunken"),
			new Color(0f, 0f, 0f, 0.3f));

		// The whole row is clickable; the button tints its background graphic.
		row.Toggle = row.Root.gameObject.AddComponent<Button>();
		row.Toggle.targetGraphic = row.Background;
		row.Toggle.onClick.AddListener(() => OnToggleStation(row));

		// The machine's own picture, from the piece it belongs to.
		var icon = UiKit.Slot(row.Root, "icon", 12f, 8f, 52f);
		// The icon is taken from the piece the machine belongs to and stays empty if there is
		// none.
		var piece = station.GetComponentInParent<Piece>();
		icon.sprite = piece != null ? piece.m_icon : null;

		row.Label = UiKit.Text(UiKit.Place(row.Root, "label", 76f, 6f, 250f, 30f),
			StokerStations.DisplayName(station), 22f, UiKit.Parchment, false);
		row.Label.enableWordWrapping = false;

		row.Detail = UiKit.Text(UiKit.Place(row.Root, "detail", 76f, 36f, 270f, 26f), "", 16f, UiKit.Muted, false);
		row.Detail.enableWordWrapping = false;

		row.ToggleLabel = UiKit.Text(UiKit.Place(row.Root, "state", 330f, 14f, 112f, 40f), "", 20f, UiKit.Parchment, false,
			TextAlignmentOptions.Right);
		row.ToggleLabel.enableWordWrapping = false;

		return row;
	}

	private void RefreshStoker(Workplace shed)
	{
		var worker = VillageWorld.WorkClaim.GetHolderName(shed);
		var all = StokerStations.Around(shed.transform.position);
		// Counts every machine in range, not just the MaxStations shown as rows.
		var tended = all.Count(shed.IsTended);

		_title.text = shed.Title;
		_subtitle.text = (worker.Length > 0 ? $"<color=#FFC85C>{worker}</color>" : "<color=#B8AE9A>No stoker yet</color>") +
		                 $"   ·   Tends {tended} of {all.Count} machine(s) within {ModConfig.StokerRadius.Value:0} m" +
		                 (all.Count > MaxStations ? $" (the {MaxStations} closest shown)" : "");
		_now.text = shed.StokerLines();

		foreach (var row in _rows)
		{
			var station = row.Station;
			// A row whose machine was destroyed or lost its world record after the rows were built
			// is marked Gone and not read further.
			if (station == null || StokerStations.ZdoOf(station) == null)
			{
				row.Detail.text = "<color=#B8AE9A>Gone</color>";
				row.ToggleLabel.text = "";
				continue;
			}

			var t = shed.IsTended(station);
			var parts = new List<string>();
			// The fuel part is shown only for machines with a fuel item.
			if (station.m_fuelItem != null) parts.Add($"Fuel {StokerStations.Fuel(station):0}/{station.m_maxFuel}");
			parts.Add($"Load {StokerStations.Queued(station)}/{station.m_maxOre}");
			var ready = StokerStations.Ready(station);
			if (ready > 0) parts.Add($"<color=#8FE08F>{ready} ready</color>");
			parts.Add($"{Utils.DistanceXZ(station.transform.position, shed.transform.position):0} m");

			row.Detail.text = string.Join("  ·  ", parts);
			row.ToggleLabel.text = t ? "<color=#8FE08F>TENDED</color>" : "<color=#B8AE9A>IGNORED</color>";
			row.Background.color = t ? new Color(0.2f, 0.32f, 0.16f, 0.55f) : new Color(0f, 0f, 0f, 0.3f);
		}
	}

	/// <summary>
	/// Flips the tended state of the clicked machine on the shed's own record.
	/// </summary>
	private void OnToggleStation(Row row)
	{
		if (_workplace == null || row.Station == null) return;

		_workplace.SetTended(row.Station, !_workplace.IsTended(row.Station));
		Refresh();
	}

	/// The pantry's kinds of food in two columns, the first MaxStations of them.
	private void BuildPantryRows()
	{
		// Keeps the first MaxStations kinds in the order FoodKinds gives them.
		var kinds = _pantry.FoodKinds().Take(MaxStations).ToList();

		for (var i = 0; i < kinds.Count; i++)
		{
			_rows.Add(BuildFoodRow(kinds[i], 40f + (i % 2) * (CropColumnWidth + 10f),
				RowsTop + (i / 2) * CropRowHeight, i));
		}

		var height = RowsTop + Mathf.Max(1, (kinds.Count + 1) / 2) * CropRowHeight + 70f;
		_panel.sizeDelta = new Vector2(Width, height);
		_hint.rectTransform.anchoredPosition = new Vector2(0f, -(height - 44f));
		_hint.text = Localization.instance
			.Localize("Click a food to let the villagers eat it or to keep it for yourself.   [<color=#FFC85C>$KEY_Use</color>] or [<color=#FFC85C>Esc</color>] close");
	}

	private Row BuildFoodRow(Pantry.FoodKind food, float x, float y, int index)
	{
		var row = new Row
		{
			FoodKey = food.Key,
			Root = UiKit.Place(_panel, $"food_{index}", x, y, CropColumnWidth, CropRowHeight - 8f)
		};

		row.Background = UiKit.Image(row.Root, UiKit.Sprite("panel_interior_bkg_128", "sunken"),
			new Color(0f, 0f, 0f, 0.3f));

		row.Toggle = row.Root.gameObject.AddComponent<Button>();
		row.Toggle.targetGraphic = row.Background;
		row.Toggle.onClick.AddListener(() => OnToggleFood(row));

		UiKit.Slot(row.Root, "icon", 12f, 8f, 52f).sprite = food.Item.GetIcon();

		row.Label = UiKit.Text(UiKit.Place(row.Root, "label", 76f, 6f, 250f, 30f),
			Localization.instance.Localize(food.Item.m_shared.m_name), 22f, UiKit.Parchment, false);
		row.Label.enableWordWrapping = false;

		row.Detail = UiKit.Text(UiKit.Place(row.Root, "detail", 76f, 36f, 250f, 26f), "", 16f, UiKit.Muted, false);
		row.Detail.enableWordWrapping = false;

		row.ToggleLabel = UiKit.Text(UiKit.Place(row.Root, "state", 330f, 14f, 112f, 40f), "", 20f, UiKit.Parchment, false,
			TextAlignmentOptions.Right);
		row.ToggleLabel.enableWordWrapping = false;

		return row;
	}

	private void RefreshPantry(Pantry pantry)
	{
		var all = pantry.FoodKinds();
		var allowed = all.Count(k => pantry.IsAllowed(k.Key));

		_title.text = "Village Pantry";
		// The count covers every kind in the pantry, not only the rows shown.
		_subtitle.text = $"The villagers may eat {allowed} of {all.Count} kind(s) of food" +
		                 (all.Count > MaxStations ? $" (the first {MaxStations} shown)" : "");

		// The food a villager takes next.
		var next = pantry.PickFood();
		// An empty pantry is reported first; otherwise a null PickFood means no kind is allowed to
		// be eaten.
		if (all.Count == 0)
		{
			_now.text = "<color=#FFB060>Empty: put food inside, then choose here what the villagers may eat</color>";
		}
		else if (next == null)
		{
			_now.text = "<color=#FFB060>Nothing they may eat: they will go hungry</color>";
		}
		else
		{
			var value = Pantry.FoodValue(next);
			// Each villager's daily use is divided by the next food's value: a daily use of 60 and
			// a food worth 20 read "about 3 of these".
			_now.text = "They eat the humblest allowed food first. Next: <color=#FFC85C>" +
			            Localization.instance.Localize(next.m_shared.m_name) + "</color>" +
			            $"\nEach villager uses {ModConfig.HungerPerDay.Value:0} of its food bar a day: about {ModConfig.HungerPerDay.Value / value:0.#} of these.";
		}

		foreach (var row in _rows)
		{
			// Rows keep only the food key, so each refresh looks the kind up again; a kind no
			// longer present reads Gone.
			var food = all.FirstOrDefault(k => k.Key == row.FoodKey);
			var allowedNow = pantry.IsAllowed(row.FoodKey);

			row.Detail.text = food != null
				? $"+{Pantry.FoodValue(food.Item):0} food   ·   " + (food.Count > 0 ? $"{food.Count} inside" : "<color=#B8AE9A>none inside</color>")
				: "<color=#B8AE9A>Gone</color>";
			row.ToggleLabel.text = allowedNow ? "<color=#8FE08F>EATEN</color>" : "<color=#FF8070>FORBIDDEN</color>";
			row.Background.color = allowedNow ? new Color(0.2f, 0.32f, 0.16f, 0.55f) : new Color(0.35f, 0.08f, 0.06f, 0.45f);
		}
	}

	/// <summary>
	/// Flips whether the clicked food may be eaten and redraws.
	/// </summary>
	private void OnToggleFood(Row row)
	{
		if (_pantry == null || row.FoodKey == null) return;

		_pantry.SetAllowed(row.FoodKey, !_pantry.IsAllowed(row.FoodKey));
		Refresh();
	}

	/// "Any crop" plus every crop, in two columns, with a click choosing which
	/// crops the ground here becomes: none of them means the farm's own
	/// priorities.
	private void BuildFieldRows()
	{
		// The leading null entry is the "Any crop" row, so there is one more row than there are
		// crops.
		var crops = new List<FarmCrops.Crop> { null };
		crops.AddRange(FarmCrops.All);

		for (var i = 0; i < crops.Count; i++)
		{
			_rows.Add(BuildFieldRow(crops[i], 40f + (i % 2) * (CropColumnWidth + 10f), RowsTop + (i / 2) * CropRowHeight, i));
		}

		var height = RowsTop + ((crops.Count + 1) / 2) * CropRowHeight + 70f;
		_panel.sizeDelta = new Vector2(Width, height);
		_hint.rectTransform.anchoredPosition = new Vector2(0f, -(height - 44f));
		_hint.text = Localization.instance
			.Localize("Click one or more crops, click again to remove one. Any crop: the farm's priorities.   [<color=#FFC85C>$KEY_Use</color>] or [<color=#FFC85C>Esc</color>] close");
	}

	private Row BuildFieldRow(FarmCrops.Crop crop, float x, float y, int index)
	{
		var row = new Row
		{
			Crop = crop,
			Root = UiKit.Place(_panel, $"field_{index}", x, y, CropColumnWidth, CropRowHeight - 8f)
		};

		row.Background = UiKit.Image(row.Root, UiKit.Sprite("panel_interior_bkg_128", "sunken"),
			new Color(0f, 0f, 0f, 0.3f));

		row.Toggle = row.Root.gameObject.AddComponent<Button>();
		row.Toggle.targetGraphic = row.Background;
		row.Toggle.onClick.AddListener(() => OnPickField(row));

		// The crop's own piece stands for it; "Any crop" has none and takes the
		// field's own picture so the row keeps a picture of the same size.
		var fieldPiece = _field.GetComponent<Piece>();
		var icon = UiKit.Slot(row.Root, "icon", 12f, 8f, 52f);
		icon.sprite = crop != null ? crop.Piece.m_icon : fieldPiece != null ? fieldPiece.m_icon : null;

		row.Label = UiKit.Text(UiKit.Place(row.Root, "label", 76f, 6f, 250f, 30f),
			crop != null ? crop.DisplayName : "Any crop", 22f, UiKit.Parchment, false);
		row.Label.enableWordWrapping = false;

		row.Detail = UiKit.Text(UiKit.Place(row.Root, "detail", 76f, 36f, 250f, 26f), "", 16f, UiKit.Muted, false);
		row.Detail.enableWordWrapping = false;

		row.ToggleLabel = UiKit.Text(UiKit.Place(row.Root, "state", 330f, 14f, 112f, 40f), "", 20f, UiKit.Parchment, false,
			TextAlignmentOptions.Right);
		row.ToggleLabel.enableWordWrapping = false;

		return row;
	}

	private void RefreshField(WoodcuttingZone field)
	{
		var farm = field.GetLodge();
		// A field without a linked farm shows an empty worker name and zero seeds for every crop.
		var worker = farm != null ? VillageWorld.WorkClaim.GetHolderName(farm) : "";

		_title.text = field.GetHoverName();

		var patch = field.Patch.Count > 0
			? $"Tilled patch: {field.PatchArea:0} sq m"
			: "<color=#FF9060>Not on tilled ground: rebuild it on the field</color>";
		_subtitle.text = (farm != null
			                 ? worker.Length > 0 ? $"Works for <color=#FFC85C>{worker}</color>'s farm" : "<color=#B8AE9A>Its farm has no farmer yet</color>"
			                 : "<color=#FF9060>No Village Farm linked</color>") +
		                 $"   ·   {patch}";

		var chosen = field.FieldCrops;
		var status = chosen.Count > 0
			? $"Grows: <color=#FFC85C>{WoodcuttingZone.CropNames(chosen)}</color>"
			: "Grows: any crop, by the farm's priorities";

		// Lists chosen crops whose seed count in the farm is below SeedAmount; without a farm
		// nothing is listed.
		var missing = farm != null ? chosen.Where(c => farm.CountItem(c.SeedName) < c.SeedAmount).ToList() : new List<FarmCrops.Crop>();
		if (missing.Count > 0) status += $"\n<color=#FFB060>Missing in the farm: {string.Join(", ", missing.Select(c => c.SeedDisplayName))}</color>";

		var note = field.UnreachableNote;
		if (note.Length > 0) status += $"\n<color=#FF9060>{note}</color>";
		_now.text = status;

		foreach (var row in _rows)
		{
			// The "Any crop" row is marked chosen exactly when no crop is chosen.
			var isChosen = row.Crop != null ? chosen.Contains(row.Crop) : chosen.Count == 0;

			if (row.Crop == null)
			{
				row.Detail.text = "Follows the farm's priorities";
			}
			else
			{
				var inside = farm != null ? farm.CountItem(row.Crop.SeedName) : 0;
				row.Detail.text = inside > 0 ? $"{inside} {row.Crop.SeedDisplayName} in the farm" : $"<color=#B8AE9A>No seeds in the farm</color>";
			}

			row.ToggleLabel.text = isChosen ? "<color=#8FE08F>SOWN HERE</color>" : "";
			row.Background.color = isChosen ? new Color(0.2f, 0.32f, 0.16f, 0.65f) : new Color(0f, 0f, 0f, 0.3f);
		}
	}

	/// <summary>
	/// Passes the row's crop, null for "Any crop", to the field, which adds or removes it.
	/// </summary>
	private void OnPickField(Row row)
	{
		if (_field == null) return;

		_field.ToggleFieldCrop(row.Crop);
		Refresh();
	}

	private Row BuildCropRow(FarmCrops.Crop crop, float x, float y, int index)
	{
		var row = new Row
		{
			Crop = crop,
			Root = UiKit.Place(_panel, $"crop_{index}", x, y, CropColumnWidth, CropRowHeight - 8f)
		};

		row.Background = UiKit.Image(row.Root, UiKit.Sprite("panel_interior_bkg_128", "sunken"), new Color(0f, 0f, 0f, 0.3f));
		// The background does not catch clicks here; only the minus and plus buttons act on this
		// row.
		row.Background.raycastTarget = false;

		var icon = UiKit.Slot(row.Root, "icon", 12f, 8f, 52f);
		icon.sprite = crop.Piece.m_icon;

		row.Label = UiKit.Text(UiKit.Place(row.Root, "label", 76f, 6f, 230f, 30f), crop.DisplayName, 22f, UiKit.Parchment, false);
		row.Label.enableWordWrapping = false;

		row.Detail = UiKit.Text(UiKit.Place(row.Root, "detail", 76f, 36f, 230f, 26f), "", 16f, UiKit.Muted, false);
		row.Detail.enableWordWrapping = false;

		UiKit.Button(row.Root, "less", 306f, 12f, 44f, 44f, "-", () => OnPriority(row, -1), out var lessText);
		StylePriorityButton(lessText);
		row.Priority = UiKit.Text(UiKit.Place(row.Root, "priority", 354f, 14f, 44f, 40f), "", 28f, UiKit.Gold, true,
			TextAlignmentOptions.Center);
		UiKit.Button(row.Root, "more", 402f, 12f, 44f, 44f, "+", () => OnPriority(row, 1), out var moreText);
		StylePriorityButton(moreText);

		return row;
	}

	/// Stretches a priority button's label over the whole button and styles the
	/// sign on it.
	private static void StylePriorityButton(TextMeshProUGUI text)
	{
		text.rectTransform.offsetMin = Vector2.zero;
		text.rectTransform.offsetMax = Vector2.zero;
		text.overflowMode = TextOverflowModes.Overflow;
		text.fontSize = 30f;
		text.fontStyle = FontStyles.Bold;
		text.color = UiKit.Gold;
	}

	/// One product the worker can make, with the tool tier it needs and a
	/// button to choose it.
	private Row BuildRow(WorkProducts.Product product, float y, int index)
	{
		var row = new Row
		{
			Product = product,
			Root = UiKit.Place(_panel, $"row_{index}", 40f, y, Width - 80f, RowHeight - 8f)
		};

		row.Background = UiKit.Image(row.Root, UiKit.Sprite("panel_interior_bkg_128", "sunken"), new Color(0f, 0f, 0f, 0.3f));
		row.Background.raycastTarget = false;

		var icon = UiKit.Slot(row.Root, "icon", 12f, 8f, 52f);
		// The product's item data gives the icon; the label comes from the product itself.
		icon.sprite = product.Data.GetIcon();

		row.Label = UiKit.Text(UiKit.Place(row.Root, "label", 82f, 6f, 560f, 30f), product.Label, 23f, UiKit.Parchment, false);
		row.Label.enableWordWrapping = false;

		row.Detail = UiKit.Text(UiKit.Place(row.Root, "detail", 82f, 36f, 560f, 26f), "", 17f, UiKit.Muted, false);
		row.Detail.enableWordWrapping = false;

		row.Requirement = UiKit.Text(UiKit.Place(row.Root, "tier", 650f, 20f, 120f, 28f), "", 17f, UiKit.Muted, false, TextAlignmentOptions.Right);

		// The label text is set on each refresh to MAKING or Choose.
		row.Toggle = UiKit.Button(row.Root, "choose", 780f, 14f, 124f, 40f, "", () => OnChoose(row), out row.ToggleLabel);
		row.ToggleLabel.fontSize = 22f;
		return row;
	}
}
