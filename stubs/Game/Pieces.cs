// Stand-in for the game's build pieces: Piece, PieceTable, CraftingStation, PrivateArea, Sign, portals, Container, Door, Bed, Chair, WearNTear, TombStone.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Max = 8 }
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_groundPiece;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public long GetCreator() => m_nview && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong("creator") : 0L;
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

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    private int m_width = 4;
    private int m_height = 2;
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

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_nview && m_nview.GetZDO() != null && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;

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

public class Door : MonoBehaviour, Interactable
{
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    // Toggles open (1) and closed (0) in the door's ZDO state.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_nview || m_nview.GetZDO() == null) return false;
        var z = m_nview.GetZDO();
        z.Set(ZDOVars.s_state, z.GetInt(ZDOVars.s_state) == 0 ? 1 : 0);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Bed : MonoBehaviour
{
    public Transform m_spawnPoint;
}

public class Chair : MonoBehaviour
{
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }
    public Action m_onDestroyed;
    public MaterialType m_materialType;
    public bool m_noRoofWear;
    public float m_health = 100f;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
}

public class TombStone : MonoBehaviour { }
