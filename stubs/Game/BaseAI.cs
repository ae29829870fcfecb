// Stand-in for the game's NPC brain (BaseAI): walks its character along straight paths from Pathfinding.
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_viewRange = 50f;
    public float m_hearRange = 9999f;
    public bool m_avoidWater = true;
    public bool m_avoidFire;
    public bool m_aggravatable = true;
    public float m_randomMoveRange = 4f;
    public float m_randomMoveInterval = 5f;
    protected Character m_character;
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected float m_timeSinceHurt = 99999f;
    private List<Vector3> m_path = new List<Vector3>();
    private float m_lastFindPathTime = -1000f;
    private Vector3 m_lastFindPathTarget = new Vector3(-999999f, -999999f, -999999f);
    private Vector3 m_randomMoveTarget;
    private float m_randomMoveUpdateTimer;
    private Vector3 m_lookTarget;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    protected virtual void Update() { m_timeSinceHurt += Time.deltaTime; }

    protected virtual void OnDamaged(float damage, Character attacker) { m_timeSinceHurt = 0f; }

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b) return false;
        bool aPlayers = a.GetFaction() == Character.Faction.Players || a.IsTamed();
        bool bPlayers = b.GetFaction() == Character.Faction.Players || b.IsTamed();
        if (aPlayers && bPlayers) return false;
        return aPlayers != bPlayers || a.GetFaction() != b.GetFaction();
    }

    public void LookAt(Vector3 point)
    {
        m_lookTarget = point;
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(dir.normalized);
    }

    public bool IsLookingAt(Vector3 point, float minAngle)
    {
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        return dir.sqrMagnitude < 1e-6f || Vector3.Angle(dir, transform.forward) < minAngle;
    }

    public void StopMoving()
    {
        m_path.Clear();
        if (m_character != null) m_character.SetMoveDir(Vector3.zero);
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        dir = dir.normalized;
        if (m_character == null) return;
        m_character.SetRun(run);
        m_character.SetMoveDir(dir);
        if (dir.sqrMagnitude > 0f) LookAt(transform.position + dir);
    }

    /// <summary>Walks the path to the target; true once within distance of it.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (Utils.DistanceXZ(point, transform.position) < Mathf.Max(dist, 0.5f)) { StopMoving(); return true; }
        if (Time.time - m_lastFindPathTime > 1f || Vector3.Distance(point, m_lastFindPathTarget) > 1f)
        {
            m_lastFindPathTime = Time.time;
            m_lastFindPathTarget = point;
            if (Pathfinding.instance == null || !Pathfinding.instance.GetPath(transform.position, point, m_path, m_pathAgentType)) m_path.Clear();
        }
        while (m_path.Count > 0 && Utils.DistanceXZ(m_path[0], transform.position) < 0.5f) m_path.RemoveAt(0);
        Vector3 next = m_path.Count > 0 ? m_path[0] : point;
        MoveTowards(next - transform.position, run);
        return false;
    }

    /// <summary>Strolls to random points within the move range of the centre.</summary>
    public void RandomMovement(float dt, Vector3 centerPoint, bool snapToGround = false)
    {
        m_randomMoveUpdateTimer -= dt;
        if (m_randomMoveUpdateTimer <= 0f || Utils.DistanceXZ(m_randomMoveTarget, transform.position) < 0.5f)
        {
            Vector2 r = Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = centerPoint + new Vector3(r.x, 0f, r.y);
            if (snapToGround && ZoneSystem.instance != null) m_randomMoveTarget.y = ZoneSystem.instance.GetGroundHeight(m_randomMoveTarget);
            m_randomMoveUpdateTimer = Random.Range(m_randomMoveInterval, m_randomMoveInterval * 1.5f);
        }
        MoveTo(dt, m_randomMoveTarget, 0f, false);
    }

    /// <summary>A point to walk to: not under water when the AI avoids water.</summary>
    public bool IsValidRandomMovePoint(Vector3 point) =>
        !m_avoidWater || ZoneSystem.instance == null || ZoneSystem.instance.GetGroundHeight(point) >= ZoneSystem.instance.m_waterLevel;
}
