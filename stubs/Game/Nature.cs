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

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public bool IsEmpty() => m_drops.Count == 0;

    /// <summary>A roll of the table: with its chance, between min and max picks by weight, each a stack between its bounds.</summary>
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var list = new List<ItemDrop.ItemData>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return list;
        var left = new List<DropData>(m_drops);
        int picks = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < picks && left.Count > 0; i++)
        {
            float total = 0f;
            foreach (var d in left) total += d.m_weight;
            float r = UnityEngine.Random.Range(0f, total);
            DropData pick = left[left.Count - 1];
            foreach (var d in left) { if (r <= d.m_weight) { pick = d; break; } r -= d.m_weight; }
            if (m_oneOfEach) left.Remove(pick);
            var drop = pick.m_item != null ? pick.m_item.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = pick.m_item;
            item.m_stack = Mathf.Max(1, UnityEngine.Random.Range(pick.m_stackMin, pick.m_stackMax + 1));
            list.Add(item);
        }
        return list;
    }
}

// A health pool in the ZDO; at zero the object is removed, its drops fall and what it turns into appears.
public abstract class HealthObject : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    public int m_minToolTier;
    protected ZNetView m_nview;
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }
    protected abstract DropTable Drops { get; }
    protected abstract float DamageOf(HitData hit);
    protected virtual void OnDestroyed() { }

    public void Damage(HitData hit)
    {
        // Damage modifiers on the subclasses are never applied in this stub: the full amount from
        // DamageOf is taken off, unlike the game, which scales each damage type by the object's
        // resistances.
        if (!m_nview || m_nview.GetZDO() == null || hit.m_toolTier < m_minToolTier) return;
        var z = m_nview.GetZDO();
        float hp = z.GetFloat(ZDOVars.s_health, m_health) - DamageOf(hit);
        z.Set(ZDOVars.s_health, hp);
        if (hp > 0f) return;
        var table = Drops;
        // Every table entry spawns its prefab m_stackMin times (at least once) in this stub, with
        // drop chance, min/max picks and weights all skipped, unlike the game, which rolls the
        // table.
        if (table != null)
            foreach (var d in table.m_drops)
                for (int i = 0; i < Mathf.Max(1, d.m_stackMin); i++)
                    if (d.m_item) Instantiate(d.m_item, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        OnDestroyed();
        m_nview.Destroy();
    }
}

public class Destructible : HealthObject
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public HitData.DamageModifiers m_damages;
    public GameObject m_spawnWhenDestroyed;
    protected override DropTable Drops => GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed;
    protected override float DamageOf(HitData hit) => hit.GetTotalDamage();
    protected override void OnDestroyed() { if (m_spawnWhenDestroyed) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation); }
}

public class MineRock : HealthObject
{
    public DropTable m_dropItems = new DropTable();
    public HitData.DamageModifiers m_damageModifiers;
    public GameObject m_areaRoot;
    protected override DropTable Drops => m_dropItems;
    protected override float DamageOf(HitData hit) => hit.m_damage.m_pickaxe;
}

public class MineRock5 : HealthObject
{
    public DropTable m_dropItems = new DropTable();
    public HitData.DamageModifiers m_damageModifiers;
    private readonly List<Collider> m_hitAreas = new List<Collider>();
    protected override DropTable Drops => m_dropItems;
    protected override float DamageOf(HitData hit) => hit.m_damage.m_pickaxe;
    private int GetAreaIndex(Collider area) => m_hitAreas.IndexOf(area);
}

public class TreeBase : HealthObject
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;
    protected override DropTable Drops => m_dropWhenDestroyed;
    protected override float DamageOf(HitData hit) => hit.m_damage.m_chop;
    protected override void OnDestroyed() { if (m_logPrefab) Instantiate(m_logPrefab, transform.position, transform.rotation); }
}

public class TreeLog : HealthObject
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];
    protected override DropTable Drops => m_dropWhenDestroyed;
    protected override float DamageOf(HitData hit) => hit.m_damage.m_chop;
    protected override void OnDestroyed()
    {
        if (m_subLogPrefab) foreach (var p in m_subLogPoints) if (p) Instantiate(m_subLogPrefab, p.position, p.rotation);
    }
}

public class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, NotCultivated, WrongBiome, NoSpace, TooHot, TooCold }
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_growRadius = 0.5f;
    public float m_attachDistance;
    public bool m_needCultivatedGround;
    public bool m_tolerateCold;
    public bool m_tolerateHeat;
    /// <summary>
    /// Always Healthy in this stub, whatever the sun, ground, biome, space or temperature; the game
    /// checks these and gives the other statuses.
    /// </summary>
    public Status GetStatus() => Status.Healthy;
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public float m_respawnTimeMinutes;
    public DropTable m_extraDrops = new DropTable();
    public EffectList m_pickEffector = new EffectList();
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

    public bool CanBePicked() => m_nview && m_nview.GetZDO() != null && !m_nview.GetZDO().GetBool(ZDOVars.s_picked);

    // The owner drops the item and marks itself picked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || m_nview.GetZDO().GetBool(ZDOVars.s_picked)) return;
        // In this stub m_extraDrops is never rolled and m_pickEffector never played on a pick,
        // unlike the game.
        for (int i = 0; i < m_amount + bonus; i++)
            if (m_itemPrefab) Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.2f, Quaternion.identity);
        RPC_SetPicked(sender, true);
    }

    private void RPC_SetPicked(long sender, bool picked)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_picked, picked);
    }
}

/// <summary>The terrain: one flat meadow; cultivated patches are kept as a list of discs.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }

    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public float m_width = 10000f;
    public Biome m_biome = Biome.Meadows;
    private readonly List<(Vector3 center, float radius)> m_cultivated = new List<(Vector3, float)>();

    private void Awake() { s_heightmaps.Add(this); }
    private void OnDestroy() { s_heightmaps.Remove(this); }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (var h in s_heightmaps)
            if (Mathf.Abs(point.x - h.transform.position.x) <= h.m_width / 2f && Mathf.Abs(point.z - h.transform.position.z) <= h.m_width / 2f) return h;
        return null;
    }

    /// <summary>
    /// One biome for every point of the map in this stub, unlike the game, where the biome depends
    /// on the position.
    /// </summary>
    public Biome GetBiome(Vector3 point) => m_biome;
    public void Cultivate(Vector3 center, float radius) => m_cultivated.Add((center, radius));
    public bool IsCultivated(Vector3 point)
    {
        foreach (var c in m_cultivated) if (Utils.DistanceXZ(c.center, point) <= c.radius) return true;
        return false;
    }

    /// <summary>The ground height under the point (terrain colliders, else the map's own level).</summary>
    public bool GetWorldHeight(Vector3 point, out float height)
    {
        height = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : transform.position.y;
        return true;
    }

    /// <summary>Green where the ground is cultivated, plain ground otherwise.</summary>
    public Color GetPaintMask(Vector3 point) => IsCultivated(point) ? new Color(0f, 1f, 0f, 0f) : new Color(0f, 0f, 0f, 0f);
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
