// Stand-in for the game's Pathfinding: agents with build settings, tiles built from the colliders, straight paths.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { None, Humanoid, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, HumanoidAvoidWater, Fish, HumanoidBig, BigFish, GoblinBruteSize, HumanoidBigNoSwim, Abomination, SeekerQueen }

    public class AgentSettings
    {
        public AgentType m_agentType;
        public NavMeshBuildSettings m_build = NavMesh.CreateSettings();
        public bool m_canWalk = true;
        public bool m_avoidWater;
        public bool m_canSwim = true;
        public float m_swimDepth;
        public int m_areaMask = -1;
        public AgentSettings(AgentType type) { m_agentType = type; }
    }

    private class NavMeshTile
    {
        public Vector3Int m_tile;
        public Vector3 m_center;
        public float m_pokeTime = -1000f;
        public float m_buildTime = -1000f;
        public NavMeshData m_data;
        public NavMeshDataInstance m_instance;
        public List<KeyValuePair<Vector3, NavMeshLinkInstance>> m_links1 = new List<KeyValuePair<Vector3, NavMeshLinkInstance>>();
        public List<KeyValuePair<Vector3, NavMeshLinkInstance>> m_links2 = new List<KeyValuePair<Vector3, NavMeshLinkInstance>>();
    }

    public static Pathfinding instance;
    public LayerMask m_layers;
    public LayerMask m_waterLayers;
    public float m_tileSize = 64f;
    private readonly Dictionary<AgentType, AgentSettings> m_agentSettings = new Dictionary<AgentType, AgentSettings>();
    private readonly Dictionary<Vector3Int, NavMeshTile> m_tiles = new Dictionary<Vector3Int, NavMeshTile>();
    private readonly List<Vector3> m_groundHits = new List<Vector3>();

    private void Awake()
    {
        instance = this;
        m_layers = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        m_waterLayers = LayerMask.GetMask("Water");
        SetupAgents();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupAgents()
    {
        // Only two agent types are set up here; any other type gets the default build settings
        // when GetSettings first asks for it, unlike the game, which gives each agent type its own
        // size.
        AddAgent(AgentType.Humanoid);
        AgentSettings big = AddAgent(AgentType.TrollSize);
        NavMeshBuildSettings b = big.m_build; b.agentRadius = 1f; b.agentHeight = 7f; big.m_build = b;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private AgentSettings AddAgent(AgentType type, AgentSettings copy = null)
    {
        var settings = new AgentSettings(type);
        if (copy != null)
        {
            int id = settings.m_build.agentTypeID;
            settings.m_build = copy.m_build;
            settings.m_build = WithId(settings.m_build, id);
            settings.m_canWalk = copy.m_canWalk; settings.m_avoidWater = copy.m_avoidWater;
            settings.m_canSwim = copy.m_canSwim; settings.m_swimDepth = copy.m_swimDepth; settings.m_areaMask = copy.m_areaMask;
        }
        m_agentSettings[type] = settings;
        return settings;
    }

    private static NavMeshBuildSettings WithId(NavMeshBuildSettings s, int id) { s.agentTypeID = id; return s; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private AgentSettings GetSettings(AgentType agentType) => m_agentSettings.TryGetValue(agentType, out var s) ? s : AddAgent(agentType);

    private Vector3Int GetTileID(Vector3 point, AgentType agentType) =>
        new Vector3Int(Mathf.FloorToInt((point.x + m_tileSize / 2f) / m_tileSize), Mathf.FloorToInt((point.z + m_tileSize / 2f) / m_tileSize), (int)agentType);

    private NavMeshTile GetNavTile(Vector3Int id)
    {
        if (!m_tiles.TryGetValue(id, out var tile))
        {
            tile = new NavMeshTile { m_tile = id, m_center = new Vector3(id.x * m_tileSize, 0f, id.y * m_tileSize) };
            m_tiles[id] = tile;
        }
        return tile;
    }

    /// <summary>Marks a tile as wanted; an unbuilt or stale tile is built now.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PokeTile(Vector3Int tileID)
    {
        NavMeshTile tile = GetNavTile(tileID);
        tile.m_pokeTime = Time.time;
        if (tile.m_data == null) BuildTile(tile);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BuildTile(NavMeshTile tile)
    {
        AgentSettings settings = GetSettings((AgentType)tile.m_tile.z);
        if (settings == null) return;
        var bounds = new Bounds(tile.m_center, new Vector3(m_tileSize, 6000f, m_tileSize));
        var markups = new List<NavMeshBuildMarkup>();
        var sources = new List<NavMeshBuildSource>();
        NavMeshBuilder.CollectSources(bounds, m_layers.value, NavMeshCollectGeometry.PhysicsColliders, 0, markups, sources);
        if (tile.m_data == null) tile.m_data = new NavMeshData(settings.m_build.agentTypeID) { position = tile.m_center };
        NavMeshBuilder.UpdateNavMeshDataAsync(tile.m_data, settings.m_build, sources, new Bounds(Vector3.zero, bounds.size));
        tile.m_instance = NavMesh.AddNavMeshData(tile.m_data);
        tile.m_buildTime = Time.time;
        float h = m_tileSize / 2f;
        ConnectAlongEdge(tile.m_links1, tile.m_center + new Vector3(h, 0f, h), tile.m_center + new Vector3(h, 0f, -h), 1f, settings);
        ConnectAlongEdge(tile.m_links2, tile.m_center + new Vector3(-h, 0f, h), tile.m_center + new Vector3(h, 0f, h), 1f, settings);
    }

    /// <summary>Links along a tile edge: one at every step where ground is found.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ConnectAlongEdge(List<KeyValuePair<Vector3, NavMeshLinkInstance>> links, Vector3 p0, Vector3 p1, float step, AgentSettings settings)
    {
        links.Clear();
        float length = Vector3.Distance(p0, p1);
        Vector3 dir = (p1 - p0).normalized;
        for (float d = step / 2f; d <= length; d += step)
        {
            m_groundHits.Clear();
            FindGround(p0 + dir * d, settings.m_canSwim, m_groundHits, settings);
            foreach (Vector3 ground in m_groundHits)
                links.Add(new KeyValuePair<Vector3, NavMeshLinkInstance>(ground, NavMesh.AddLink(new NavMeshLinkData { startPosition = ground, endPosition = ground, width = step, agentTypeID = settings.m_build.agentTypeID })));
        }
    }

    /// <summary>The top surface under a point (raycast down against the walkable layers).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FindGround(Vector3 p, bool testWater, List<Vector3> hits, AgentSettings settings)
    {
        p.y = 6000f;
        int layers = testWater ? m_layers.value | m_waterLayers.value : m_layers.value;
        if (Physics.Raycast(p, Vector3.down, out RaycastHit hit, 10000f, layers, QueryTriggerInteraction.Ignore))
            hits.Add(hit.point);
    }

    // Marks the tile around the point as wanted, building it if it is not yet.
    private void PokePoint(Vector3 point, AgentType agentType) => PokeTile(GetTileID(point, agentType));

    public bool FindValidPoint(out Vector3 point, Vector3 center, float range, AgentType agentType)
    {
        point = center;
        // agentType is ignored in this stub: the sample searches all areas of the default navmesh
        // and pokes no tile, unlike the game, which filters by the agent's settings.
        if (!NavMesh.SamplePosition(center, out var hit, range, NavMesh.AllAreas)) return false;
        point = hit.position;
        return true;
    }

    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType) => GetPath(from, to, new List<Vector3>(), agentType);

    /// <summary>A straight path from one point to the other, once the tiles under both ends are built.</summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        // requireFullPath, cleanup and havePath are ignored in this stub; Unity's
        // NavMesh.CalculatePath also returns true for a partial path, so a path that stops short
        // still counts as found here, and its corners are returned without cleanup.
        path.Clear();
        AgentSettings settings = GetSettings(agentType);
        if (settings == null) return false;
        PokeTile(GetTileID(from, agentType));
        PokeTile(GetTileID(to, agentType));
        var navPath = new NavMeshPath();
        if (!NavMesh.CalculatePath(from, to, new NavMeshQueryFilter { agentTypeID = settings.m_build.agentTypeID, areaMask = settings.m_areaMask }, navPath)) return false;
        path.AddRange(navPath.corners);
        return true;
    }
}
