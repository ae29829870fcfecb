/*
 * Holds the villager brain's tunable settings, per-villager working fields and static tables
 * shared by every villager, together with reflection handles that reach private game members
 * (Humanoid.ShowHandItems, Character.Jump and m_zanim, BaseAI.MoveTo and its path fields,
 * MineRock5 hit areas) by name. Status builds a one-line diagnostic string, and LogState writes
 * throttled state-change lines to the game log. VillagersApi lets other mods subscribe to villager
 * events, while its internal Raise methods are how this assembly fires them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Villagers;

public partial class VillagerBrain : MonoBehaviour, Hoverable
{
    public Job Job = Job.Idle;
    public string Npc = "Villager";
    public int Tier = 1;
    public int CarryMax = BaseCarry;
    private readonly TimedBan _blacklist = new TimedBan();
    public float WorkMult = 1f;                                // 1 + village work_bonus, set at spawn
    private float _bestD = float.MaxValue;
    private readonly List<ItemDrop.ItemData> _unequipped = new List<ItemDrop.ItemData>();
    private float _lastHopT = -999f;
    private readonly List<Vector3> _qrPath = new List<Vector3>();
    private readonly HashSet<int> _tpDone = new HashSet<int>();
    /// <summary>
    /// Starts as (State)(-1), so the first LogState call treats St as changed unless St itself
    /// holds that value.
    /// </summary>
    private State _lastLogged = (State)(-1);

    /// <summary>
    /// Static, so these string-keyed tables are shared across all villager instances rather than
    /// kept per villager.
    /// </summary>
    private static readonly Dictionary<string, float> _homeT = new Dictionary<string, float>();
    private static readonly Dictionary<string, bool> _homeOk = new Dictionary<string, bool>();
    public static bool IdleFurniture = true;
    public static float RoamRadius = 35f;
    private static readonly Dictionary<int, string> _seats = new Dictionary<int, string>();
    /// <summary>
    /// Looked up once by name and signature and called later through MethodInfo.Invoke, because
    /// ShowHandItems is not public.
    /// </summary>
    private static readonly MethodInfo _showHands = AccessTools.Method(typeof(Humanoid), "ShowHandItems", new[] { typeof(bool), typeof(bool) });
    private static readonly int _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small");
    private static readonly int _groundMask = LayerMask.GetMask("terrain");
    private static readonly MethodInfo _jump = AccessTools.Method(typeof(Character), "Jump");
    public static float SleepAt = 0.78f;
    public static float WakeAt = 0.24f;
    /// <summary>
    /// A FieldRef gives by-reference access to the private m_zanim field without paying for
    /// reflection on each read.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> _zanim = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
    /// <summary>
    /// Public and mutable, so other code can change these per-job numbers at runtime.
    /// </summary>
    public static readonly Dictionary<string, int> Caps = new Dictionary<string, int>
    {
        { "Woodcutting", 2 }, { "Mining", 2 }, { "Stumps", 2 }, { "Hauling", 2 }, { "Building", 2 },
        { "Crafting", 2 }, { "Foraging", 2 }, { "Smelting", 1 }, { "Farming", 1 }, { "Firekeeping", 1 }
    };
    public static float DepositReach = 10f;
    private static readonly string[] MineItems = { "Stone", "CopperOre", "TinOre", "Flint" };
    public static readonly string[] ForageItems = { "Mushroom", "Raspberry", "Blueberries", "Cloudberry", "Dandelion", "Thistle", "CarrotSeeds", "TurnipSeeds", "MushroomYellow" };
    private static readonly HashSet<string> CropPickables = new HashSet<string>
    {
        "Pickable_Carrot", "Pickable_Turnip", "Pickable_Onion", "Pickable_Barley", "Pickable_Flax",
        "Pickable_Mushroom_JotunPuffs", "Pickable_Mushroom_Magecap", "Pickable_Jotunpuffs", "Pickable_Magecap"
    };
    private static readonly string[] GroundItems = { "Wood", "Stone", "Flint" };
    public static int DefaultStoneTarget = 50;
    private static readonly MethodInfo _areaIdx = AccessTools.Method(typeof(MineRock5), "GetAreaIndex");
    private static readonly FieldInfo _areas = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
    private static readonly List<Vector3> _ring = new List<Vector3>();
    private static readonly MethodInfo _moveTo = AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
    private static readonly FieldInfo _aiPathOk = AccessTools.Field(typeof(BaseAI), "m_lastFindPathResult");
    private static readonly FieldInfo _aiPath = AccessTools.Field(typeof(BaseAI), "m_path");
    public static bool RouteFix = false;
    public static bool Verbose = true;

    /// <summary>
    /// Status reads Body without a null check, so it needs a live Body.
    /// </summary>
    public string Status()
    {
        // Equipped items get a leading '*', and the '$item_' prefix is stripped. Durability is
        // shown only for items that use it and have a positive maximum. For example, 50 out of 200
        // gives 0.25, which P0 formats as about 25%.
        string Carry() => !Body ? "" : string.Join(",", Body.GetInventory().GetAllItems()
           .Select(i => (i.m_equipped ? "*" : "") + i.m_shared.m_name.Replace("$item_", "") +
                        (i.m_shared.m_useDurability && i.m_shared.m_maxDurability > 0
                            ? $"({i.m_durability / i.GetMaxDurability():P0})" : "")));
        // Prefers the Target object, then a Goal position, and otherwise reports "none". Unity's
        // bool conversion treats a destroyed Target as absent.
        string Tgt() => Target ? $"{Utils.GetPrefabName(Target)} @{Vector3.Distance(transform.position, Target.transform.position):0.0}m"
            : Goal.HasValue ? $"spot @{Vector3.Distance(transform.position, Goal.Value):0.0}m" : "none";
        // Owner reads "server" whenever the local peer owns the ZDO, and otherwise shows the owner
        // id. The mining age is appended only when MineWhyT is positive. For example, MineWhyT 100
        // at Time.time 130 prints "(30s ago)".
        return $"{Title} T{Tier}{(Trait > 0 ? " " + TraitName : "")}{(Weakened ? " WEAKENED" : "")} hp={Body.GetHealthPercentage():P0} [{St}{(St == State.Sleep ? (_posed ? " (asleep)" : " (going to bed)") : "")}{(Homeless ? ",NO BED" : "")}] target={Tgt()} cargo={CarriedWood} pos={transform.position:F0} owner={(NView.IsOwner() ? "server" : NView.GetZDO().GetOwner().ToString())} gear={Carry()} mining={MineWhy}{(MineWhyT > 0f ? $" ({Time.time - MineWhyT:0}s ago)" : "")}";
    }
    void LogState()
    {
        // Logs only when St differs from the last logged state, and at most once every 3 seconds.
        // A change made during the cooldown is logged afterwards only if St still differs then.
        if (St == _lastLogged || Time.time < _logT) return;
        _logT = Time.time + 3f; _lastLogged = St;
        ZLog.Log($"[Villagers] {Npc} -> {Job}/{St}{(Homeless ? " [no bed]" : "")} carrying {CarriedWood}");
    }
    public string MineWhy = "never evaluated";
}

public static class VillagersApi
{
    public const string CoreGuid = "milano.villagers.core";

    // Patch hooks.
    //   Override: return true to be ticked instead of the built-in behaviour. First subscriber
    //   to return true ends the chain; exceptions are caught per-subscriber and logged.
    public static event System.Func<VillagerBrain, VillageStone, bool> OverrideTick;
    public static event System.Action<VillagerBrain> VillagerSpawned;
    public static event System.Action<VillageStone, GameObject> PiecePlaced;

    /// <summary>
    /// Walks the invocation list by hand. Invoking the multicast delegate directly would return
    /// only the last handler's result, and the first exception would abort the rest. A handler that
    /// throws counts as false.
    /// </summary>
    internal static bool RaiseOverride(VillagerBrain b, VillageStone s)
    {
        if (OverrideTick == null) return false;
        foreach (var h in OverrideTick.GetInvocationList())
        {
            try { if (((System.Func<VillagerBrain, VillageStone, bool>)h)(b, s)) return true; }
            catch (System.Exception e) { Debug.LogError(e); }
        }
        return false;
    }

    /// <summary>
    /// With no subscribers these are no-ops. Unlike RaiseOverride, an exception from a subscriber
    /// reaches the caller and skips any later subscribers.
    /// </summary>
    internal static void RaiseSpawned(VillagerBrain b) => VillagerSpawned?.Invoke(b);
    internal static void RaisePiecePlaced(VillageStone s, GameObject g) => PiecePlaced?.Invoke(s, g);
    public static event System.Action<VillagerBrain, int> WoodDeposited;
    internal static void RaiseDeposit(VillagerBrain b, int n) => WoodDeposited?.Invoke(b, n);

    // Nearest Village Stone or null. Handy for anything that wants to know where people live.
    public static VillageStone NearestVillage(Vector3 p) => VillageStone.Nearest(p);

    // Every loaded villager in the world.
    public static VillagerBrain[] AllVillagers() => Object.FindObjectsOfType<VillagerBrain>();

    // Server peer id. Safe in singleplayer.
    public static long ServerPeerId()
    {
        // The host returns its own UID. A client returns the server peer's uid, or 0 when it has
        // no server peer.
        if (ZNet.instance.IsServer()) return ZNet.GetUID();
        return ZNet.instance.GetServerPeer()?.m_uid ?? 0;
    }

    // True on the authoritative host (dedicated server or the host of a listen game).
    public static bool IsServerAuthority => ZNet.instance && ZNet.instance.IsServer();
}
