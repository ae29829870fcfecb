/*
 * Draws a temporary navigation debug overlay and returns a one-line summary. It snaps the villager
 * onto its nav mesh, walks a 1 m grid over a circle around the center, and snaps each grid spot
 * onto the mesh too. Each snapped spot gets a small box: green when a complete path from the
 * villager exists, red otherwise. A tall blue box marks the villager. The three box meshes go
 * under one root object that is destroyed after 60 s or on the next call.
 */
using UnityEngine;
using UnityEngine.AI;
using Villagers.Visuals;

namespace Villagers
{
    /// <summary>
    /// A debug overlay for testing the villagers' navigation
    ///
    /// A grid of markers over the area, at each spot where the nav surface is found: green where
    /// the villager's filter reaches (a full path to the spot), red where the mesh holds no path,
    /// plus a tall marker at the villager itself.
    /// </summary>
    internal static class WalkingMapOverlay
    {
        private const float Step = 1f;
        private const float ShowTime = 60f;

        /// <summary>
        /// Root of the overlay now shown; a new call destroys it before building another.
        /// </summary>
        private static GameObject s_root;

        internal static string Show(Vector3 villager, Vector3 center, float radius)
        {
            if (!VillagerNavMesh.DoorsPassable)
                return "The villagers' walking map is not active.";
            var filter = VillagerNavMesh.Filter;
            // The snapped villager position is the start of every path tested below.
            if (!NavMesh.SamplePosition(villager, out var from, 2f, filter))
                return "The villager is not on its walking map (not built there yet: try again in a few seconds).";
            if (OverlayMaterials.Green == null)
                return "No material for the markers.";
            if (s_root != null)
                UnityEngine.Object.Destroy(s_root);
            s_root = new GameObject("villagers_walking_map");
            var open = new MeshBuilder();
            var shut = new MeshBuilder();
            var self = new MeshBuilder();
            var path = new NavMeshPath();
            var reachable = 0;
            var cutOff = 0;
            for (float dx = -radius; dx <= radius; dx += Step)
            for (float dz = -radius; dz <= radius; dz += Step)
            {
                // Keeps the grid to a circle: with radius 3, (2, 2) gives 8 ≤ 9 and stays, while
                // (3, 1) gives 10 and is skipped.
                if (dx * dx + dz * dz > radius * radius)
                    continue;
                var spot = center + new Vector3(dx, 0f, dz);
                if (!NavMesh.SamplePosition(spot, out var on, 2.25f, filter))
                    continue;
                // Drops spots whose nearest nav point lies over 0.6 m away sideways, so markers
                // sit only under their own grid spot.
                if (Utils.DistanceXZ(on.position, spot) > 0.6f)
                    continue;
                // A partial path counts as cut off, not reachable.
                bool reach = NavMesh.CalculatePath(from.position, on.position, filter, path)
                    && path.status == NavMeshPathStatus.PathComplete;
                (reach ? open : shut).Box(on.position + Vector3.up * 0.12f, new Vector3(0.22f, 0.22f, 0.22f));
                if (reach)
                    reachable++;
                else
                    cutOff++;
            }
            self.Box(from.position + Vector3.up * 1.2f, new Vector3(0.35f, 2.4f, 0.35f));
            ModelKit.Emit(s_root.transform, "map_green", open, OverlayMaterials.Green);
            ModelKit.Emit(s_root.transform, "map_red", shut, OverlayMaterials.Red);
            ModelKit.Emit(s_root.transform, "map_blue", self, OverlayMaterials.Blue);
            UnityEngine.Object.Destroy(s_root, ShowTime);
            return string.Format("Walking map within {0:0} m: {1} reachable (green), {2} cut off (red). Shown for {3:0} s.", radius, reachable, cutOff, ShowTime);
        }
    }
}
