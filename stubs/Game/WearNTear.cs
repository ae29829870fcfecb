// Stand-in for the game's building wear: health (in its ZDO) and the worn/broken looks.
using System.Collections.Generic;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public float m_health = 100f;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;

    private void Awake() { s_allInstances.Add(this); }
    private void OnDestroy() { s_allInstances.Remove(this); }
    public static List<WearNTear> GetAllInstances() => s_allInstances;

    /// <summary>Back to full health (kept in the ZDO); false when it was not damaged.</summary>
    public bool Repair()
    {
        var view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || view.GetZDO().GetFloat(ZDOVars.s_health, m_health) >= m_health) return false;
        view.GetZDO().Set(ZDOVars.s_health, m_health);
        return true;
    }
}
