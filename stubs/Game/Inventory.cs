// Stand-in for the game's Inventory: a list of items in a grid of slots.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly string m_name;
    private readonly int m_width, m_height;
    public System.Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    private void Changed() => m_onChanged?.Invoke();

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    // Room for the stack: free space on stacks of the same item plus empty slots.
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = GetEmptySlots() * item.m_shared.m_maxStackSize;
        foreach (var i in m_inventory)
            if (i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality) room += i.m_shared.m_maxStackSize - i.m_stack;
        return room >= stack;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item, item.m_stack)) return false;
        int left = item.m_stack;
        foreach (var i in m_inventory)
        {
            if (left <= 0) break;
            if (i == item || i.m_shared.m_name != item.m_shared.m_name || i.m_quality != item.m_quality || i.m_shared.m_maxStackSize <= 1) continue;
            int n = Mathf.Min(left, i.m_shared.m_maxStackSize - i.m_stack);
            i.m_stack += n; left -= n;
        }
        while (left > 0)
        {
            var c = item.Clone();
            c.m_stack = Mathf.Min(left, item.m_shared.m_maxStackSize);
            left -= c.m_stack;
            if (left == 0 && c.m_stack == item.m_stack) c = item;
            m_inventory.Add(c);
        }
        Changed();
        return true;
    }

    // A new item made from the named item prefab.
    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item) { bool r = m_inventory.Remove(item); Changed(); return r; }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in m_inventory.Where(x => x.m_shared.m_name == name && (itemQuality < 0 || x.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) break;
            int n = Mathf.Min(amount, i.m_stack);
            i.m_stack -= n; amount -= n;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }
    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    // Saved as name (prefab), stack, durability, quality and custom data for each item.
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab ? i.m_dropPrefab.name : "");
            pkg.Write(i.m_stack); pkg.Write(i.m_durability); pkg.Write(i.m_quality); pkg.Write(i.m_equipped);
            pkg.Write(i.m_customData.Count);
            foreach (var kv in i.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int n = pkg.ReadInt();
        for (int k = 0; k < n; k++)
        {
            string prefab = pkg.ReadString();
            int stack = pkg.ReadInt(); float dur = pkg.ReadSingle(); int q = pkg.ReadInt(); bool eq = pkg.ReadBool();
            var data = new Dictionary<string, string>();
            int m = pkg.ReadInt();
            for (int j = 0; j < m; j++) data[pkg.ReadString()] = pkg.ReadString();
            var go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (!go) continue;
            var item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = go; item.m_stack = stack; item.m_durability = dur; item.m_quality = q; item.m_equipped = eq; item.m_customData = data;
            m_inventory.Add(item);
        }
        Changed();
    }
}
