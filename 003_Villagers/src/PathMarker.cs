/*
 * Stores each path marker in its network ZDO, along with a random 64-bit uid and a ';'-separated
 * list of the uids it links to. Links are kept symmetric by ToggleLink, which writes both ends.
 * Links stored in the ZDOID-based form are converted to uids when the owner reads them through
 * Linked. Check tests a leg between two points with raycasts. The static LinkFrom and its
 * timestamp are shared by Interact and hammer placement so consecutive markers chain, until
 * ChainStart expires them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Villagers;

/// <summary>
/// A waypoint the villagers walk along between home and workbench, instead of walking
/// straight across where they want to go.
/// </summary>
public class PathMarker : MonoBehaviour, Hoverable, Interactable
{
    internal const string PrefabName = "VillagePathMarker_Velsavik";

    /// <summary>
    /// Severity of a leg: only Blocked stops a leg from counting as walkable, while Warning marks a
    /// step, drop or missing floor.
    /// </summary>
    internal enum LegStatus
    {
        Clear,
        Warning,
        Blocked
    }

    /// <summary>
    /// Result of Check. Point is the segment midpoint for length or steepness problems, the hit or
    /// floor point for others, and b when clear. Reason is text shown to the player.
    /// </summary>
    internal struct LegCheck
    {
        internal LegStatus Status;
        internal Vector3 Point;
        internal string Reason;
    }

    /// <summary>The marker the next link is made from.</summary>
    internal static PathMarker LinkFrom { get; private set; }

    internal static bool Visible => ModConfig.MarkersVisible.Value;
    /// <summary>
    /// Markers can be hovered and used while shown, or while the local player is in placement mode,
    /// so hidden markers can still be edited with the hammer.
    /// </summary>
    private static bool Editable => Visible || (Player.m_localPlayer != null && Player.m_localPlayer.InPlaceMode());
    internal Vector3 Point => transform.position;

    internal static float MaxLink => ModConfig.MarkerLinkDistance.Value;
    /// <summary>
    /// Seconds after the last link or placement before ChainStart forgets LinkFrom.
    /// </summary>
    private const float ChainTimeout = 180f;
    /// <summary>
    /// LinksKey holds ZDOID links as "userID:id" pairs, UidKey holds this marker's own id, and
    /// UidLinksKey holds the ';'-separated uids it links to.
    /// </summary>
    private static readonly int LinksKey = "velsavik_marker_links".GetStableHashCode();
    private static readonly int UidKey = "velsavik_marker_uid".GetStableHashCode();
    private static readonly int UidLinksKey = "velsavik_marker_uid_links".GetStableHashCode();
    /// <summary>
    /// Map from uid to marker, rebuilt at most once per frame by FindByUid. s_byUidFrame records
    /// the frame of the last rebuild.
    /// </summary>
    private static readonly Dictionary<long, PathMarker> s_byUid = new Dictionary<long, PathMarker>();
    private static int s_byUidFrame = -1;
    internal ZDOID Id => VillageWorld.GetId(this);

    /// <summary>
    /// Zero means no uid has been assigned yet, and every reader treats 0 as "none".
    /// </summary>
    internal long Uid => VillageWorld.GetZdo(this)?.GetLong(UidKey, 0L) ?? 0L;

    /// <summary>
    /// Computed on first use and cached, with zero meaning not yet computed. FloorMask covers the
    /// same four layers.
    /// </summary>
    private static int BlockMask => s_blockMask != 0
        ? s_blockMask
        : s_blockMask = LayerMask.GetMask("piece", "static_solid", "Default", "terrain");
    private static int FloorMask => s_floorMask != 0
        ? s_floorMask
        : s_floorMask = LayerMask.GetMask("piece", "static_solid", "Default", "terrain");
    private static int s_blockMask, s_floorMask;

    private ZNetView _nview;
    private static float s_linkFromTime;

    /// <summary>
    /// Only markers with a valid network view register. The owner assigns a uid at once, and other
    /// clients read it from the ZDO.
    /// </summary>
    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        if (_nview == null || !_nview.IsValid()) return;
        VillageWorld.Register(this);
        SetVisible(Visible);
        if (_nview.IsOwner()) EnsureUid();
    }

    /// <summary>
    /// Only flips the setting and tells the player. ApplyVisibility is what sets the renderers.
    /// </summary>
    internal static void ToggleVisible()
    {
        ModConfig.MarkersVisible.Value = !ModConfig.MarkersVisible.Value;
        var p = Player.m_localPlayer;
        if (p != null)
            p.Message(MessageHud.MessageType.TopLeft,
                Visible ? "Path markers shown" : "Path markers hidden (villagers still follow them; the hammer shows their links)");
    }

    internal static void ApplyVisibility()
    {
        foreach (var m in VillageWorld.AllPieces<PathMarker>()) m.SetVisible(Visible);
    }

    /// <summary>
    /// Includes inactive children and touches only renderers, so colliders stay and a hidden marker
    /// can still be hovered and used.
    /// </summary>
    private void SetVisible(bool visible)
    {
        foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = visible;
    }

    /// <summary>
    /// Clears the shared chain start so it never refers to a destroyed marker.
    /// </summary>
    private void OnDestroy()
    {
        if (LinkFrom == this) LinkFrom = null;
    }

    /// <summary>
    /// Returns the stored uid. If there is none, it takes ownership and writes one made from a
    /// GUID's first eight bytes, redrawing while the result is zero, since zero means unset. The
    /// new uid goes straight into the cache.
    /// </summary>
    private long EnsureUid()
    {
        var zdo = VillageWorld.GetZdo(this);
        if (zdo == null) return 0L;
        long uid = zdo.GetLong(UidKey, 0L);
        if (uid == 0L)
        {
            _nview.ClaimOwnership();
            while (uid == 0L) uid = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
            zdo.Set(UidKey, uid);
            s_byUid[uid] = this;
        }
        return uid;
    }

    /// <summary>
    /// A cache hit counts only if the cached marker is alive and still carries that uid. On a miss,
    /// the cache is rebuilt from every registered marker, but only once per frame: another miss in
    /// the same frame returns null without rescanning.
    /// </summary>
    private static PathMarker FindByUid(long uid)
    {
        if (uid == 0L) return null;
        if (s_byUid.TryGetValue(uid, out var cached) && cached != null && cached.Uid == uid) return cached;
        if (s_byUidFrame == Time.frameCount) return null;
        s_byUidFrame = Time.frameCount;
        s_byUid.Clear();
        foreach (var marker in VillageWorld.AllPieces<PathMarker>())
        {
            long markerUid = marker.Uid;
            if (markerUid != 0L) s_byUid[markerUid] = marker;
        }
        return s_byUid.TryGetValue(uid, out var found) ? found : null;
    }

    /// <summary>
    /// Parts that do not parse and zeros are skipped; an absent or empty string gives an empty
    /// list.
    /// </summary>
    private List<long> LinkUids()
    {
        var zdo = VillageWorld.GetZdo(this);
        var result = new List<long>();
        if (zdo == null) return result;
        foreach (string part in zdo.GetString(UidLinksKey, "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            if (long.TryParse(part, out long uid) && uid != 0L) result.Add(uid);
        return result;
    }

    /// <summary>
    /// Each part must be exactly two numbers separated by ':'; anything else is dropped.
    /// </summary>
    private List<ZDOID> LegacyLinkIds()
    {
        var zdo = VillageWorld.GetZdo(this);
        var result = new List<ZDOID>();
        if (zdo == null) return result;
        foreach (string part in zdo.GetString(LinksKey, "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f = part.Split(':');
            if (f.Length == 2 && long.TryParse(f[0], out long hi) && uint.TryParse(f[1], out uint lo))
                result.Add(new ZDOID(hi, lo));
        }
        return result;
    }

    /// <summary>
    /// Runs only on the owner and only while a ZDOID list exists. A ZDOID link whose marker is
    /// loaded and has a uid moves into the uid list. The rest stay behind for a later call. Nothing
    /// is written unless at least one link moved.
    /// </summary>
    private void MigrateLegacyLinks()
    {
        var zdo = VillageWorld.GetZdo(this);
        if (zdo == null || !_nview.IsOwner() || zdo.GetString(LinksKey, "").Length == 0) return;
        var uids = LinkUids();
        var keep = new List<ZDOID>();
        bool changed = false;
        foreach (ZDOID id in LegacyLinkIds())
        {
            var marker = VillageWorld.GetPiece<PathMarker>(id);
            long uid = marker != null ? marker.Uid : 0L;
            if (uid != 0L)
            {
                uids.Add(uid);
                changed = true;
            }
            else
            {
                keep.Add(id);
            }
        }
        if (!changed) return;
        EnsureUid();
        // Distinct drops a uid that was already listed before migration.
        zdo.Set(UidLinksKey, string.Join(";", uids.Distinct()));
        zdo.Set(LinksKey, string.Join(";", keep.Select(i => $"{i.UserID}:{i.ID}")));
    }

    /// <summary>
    /// Migrates first, then merges uid links with any ZDOID links still left. Markers that are not
    /// loaded, self-references and duplicates are removed.
    /// </summary>
    internal List<PathMarker> Linked()
    {
        MigrateLegacyLinks();
        return LinkUids().Select(FindByUid)
            .Concat(LegacyLinkIds().Select(VillageWorld.GetPiece<PathMarker>))
            .Where(m => m != null && m != this)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Reads only this marker's own lists. A link recorded on the other end alone is not seen, so
    /// callers test both ends.
    /// </summary>
    private bool IsLinkedTo(PathMarker other)
    {
        long uid = other.Uid;
        return (uid != 0L && LinkUids().Contains(uid)) || LegacyLinkIds().Contains(other.Id);
    }

    /// <summary>
    /// Claims ownership before writing so this client may change the ZDO.
    /// </summary>
    private void SetLinks(List<long> uids)
    {
        if (_nview == null || !_nview.IsValid()) return;
        _nview.ClaimOwnership();
        _nview.GetZDO().Set(UidLinksKey, string.Join(";", uids.Distinct()));
    }

    private void RemoveLegacyLink(ZDOID id)
    {
        var ids = LegacyLinkIds();
        if (ids.RemoveAll(i => i == id) == 0) return;
        _nview.ClaimOwnership();
        _nview.GetZDO().Set(LinksKey, string.Join(";", ids.Select(i => $"{i.UserID}:{i.ID}")));
    }

    /// <summary>
    /// If either end lists the other, both ends lose the link; otherwise both gain it. Any ZDOID
    /// link between the pair is removed first. Example: A lists B but B lacks A, so wasLinked is
    /// true, both lists end up without the other, and false is returned.
    /// </summary>
    internal static bool ToggleLink(PathMarker a, PathMarker b)
    {
        bool wasLinked = a.IsLinkedTo(b) || b.IsLinkedTo(a);
        long uidA = a.EnsureUid();
        long uidB = b.EnsureUid();
        a.RemoveLegacyLink(b.Id);
        b.RemoveLegacyLink(a.Id);
        var aUids = a.LinkUids();
        var bUids = b.LinkUids();
        // Removing before adding keeps each uid at most once in either list.
        aUids.RemoveAll(i => i == uidB);
        bUids.RemoveAll(i => i == uidA);
        if (!wasLinked)
        {
            aUids.Add(uidB);
            bUids.Add(uidA);
        }
        a.SetLinks(aUids);
        b.SetLinks(bUids);
        return !wasLinked;
    }

    /// <summary>
    /// True physics, not an estimate: rays from knee and head height along the segment (they
    /// catch doorways and low walls), then steps and drops along it via the ground underneath.
    /// Doors that the villagers pass through, other markers and characters are ignored; any
    /// other solid blocks the segment.
    /// </summary>
    internal static LegCheck Check(Vector3 a, Vector3 b, float maxLength = -1f)
    {
        // A cap of zero or less means the configured link distance.
        float limit = maxLength > 0f ? maxLength : MaxLink;
        // The 0.5 m slack means that with a 10 m limit, a 10.4 m leg passes and a 10.6 m leg is
        // Blocked.
        float hDist = Utils.DistanceXZ(a, b);
        if (hDist > limit + 0.5f)
            return Problem(LegStatus.Blocked, (a + b) * 0.5f, $"too long ({hDist:0} m, at most {limit:0} m)");
        // Allows 0.9 m of rise per metre of run plus 0.6 m, so a 2 m run may climb at most 2.4 m.
        if (Mathf.Abs(b.y - a.y) > hDist * 0.9f + 0.6f)
            return Problem(LegStatus.Blocked, (a + b) * 0.5f, "too steep");

        // Hits are taken nearest first, and the first one that is not skipped decides, so a
        // passable door in front does not hide a wall behind it.
        foreach (float height in new[] { 0.5f, 1.4f })
        {
            var o = a + Vector3.up * height;
            var t = b + Vector3.up * height;
            float len = Vector3.Distance(o, t);
            // When a and b coincide, no ray is cast at this height.
            if (len < 0.01f) continue;
            foreach (var hit in Physics.RaycastAll(o, (t - o) / len, len, BlockMask,
                         QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                var door = hit.collider.GetComponentInParent<Door>();
                if (door != null && VillagerNavMesh.IsPassable(door)) continue;
                if (hit.collider.GetComponentInParent<PathMarker>() != null) continue;
                if (hit.collider.GetComponentInParent<Character>() != null) continue;
                return Problem(LegStatus.Blocked, hit.point, $"blocked by {NameOf(hit.collider)}");
            }
        }

        // Samples the ground at least every 0.4 m, with a minimum of one: a 5 m leg gives
        // ceil(12.5) = 13 samples.
        int samples = Mathf.Max(1, Mathf.CeilToInt(hDist / 0.4f));
        float prevY = a.y;
        RaycastHit down = default;
        for (int i = 1; i <= samples; i++)
        {
            var xz = Vector3.Lerp(a, b, i / (float)samples);
            // Each downward ray starts 1 m above the higher of the lerped height and the last
            // floor found. With 3.5 m of reach, it finds floor down to 2.5 m below that higher
            // value.
            float start = Mathf.Max(xz.y, prevY) + 1f;
            if (!Physics.Raycast(new Vector3(xz.x, start, xz.z), Vector3.down, out down, 3.5f, FloorMask,
                    QueryTriggerInteraction.Ignore))
                return Problem(LegStatus.Warning, xz, "no floor");
            // Rise is measured from the previous floor sample, not from a. Over 0.6 m counts as a
            // step, and below -1.2 m as a drop; both only warn.
            float rise = down.point.y - prevY;
            if (rise > 0.6f) return Problem(LegStatus.Warning, down.point, $"step {rise * 100f:0} cm high");
            if (rise < -1.2f) return Problem(LegStatus.Warning, down.point, $"drop of {-rise:0.0} m");
            prevY = down.point.y;
        }

        return new LegCheck { Status = LegStatus.Clear, Point = b, Reason = "clear" };
    }

    private static LegCheck Problem(LegStatus status, Vector3 point, string reason) =>
        new LegCheck { Status = status, Point = point, Reason = reason };

    /// <summary>
    /// Uses the piece's localized name plus its prefab name. An object that is not a piece gets its
    /// prefab name, or the collider name when there is no network view.
    /// </summary>
    private static string NameOf(Collider collider)
    {
        var nview = collider.GetComponentInParent<ZNetView>();
        string prefab = nview != null ? Utils.GetPrefabName(nview.gameObject) : collider.name;
        var piece = nview != null ? nview.GetComponent<Piece>() : null;
        return piece != null ? Localization.instance.Localize(piece.m_name) + $" ({prefab})" : prefab;
    }

    // Only Blocked counts here: a leg with a warning is still walkable.
    internal static bool Walkable(PathMarker a, PathMarker b) =>
        Check(a.Point, b.Point).Status != LegStatus.Blocked;

    /// <summary>
    /// Stricter than Walkable: any warning makes this false.
    /// </summary>
    internal static bool Clear(Vector3 a, Vector3 b) =>
        Check(a, b).Status == LegStatus.Clear;

    /// <summary>
    /// Hammer placement chains markers: a freshly placed marker is linked to the previous
    /// one automatically (if it is close enough), so a row of markers becomes a
    /// path without touching a single link.
    /// </summary>
    internal static void OnPlacedByLocalPlayer(PathMarker marker)
    {
        // Links only when a chain start is still active and lies within MaxLink plus 0.5 m
        // horizontally. A marker placed farther away is not linked.
        var prev = ChainStart();
        if (prev != null && prev != marker && Utils.DistanceXZ(prev.Point, marker.Point) <= MaxLink + 0.5f)
        {
            ToggleLink(prev, marker);
            // The leg is only reported, not enforced: a blocked leg is still linked.
            var geometry = Check(prev.Point, marker.Point);
            var p = Player.m_localPlayer;
            if (p != null)
                p.Message(MessageHud.MessageType.TopLeft,
                    "Path marker linked to the previous one: " + geometry.Reason);
        }
        // Either way, the new marker becomes the chain start and restarts the timeout.
        LinkFrom = marker;
        s_linkFromTime = Time.time;
    }

    /// <summary>
    /// Forgets the start when it is destroyed, older than ChainTimeout, or when there is no local
    /// player or the player is more than 3 × MaxLink away horizontally. With MaxLink 10, the player
    /// may wander 30 m.
    /// </summary>
    private static PathMarker ChainStart()
    {
        if (LinkFrom == null || Time.time - s_linkFromTime > ChainTimeout ||
            Player.m_localPlayer == null || Utils.DistanceXZ(LinkFrom.Point, Player.m_localPlayer.transform.position) > MaxLink * 3f)
            LinkFrom = null;
        return LinkFrom;
    }

    /// <summary>
    /// Refused on hold, when not editable, or when private-area access fails. The first use arms
    /// this marker, and using it again disarms it. Using another marker within reach toggles their
    /// link and makes it the new start, so a path can be built by walking along it.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !Editable || _nview == null || !_nview.IsValid() ||
            !PrivateArea.CheckAccess(transform.position))
            return false;
        var start = ChainStart();
        if (start == null)
        {
            LinkFrom = this;
            s_linkFromTime = Time.time;
            user.Message(MessageHud.MessageType.Center, "Linking from this marker: use the next marker");
            return true;
        }
        if (start == this)
        {
            LinkFrom = null;
            user.Message(MessageHud.MessageType.Center, "Linking stopped");
            return true;
        }
        // Fails without changing the chain start, so the player can pick a nearer marker.
        if (Utils.DistanceXZ(start.Point, Point) > MaxLink + 0.5f)
        {
            user.Message(MessageHud.MessageType.Center, $"Too far from the previous marker (at most {MaxLink:0} m)");
            return false;
        }
        bool linked = ToggleLink(start, this);
        // Only reported here as well; a blocked leg stays linked.
        var leg = Check(start.Point, Point);
        user.Message(MessageHud.MessageType.Center,
            linked ? "Linked: " + leg.Reason : "Link removed");
        LinkFrom = this;
        s_linkFromTime = Time.time;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverName()
    {
        // Returning empty text keeps hidden markers silent outside placement mode.
        if (!Editable) return "";
        return Localization.instance.Localize(GetComponent<Piece>()?.m_name ?? "Villager Path Marker");
    }

    public string GetHoverText()
    {
        if (!Editable) return "";
        if (_nview == null || !_nview.IsValid()) return GetHoverName();
        var linked = Linked();
        // Reruns the full raycast Check for every link each time the hover text is built.
        int blocked = linked.Count(m => Check(Point, m.Point).Status == LegStatus.Blocked);
        string state = linked.Count == 0
            ? "<color=#FFB060>Not linked to any marker</color>"
            : $"Linked to {linked.Count} marker(s)" + (blocked > 0 ? $", <color=#FF6060>{blocked} blocked</color>" : "");
        var start = ChainStart();
        string action = start == null
            ? "Start linking from here"
            : start == this
                ? "Stop linking"
                : start.IsLinkedTo(this) || IsLinkedTo(start)
                    ? "Remove the link to the previous marker"
                    : "Link to the previous marker";
        return GetHoverName() + "\n" +
               "<size=80%><color=#C8C8C8>" + state + "\nWith the hammer in hand the links are shown</color></size>\n" +
               Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + action);
    }

    public float GetHoverOffset() => 0f;
}
