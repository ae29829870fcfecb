using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Villagers;

/// <summary>
/// A work area banner linked to a workplace through a ZDO reference. Field banners mark the tilled
/// patch a farmer works; tree and rock banners are no longer used by their workers.
/// </summary>
public class WoodcuttingZone : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>Prefab of the woodcutting-zone banner (trees).</summary>
    internal const string PrefabName = "WoodcuttingZone_Velsavik";

    /// <summary>Same banner for the stone quarry (rocks).</summary>
    internal const string QuarryPrefabName = "QuarryZone_Velsavik";

    /// <summary>Same banner for a field (tilled soil).</summary>
    internal const string FieldPrefabName = "FieldZone_Velsavik";

    /// <summary>Which workplace this banner works: trees for the lodge, rocks for the quarry, fields for the farm.</summary>
    public JobKind m_kind;

    internal static readonly KeyValuePair<int, int> LodgeKey = ZDO.GetHashZDOID("velsavik_zone_lodge");
    private static readonly int ZdoFieldCrop = StringExtensionMethods.GetStableHashCode("velsavik_field_crop");
    private string LodgeTitle => Workplace.TitleOf(m_kind);
    private string LodgeShort => m_kind == JobKind.Stonecutter ? "quarry" : m_kind == JobKind.Farmer ? "farm" : "lodge";

    /// <summary>Work area of this kind: the fixed circle for lodge/quarry zones, the tilled field size for a farm.</summary>
    internal float Radius => m_kind == JobKind.Farmer ? ModConfig.FieldRadius.Value : ModConfig.ZoneRadius.Value;

    /// <summary>Crops a field grows: empty list means "the most needed one", otherwise one or more crops in rotation.</summary>
    internal List<FarmCrops.Crop> FieldCrops
    {
        get
        {
            if (m_kind != JobKind.Farmer)
                return new List<FarmCrops.Crop>();
            // The crop list is read from the ZDO each time and returns a new list, so callers may
            // change it freely; unknown names are dropped and repeats collapsed.
            ZDO zdo = VillageWorld.GetZdo(this);
            string raw = zdo?.GetString(ZdoFieldCrop) ?? "";
            return raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(FarmCrops.Find).Where(c => c != null).Distinct().ToList();
        }
    }

    internal static string CropNames(List<FarmCrops.Crop> crops) =>
        string.Join(" + ", crops.Select(c => c.DisplayName));

    /// <summary>
    /// Unreachable reports are keyed by the banner position rounded to whole metres, so a farmer's
    /// report and the banner's lookup must use positions within that rounding of each other.
    /// </summary>
    private static Vector3Int ZoneKey(Vector3 center) => Vector3Int.RoundToInt(center);
    private static readonly Dictionary<Vector3Int, (float time, string why)> s_unreachable = new();

    /// <summary>A farmer saying why it cannot work this field: no chair, the banner left the patch, no hoe, no route.</summary>
    internal static void ReportUnreachable(Vector3 center, string why) =>
        s_unreachable[ZoneKey(center)] = (Time.time, why);

    internal static void ClearUnreachable(Vector3 center) => s_unreachable.Remove(ZoneKey(center));

    /// <summary>The reason a farmer recently gave for not working this field (empty if it seems fine).</summary>
    internal string UnreachableNote =>
        s_unreachable.TryGetValue(ZoneKey(transform.position), out var report) && Time.time - report.time <= 600f
            ? $"The {Workplace.WorkerTitleOf(m_kind).ToLowerInvariant()} cannot reach this field: {report.why}"
            : "";

    internal const float PatchCell = 0.5f;
    private const float PatchRefresh = 10f;
    private const float PatchStartReach = 2f;

    private HashSet<Vector2Int> _patch;
    private float _patchTime = -1000f;

    /// <summary>The field's footprint on the ground: the tilled cells joined to the banner's own cell.</summary>
    internal HashSet<Vector2Int> Patch
    {
        get
        {
            // The flood fill is costly, so the patch is kept for ten seconds; tilling or untilling
            // shows up only after that.
            if (_patch == null || Time.time - _patchTime > PatchRefresh)
            {
                _patch = TilledPatch();
                _patchTime = Time.time;
            }
            return _patch;
        }
    }

    /// <summary>Real area of the field in m2, counted on the ground.</summary>
    internal float PatchArea => Patch.Count * PatchCell * PatchCell;

    /// <summary>Is the spot a farmer wants to work inside this zone? Fields: a weeding cell of its own tilled patch; other zones: inside the circle.</summary>
    internal bool Covers(Vector3 position)
    {
        if (m_kind != JobKind.Farmer)
            return Utils.DistanceXZ(position, transform.position) <= Radius;
        return Patch.Contains(CellOf(position));
    }

    /// <summary>
    /// Floor rather than truncation keeps negative coordinates in the right cell: x = -0.2 gives
    /// cell -1, not 0.
    /// </summary>
    private static Vector2Int CellOf(Vector3 position) => new(Mathf.FloorToInt(position.x / PatchCell), Mathf.FloorToInt(position.z / PatchCell));

    private static Vector3 CellCenter(Vector2Int cell, float y) => new((cell.x + 0.5f) * PatchCell, y, (cell.y + 0.5f) * PatchCell);

    /// <summary>Cultivated ground under a point.</summary>
    private static bool IsTilled(Vector3 position)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(position);
        return heightmap != null && heightmap.IsCultivated(position);
    }

    private const float UnreachableShown = 600f;

    /// <summary>The banner's own field: the tilled cells its own cell is joined to, within the area's width — measured each time.</summary>
    private HashSet<Vector2Int> TilledPatch()
    {
        var result = new HashSet<Vector2Int>();
        if (m_kind != JobKind.Farmer)
            return result;
        Vector3 c = transform.position;
        float reach = Radius;
        var queue = new Queue<Vector2Int>();
        Vector2Int start = CellOf(c);
        // Seeds are taken from cells within two metres of the banner: ceil(2 / 0.5) = 4, so a 9 x
        // 9 block of cells is tested and the distance check trims it to a disc.
        int ring = Mathf.CeilToInt(PatchStartReach / PatchCell);
        for (int x = -ring; x <= ring; x++)
            for (int z = -ring; z <= ring; z++)
            {
                var cell = new Vector2Int(start.x + x, start.y + z);
                // Cells are tested at the banner's height; IsTilled looks up the heightmap under
                // that point, so only x and z decide the cell.
                Vector3 center = CellCenter(cell, c.y);
                // result.Add doubles as the visited check: a cell goes into the queue once only.
                if (Utils.DistanceXZ(center, c) <= PatchStartReach && IsTilled(center) && result.Add(cell))
                    queue.Enqueue(cell);
            }
        var neighbours = new[] { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1) };
        // Breadth-first flood over the four side neighbours only; diagonal contact does not join
        // two tilled areas. Growth stops at Radius from the banner, so the patch never leaves that
        // circle.
        while (queue.Count > 0)
        {
            Vector2Int cell = queue.Dequeue();
            foreach (Vector2Int d in neighbours)
            {
                Vector2Int next = cell + d;
                Vector3 center = CellCenter(next, c.y);
                if (result.Contains(next) || Utils.DistanceXZ(center, c) > reach || !IsTilled(center))
                    continue;
                result.Add(next);
                queue.Enqueue(next);
            }
        }
        return result;
    }

    private const float LinkCheckInterval = 5f;

    private ZNetView _nview;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        var marker = transform.Find(MarkerName);
        _marker = marker != null ? marker.GetComponent<CircleProjector>() : null;
        if (_marker != null) _marker.m_radius = Radius;
        // The marker's radius is set even on an invalid view, but registration and the link timer
        // start only for a live network object.
        if (_nview == null || !_nview.IsValid()) return;
        if (_marker != null) _marker.gameObject.SetActive(false);
        VillageWorld.Register(this);
        // The first check runs a second after spawn, then every five seconds.
        InvokeRepeating(nameof(CheckLink), 1f, LinkCheckInterval);
    }

    /// <summary>The lodge this zone works for, or null while it is out of reach.</summary>
    internal ZDOID GetLodgeId()
    {
        ZDO zdo = VillageWorld.GetZdo(this);
        return zdo?.GetZDOID(LodgeKey) ?? ZDOID.None;
    }

    internal Workplace GetLodge() => VillageWorld.GetPiece<Workplace>(GetLodgeId());

    /// <summary>
    /// The loaded zones near a given lodge that are linked to it.
    /// </summary>
    internal static List<WoodcuttingZone> ZonesOf(Workplace lodge)
    {
        ZDOID lodgeId = VillageWorld.GetId(lodge);
        if (lodgeId.IsNone()) return new List<WoodcuttingZone>();
        return VillageWorld.FindPieces<WoodcuttingZone>(lodge.transform.position, ModConfig.ZoneLinkRadius.Value + 1f)
            .Where(z => z.GetLodgeId() == lodgeId).ToList();
    }

    private static readonly Dictionary<ZDOID, int> s_knownZones = new();
    private const float KnownZonesInterval = 10f;
    private static float s_knownZonesTime = -1000f;

    /// <summary>
    /// How many zones are registered for a lodge anywhere in the world, loaded or not.
    /// Recounted at most every {KnownZonesInterval} seconds.
    /// </summary>
    internal static int KnownZoneCount(ZDOID lodgeId)
    {
        // The full scan walks every ZDO in the world, so it is throttled to once per interval and
        // shared by all workplaces; between scans counts can lag behind links made by other peers.
        if (Time.time - s_knownZonesTime > KnownZonesInterval)
        {
            s_knownZonesTime = Time.time;
            s_knownZones.Clear();
            if (ZDOMan.instance != null)
            {
                // The map of all ZDOs is private to ZDOMan and read through reflection; if the
                // field is not found, every count comes back as zero rather than failing.
                var byId = ObjectsByIdField?.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
                if (byId != null)
                {
                    int treePrefab = StringExtensionMethods.GetStableHashCode(PrefabName);
                    int rockPrefab = StringExtensionMethods.GetStableHashCode(QuarryPrefabName);
                    int fieldPrefab = StringExtensionMethods.GetStableHashCode(FieldPrefabName);
                    foreach (ZDO zdo in byId.Values)
                    {
                        // All three banner prefabs are counted, so retired tree and rock banners
                        // still count toward their workplace while they stand.
                        if (zdo.GetPrefab() != treePrefab && zdo.GetPrefab() != rockPrefab && zdo.GetPrefab() != fieldPrefab) continue;
                        ZDOID id = zdo.GetZDOID(LodgeKey);
                        if (id.IsNone()) continue;
                        s_knownZones.TryGetValue(id, out int n);
                        s_knownZones[id] = n + 1;
                    }
                }
            }
        }
        return s_knownZones.TryGetValue(lodgeId, out int count) ? count : 0;
    }

    private static readonly FieldInfo ObjectsByIdField = typeof(ZDOMan).GetField("m_objectsByID",
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

    private List<Workplace> LodgesInRange() => VillageWorld.FindPieces<Workplace>(transform.position, ModConfig.ZoneLinkRadius.Value)
        .Where(w => w.Kind == m_kind).OrderBy(w => Utils.DistanceXZ(w.transform.position, transform.position)).ToList();

    /// <summary>Keep the link valid: if the lodge is gone re-link to the nearest one in range.</summary>
    private void CheckLink()
    {
        if (!_nview.IsValid()) return;
        ZDOID linked = GetLodgeId();
        // Only the owner may relink a zone that already has a link; a non-owner still links an
        // unlinked zone, and Link claims ownership before writing.
        if (!_nview.IsOwner() && !linked.IsNone()) return;
        if (!linked.IsNone() && GetLodge() != null) return;
        // A null ZDO for the linked id means it is unknown to this peer, so the link is kept while
        // that id's ZDO still exists: the workplace may just be unloaded far away, and relinking
        // then would steal the zone from it.
        if (!linked.IsNone() && ZDOMan.instance.GetZDO(linked) != null) return;
        Workplace nearest = LodgesInRange().FirstOrDefault();
        if (nearest != null) Link(nearest);
        else if (!linked.IsNone() && ZDOMan.instance.GetZDO(linked) == null)
            _nview.GetZDO().Set(LodgeKey, ZDOID.None);
    }

    private void Link(Workplace lodge)
    {
        _nview.ClaimOwnership();
        _nview.GetZDO().Set(LodgeKey, VillageWorld.GetId(lodge));
        // Setting the timestamp far back forces KnownZoneCount to rebuild its table on its next
        // call instead of waiting up to ten seconds.
        s_knownZonesTime = -1000f; // recount on the next panel
        VillagersPlugin.Log.LogInfo(
            $"{(m_kind == JobKind.Stonecutter ? "Quarry" : m_kind == JobKind.Farmer ? "Field" : "Woodcutting")} zone at {transform.position:F0} now works for the {lodge.WorkerTitle.ToLowerInvariant()} workplace at {lodge.transform.position:F0}.");
    }

    public string GetHoverName() => Localization.instance.Localize(GetComponent<Piece>()?.m_name ?? "Woodcutting Zone");

    public string GetHoverText()
    {
        if (_nview == null || !_nview.IsValid()) return GetHoverName();
        if (m_kind != JobKind.Farmer)
            return $"{GetHoverName()}\n<size=80%><color=#C8C8C8>No longer used: the {(m_kind == JobKind.Stonecutter ? "stonecutters" : "woodcutters")} now work at their workplace inside the base.\nRemove it with the hammer to get the materials back.</color></size>";

        ShowMarker();
        var sb = new StringBuilder(GetHoverName());
        sb.Append("\n<size=80%><color=#C8C8C8>");
        Workplace lodge = GetLodge();
        if (lodge != null)
        {
            string holder = VillageWorld.WorkClaim.GetHolderName(lodge);
            string owner = holder.Length > 0 ? holder + "'s " + LodgeShort : "a " + LodgeTitle + " without a worker yet";
            sb.Append($"Works for {owner} ({Utils.DistanceXZ(lodge.transform.position, transform.position):0} m away)");
        }
        else if (!GetLodgeId().IsNone())
            sb.Append($"Works for a {LodgeShort} out of sight");
        else
            sb.Append($"<color=#FFB060>No {LodgeTitle} within {ModConfig.ZoneLinkRadius.Value:0} m</color>");
        sb.Append(m_kind == JobKind.Stonecutter
            ? $"\nRocks are mined within {Radius:0} m of the banner"
            : m_kind == JobKind.Farmer
                ? (Patch.Count > 0
                    ? $"\nTends the tilled patch it stands on: {PatchArea:0} sq m (up to {Radius:0} m away)"
                    : "\n<color=#FFB060>Not on tilled ground: rebuild it on the field</color>")
                : $"\nTrees are cut within {Radius:0} m of the banner");
        if (m_kind == JobKind.Farmer)
        {
            var crops = FieldCrops;
            sb.Append(crops.Count > 0
                ? "\nCrop: <color=#FFC85C>" + CropNames(crops) + "</color>"
                : "\nCrop: any, by the farm's priorities");
            // Without a linked, loaded workplace no seeds are reported missing, since there is no
            // store to count.
            var lacking = lodge != null ? crops.Where(c => lodge.CountItem(c.SeedName) < c.SeedAmount).ToList() : new List<FarmCrops.Crop>();
            if (lacking.Count > 0)
                sb.Append("\n<color=#FFB060>Missing in the farm: " + string.Join(", ", lacking.Select(c => c.SeedDisplayName)) + "</color>");
            string note = UnreachableNote;
            if (note.Length > 0) sb.Append("\n<color=#FF9060>" + note + "</color>");
        }
        sb.Append("</color></size>");
        if (m_kind == JobKind.Farmer)
            sb.Append(Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Choose the crop"));
        // The cycle hint is shown only when pressing Use would change something: one more
        // workplace than the linked one, or any at all when unlinked.
        if (LodgesInRange().Count > (lodge != null ? 1 : 0))
            sb.Append(Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] Work for another " + LodgeShort));
        return sb.ToString();
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Holding Use does nothing, and ward access is checked before any relink or crop panel.
        if (hold || !_nview.IsValid() || !PrivateArea.CheckAccess(transform.position, 0f, flash: true))
            return false;
        if (alt && m_kind == JobKind.Farmer)
        {
            // Only the local player opens the panel, yet the interaction still counts as handled
            // for others.
            if (user == Player.m_localPlayer)
                UI.WorkPanel.Open(this);
            return true;
        }
        var lodges = LodgesInRange();
        if (lodges.Count == 0)
        {
            user.Message(MessageHud.MessageType.Center, $"No {LodgeTitle} within {ModConfig.ZoneLinkRadius.Value:0} m");
            return false;
        }
        // FindIndex gives -1 when the current workplace is not in range or there is no link, so
        // the cycle then starts at index 0, the nearest one.
        int current = lodges.FindIndex(l => VillageWorld.GetId(l) == GetLodgeId());
        // Steps to the next workplace in distance order and wraps: with three in range and the
        // second linked, (1 + 1) % 3 = 2.
        Workplace next = lodges[(current + 1) % lodges.Count];
        Link(next);
        string who = VillageWorld.WorkClaim.GetHolderName(next);
        user.Message(MessageHud.MessageType.Center, who.Length > 0 ? "This zone now works for " + who + "'s " + LodgeShort : "This zone now works for another " + LodgeShort);
        return true;
    }

    /// <summary>
    /// Adds or removes a crop of this field's rotation; a null crop clears the choice.
    /// </summary>
    internal void ToggleFieldCrop(FarmCrops.Crop crop)
    {
        if (_nview == null || !_nview.IsValid()) return;
        var current = FieldCrops;
        // Remove-or-add makes the same pick toggle a crop in or out; order of picking is the
        // rotation order.
        if (crop == null)
            current.Clear();
        else if (!current.Remove(crop))
            current.Add(crop);
        _nview.ClaimOwnership();
        // Crops are stored as sapling prefab names joined by ';', the same form FieldCrops splits
        // and looks up through FarmCrops.Find.
        _nview.GetZDO().Set(ZdoFieldCrop, string.Join(";", current.Select(c => c.Sapling.name)));
        VillagersPlugin.Log.LogInfo(
            $"Field at {transform.position:F0} now grows {(current.Count > 0 ? string.Join(", ", current.Select(c => c.Sapling.name)) : "any crop")}.");
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public float GetHoverOffset() => 0f;

    // Circle marking the work area, shown briefly while the player looks at the banner.
    internal const string MarkerName = "zone_marker";
    private CircleProjector _marker;

    private void ShowMarker()
    {
        if (_marker == null) return;
        _marker.m_radius = Radius;
        _marker.gameObject.SetActive(true);
        CancelInvoke(nameof(HideMarker));
        // Each hover call pushes the hide back half a second, so the circle stays up while the
        // player keeps looking and fades soon after.
        Invoke(nameof(HideMarker), 0.5f);
    }

    private void HideMarker()
    {
        if (_marker != null) _marker.gameObject.SetActive(false);
    }
}
