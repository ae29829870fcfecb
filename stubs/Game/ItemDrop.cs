// Stand-in for the game's item drops and item data (ItemDrop, ItemData, SharedData, DamageTypes, Attack).
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public struct DamageTypes
{
    public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    public void Modify(float multiplier)
    {
        m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
        m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
    }
}

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
}

public class ItemDrop : MonoBehaviour
{
    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        s_instances.Add(this);
        // The item remembers the prefab it was made from (a copy's own reference would point at itself).
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab || !m_itemData.m_dropPrefab) m_itemData.m_dropPrefab = prefab;
        // A new drop records when it was spawned (world time in ticks).
        var nv = GetComponent<ZNetView>();
        if (nv && nv.GetZDO() != null && nv.GetZDO().GetLong(ZDOVars.s_spawnTime) == 0 && ZNet.instance) nv.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
    }
    private void OnDestroy() { s_instances.Remove(this); }

    /// <summary>
    /// The autoPickupDelay argument is ignored in this stub, so pickup rests on ownership alone (or
    /// on having no ZNetView); the game's version can refuse a pickup for a short time after the
    /// item spawns.
    /// </summary>
    public void SetStack(int stack) { m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize)); }
    public bool CanPickup(bool autoPickupDelay = true)
    {
        var nv = GetComponent<ZNetView>();
        return !nv || nv.IsOwner();
    }
    public void RequestOwn() { var nv = GetComponent<ZNetView>(); if (nv) nv.ClaimOwnership(); }

    // Drops a copy of the item (amount in the stack) into the world at the position.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (!item.m_dropPrefab) return null;
        var go = Instantiate(item.m_dropPrefab, position, rotation);
        var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_toolTier;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public bool m_destroyBroken = true;
            public float m_armor;
            public float m_blockPower;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public Skills.SkillType m_skillType;
            public DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public PieceTable m_buildPieces;
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public bool m_equipped;
        public int m_worldLevel;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        /// <summary>
        /// Ammo, TwoHandedWeaponLeft and Trinket items count as not equipable in this stub, unlike
        /// the game, where ammo such as arrows is equipped.
        /// </summary>
        public bool IsEquipable() => m_shared.m_itemType == ItemType.Tool || m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon
            || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Shield || m_shared.m_itemType == ItemType.Helmet || m_shared.m_itemType == ItemType.Chest
            || m_shared.m_itemType == ItemType.Legs || m_shared.m_itemType == ItemType.Shoulder || m_shared.m_itemType == ItemType.Torch || m_shared.m_itemType == ItemType.Utility;
        /// <summary>
        /// Damage, armor and block power come straight from the shared data in this stub, with no
        /// growth by quality as in the game.
        /// </summary>
        public DamageTypes GetDamage() => m_shared.m_damages;
        public float GetArmor() => m_shared.m_armor;
        public float GetBaseBlockPower() => m_shared.m_blockPower;
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Tool || m_shared.m_itemType == ItemType.Torch;
    }
}

/// <summary>The game's item database: item prefabs by name and the recipes.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; UpdateRegisters(); }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var i in m_items) if (i) m_itemByHash[i.name.GetStableHashCode()] = i;
    }

    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
    {
        var list = new List<ItemDrop>();
        foreach (var item in m_items)
        {
            var drop = item ? item.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData.m_shared.m_itemType == type && item.name.StartsWith(startWith)) list.Add(drop);
        }
        return list;
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void AddItem(GameObject prefab)
    {
        if (!m_items.Contains(prefab)) m_items.Add(prefab);
        m_itemByHash[prefab.name.GetStableHashCode()] = prefab;
    }
    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out var p) ? p : null;
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var p) ? p : null;
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.Find(r => r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
