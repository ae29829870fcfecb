// Stand-in for the game's characters: Character, Humanoid and Player (the local player is Player.m_localPlayer).
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public string m_group = "";
    public bool m_boss;
    public bool m_tamed;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 7f;
    public float m_speed = 4f;
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected Collider m_collider;
    protected Animator m_animator;
    protected ZSyncAnimation m_zanim;
    protected BaseAI m_baseAI;
    protected VisEquipment m_visEquipment;
    private Vector3 m_moveDir;
    private bool m_run;
    private bool m_walk;
    private bool m_dead;
    private float m_currentHealth = -1f;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<Collider>();
        m_animator = GetComponentInChildren<Animator>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        m_visEquipment = GetComponent<VisEquipment>();
    }
    protected virtual void OnDestroy() { s_characters.Remove(this); }
    protected virtual void Start() { }

    // Walks along the move direction at the walking, running or normal speed.
    private void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
        if (m_dead || IsAttached() || m_moveDir.sqrMagnitude < 1e-6f) return;
        float speed = m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed;
        transform.position += m_moveDir * speed * Time.deltaTime;
    }

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public virtual void OnDeath() { m_dead = true; if (m_nview != null && m_nview.IsValid()) Destroy(gameObject); }
    public virtual bool IsAttached() => false;
    public virtual bool InBed() => false;
    public virtual void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null) { }
    public virtual void AttachStop() { }
    public virtual void CustomFixedUpdate(float fixedDeltaTime) { }
    public virtual string GetHoverText() => GetHoverName();
    public virtual string GetHoverName() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetString(ZDOVars.s_overrideHoverName).Length > 0 ? m_nview.GetZDO().GetString(ZDOVars.s_overrideHoverName) : m_name;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public Faction GetFaction() => m_faction;
    public bool IsTamed() => m_tamed;
    public BaseAI GetBaseAI() => m_baseAI;
    public ZSyncAnimation GetZAnim() => m_zanim;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * 1f;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public bool IsOnGround() => true;
    public void Jump(bool force = false) { if (m_body != null) m_body.velocity += Vector3.up * 8f; }
    public void SetWalk(bool walk) => m_walk = walk;
    public bool GetWalk() => m_walk;
    public void SetRun(bool run) => m_run = run;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public Vector3 GetMoveDir() => m_moveDir;
    public bool IsDead() => m_dead;
    public float GetMaxHealth() => m_health;
    public float GetHealth() => m_currentHealth < 0f ? m_health : m_currentHealth;
    public void SetHealth(float health) { m_currentHealth = Mathf.Clamp(health, 0f, m_health); if (m_currentHealth <= 0f && !m_dead) OnDeath(); }
}

public class Humanoid : Character
{
    [System.Serializable]
    public class ItemSet { public string m_name = ""; public GameObject[] m_items = new GameObject[0]; }
    [System.Serializable]
    public class RandomItem { public GameObject m_prefab; public float m_chance = 0.5f; }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;

    protected override void Awake()
    {
        base.Awake();
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
    }

    public Inventory GetInventory() => m_inventory;
    protected virtual void SetupVisEquipment(VisEquipment visEq, bool isRagdoll) { }

    /// <summary>Puts the item in the slot its type belongs to.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield: UnequipItem(m_leftItem, false); m_leftItem = item; break;
            default: UnequipItem(m_rightItem, false); m_rightItem = item; break;
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        item.m_equipped = false;
    }

    public void UnequipAllItems()
    {
        foreach (var item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }) UnequipItem(item, false);
    }

    /// <summary>Adds the prefab's item to the inventory.</summary>
    public ItemDrop.ItemData PickupPrefab(GameObject prefab, int stackSize = 0, bool autoequip = true)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (stackSize > 0) item.m_stack = stackSize;
        int before = m_inventory.NrOfItems();
        if (!m_inventory.AddItem(item)) return null;
        var added = m_inventory.NrOfItems() > before ? m_inventory.GetAllItems()[m_inventory.NrOfItems() - 1] : m_inventory.GetAllItems().Find(i => i.m_shared.m_name == item.m_shared.m_name);
        if (autoequip && added != null && added.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material) EquipItem(added);
        return added;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    private long m_playerID = 1L;
    private string m_playerName = "Player";
    private GameObject m_hovering;
    private bool m_placeMode;

    protected override void Awake() { base.Awake(); s_players.Add(this); }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    public override bool IsPlayer() => true;
    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public GameObject GetHoverObject() => m_hovering;
    public void SetHoverObject(GameObject go) => m_hovering = go;
    public bool InPlaceMode() => m_placeMode;
    public void SetPlaceMode(bool on) => m_placeMode = on;
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDist = maxRange;
        foreach (var p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bestDist) { best = p; bestDist = d; }
        }
        return best;
    }
}
