// Stand-in for the game's world services: ZoneSystem (zones, heights, global keys), Game, ZLog, Vector2i, Vector2s and ZDOVars.
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => $"({x}, {y})";
}

/// <summary>A zone (sector) coordinate.</summary>
public struct Vector2s
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public override string ToString() => $"({x}, {y})";
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    private const float c_ZoneSize = 64f;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2s GetZone(Vector3 p) => new Vector2s(Mathf.FloorToInt((p.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((p.z + c_ZoneSize / 2f) / c_ZoneSize));
    public bool GetGlobalKey(string key) => m_globalKeys.Contains(key);

    // The world is flat ground at height 0.
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000) { height = 0f; return true; }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private bool m_shuttingDown;
    private static bool m_paused;
    private void Awake() { instance = this; }
    public static bool IsPaused() => m_paused;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool IsShuttingDown() => m_shuttingDown;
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
}
