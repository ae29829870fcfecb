// Stand-in for the game's smelter/kiln: ore and fuel go in by RPC, products come out over time.
using System.Collections.Generic;
using UnityEngine;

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
