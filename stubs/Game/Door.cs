// Stand-in for the game's door: open state in its ZDO, toggled by Use.
using UnityEngine;

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    private void RPC_UseDoor(long uid, bool forward)
    {
        int state = m_nview.GetZDO().GetInt(ZDOVars.s_state);
        m_nview.GetZDO().Set(ZDOVars.s_state, state == 0 ? (forward ? 1 : -1) : 0);
    }

    public string GetHoverText() => "Door";
    public string GetHoverName() => "Door";
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("UseDoor", true);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
