using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace Villagers
{
    /// <summary>
    /// Villagers get their own walking agent, and its map leaves passable doors out.
    ///
    /// The agent is added next to the game's own agents. Tiles built for it have the
    /// colliders of passable doors removed from their sources, so villagers path
    /// through doors. Its ground is found with its own raycast, and its tile edges
    /// are connected with a finer step.
    /// </summary>
    internal static class VillagerNavMesh
    {
        /// <summary>An agent type number the game itself does not use.</summary>
        private const Pathfinding.AgentType VillagerAgentType = (Pathfinding.AgentType)42;

        /// <summary>
        /// Unity agent type id of the villagers' agent, read from its build settings once it is
        /// added; only meaningful while s_agentReady is true.
        /// </summary>
        private static int s_agentTypeId;
        private static bool s_agentReady;
        private static bool s_collectPatched;
        private static bool s_buildPatched;
        /// <summary>
        /// Set by BuildTile's prefix and cleared by its postfix, so CollectWithoutDoors only adds
        /// markups for the villagers' own tiles.
        /// </summary>
        private static bool s_buildingVillagerTile; // true while a tile of the villagers' agent is being built
        private static bool s_reported;

        /// <summary>Radius of the villagers' agent.</summary>
        internal const float AgentRadius = 0.4f;

        /// <summary>Step height of the villagers' agent.</summary>
        internal const float AgentClimb = 0.6f;

        /// <summary>
        /// Counts stitch reports so the edge-connection log line is written once per session.
        /// </summary>
        private static int s_stitchReports;

        /// <summary>
        /// The agent villagers walk with: their own once its map leaves doors out,
        /// otherwise the game's humanoid agent.
        /// </summary>
        internal static Pathfinding.AgentType Agent
        {
            get { return DoorsPassable ? VillagerAgentType : Pathfinding.AgentType.Humanoid; }
        }

        /// <summary>True once the agent is registered and the tile build is patched to leave doors out of its map.</summary>
        internal static bool DoorsPassable
        {
            // Either redirected call is enough for doors to be left out; if neither was found in
            // BuildTile, villagers fall back to the humanoid agent.
            get { return s_agentReady && (s_collectPatched || s_buildPatched); }
        }

        /// <summary>Query filter for the villagers' agent, all areas.</summary>
        internal static NavMeshQueryFilter Filter
        {
            get
            {
                return new NavMeshQueryFilter
                {
                    agentTypeID = s_agentTypeId,
                    areaMask = ~0
                };
            }
        }

        /// <summary>
        /// Where the villagers' map puts a point, so that the agent is only given a
        /// target it can stand on. False while that map is not in use.
        /// </summary>
        internal static bool Sample(Vector3 point, float range, out Vector3 onMap)
        {
            // onMap holds the input point even on failure, so callers can use it unchanged.
            onMap = point;
            if (!DoorsPassable) return false;
            if (NavMesh.SamplePosition(point, out NavMeshHit hit, range, Filter))
            {
                onMap = hit.position;
                return true;
            }
            return false;
        }

        // ---- the doors ----------------------------------------------------------------------------

        /// <summary>A door villagers can walk through: no key, can be closed, not a drawbridge.</summary>
        internal static bool IsPassable(Door door)
        {
            // A keyed door or one that cannot be closed stays in the map as an obstacle.
            return door != null && door.m_keyItem == null && !door.m_canNotBeClosed && !IsDrawbridge(door);
        }

        /// <summary>A drawbridge, recognised by its prefab name.</summary>
        internal static bool IsDrawbridge(Door door)
        {
            return door != null && Utils.GetPrefabName(door.gameObject).IndexOf("drawbridge", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static readonly FieldInfo TileIdField = AccessTools.Field(AccessTools.Inner(typeof(Pathfinding), "NavMeshTile"), "m_tile");
        private static readonly Type AgentSettingsType = AccessTools.Inner(typeof(Pathfinding), "AgentSettings");
        private static readonly FieldInfo AgentTypeField = AccessTools.Field(AgentSettingsType, "m_agentType");
        private static readonly FieldInfo BuildField = AccessTools.Field(AgentSettingsType, "m_build");
        private static readonly FieldInfo SwimDepthField = AccessTools.Field(AgentSettingsType, "m_swimDepth");
        /// <summary>
        /// Shared buffer for FindGround: at most 255 surfaces under one point are seen, any beyond
        /// are dropped.
        /// </summary>
        private static readonly RaycastHit[] s_groundHits = new RaycastHit[255];

        private static bool IsVillagerSettings(object settings)
        {
            // The type pattern also rejects a null or non-enum value read from the settings
            // object.
            return s_agentReady && settings != null && AgentTypeField != null
                && AgentTypeField.GetValue(settings) is Pathfinding.AgentType agentType && agentType == VillagerAgentType;
        }

        /// <summary>Adds the villagers' agent as a copy of the humanoid one, with its own radius and climb.</summary>
        private static void AddVillagerAgent(Pathfinding pathfinding)
        {
            // Cleared first so a failure below leaves the villagers on the humanoid agent instead
            // of a half-set-up one.
            s_agentReady = false;
            try
            {
                MethodInfo getSettings = AccessTools.Method(typeof(Pathfinding), "GetSettings");
                MethodInfo addAgent = AccessTools.Method(typeof(Pathfinding), "AddAgent");
                object template = getSettings.Invoke(pathfinding, new object[] { Pathfinding.AgentType.Humanoid });
                object agent = addAgent.Invoke(pathfinding, new object[] { VillagerAgentType, template });
                FieldInfo buildField = AccessTools.Field(agent.GetType(), "m_build");
                // NavMeshBuildSettings is a struct: the changed copy must be written back with
                // SetValue or the radius and climb are lost.
                NavMeshBuildSettings build = (NavMeshBuildSettings)buildField.GetValue(agent);
                build.agentRadius = AgentRadius;
                build.agentClimb = AgentClimb;
                buildField.SetValue(agent, build);
                s_agentTypeId = build.agentTypeID;
                s_agentReady = true;
                // A new agent starts a new map, so the next tile with doors is reported again.
                s_reported = false;
                VillagersPlugin.Log.LogInfo("Villager walking agent added (agent type id " + s_agentTypeId + "; doors left out of its map: "
                    + DoorsPassable + ", markups " + s_collectPatched + ", source filter " + s_buildPatched + ").");
            }
            catch (Exception exception)
            {
                VillagersPlugin.Log.LogError("Could not add the villager walking agent, villagers will not walk through doors: " + exception);
            }
        }

        /// <summary>Register the agent once the game has set its own up.</summary>
        [HarmonyPatch(typeof(Pathfinding), "SetupAgents")]
        private static class SetupAgentsPatch
        {
            private static void Postfix(Pathfinding __instance)
            {
                AddVillagerAgent(__instance);
            }
        }

        /// <summary>A tile is being built: note whether it belongs to the villagers' agent.</summary>
        [HarmonyPatch(typeof(Pathfinding), "BuildTile")]
        private static class BuildTilePatch
        {
            private static void Prefix(object tile)
            {
                s_buildingVillagerTile = false;
                if (s_agentReady && tile != null && TileIdField != null)
                {
                    // The tile id's z component carries the agent type, so it is compared against
                    // the villagers' agent number.
                    if (TileIdField.GetValue(tile) is Vector3Int id)
                        s_buildingVillagerTile = id.z == (int)VillagerAgentType;
                }
            }

            private static void Postfix()
            {
                s_buildingVillagerTile = false;
            }

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                return RedirectCalls(instructions);
            }
        }

        /// <summary>Sends the tile build's source collection and mesh update through the versions that leave doors out.</summary>
        private static IEnumerable<CodeInstruction> RedirectCalls(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo collect = AccessTools.Method(typeof(NavMeshBuilder), "CollectSources",
                new[] { typeof(Bounds), typeof(int), typeof(NavMeshCollectGeometry), typeof(int),
                        typeof(List<NavMeshBuildMarkup>), typeof(List<NavMeshBuildSource>) });
            MethodInfo build = AccessTools.Method(typeof(NavMeshBuilder), "UpdateNavMeshDataAsync",
                new[] { typeof(NavMeshData), typeof(NavMeshBuildSettings), typeof(List<NavMeshBuildSource>), typeof(Bounds) });
            MethodInfo collectWithoutDoors = AccessTools.Method(typeof(VillagerNavMesh), "CollectWithoutDoors");
            MethodInfo buildWithoutDoors = AccessTools.Method(typeof(VillagerNavMesh), "BuildWithoutDoors");

            foreach (CodeInstruction instruction in instructions)
            {
                // Call sites are swapped for static methods with the same parameters, so the
                // arguments already on the stack fit without change.
                if (collect != null && instruction.Calls(collect))
                {
                    // CollectSources and UpdateNavMeshDataAsync are static, so a plain call
                    // replaces them.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = collectWithoutDoors;
                    s_collectPatched = true;
                }
                else if (build != null && instruction.Calls(build))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = buildWithoutDoors;
                    s_buildPatched = true;
                }
                yield return instruction;
            }

            // This runs only once the patched method body has been fully enumerated, so both flags
            // are final by then.
            if (!s_collectPatched && !s_buildPatched)
                VillagersPlugin.Log.LogError("Pathfinding.BuildTile has changed: villagers will not walk through doors.");
        }

        /// <summary>
        /// Collects a tile's sources. For a villagers' tile without markups, every
        /// passable door in the tile is first marked to be ignored by the build.
        /// </summary>
        private static void CollectWithoutDoors(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            // Only an empty markup list is filled, so markups the game already passed are left
            // untouched.
            if (s_buildingVillagerTile && markups != null && markups.Count == 0)
            {
                try
                {
                    foreach (Door door in DoorsIn(includedWorldBounds.center, includedWorldBounds.extents.x))
                    {
                        NavMeshBuildMarkup markup = default(NavMeshBuildMarkup);
                        markup.root = door.transform;
                        markup.ignoreFromBuild = true;
                        markups.Add(markup);
                    }
                }
                catch (Exception exception)
                {
                    VillagersPlugin.Log.LogWarning("Villager walking map: doors not left out of a tile: " + exception.Message);
                }
            }
            // The original collection always runs, with or without the door markups, so a failure
            // above only costs the doors.
            NavMeshBuilder.CollectSources(includedWorldBounds, includedLayerMask, geometry, defaultArea, markups, results);
        }

        private static readonly List<Door> s_tileDoors = new List<Door>();

        private static List<Door> DoorsIn(Vector3 tileCenter, float halfSize)
        {
            // The 3-unit margin also catches doors that stand just outside the tile but reach into
            // it; for a tile of half size 32 a door up to 35 from the centre on x and z counts.
            float margin = halfSize + 3f;
            // The returned list is shared and refilled on every call; callers must not keep it
            // across calls.
            s_tileDoors.Clear();
            foreach (Door door in VillageWorld.AllPieces<Door>())
            {
                Vector3 position = door.transform.position;
                if (Mathf.Abs(position.x - tileCenter.x) <= margin
                    && Mathf.Abs(position.z - tileCenter.z) <= margin
                    && IsPassable(door))
                    s_tileDoors.Add(door);
            }
            return s_tileDoors;
        }

        private static readonly HashSet<Collider> s_doorColliders = new HashSet<Collider>();

        /// <summary>
        /// The second line: any door source that slipped past CollectWithoutDoors
        /// is removed by its collider.
        /// </summary>
        private static AsyncOperation BuildWithoutDoors(NavMeshData data, NavMeshBuildSettings settings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            if (s_agentReady && settings.agentTypeID == s_agentTypeId && data != null)
            {
                try
                {
                    // data.position stands in for the tile centre here, because localBounds is
                    // relative to the mesh data.
                    List<Door> doors = DoorsIn(data.position, localBounds.extents.x);
                    s_doorColliders.Clear();
                    foreach (Door door in doors)
                        foreach (Collider collider in door.GetComponentsInChildren<Collider>(true))
                            s_doorColliders.Add(collider);
                    // Unity's overloaded null check drops sources whose collider has been
                    // destroyed.
                    int removed = s_doorColliders.Count == 0 ? 0 : sources.RemoveAll(s => s.component is Collider c && c != null && s_doorColliders.Contains(c));
                    // Logged once per agent setup, so the log does not fill with one line per
                    // tile.
                    if (!s_reported && doors.Count > 0)
                    {
                        s_reported = true;
                        VillagersPlugin.LogActivity("Villager walking map: a tile with " + doors.Count + " door(s) built without them "
                            + "(" + sources.Count + " sources, " + removed + " door collider(s) still found and removed).");
                    }
                }
                catch (Exception exception)
                {
                    VillagersPlugin.Log.LogWarning("Villager walking map: doors not removed from a tile: " + exception.Message);
                }
            }
            return NavMeshBuilder.UpdateNavMeshDataAsync(data, settings, sources, localBounds);
        }

        /// <summary>
        /// The villagers' agent finds its own ground: every surface under the point,
        /// nearest first, that has the agent's height of room above it. Water surfaces
        /// are lowered by the agent's swim depth.
        /// </summary>
        [HarmonyPatch(typeof(Pathfinding), "FindGround")]
        private static class FindGroundPatch
        {
            private static bool Prefix(Pathfinding __instance, Vector3 p, bool testWater, List<Vector3> hits, object settings)
            {
                if (!IsVillagerSettings(settings)) return true;

                NavMeshBuildSettings build = (NavMeshBuildSettings)BuildField.GetValue(settings);
                float swimDepth = (float)SwimDepthField.GetValue(settings);
                int waterLayer = __instance.m_waterLayers.value;
                int layers = testWater ? __instance.m_layers.value | waterLayer : __instance.m_layers.value;

                // Rays start high above the point so that every surface below it, roofs included,
                // is hit.
                p.y = 6000f;
                int count = Physics.RaycastNonAlloc(p, Vector3.down, s_groundHits, 10000f, layers, QueryTriggerInteraction.Ignore);
                // RaycastNonAlloc returns hits in no set order; sorting by distance gives top-down
                // order.
                Array.Sort(s_groundHits, 0, count, HitDistanceComparer.Instance);
                float lowest = float.PositiveInfinity;
                for (int i = 0; i < count; i++)
                {
                    Vector3 point = s_groundHits[i].point;
                    // A surface counts only with at least the agent's height of room up to the
                    // surface above it; the first hit compares against infinity and always counts.
                    if (lowest - point.y >= build.agentHeight)
                    {
                        // The layer mask test decides if the hit collider sits on a water layer.
                        if ((1 << s_groundHits[i].collider.gameObject.layer & waterLayer) != 0)
                            point.y -= swimDepth; // water surfaces sit lower by the swim depth
                        hits.Add(point);
                    }
                    // Set for every hit, counted or not, so the room is always measured to the
                    // surface directly above.
                    lowest = point.y;
                }
                // False skips the game's own FindGround for this agent.
                return false;
            }
        }

        /// <summary>Tile edges of the villagers' map are connected with a finer step.</summary>
        [HarmonyPatch(typeof(Pathfinding), "ConnectAlongEdge")]
        private static class ConnectAlongEdgePatch
        {
            private static void Prefix(ref float step, object settings)
            {
                // The finer step places edge links at closer spacing between villager tiles.
                if (IsVillagerSettings(settings)) step = 0.5f;
            }

            private static void Postfix(List<KeyValuePair<Vector3, NavMeshLinkInstance>> links, object settings)
            {
                if (s_stitchReports == 0 && IsVillagerSettings(settings) && links.Count > 0)
                {
                    s_stitchReports++;
                    VillagersPlugin.Log.LogInfo("Villager walking map: tile edges stitched with the villagers' own floor finder (" + links.Count + " links on one edge).");
                }
            }
        }

        private sealed class HitDistanceComparer : IComparer<RaycastHit>
        {
            internal static readonly HitDistanceComparer Instance = new HitDistanceComparer();

            public int Compare(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); }
        }
    }
}
