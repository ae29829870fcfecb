// Stand-in for the game's pathfinding: navigation gives straight paths on flat ground.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { None, Humanoid, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, HumanoidAvoidWater, Fish, HumanoidBig, BigFish, GoblinBruteSize, HumanoidBigNoSwim, Abomination, SeekerQueen }

    private class AgentSettings
    {
        public AgentType m_type;
        public NavMeshBuildSettings m_build;
        public int m_areaMask = NavMesh.AllAreas;
    }

    public static Pathfinding instance;
    private readonly Dictionary<AgentType, AgentSettings> m_agentSettings = new Dictionary<AgentType, AgentSettings>();
    private readonly HashSet<Vector2s> m_poked = new HashSet<Vector2s>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    private AgentSettings GetSettings(AgentType agent)
    {
        if (!m_agentSettings.TryGetValue(agent, out var s))
            m_agentSettings[agent] = s = new AgentSettings { m_type = agent, m_build = new NavMeshBuildSettings { agentTypeID = (int)agent } };
        return s;
    }

    // Marks the tile around the point as wanted (the stand-in's navmesh covers all ground at once).
    private void PokePoint(Vector3 point, AgentType agentType) { m_poked.Add(ZoneSystem.GetZone(point)); }

    public bool FindValidPoint(out Vector3 point, Vector3 center, float range, AgentType agentType)
    {
        point = center;
        return NavMesh.SamplePosition(center, out var hit, range, NavMesh.AllAreas) && (point = hit.position) == hit.position;
    }

    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType) => true;

    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePartialPath = false)
    {
        path.Clear();
        path.Add(from);
        path.Add(to);
        return true;
    }
}
