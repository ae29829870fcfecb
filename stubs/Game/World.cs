// Stand-in for the game's world services: ZoneSystem (zones, heights, global keys), Game, ZLog, Vector2i, Vector2s and ZDOVars.
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object o) => o is Vector2i v && this == v;
    public override int GetHashCode() => x * 73856093 ^ y;
    public override string ToString() => $"({x}, {y})";
}

/// <summary>A zone (sector) coordinate.</summary>
public struct Vector2s
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public override string ToString() => $"({x}, {y})";
}

/// <summary>Zones, global keys and ground heights: the ground is the terrain colliders, else flat at height 0, above the water line.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = -30f;
    private const float c_ZoneSize = 64f;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2s GetZone(Vector3 p) => new Vector2s(Mathf.FloorToInt((p.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((p.z + c_ZoneSize / 2f) / c_ZoneSize));
    public bool GetGlobalKey(string key) => m_globalKeys.Contains(key);

    private static int TerrainMask => LayerMask.GetMask("terrain");
    private static int SolidMask => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

    public float GetGroundHeight(Vector3 p) =>
        Physics.Raycast(new Vector3(p.x, 6000f, p.z), Vector3.down, out RaycastHit hit, 10000f, TerrainMask) ? hit.point.y : 0f;

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        // Always returns true in this stub, falling back to the terrain height, or 0, when nothing
        // solid is hit. The game's version returns false on a miss, so a miss branch never runs
        // here.
        height = Physics.Raycast(new Vector3(p.x, p.y + heightMargin, p.z), Vector3.down, out RaycastHit hit, heightMargin * 2f, SolidMask) ? hit.point.y : GetGroundHeight(p);
        return true;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    private bool m_shuttingDown;
    private static bool m_paused;
    private void Awake() { instance = this; }
    public static bool IsPaused() => m_paused;
    private void OnDestroy() { if (instance == this) instance = null; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Start() { }

    public bool IsShuttingDown() => m_shuttingDown;

    /// <summary>Drops scale with the world level: one more per level, for items that stack.</summary>
    public int ScaleDrops(GameObject drop, int amount)
    {
        var item = drop != null ? drop.GetComponent<ItemDrop>() : null;
        if (item == null || item.m_itemData.m_shared.m_maxStackSize <= 1) return amount;
        return amount + amount * m_worldLevel;
    }
}

public static class ZLog
{
    public static void Log(object o) => Debug.Log(o);
    public static void LogWarning(object o) => Debug.LogWarning(o);
    public static void LogError(object o) => Debug.LogError(o);
}

public static class ZDOVars
{
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_alert = "alert".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_spawnAmount = "SpawnAmount".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_beardItem = "BeardItem".GetStableHashCode();
    public static readonly int s_hairItem = "HairItem".GetStableHashCode();
    public static readonly int s_hairColor = "HairColor".GetStableHashCode();
    public static readonly int s_skinColor = "SkinColor".GetStableHashCode();
    public static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
    public static readonly int s_inBed = "inBed".GetStableHashCode();
    public static readonly int s_overrideHoverName = "OverrideHoverName".GetStableHashCode();
    public static readonly int s_piece = "piece".GetStableHashCode();
}
