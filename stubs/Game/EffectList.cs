// Stand-in for the game's effect lists: each effect prefab is instantiated where the effect plays.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class EffectList
{
    [System.Serializable]
    public class EffectData { public GameObject m_prefab; public bool m_enabled = true; public bool m_attach; }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (var e in m_effectPrefabs)
            if (e.m_enabled && e.m_prefab != null)
                made.Add(e.m_attach && baseParent != null ? Object.Instantiate(e.m_prefab, basePos, baseRot, baseParent) : Object.Instantiate(e.m_prefab, basePos, baseRot));
        return made.ToArray();
    }
}
