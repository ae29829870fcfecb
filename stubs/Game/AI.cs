// Stand-in for the game's creature AI and body helpers: BaseAI, MonsterAI, EnemyHud, VisEquipment, ZSyncAnimation, SEMan, Skills, RandEventSystem, Localization.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_hearRange = 9999f;
    public float m_randomMoveRange = 4f;
    public float m_randomMoveInterval = 5f;
    public bool m_avoidFire;
    public bool m_avoidWater = true;
    public bool m_afraidOfFire;
    public bool m_aggravatable = true;
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    protected Character m_character;
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected float m_timeSinceHurt = 99999f;
    protected List<Vector3> m_path = new List<Vector3>();
    protected bool m_lastFindPathResult;
    private float m_lastFindPathTime = -1000f;
    private Vector3 m_lastFindPathTarget = new Vector3(-999999f, -999999f, -999999f);
    private Vector3 m_randomMoveTarget;
    private float m_randomMoveUpdateTimer;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_character) m_character.m_onDamaged += OnDamaged;
    }

    private void Update()
    {
        m_timeSinceHurt += Time.deltaTime;
        UpdateAI(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt) => true;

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
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude > 1e-6f) { if (m_character) m_character.SetLookDir(dir.normalized); else transform.rotation = Quaternion.LookRotation(dir.normalized); }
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
        if (m_character) m_character.SetMoveDir(Vector3.zero);
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        dir = dir.normalized;
        if (!m_character) return;
        m_character.SetRun(run);
        m_character.SetMoveDir(dir);
        if (dir.sqrMagnitude > 0f) m_character.SetLookDir(dir);
    }

    // Walks the path to the point (asked for again each second or when the point moves); true once within the distance.
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (!m_character) return false;
        if (Utils.DistanceXZ(point, transform.position) <= Mathf.Max(dist, 0.1f)) { StopMoving(); return true; }
        if (Time.time - m_lastFindPathTime > 1f || Vector3.Distance(point, m_lastFindPathTarget) > 1f)
        {
            m_lastFindPathTime = Time.time;
            m_lastFindPathTarget = point;
            m_lastFindPathResult = Pathfinding.instance ? Pathfinding.instance.GetPath(transform.position, point, m_path, m_pathAgentType) : false;
            if (!m_lastFindPathResult) m_path.Clear();
        }
        // A corner within this frame's step is reached (a fast frame would otherwise overshoot it and turn back).
        float step = (run ? m_character.m_runSpeed : m_character.m_walkSpeed) * dt;
        while (m_path.Count > 0 && Utils.DistanceXZ(m_path[0], transform.position) < Mathf.Max(0.5f, step)) m_path.RemoveAt(0);
        MoveTowards((m_path.Count > 0 ? m_path[0] : point) - transform.position, run);
        return false;
    }

    /// <summary>Strolls to random points within the move range of the centre.</summary>
    public void RandomMovement(float dt, Vector3 centerPoint, bool snapToGround = false)
    {
        m_randomMoveUpdateTimer -= dt;
        if (m_randomMoveUpdateTimer <= 0f || Utils.DistanceXZ(m_randomMoveTarget, transform.position) < 0.5f)
        {
            Vector2 r = UnityEngine.Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = centerPoint + new Vector3(r.x, 0f, r.y);
            if (snapToGround && ZoneSystem.instance != null) m_randomMoveTarget.y = ZoneSystem.instance.GetGroundHeight(m_randomMoveTarget);
            m_randomMoveUpdateTimer = UnityEngine.Random.Range(m_randomMoveInterval, m_randomMoveInterval * 1.5f);
        }
        MoveTo(dt, m_randomMoveTarget, 0f, false);
    }

    /// <summary>A point to walk to: not under water when the AI avoids water.</summary>
    public bool IsValidRandomMovePoint(Vector3 point) =>
        !m_avoidWater || ZoneSystem.instance == null || ZoneSystem.instance.GetGroundHeight(point) >= ZoneSystem.instance.m_waterLevel;
}

public class MonsterAI : BaseAI
{
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public EffectList m_wakeupEffects = new EffectList();
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    private Character m_targetCreature;
    private bool m_sleeping;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt) => base.UpdateAI(dt);

    public Character GetTargetCreature() => m_targetCreature;
    public void SetTarget(Character target) => m_targetCreature = target;
    /// <summary>
    /// Always false here, because nothing sets the flag; in the game some monsters start asleep and
    /// wake up.
    /// </summary>
    public bool IsSleeping() => m_sleeping;
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    private readonly HashSet<Character> m_huds = new HashSet<Character>();
    private void Awake() { instance = this; }

    private void LateUpdate()
    {
        foreach (var c in Character.GetAllCharacters()) if (c && !c.IsPlayer() && TestShow(c, true)) m_huds.Add(c); else m_huds.Remove(c);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TestShow(Character c, bool isVisible)
    {
        var p = Player.m_localPlayer;
        return p && isVisible && Vector3.Distance(p.transform.position, c.transform.position) < 30f;
    }

    public void RemoveCharacterHud(Character c) => m_huds.Remove(c);
}

public class VisEquipment : MonoBehaviour
{
    private ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    private ZDO Zdo => m_nview ? m_nview.GetZDO() : null;
    /// <summary>
    /// Only writes the network record here; no model or mesh changes, unlike the game, which
    /// updates its visuals from these values.
    /// </summary>
    public void SetModel(int index) => Zdo?.Set("ModelIndex", index);
    public void SetHairItem(int hash) => Zdo?.Set("HairItem", hash);
    public void SetBeardItem(int hash) => Zdo?.Set("BeardItem", hash);
    public void SetHairColor(Vector3 c) => Zdo?.Set("HairColor", c);
    public void SetSkinColor(Vector3 c) => Zdo?.Set("SkinColor", c);
    public void SetChestItem(int hash) => Zdo?.Set("ChestItem", hash);
    public void SetLegItem(int hash) => Zdo?.Set("LegItem", hash);
    public void SetHelmetItem(int hash) => Zdo?.Set("HelmetItem", hash);
}

public class ZSyncAnimation : MonoBehaviour
{
    public List<string> m_syncBools = new List<string>();
    private Animator m_animator;
    private ZNetView m_nview;

    private void Awake() { m_animator = GetComponentInChildren<Animator>(); m_nview = GetComponent<ZNetView>(); }

    public void SetBool(string name, bool value)
    {
        if (m_animator != null) m_animator.SetBool(name, value);
        if (m_syncBools.Contains(name) && m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("anim_" + name, value);
    }
    public void SetTrigger(string name) { if (m_animator != null) m_animator.SetTrigger(name); }
    public void SetFloat(string name, float value) { if (m_animator != null) m_animator.SetFloat(name, value); }
}

public class SEMan
{
    private readonly HashSet<int> m_effects = new HashSet<int>();
    /// <summary>
    /// Nothing ever adds to the set, so this is always false here, unlike the game, which tracks
    /// the active status effects.
    /// </summary>
    public bool HaveStatusEffect(int nameHash) => m_effects.Contains(nameHash);
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Ride = 110, All = 999 }
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    private object m_randomEvent;
    private void Awake() { instance = this; }
    /// <summary>
    /// Always null in this stub, since nothing sets the event, while the game returns the random
    /// event that is running.
    /// </summary>
    public object GetCurrentRandomEvent() => m_randomEvent;
}

public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return System.Text.RegularExpressions.Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Groups[1].Value);
    }
}
