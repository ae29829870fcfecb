// Stand-in for the game's characters: Character, Humanoid and Player (the local player is Player.m_localPlayer).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }
    public System.Action<float, Character> m_onDamaged;
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public string m_group = "";
    public bool m_boss;
    public bool m_tamed;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 7f;
    public float m_speed = 2f;
    public Transform m_head;
    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    protected Rigidbody m_body;
    protected Collider m_collider;
    protected Animator m_animator;
    protected BaseAI m_baseAI;
    protected VisEquipment m_visEquipment;
    private bool m_walk;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_run;
    private int m_level = 1;
    private SEMan m_seman;
    private HitData m_lastHit;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<Collider>();
        m_animator = GetComponentInChildren<Animator>();
        m_baseAI = GetComponent<BaseAI>();
        m_visEquipment = GetComponent<VisEquipment>();
        m_seman = new SEMan();
        if (m_nview && m_nview.GetZDO() != null && m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_maxHealth, m_health);
        if (m_nview && m_nview.GetZDO() != null && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_health, GetMaxHealth());
    }
    protected virtual void OnDestroy() { s_characters.Remove(this); }
    protected virtual void Start() { }
    private void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }

    // Walks along the move direction each frame at walk or run speed.
    protected virtual void Update()
    {
        // A jump rises half a metre and lands again where it left the ground.
        if (m_jumpLeft > 0f)
        {
            m_jumpLeft -= Time.deltaTime;
            var p = transform.position;
            p.y = m_jumpBase + (m_jumpLeft > 0f ? Mathf.Sin(m_jumpLeft / JumpTime * Mathf.PI) * 0.5f : 0f);
            transform.position = p;
        }
        if (IsDead() || IsAttached() || m_moveDir == Vector3.zero) return;
        transform.position += m_moveDir * (m_run ? m_runSpeed : m_walkSpeed) * Time.deltaTime;
    }

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public virtual string GetHoverText() => GetHoverName();
    public virtual string GetHoverName()
    {
        string over = m_nview && m_nview.GetZDO() != null ? m_nview.GetZDO().GetString(ZDOVars.s_overrideHoverName) : "";
        return over.Length > 0 ? over : m_name;
    }
    public virtual bool IsAttached() => false;
    public virtual bool InBed() => false;
    public virtual void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null) { }
    public virtual void AttachStop() { }
    public virtual void CustomFixedUpdate(float fixedDeltaTime) { }
    public Faction GetFaction() => m_faction;
    public bool IsTamed() => m_tamed;
    public BaseAI GetBaseAI() => m_baseAI;
    public ZSyncAnimation GetZAnim() => m_zanim;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * 1f;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public bool IsOnGround() => true;
    public void SetWalk(bool walk) => m_walk = walk;
    public bool GetWalk() => m_walk;
    public Vector3 GetMoveDir() => m_moveDir;
    public ZNetView GetNView() => m_nview;
    public SEMan GetSEMan() => m_seman;
    public int GetLevel() => m_level;
    public void SetLevel(int level) { m_level = level; if (m_nview && m_nview.GetZDO() != null) m_nview.GetZDO().Set("level", level); }
    public bool IsBoss() => m_boss;

    // Starts an attack with the weapon in the right hand: a living target within reach takes the weapon's damage.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        // Unlike the game, where an attack plays its animation and finds its hits afterwards, this
        // stub deals the right-hand weapon's damage at once, and only to the given target within 3
        // m; secondaryAttack is ignored.
        var weapon = (this as Humanoid)?.GetCurrentWeapon();
        if (weapon == null || IsDead() || !target || target.IsDead() || Vector3.Distance(transform.position, target.transform.position) > AttackReach) return false;
        var hit = new HitData { m_damage = weapon.GetDamage(), m_point = target.transform.position, m_dir = (target.transform.position - transform.position).normalized, m_hitType = HitData.HitType.EnemyHit };
        hit.SetAttacker(this);
        target.Damage(hit);
        return true;
    }
    private const float AttackReach = 3f;

    public float GetMaxHealth() => m_nview && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat("max_health", m_health) : m_health;
    public void SetMaxHealth(float hp) { if (m_nview && m_nview.GetZDO() != null) m_nview.GetZDO().Set("max_health", hp); if (GetHealth() > hp) SetHealth(hp); }
    public float GetHealth() => m_nview && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_health;
    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();
    public void SetHealth(float hp)
    {
        if (m_nview && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(hp, 0f, GetMaxHealth()));
        if (hp <= 0f) OnDeath();
    }
    /// <summary>
    /// The showText argument is ignored here, while the game can show the healed amount as floating
    /// text.
    /// </summary>
    public void Heal(float hp, bool showText = true) { if (!IsDead()) SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth())); }
    public bool IsDead() => m_dead;
    private bool m_dead;

    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    /// <summary>
    /// The transitionTime argument is ignored and the body snaps to the new direction, while the
    /// game turns the character toward it over time.
    /// </summary>
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir != Vector3.zero) { m_lookDir = dir.normalized; transform.rotation = Quaternion.LookRotation(m_lookDir); } }
    public void SetRun(bool run) { m_run = run; }
    private const float JumpTime = 0.6f;
    private float m_jumpLeft, m_jumpBase;
    public void Jump(bool force = false) { if (m_jumpLeft > 0f) return; m_jumpLeft = JumpTime; m_jumpBase = transform.position.y; }

    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        ApplyDamage(hit, true, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        m_lastHit = hit;
        float hp = GetHealth() - hit.GetTotalDamage();
        m_onDamaged?.Invoke(hit.GetTotalDamage(), hit.GetAttacker());
        if (hp <= 0f) { SetHealth(0f); return; }
        SetHealth(hp);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        // The game also plays death effects and leaves the character's drops; this stub only
        // removes the object.
        if (m_nview) m_nview.Destroy(); else Destroy(gameObject);
    }

    /// <summary>
    /// The amount and icon arguments are ignored here, while the game passes them on to the message
    /// HUD.
    /// </summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg); }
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

    // Each body gets its own inventory when it wakes.
    protected override void Awake()
    {
        m_inventory = new Inventory("Inventory", null, 8, 4);
        base.Awake();
        if (m_visEquipment) SetupVisEquipment(m_visEquipment, false);
    }
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem;

    /// <summary>
    /// The body is empty here, while the game sets the visible equipment models from the worn
    /// items.
    /// </summary>
    protected virtual void SetupVisEquipment(VisEquipment visEq, bool isRagdoll) { }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;

    // Wears the item in the slot its type fits (hands, chest, legs, head, shoulders), taking off what was there.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // The triggerEquipEffects argument is ignored here, and a two-handed weapon leaves the
        // left hand as it is; in the game it frees both hands.
        if (item == null || !item.IsEquipable()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Chest: Swap(ref m_chestItem, item); break;
            case ItemDrop.ItemData.ItemType.Legs: Swap(ref m_legItem, item); break;
            case ItemDrop.ItemData.ItemType.Helmet: Swap(ref m_helmetItem, item); break;
            case ItemDrop.ItemData.ItemType.Shoulder: Swap(ref m_shoulderItem, item); break;
            case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.Torch: Swap(ref m_leftItem, item); break;
            default: Swap(ref m_rightItem, item); break;
        }
        return true;
    }
    private static void Swap(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) slot.m_equipped = false;
        slot = item;
        item.m_equipped = true;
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

    /// <summary>Adds the prefab's item to the inventory (and wears it); the item added, or null.</summary>
    public ItemDrop.ItemData PickupPrefab(GameObject prefab, int stackSize = 0, bool autoequip = true)
    {
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (stackSize > 0) item.m_stack = stackSize;
        int before = m_inventory.NrOfItems();
        if (!m_inventory.AddItem(item)) return null;
        var added = m_inventory.NrOfItems() > before ? m_inventory.GetAllItems()[m_inventory.NrOfItems() - 1] : m_inventory.GetAllItems().Find(i => i.m_shared.m_name == item.m_shared.m_name);
        if (autoequip && added != null) EquipItem(added);
        return added;
    }

    /// <summary>
    /// Both methods are empty here, while the game really hides and restores the items in the
    /// hands.
    /// </summary>
    public void HideHandItems(bool onlyRightHand = false, bool animation = true) { }
    protected void ShowHandItems(bool onlyRightHand = false, bool animation = true) { }

    // Picks up an item drop into the inventory.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        // The autoequip and autoPickupDelay arguments are ignored here: a picked-up item is never
        // worn, while the game can equip it on pickup.
        var drop = go ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !m_inventory.AddItem(drop.m_itemData)) return false;
        var nv = go.GetComponent<ZNetView>();
        if (nv) nv.Destroy(); else Destroy(go);
        return true;
    }
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public string m_playerName = "Player";

    protected override void Awake() { base.Awake(); s_players.Add(this); }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    public override bool IsPlayer() => true;
    public static List<Player> GetAllPlayers() => s_players;
    public string GetPlayerName() => m_playerName;
    private long m_playerID = 1L;
    private GameObject m_hovering;
    private bool m_placeMode;
    public long GetPlayerID() => m_playerID;
    public GameObject GetHoverObject() => m_hovering;
    public bool InPlaceMode() => m_placeMode;
    // Whether the player's keys reach the world: not while a menu or text field has them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal bool TakeInput() => !Menu.IsVisible() && !TextInput.IsVisible() && !InventoryGui.IsVisible() && !StoreGui.IsVisible();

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

    // The game spawns the local player's body into the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { m_localPlayer = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath() { base.OnDeath(); }

    // A piece is known when its name is in the player's known recipes; buildable when the inventory holds its cost.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode == RequirementMode.IsKnown) return m_knownRecipes.Contains(piece.m_name);
        foreach (var r in piece.m_resources)
            if (r.m_resItem && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount) return false;
        return true;
    }
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
}
