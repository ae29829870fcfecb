// Stand-in for the game's fireplace: fuel in its ZDO burns down over time; RPC_AddFuel adds one.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fireplace : MonoBehaviour
{
    public string m_name = "Fire";
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public float m_startFuel = 3f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public bool m_canTurnOff;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private void RPC_AddFuel(long sender)
    {
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
        if (fuel + 1f <= m_maxFuel) m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel + 1f);
    }

    private void Update()
    {
        if (m_infiniteFuel || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
        if (fuel > 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / (m_secPerFuel * 60f)));
    }

    public bool IsBurning() => m_infiniteFuel || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f);
}
