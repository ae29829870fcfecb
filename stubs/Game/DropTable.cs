// Stand-in for the game's drop table.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class DropTable
{
    [System.Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public bool IsEmpty() => m_drops.Count == 0;

    /// <summary>A roll of the table: with its chance, between min and max picks by weight, each a stack between its bounds.</summary>
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var list = new List<ItemDrop.ItemData>();
        if (m_drops.Count == 0 || Random.value > m_dropChance) return list;
        var left = new List<DropData>(m_drops);
        int picks = Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < picks && left.Count > 0; i++)
        {
            float total = 0f;
            foreach (var d in left) total += d.m_weight;
            float r = Random.Range(0f, total);
            DropData pick = left[left.Count - 1];
            foreach (var d in left) { if (r <= d.m_weight) { pick = d; break; } r -= d.m_weight; }
            if (m_oneOfEach) left.Remove(pick);
            var drop = pick.m_item != null ? pick.m_item.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = pick.m_item;
            item.m_stack = Mathf.Max(1, Random.Range(pick.m_stackMin, pick.m_stackMax + 1));
            list.Add(item);
        }
        return list;
    }
}
