// Stand-in for UnityEngine.AI: the walking map is the ground under a point (found by raycast) and paths are straight lines.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum NavMeshCollectGeometry { RenderMeshes, PhysicsColliders }
    public enum NavMeshBuildSourceShape { Mesh, Terrain, Box, Sphere, Capsule, ModifierBox }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
        public float minRegionArea { get; set; }
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; }
        public bool overrideTileSize { get; set; }
        public int tileSize { get; set; }
    }

    public struct NavMeshBuildSource
    {
        public Vector3 size { get; set; }
        public NavMeshBuildSourceShape shape { get; set; }
        public int area { get; set; }
        public Object sourceObject { get; set; }
        public Component component { get; set; }
    }

    public struct NavMeshBuildMarkup
    {
        public bool overrideArea { get; set; }
        public int area { get; set; }
        public bool ignoreFromBuild { get; set; }
        public Transform root { get; set; }
    }

    public class NavMeshData : Object
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Bounds sourceBounds { get; internal set; }
        internal readonly List<NavMeshBuildSource> Sources = new List<NavMeshBuildSource>();
        public NavMeshData() { }
        public NavMeshData(int agentTypeID) { }
    }

    public struct NavMeshDataInstance
    {
        public bool valid { get; set; }
        public Object owner { get; set; }
        public void Remove() { valid = false; }
    }

    public struct NavMeshLinkData
    {
        public Vector3 startPosition { get; set; }
        public Vector3 endPosition { get; set; }
        public float width { get; set; }
        public int agentTypeID { get; set; }
        public bool bidirectional { get; set; }
        public int area { get; set; }
        public int costModifier { get; set; }
    }

    public struct NavMeshLinkInstance
    {
        public bool valid { get; set; }
        public Object owner { get; set; }
        public void Remove() { valid = false; }
    }

    public class NavMeshPath
    {
        internal Vector3[] _corners = new Vector3[0];
        public Vector3[] corners => _corners;
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // The walkable point nearest below or above: the top surface under the point within range, or the point itself on open ground.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            Vector3 p = sourcePosition;
            // Unlike Unity, which returns false when no NavMesh point lies within maxDistance,
            // this stub always returns true, using the raycast's ground point or else the source
            // point itself.
            if (Physics.Raycast(sourcePosition + Vector3.up * maxDistance, Vector3.down, out RaycastHit ground, maxDistance * 2f, LayerMask.GetMask("Default", "static_solid", "terrain", "piece"), QueryTriggerInteraction.Ignore))
                p = ground.point;
            hit = new NavMeshHit { position = p, distance = Vector3.Distance(p, sourcePosition), normal = Vector3.up, hit = true, mask = 1 };
            return true;
        }
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) => SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

        // A straight path between the two points.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            // Unity searches the baked NavMesh and can give a partial or invalid path; this stub
            // always gives the straight two-corner line with PathComplete.
            path._corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path) => CalculatePath(sourcePosition, targetPosition, filter.areaMask, path);


        public static NavMeshDataInstance AddNavMeshData(NavMeshData data) => new NavMeshDataInstance { valid = true, owner = data };
        public static NavMeshLinkInstance AddLink(NavMeshLinkData link) => new NavMeshLinkInstance { valid = true };
        public static NavMeshBuildSettings CreateSettings() => new NavMeshBuildSettings { agentTypeID = s_nextAgent++, agentRadius = 0.5f, agentHeight = 2f, agentClimb = 0.4f, agentSlope = 45f };
        private static int s_nextAgent = 1;
    }

    public static class NavMeshBuilder
    {
        // The colliders on the included layers inside the bounds, less those under an ignored markup root.
        public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            results.Clear();
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if ((includedLayerMask & (1 << c.gameObject.layer)) == 0 || !c.bounds.Intersects(includedWorldBounds)) continue;
                bool ignored = false;
                foreach (var m in markups)
                    if (m.ignoreFromBuild && m.root != null && (c.transform == m.root || c.transform.IsChildOf(m.root))) ignored = true;
                // The geometry argument and markup area overrides are ignored, and each source is
                // a Box sized to the collider's world bounds, whereas Unity collects each
                // collider's own shape.
                if (!ignored) results.Add(new NavMeshBuildSource { component = c, sourceObject = c, area = defaultArea, size = c.bounds.size, shape = NavMeshBuildSourceShape.Box });
            }
        }

        // The data keeps the sources it was built from.
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            // Unity builds the NavMesh into the data in the background; this stub builds nothing
            // and only stores the sources and bounds.
            data.Sources.Clear();
            data.Sources.AddRange(sources);
            data.sourceBounds = localBounds;
            return new AsyncOperation();
        }
    }
}
