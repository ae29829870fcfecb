// Stand-in for the game's item stand: holds one attached item, kept in its ZDO as the item's prefab name.
using UnityEngine;

public class ItemStand : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public bool HaveAttachment() => m_nview && m_nview.GetZDO() != null && m_nview.GetZDO().GetString("item", "") != "";
    public int GetAttachedItem() => HaveAttachment() ? m_nview.GetZDO().GetString("item", "").GetStableHashCode() : 0;
}
