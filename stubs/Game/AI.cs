// Stand-in for the game's creature AI and body helpers: BaseAI, MonsterAI, EnemyHud, VisEquipment, ZSyncAnimation, SEMan, Skills, RandEventSystem, Localization.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_hearRange = 9999f;
    public float m_randomMoveRange = 4f;
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    protected Character m_character;
    protected List<Vector3> m_path = new List<Vector3>();
    protected bool m_lastFindPathResult;

    protected virtual void Awake() { m_character = GetComponent<Character>(); }

    // Two characters are enemies when they stand on different sides; the players' side holds
    // the players, what they spawned and what they tamed.
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        Character.Faction Side(Character c) => c.IsTamed() || c.GetFaction() == Character.Faction.PlayerSpawned ? Character.Faction.Players : c.GetFaction();
        return Side(a) != Side(b);
    }

    private void Update() { UpdateAI(Time.deltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt) => true;

    // Walks a straight path to the point; true once within the distance.
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (!m_character) return false;
        m_lastFindPathResult = Pathfinding.instance ? Pathfinding.instance.GetPath(transform.position, point, m_path, m_pathAgentType) : false;
        Vector3 d = point - transform.position;
        d.y = 0f;
        if (d.magnitude <= dist) { m_character.SetMoveDir(Vector3.zero); return true; }
        m_character.SetRun(run);
        m_character.SetMoveDir(d.normalized);
        m_character.SetLookDir(d.normalized);
        return false;
    }
}

public class MonsterAI : BaseAI
{
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public EffectList m_wakeupEffects = new EffectList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt) => base.UpdateAI(dt);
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
    public void SetModel(int index) => Zdo?.Set("ModelIndex", index);
    public void SetHairItem(int hash) => Zdo?.Set("HairItem", hash);
    public void SetBeardItem(int hash) => Zdo?.Set("BeardItem", hash);
    public void SetHairColor(Vector3 c) => Zdo?.Set("HairColor", c);
    public void SetSkinColor(Vector3 c) => Zdo?.Set("SkinColor", c);
}

/// <summary>Animation parameters kept by name (nothing is animated).</summary>
public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
    private string m_lastTrigger;
    public void SetTrigger(string name) { m_lastTrigger = name; }
    public void SetBool(string name, bool value) { m_bools[name] = value; }
}

public class SEMan
{
    private readonly HashSet<int> m_effects = new HashSet<int>();
    public bool HaveStatusEffect(int nameHash) => m_effects.Contains(nameHash);
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows }
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    private object m_randomEvent;
    private void Awake() { instance = this; }
    public object GetCurrentRandomEvent() => m_randomEvent;
}

/// <summary>Localises $tokens; the stand-in has no translation table, so a token reads as its own name.</summary>
public class Localization
{
    public static Localization instance { get; } = new Localization();
    public string Localize(string text) => text == null ? null : System.Text.RegularExpressions.Regex.Replace(text, @"\$(\w+)", m => m.Groups[1].Value);
}
