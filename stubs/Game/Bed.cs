// Stand-in for the game's bed: its owner and the point a sleeper lies at.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner) : 0L;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetOwner() != 0L ? "Bed (claimed)" : "Bed\n[<color=yellow><b>$KEY_Use</b></color>] Claim";
    public string GetHoverName() => "Bed";

    /// <summary>Use claims an unclaimed bed for the user.</summary>
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !(human is Player p) || m_nview == null || !m_nview.IsValid() || GetOwner() != 0L) return false;
        m_nview.GetZDO().Set(ZDOVars.s_owner, p.GetPlayerID());
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
