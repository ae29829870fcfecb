// Stand-in for the game's fires, smelters and effects: Fireplace, Smelter, EffectList, EffectArea, Aoe, smoke and cinders.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f;
    private float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public bool m_canTurnOff;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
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
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    private int m_fuelPerProduct = 2;
    private float m_secPerProduct = 10f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;
    private float m_progress;
    private static readonly int s_queuedOre = "queuedOre".GetStableHashCode();
    private static readonly int s_spawnOre = "SpawnOre".GetStableHashCode();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
    }

    private void RPC_AddFuel(long sender)
    {
        var z = m_nview.GetZDO();
        if (z.GetFloat(ZDOVars.s_fuel) + 1f <= m_maxFuel) z.Set(ZDOVars.s_fuel, z.GetFloat(ZDOVars.s_fuel) + 1f);
    }

    // Ore of one kind is queued (up to m_maxOre).
    private void RPC_AddOre(long sender, string name, bool dummy)
    {
        var z = m_nview.GetZDO();
        var conv = m_conversion.Find(c => c.m_from && c.m_from.gameObject.name == name);
        int queued = z.GetInt(ZDOVars.s_queued);
        if (conv == null || queued >= m_maxOre || (queued > 0 && z.GetString(s_queuedOre) != name)) return;
        z.Set(s_queuedOre, name);
        z.Set(ZDOVars.s_queued, queued + 1);
    }

    // Every m_secPerProduct, one queued ore and m_fuelPerProduct fuel become one processed item, held until emptied.
    private void Update()
    {
        if (!m_nview || m_nview.GetZDO() == null || !m_nview.IsOwner()) return;
        var z = m_nview.GetZDO();
        if (z.GetInt(ZDOVars.s_queued) <= 0 || z.GetFloat(ZDOVars.s_fuel) < m_fuelPerProduct) { m_progress = 0f; return; }
        if ((m_progress += Time.deltaTime) < m_secPerProduct) return;
        m_progress = 0f;
        string ore = z.GetString(s_queuedOre);
        if (z.GetInt(ZDOVars.s_spawnAmount) > 0 && z.GetString(s_spawnOre) != ore) RPC_EmptyProcessed(0L);
        z.Set(ZDOVars.s_fuel, z.GetFloat(ZDOVars.s_fuel) - m_fuelPerProduct);
        z.Set(ZDOVars.s_queued, z.GetInt(ZDOVars.s_queued) - 1);
        z.Set(s_spawnOre, ore);
        z.Set(ZDOVars.s_spawnAmount, z.GetInt(ZDOVars.s_spawnAmount) + 1);
    }

    private void RPC_EmptyProcessed(long sender)
    {
        var z = m_nview.GetZDO();
        var conv = m_conversion.Find(c => c.m_from && c.m_from.gameObject.name == z.GetString(s_spawnOre));
        if (conv != null && conv.m_to)
            for (int n = z.GetInt(ZDOVars.s_spawnAmount); n > 0; n--) Instantiate(conv.m_to.gameObject, transform.position + transform.forward + Vector3.up, Quaternion.identity);
        z.Set(ZDOVars.s_spawnAmount, 0);
    }
}

/// <summary>Effects to play; the stand-in plays none (nothing is rendered or heard).</summary>
[Serializable]
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) => new GameObject[0];
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }
    public Type m_type;
}

public class Aoe : MonoBehaviour
{
    public DamageTypes m_damage;
}

public class CinderSpawner : MonoBehaviour { }
public class SmokeSpawner : MonoBehaviour { }
public class Smoke : MonoBehaviour { }
