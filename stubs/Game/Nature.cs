// Stand-in for the game's world resources: plants, pickables, destructibles, rocks, trees, drop tables and heightmaps.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public interface IDestructible
{
    void Damage(HitData hit);
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
    }
    public List<DropData> m_drops = new List<DropData>();
    public float m_dropChance = 1f;
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

// A health pool in the ZDO; at zero the object is removed and its drops fall.
public abstract class HealthObject : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    public int m_minToolTier;
    protected ZNetView m_nview;
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }
    protected abstract DropTable Drops { get; }
    protected abstract float DamageOf(HitData hit);

    public void Damage(HitData hit)
    {
        if (!m_nview || m_nview.GetZDO() == null || hit.m_toolTier < m_minToolTier) return;
        var z = m_nview.GetZDO();
        float hp = z.GetFloat(ZDOVars.s_health, m_health) - DamageOf(hit);
        z.Set(ZDOVars.s_health, hp);
        if (hp > 0f) return;
        var table = Drops;
        if (table != null)
            foreach (var d in table.m_drops)
                for (int i = 0; i < Mathf.Max(1, d.m_stackMin); i++)
                    if (d.m_item) Instantiate(d.m_item, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        m_nview.Destroy();
    }
}

public class Destructible : HealthObject
{
    [Serializable]
    public struct DamageModifiers { public HitData.DamageModifier m_chop, m_pickaxe; }
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public DamageModifiers m_damages;
    protected override DropTable Drops => GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed;
    protected override float DamageOf(HitData hit) => hit.GetTotalDamage();
}

public class MineRock : HealthObject
{
    public DropTable m_dropItems = new DropTable();
    protected override DropTable Drops => m_dropItems;
    protected override float DamageOf(HitData hit) => hit.m_damage.m_pickaxe;
}

public class MineRock5 : HealthObject
{
    public DropTable m_dropItems = new DropTable();
    private readonly List<Collider> m_hitAreas = new List<Collider>();
    protected override DropTable Drops => m_dropItems;
    protected override float DamageOf(HitData hit) => hit.m_damage.m_pickaxe;
    private int GetAreaIndex(Collider area) => m_hitAreas.IndexOf(area);
}

public class TreeBase : HealthObject
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    protected override DropTable Drops => m_dropWhenDestroyed;
    protected override float DamageOf(HitData hit) => hit.m_damage.m_chop;
}

public class TreeLog : HealthObject
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    protected override DropTable Drops => m_dropWhenDestroyed;
    protected override float DamageOf(HitData hit) => hit.m_damage.m_chop;
}

public class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, NotCultivated, WrongBiome, NoSpace, TooHot, TooCold }
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_growRadius = 0.5f;
    public float m_attachDistance;
    public bool m_needCultivatedGround;
    public Status GetStatus() => Status.Healthy;
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public DropTable m_extraDrops = new DropTable();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.GetZDO() != null)
        {
            m_nview.Register<int>("RPC_Pick", RPC_Pick);
            m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        }
    }

    // The owner drops the item and marks itself picked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || m_nview.GetZDO().GetBool(ZDOVars.s_picked)) return;
        for (int i = 0; i < m_amount + bonus; i++)
            if (m_itemPrefab) Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.2f, Quaternion.identity);
        RPC_SetPicked(sender, true);
    }

    private void RPC_SetPicked(long sender, bool picked)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_picked, picked);
    }
}

public class Heightmap : MonoBehaviour
{
    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    private readonly HashSet<Vector2i> m_cultivated = new HashSet<Vector2i>();
    private void Awake() { s_heightmaps.Add(this); }
    private void OnDestroy() { s_heightmaps.Remove(this); }
    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Count > 0 ? s_heightmaps[0] : null;
    public bool IsCultivated(Vector3 p) => m_cultivated.Contains(new Vector2i(Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.z)));
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public float m_chance = 1f;
    }
    public List<Drop> m_drops = new List<Drop>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        foreach (var d in m_drops)
            if (d.m_prefab && UnityEngine.Random.value <= d.m_chance) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, d.m_amountMin));
        return list;
    }
}
