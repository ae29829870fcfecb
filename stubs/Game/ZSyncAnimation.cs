// Stand-in for the game's synced animator: sets the animator's parameters; the listed bools are kept in the ZDO.
using System.Collections.Generic;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    public List<string> m_syncBools = new List<string>();
    private Animator m_animator;
    private ZNetView m_nview;

    private void Awake() { m_animator = GetComponentInChildren<Animator>(); m_nview = GetComponent<ZNetView>(); }

    public void SetBool(string name, bool value)
    {
        if (m_animator != null) m_animator.SetBool(name, value);
        if (m_syncBools.Contains(name) && m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("anim_" + name, value);
    }
    public void SetTrigger(string name) { if (m_animator != null) m_animator.SetTrigger(name); }
    public void SetFloat(string name, float value) { if (m_animator != null) m_animator.SetFloat(name, value); }
}
