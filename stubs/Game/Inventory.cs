// Stand-in for the game's inventory: a grid of width by height slots holding a list of items.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Inventory
{
    private readonly string m_name;
    private readonly Sprite m_bkg;
    private int m_width;
    private int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void Resize(int w, int h) { m_width = w; m_height = h; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    /// <summary>
    /// The matchWorldLevel argument is ignored here, so stacks of every world level are counted.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    private ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    private bool FindEmptySlot(out Vector2i pos)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; }
        pos = new Vector2i(-1, -1);
        return false;
    }

    /// <summary>Room left in the stacks of this item that are not full.</summary>
    public int FindFreeStackSpace(string name, float worldLevel) =>
        m_inventory.Where(i => i.m_shared.m_name == name && i.m_stack < i.m_shared.m_maxStackSize).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);

    /// <summary>
    /// World level plays no part in this check, while the game only tops up stacks of the same
    /// world level.
    /// </summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    /// <summary>Fills the existing stacks first, then free slots; false (and nothing added) when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (var s in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_stack < i.m_shared.m_maxStackSize).ToList())
        {
            int put = Math.Min(left, s.m_shared.m_maxStackSize - s.m_stack);
            s.m_stack += put;
            left -= put;
            if (left == 0) break;
        }
        while (left > 0 && FindEmptySlot(out var pos))
        {
            // An item that goes whole into one slot is kept itself, as the game keeps it (callers equip what they added).
            var part = left == item.m_stack && left <= item.m_shared.m_maxStackSize ? item : item.Clone();
            part.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            part.m_gridPos = pos;
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        var at = GetItemAt(pos.x, pos.y);
        if (at != null)
        {
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_stack + item.m_stack > at.m_shared.m_maxStackSize) return false;
            at.m_stack += item.m_stack;
        }
        else
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        // The itemQuality argument is ignored here and stacks of any quality are used up, while
        // the game can restrict removal to one quality.
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    private void Changed() => m_onChanged?.Invoke();

    /// <summary>Writes each item by its prefab name, stack, durability, quality, slot and custom data.</summary>
    public void Save(ZPackage pkg)
    {
        // The game writes a format version before the item count and reads according to it; this
        // layout has no version, so it does not match the game's saved inventories.
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_customData.Count);
            foreach (var kv in item.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }

    /// <summary>Reads what Save wrote; items whose prefab is unknown are dropped.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string prefab = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            int quality = pkg.ReadInt();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int worldLevel = pkg.ReadInt();
            var data = new Dictionary<string, string>();
            int n = pkg.ReadInt();
            for (int j = 0; j < n; j++) data[pkg.ReadString()] = pkg.ReadString();
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = go;
            item.m_stack = stack; item.m_durability = durability; item.m_quality = quality; item.m_gridPos = pos;
            item.m_equipped = equipped; item.m_worldLevel = worldLevel; item.m_customData = data;
            m_inventory.Add(item);
        }
        Changed();
    }
}
