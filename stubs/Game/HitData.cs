// Stand-in for the game's hit data: damage, hit point, direction, tool tier, hit type and attacker.
using UnityEngine;

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }
    [System.Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public DamageTypes m_damage;
    public Skills.SkillType m_skill;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Collider m_hitCollider;
    public short m_toolTier;
    public HitType m_hitType;
    public ZDOID m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage() + m_damage.m_chop + m_damage.m_pickaxe;
    public float GetTotalPhysicalDamage() => m_damage.m_damage + m_damage.m_blunt + m_damage.m_slash + m_damage.m_pierce;
    public void SetAttacker(Character attacker) { m_attacker = attacker && attacker.GetNView() && attacker.GetNView().GetZDO() != null ? attacker.GetNView().GetZDO().m_uid : ZDOID.None; }
    public Character GetAttacker()
    {
        var go = ZNetScene.instance ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go ? go.GetComponent<Character>() : null;
    }
}
