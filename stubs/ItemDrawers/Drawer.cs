// Stand-in for the optional drawers add-on: drawers whose slots each hold one kind of item up to a limit.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ItemDrawers
{
    public class Drawer : MonoBehaviour
    {
        public static readonly List<Drawer> All = new List<Drawer>();

        // What each slot holds (prefab and data key, as a player stocked it), and how many.
        public string[] m_items = new string[1];
        public string[] m_data = { "" };
        public int[] m_counts = new int[1];
        public int m_maxPerSlot = 100;

        private ZNetView m_nview;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            All.Add(this);
        }

        private void OnDestroy() => All.Remove(this);

        public bool IsValid => m_nview != null && m_nview.IsValid();

        public int Slots => m_items.Length;

        public string GetItem(int slot) => m_items[slot];

        public string GetData(int slot) => m_data[slot];

        public bool Holds(int slot, string prefab, string data) => m_items[slot] == prefab && m_data[slot] == data;

        public int RoomFor(int slot, string prefab, string data) => Holds(slot, prefab, data) ? m_maxPerSlot - m_counts[slot] : 0;

        public int Add(int slot, string prefab, string data, int amount)
        {
            int taken = Mathf.Min(amount, RoomFor(slot, prefab, data));
            m_counts[slot] += taken;
            return taken;
        }
    }

    public static class ItemInfo
    {
        // Drawers keep stackable things only.
        public static bool CanStore(ItemDrop.ItemData item) => item.m_shared.m_maxStackSize > 1;

        // Items of one prefab differ by their custom data.
        public static string DataKey(ItemDrop.ItemData item) =>
            string.Join(";", item.m_customData.OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value));
    }
}
