// Stand-in for the game's fires, smelters and effects: Fireplace, Smelter, EffectList, EffectArea, Aoe, smoke and cinders.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Fireplace : MonoBehaviour
{
    public string m_name = "Fire";
    public float m_maxFuel = 10f;
    public float m_startFuel = 3f;
    private float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public bool m_canTurnOff;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
    private ZNetView m_nview;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    // Burns one unit of fuel per m_secPerFuel seconds.
    private void Update()
    {
        if (m_infiniteFuel || !m_nview || m_nview.GetZDO() == null || !m_nview.IsOwner()) return;
        float f = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
        if (f > 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, f - Time.deltaTime / m_secPerFuel));
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        float f = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
        if (f + 1f <= m_maxFuel) m_nview.GetZDO().Set(ZDOVars.s_fuel, f + 1f);
    }

    public bool IsBurning() => m_infiniteFuel || (m_nview && m_nview.GetZDO() != null && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f);
}

public class Smelter : MonoBehaviour
{
    [System.Serializable]
    public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_maxOre = 10;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 10f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    private ZNetView m_nview;
    private float m_timer;
    private static readonly int s_queue = "queue_items".GetStableHashCode();
    private static readonly int s_output = "output_item".GetStableHashCode();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
    }

    private ZDO Zdo => m_nview.GetZDO();

    private void RPC_AddFuel(long sender)
    {
        float fuel = Zdo.GetFloat(ZDOVars.s_fuel);
        if (fuel <= m_maxFuel - 1) Zdo.Set(ZDOVars.s_fuel, fuel + 1f);
    }

    private void RPC_AddOre(long sender, string name, bool unused)
    {
        if (Zdo.GetInt(ZDOVars.s_queued) >= m_maxOre || m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == name) == null) return;
        string queue = Zdo.GetString(s_queue);
        Zdo.Set(s_queue, queue.Length == 0 ? name : queue + "," + name);
        Zdo.Set(ZDOVars.s_queued, Zdo.GetInt(ZDOVars.s_queued) + 1);
    }

    private void RPC_EmptyProcessed(long sender)
    {
        int amount = Zdo.GetInt(ZDOVars.s_spawnAmount);
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Zdo.GetString(s_output)) : null;
        if (amount <= 0 || prefab == null) return;
        var drop = Instantiate(prefab, m_outputPoint != null ? m_outputPoint.position : transform.position + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>();
        if (drop != null) drop.m_itemData.m_stack = amount;
        Zdo.Set(ZDOVars.s_spawnAmount, 0);
    }

    // One queued ore becomes its product every m_secPerProduct seconds while there is fuel.
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        string queue = Zdo.GetString(s_queue);
        if (queue.Length == 0 || (m_fuelItem != null && Zdo.GetFloat(ZDOVars.s_fuel) < m_fuelPerProduct)) { m_timer = 0f; return; }
        m_timer += Time.deltaTime;
        if (m_timer < m_secPerProduct) return;
        m_timer = 0f;
        int comma = queue.IndexOf(',');
        string ore = comma < 0 ? queue : queue.Substring(0, comma);
        Zdo.Set(s_queue, comma < 0 ? "" : queue.Substring(comma + 1));
        Zdo.Set(ZDOVars.s_queued, Mathf.Max(0, Zdo.GetInt(ZDOVars.s_queued) - 1));
        if (m_fuelItem != null) Zdo.Set(ZDOVars.s_fuel, Zdo.GetFloat(ZDOVars.s_fuel) - m_fuelPerProduct);
        var conversion = m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == ore);
        if (conversion == null || conversion.m_to == null) return;
        string output = conversion.m_to.gameObject.name;
        if (Zdo.GetString(s_output) != output && Zdo.GetInt(ZDOVars.s_spawnAmount) > 0) RPC_EmptyProcessed(0L);
        Zdo.Set(s_output, output);
        Zdo.Set(ZDOVars.s_spawnAmount, Zdo.GetInt(ZDOVars.s_spawnAmount) + 1);
    }
}

[System.Serializable]
public class EffectList
{
    [System.Serializable]
    public class EffectData { public GameObject m_prefab; public bool m_enabled = true; public bool m_attach; }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// The scale and variant arguments are ignored here, while the game applies them to the effects
    /// it creates.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (var e in m_effectPrefabs)
            if (e.m_enabled && e.m_prefab != null)
                made.Add(e.m_attach && baseParent != null ? UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot, baseParent) : UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot));
        return made.ToArray();
    }
}

public class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type = Type.None;
    public float m_radius = 3f;

    private void Awake() { s_allAreas.Add(this); }
    private void OnDestroy() { s_allAreas.Remove(this); }

    /// <summary>
    /// The game tests the point against the areas' colliders; this stub checks the plain distance
    /// to each area's position against m_radius plus radius.
    /// </summary>
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (var a in s_allAreas)
            if ((a.m_type & type) != 0 && Vector3.Distance(a.transform.position, p) <= a.m_radius + radius) return a;
        return null;
    }
}

public class Aoe : MonoBehaviour
{
    /// <summary>
    /// Only a data holder here, while the game's Aoe component deals its damage to whatever is
    /// inside it.
    /// </summary>
    public DamageTypes m_damage;
}

public class CinderSpawner : MonoBehaviour { }
public class SmokeSpawner : MonoBehaviour { }
public class Smoke : MonoBehaviour { }
