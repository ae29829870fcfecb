// Stand-in for the game's pickable (a crop or berry): picked state in its ZDO.
using UnityEngine;

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_minAmountScaled = 1;
    public bool m_dontScale;
    public DropTable m_extraDrops = new DropTable();
    public EffectList m_pickEffector = new EffectList();
    private ZNetView m_nview;
    private static readonly int s_picked = "picked".GetStableHashCode();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
    }

    private void RPC_SetPicked(long sender, bool picked) => m_nview.GetZDO().Set(s_picked, picked);

    public bool CanBePicked() => m_nview != null && m_nview.IsValid() && !m_nview.GetZDO().GetBool(s_picked);
}
