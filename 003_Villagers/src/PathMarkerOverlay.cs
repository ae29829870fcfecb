using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Villagers.Visuals;

namespace Villagers;

// Shows the roads drawn between path markers: a ribbon between every pair of linked markers within
// 45m, coloured by how the leg checks out, a post on every marker and a line from the road being
// made to the player. Rebuilt only a few times a second.
internal class PathMarkerOverlay : MonoBehaviour
{
    private const float RefreshInterval = 0.4f;
    private const float ShowRadius = 45f;
    private const float LineWidth = 0.07f;
    private const float LineHeight = 0.30f;
    private GameObject _root;
    private float _timer;
    private readonly List<Mesh> _meshes = [];

    private void Update()
    {
        // the keybind toggles the markers, polled every frame so no press is missed
        if (Player.m_localPlayer != null && ModConfig.MarkerToggleKey.Value.IsDown() && !Typing())
        {
            PathMarker.ToggleVisible();
            // Zeroing the timer makes the rebuild below run on this same frame, so the toggle
            // shows at once.
            _timer = 0f;
        }

        _timer -= Time.deltaTime;
        // The timer counts down, so the overlay is rebuilt at most once every RefreshInterval
        // seconds (0.4 s).
        if (_timer > 0f) return;
        _timer = RefreshInterval;
        var player = Player.m_localPlayer;
        // The overlay is also cleared while the materials aren't ready, so an old overlay never
        // lingers.
        if (player == null || !ShouldShow(player) || OverlayMaterials.Green == null) { Clear(); return; }
        Rebuild(player);
    }

    // Typing into chat (or a text prompt) may well be the toggle key itself, so it must not fire then.
    // The chat field only counts as typing while it has focus.
    private static bool Typing() =>
        (Chat.instance != null && Chat.instance.HasFocus()) ||
        Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible();

    private static bool ShouldShow(Player player)
    {
        // in place mode the overlay always shows
        if (player.InPlaceMode()) return true;
        // otherwise while a road is being made, or while a marker is hovered with the markers shown
        var hover = player.GetHoverObject();
        // A non-null LinkFrom means a road is being made from that marker.
        return PathMarker.LinkFrom != null ||
               (PathMarker.Visible && hover != null && hover.GetComponentInParent<PathMarker>() != null);
    }

    private void Rebuild(Player player)
    {
        var good = new MeshBuilder();    // legs that check out
        var warn = new MeshBuilder();    // legs with a warning
        var bad = new MeshBuilder();     // legs that fail
        var start = new MeshBuilder();   // the marker posts and the road being made
        // Holds each leg as an ordered pair of ids, so a leg is drawn once even though both of its
        // markers list it.
        var drawn = new HashSet<(ZDOID, ZDOID)>();
        var lift = Vector3.up * LineHeight;

        foreach (var marker in VillageWorld.FindPieces<PathMarker>(player.transform.position, ShowRadius))
        {
            start.Beam(marker.Point, marker.Point + Vector3.up * 0.7f, 0.06f, 0.06f, Vector3.forward);
            foreach (var neighbour in marker.Linked())
            {
                var a = marker.Id;
                var b = neighbour.Id;
                // Sorting the pair gives one key for both ends. If A sorts before B, both (A,B)
                // and (B,A) become (A,B), so the second visit skips it.
                if (!drawn.Add(a.CompareTo(b) < 0 ? (a, b) : (b, a))) continue;
                var check = PathMarker.Check(marker.Point, neighbour.Point);
                var into = check.Status == PathMarker.LegStatus.Clear ? good : check.Status == PathMarker.LegStatus.Warning ? warn : bad;
                into.Beam(marker.Point + lift, neighbour.Point + lift, LineWidth, LineWidth, Vector3.up);
                // a leg that isn't good marks the spot where it fails
                if (check.Status != PathMarker.LegStatus.Clear)
                    into.Beam(check.Point - Vector3.up * 0.2f, check.Point + Vector3.up * 1.6f, 0.12f, 0.12f, Vector3.forward);
            }
        }

        var linkFrom = PathMarker.LinkFrom;
        if (linkFrom != null)
            start.Beam(linkFrom.Point + lift, player.transform.position + lift, LineWidth, LineWidth, Vector3.up);

        // The old root and its meshes are destroyed only here, after all legs are measured, just
        // before the new root replaces _root.
        Clear();
        _root = new GameObject("villagers_path_marker_links");
        Emit(good, OverlayMaterials.Green);
        Emit(warn, OverlayMaterials.Yellow);
        Emit(bad, OverlayMaterials.Red);
        Emit(start, OverlayMaterials.Blue);
    }

    private void Emit(MeshBuilder builder, Material material)
    {
        // An empty builder makes no object or mesh.
        if (builder.IsEmpty) return;
        var mesh = builder.Build("marker_links");
        // Runtime meshes are not freed when their GameObject is destroyed, so they are kept here
        // for Clear to destroy.
        _meshes.Add(mesh);
        var go = new GameObject("marker_links");
        go.transform.SetParent(_root.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
    }

    private void Clear()
    {
        if (_root != null)
        {
            Destroy(_root);
            _root = null;
        }
        foreach (var mesh in _meshes)
            if (mesh != null) Destroy(mesh);
        _meshes.Clear();
    }

    /// <summary>
    /// Frees the overlay objects and meshes when this component goes away.
    /// </summary>
    private void OnDestroy() => Clear();
}

// a path marker the local player places is handed to PathMarker as theirs
[HarmonyPatch(typeof(Piece), "SetCreator")]
internal static class Piece_SetCreator_Patch
{
    private static void Postfix(Piece __instance)
    {
        var marker = __instance.GetComponent<PathMarker>();
        // Only a marker placed by the local player is handed over, not one placed by someone else.
        if (marker != null && Player.m_localPlayer != null && __instance.IsCreator())
            PathMarker.OnPlacedByLocalPlayer(marker);
    }
}
