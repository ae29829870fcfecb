// Stand-in for the game's build pieces: Piece, PieceTable, CraftingStation, PrivateArea, Sign, portals, Container, Door, Bed, Chair, WearNTear, TombStone.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Max = 8 }
    [Flags]
    public enum UsageTagFlags { None = 0, Misc = 1, Crafting = 2, BuildingWorkbench = 4, BuildingStonecutter = 8, Furniture = 16, Heat = 32, Cultivation = 64 }
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public Sprite m_icon;
    public PieceCategory m_category;
    public UsageTagFlags m_usage = UsageTagFlags.Misc;
    public bool m_groundPiece;
    public bool m_cultivatedGroundOnly;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public EffectList m_placeEffect = new EffectList();
    private ZNetView m_nview;
    private long m_creator;

    private void Awake() { m_nview = GetComponent<ZNetView>(); s_allPieces.Add(this); }
    private void OnDestroy() { s_allPieces.Remove(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview && m_nview.GetZDO() != null) m_nview.GetZDO().Set("creator", uid);
    }
    public long GetCreator() => m_nview && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong("creator") : m_creator;
    public bool IsCreator() => Player.m_localPlayer != null && GetCreator() == Player.m_localPlayer.GetPlayerID();
    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (var piece in s_allPieces)
            if (piece.gameObject.activeInHierarchy && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public EffectList m_craftItemDoneEffects = new EffectList();
    public EffectList m_repairItemDoneEffects = new EffectList();
    /// <summary>
    /// Always 1 in this stub, whatever checkExtensions says; the game's station adds a level for
    /// each of its extensions in range.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => 1;
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    private float m_radius = 10f;
    private void Awake() { m_allAreas.Add(this); }
    private void OnDestroy() { m_allAreas.Remove(this); }

    // Access is denied inside an enabled ward (the stand-in's wards have no permitted list).
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (var a in m_allAreas)
            if (a && a.isActiveAndEnabled && Vector3.Distance(a.transform.position, point) < a.m_radius + radius) return false;
        return true;
    }
}

public class Sign : MonoBehaviour { }
public class TeleportWorld : MonoBehaviour { }
public class TeleportWorldTrigger : MonoBehaviour { }

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 4;
    public int m_height = 2;
    public DropTable m_defaultItems = new DropTable();
    private Inventory m_inventory;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        if (m_nview && m_nview.GetZDO() != null)
        {
            m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
            m_nview.Register<long>("RequestTakeAll", RPC_RequestTakeAll);
            m_nview.Register<long>("RequestStack", RPC_RequestStack);
            if (!m_nview.GetZDO().GetBool("addedDefaultItems")) { AddDefaultItems(); m_nview.GetZDO().Set("addedDefaultItems", true); }
        }
    }

    public Inventory GetInventory() => m_inventory ??= new Inventory(m_name, null, m_width, m_height);
    public bool IsInUse() => m_nview && m_nview.GetZDO() != null && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Open");
    public string GetHoverName() => m_name;
    // Use opens the chest for the user: a press, on a chest with a network object.
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && m_nview && m_nview.GetZDO() != null;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddDefaultItems()
    {
        foreach (var d in m_defaultItems.m_drops)
            if (d.m_item && UnityEngine.Random.value <= m_defaultItems.m_dropChance) m_inventory.AddItem(d.m_item, Mathf.Max(1, d.m_stackMin));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestOpen(long uid, long playerID) { if (m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_inUse, 1); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestStack(long uid, long playerID) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestTakeAll(long uid, long playerID)
    {
        var p = Player.m_localPlayer;
        if (!p) return;
        foreach (var i in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
            if (p.GetInventory().AddItem(i)) m_inventory.RemoveItem(i);
    }
}

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.GetZDO() != null) m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    // Toggles open (1, or -1 the other way) and closed (0) in the door's ZDO state.
    private void RPC_UseDoor(long uid, bool forward)
    {
        var z = m_nview.GetZDO();
        z.Set(ZDOVars.s_state, z.GetInt(ZDOVars.s_state) == 0 ? (forward ? 1 : -1) : 0);
    }

    public string GetHoverText() => "Door";
    public string GetHoverName() => "Door";
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_nview || m_nview.GetZDO() == null) return false;
        // Always opens forward and needs no key in this stub, while the game's door picks the
        // direction from the user's side of it and checks m_keyItem first.
        m_nview.InvokeRPC("UseDoor", true);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner) : 0L;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetOwner() != 0L ? "Bed (claimed)" : "Bed\n[<color=yellow><b>$KEY_Use</b></color>] Claim";
    public string GetHoverName() => "Bed";

    /// <summary>Use claims an unclaimed bed for the user.</summary>
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !(human is Player p) || m_nview == null || !m_nview.IsValid() || GetOwner() != 0L) return false;
        m_nview.GetZDO().Set(ZDOVars.s_owner, p.GetPlayerID());
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Chair : MonoBehaviour
{
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;

    /// <summary>A player within a hand's width of the seat has it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInUse() => m_attachPoint != null && Player.GetClosestPlayer(m_attachPoint.position, 0.1f) != null;
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public Action m_onDestroyed;
    public MaterialType m_materialType;
    public bool m_noRoofWear;
    public float m_health = 100f;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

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

public class TombStone : MonoBehaviour { }
