using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Villagers;

/// <summary>
/// The villager brain's state: the fields and tuning constants the job, walking, door, bridge,
/// needs and leisure routines share, and the small helpers they call.
/// </summary>
public partial class VillagerAI : BaseAI
{
    // ---- Tuning ---------------------------------------------------------------------------

    private const float BridgeScanRadius = 12f;     // how far ahead drawbridges are looked for
    private const float BridgeSettleTime = 2f;      // seconds a bridge must keep its state to count as settled
    private const float BridgeWalkTimeout = 30f;    // walking to a bridge's waiting spot gives up after this
    private const float EntryRadius = 25f;          // marker chains are entered within this of the villager
    private const float GatherRadius = 12f;         // loose yield is picked up within this of the work site
    private const float HarvestDelay = 1f;          // seconds to harvest one crop
    private const float LeaveDistance = 40f;        // a departing wanderer is gone this far from the horn
    private const int MaxMappedTiles = 36;          // the largest region the villagers' map builds at once
    private const float MineHeight = 2.5f;          // rock surfaces up to this above the feet can be mined
    private const float MineReach = 2.2f;           // a rock surface within this is in pickaxe reach
    private const float NextToPiece = 1.5f;         // standing this close to a piece counts as at it
    private const float HeatedWarmthRate = 300f;    // warmth gained per day share inside a heated area
    private const float ReplantWindow = 600f;       // a harvested plot is remembered for replanting this long
    private const int SeedsPerTrip = 10;            // seeds taken per fetch
    private const float SortTimeout = 300f;         // a night's drawer sorting stops after this
    private const float SowReach = 1.5f;            // a plot within this is in reach for sowing
    private const float StandAtWork = 1f;           // how far off the work spot still counts as standing at it
    private const float StoppedReach = 2.2f;        // a blocked villager this close to its target works from there
    private const float StuckMoveDistance = 0.5f;   // moving less than this over the samples means stuck
    private const float TakeOverDistance = 20f;     // beyond this the villagers' own map is (re)built
    private const float TileSize = 64f;             // the side of one navigation tile
    private const float UrgentFuelShare = 0.5f;     // share of max fuel an urgent top-up stops at
    private const float WorkDayShare = 0.5f;        // share of elapsed time counted as working while away

    private const float BedtimeStart = 0.8f;        // day fraction the evening ends
    private const float BedtimeEnd = 0.23f;         // day fraction the morning starts

    private static int s_cropMask;
    private static int s_itemMask;
    private static int s_rockMask;
    private static int s_treeMask;
    private static int CropMask => s_cropMask != 0 ? s_cropMask
        : s_cropMask = LayerMask.GetMask("piece", "piece_nonsolid", "item", "Default", "Default_small");
    private static int ItemMask => s_itemMask != 0 ? s_itemMask : s_itemMask = LayerMask.GetMask("item");
    private static int RockMask => s_rockMask != 0 ? s_rockMask
        : s_rockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "rock");
    private static int TreeMask => s_treeMask != 0 ? s_treeMask
        : s_treeMask = LayerMask.GetMask("Default", "static_solid", "Default_small");

    private static int s_sightBlockMask;
    private static int s_sillMask;

    // ---- Who and what ---------------------------------------------------------------------

    private Villager _villager;
    private Character _lastAttacker;
    private float _threatScanTimer;

    // ---- Walking --------------------------------------------------------------------------

    private float _lastGoToTime = -1000f;
    private Vector3 _progressAnchor;
    private float _trappedTime;
    private float _noWayTime;
    private float _noWayCheckTimer;
    private bool _useVanillaMap;
    private float _mapTimer;
    private float _unstickTimer;
    private Vector3 _unstickDirection;
    private float _hopCooldown;
    private int _stuckCount;
    private int _stuckSampleCount;
    private float _stuckSampleTimer = 1f;
    private float _stuckTime;
    private bool _legByMap;
    private float _legCheckTimer;
    private const float RecallWalkLimit = 180f;   // a called villager walks at most this long
    private const float RecallWait = 60f;         // and then waits this long at the spot
    private Vector3 _recallSpot;
    private bool _recalled;
    private float _recallTime;
    private float _recallWaited;

    // Doors
    private DoorPhase _doorPhase;
    private Door _door;
    private Vector3 _doorCenter;
    private float _doorClosest = float.MaxValue;
    private bool _doorOpenedByMe;
    private float _doorScanTimer;
    private float _doorTimer;
    private Door _closingDoor;
    private Vector3 _closingDoorCenter;
    private float _closingTime;

    // Drawbridges
    private BridgePhase _bridgePhase;
    private Door _bridge;
    private Footprint _bridgeFoot;
    private bool _bridgeLoweredByMe;
    private bool _bridgeReached;
    private float _bridgeScanTimer;
    private Vector3 _bridgeSpot;
    private float _bridgeTimer;
    private float _bridgeUseTimer;
    private float _lastBridgeTime = -1000f;
    private float _moatTime;

    // ---- Job ------------------------------------------------------------------------------

    private WorkPhase _phase;
    private float _phaseTime;
    private float _workTimer;
    private bool _acted;
    private bool _idleAtWork;
    private bool _jobSeen;
    private ZDOID _knownJob = ZDOID.None;
    private float _jobCheckTimer;
    private float _lastActiveTimer;
    private bool _catchUpDone;
    private Vector3 _site;
    private (Vector3 Point, float Radius) _zoneTarget;
    private TreeBase _tree;
    private TreeLog _log;
    private ItemDrop _item;
    private Component _rock;
    private Collider _area;
    private float _areaPickTimer;
    private float _swingTimer;
    private int _swingChain;
    private int _swingsSinceDelivery;
    private float _soundTimer;

    // Produce at the work spot
    private string _workingOn;
    private float _produced;
    private float _progressTimer;
    private Workplace _standFor;
    private Vector3 _standSpot;

    // Farm
    private Pickable _crop;
    private Vector3 _plot;
    private FarmCrops.Crop _plotCrop;
    private bool _plotReserved;
    private bool _replantNow;
    private int _sownCount;

    // Stoker
    private StokerErrand _errand;
    private StokerStep _step;
    private Smelter _station;
    private string _errandItem;
    private int _errandAmount;
    private float _errandTime;
    private float _stokerTimer;

    // Night sorting
    private SortStep _sortStep;
    private float _sortTime;
    private float _sortWait;
    private Component _sortDrawer;
    private float _sortDrawerTime;
    private int _sortedCount;

    // ---- Needs, home and leisure ------------------------------------------------------------

    private float _needsTimer;
    private bool _eating;
    private Pantry _pantry;
    private bool _atPantry;
    private int _bites;
    private float _eatTimer;
    private float _mealTime;
    private HaulPhase _haul;
    private float _haulTime;
    private LeisureKind _leisure;
    private bool _leisureArrived;
    private float _leisureDuration;
    private Vector3 _leisureTarget;
    private float _leisureTime;
    private Chair _seat;
    private Vector3 _leaveTarget;
    private float _leaveTime;

    // ---- Helpers --------------------------------------------------------------------------

    /// <summary>
    /// Walks up to a piece (a chest, pantry, smelter, drawer ...) until it stands next to its
    /// solid outline. True once there.
    /// </summary>
    private bool ApproachPiece(float dt, Component piece)
    {
        if (!IsAlive(piece))
            return false;
        Bounds bounds = SolidBounds(piece);
        if (FootprintDistance(bounds, transform.position) <= NextToPiece)
        {
            StopMoving();
            return true;
        }
        // The nearest point of the outline, at its foot, is walked to; the walk stops half a metre
        // short, well inside NextToPiece, since the piece itself blocks the last step.
        Vector3 near = bounds.ClosestPoint(new Vector3(transform.position.x, bounds.min.y, transform.position.z));
        GoTo(dt, near, 0.5f);
        return FootprintDistance(bounds, transform.position) <= NextToPiece;
    }

    /// <summary>The box around a piece's solid colliders; its position alone when it has none.</summary>
    private static Bounds SolidBounds(Component piece)
    {
        var bounds = new Bounds(piece.transform.position, Vector3.zero);
        bool any = false;
        foreach (Collider collider in piece.GetComponentsInChildren<Collider>())
        {
            if (collider == null || collider.isTrigger || !collider.enabled)
                continue;
            if (any)
                bounds.Encapsulate(collider.bounds);
            else
                bounds = collider.bounds;
            any = true;
        }
        return bounds;
    }

    /// <summary>Distance on the ground plane from a point to a box's outline; 0 inside it.</summary>
    private static float FootprintDistance(Bounds bounds, Vector3 point)
    {
        float dx = Mathf.Max(bounds.min.x - point.x, 0f, point.x - bounds.max.x);
        float dz = Mathf.Max(bounds.min.z - point.z, 0f, point.z - bounds.max.z);
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>Evening and night: from BedtimeStart to BedtimeEnd of the day.</summary>
    private static bool IsBedtime()
    {
        if (EnvMan.instance == null)
            return false;
        float fraction = EnvMan.instance.GetDayFraction();
        return fraction >= BedtimeStart || fraction < BedtimeEnd;
    }

    /// <summary>
    /// Strolls around a point: within WanderRadius (or the range the caller set), a new spot
    /// every WanderInterval seconds, walking back first when it is farther away.
    /// </summary>
    private void Wander(float dt, Vector3 center, VillagerState state = VillagerState.Idle)
    {
        _villager.SetState(state);
        _villager.PutAwayTool();
        m_character.SetWalk(true);
        float range = m_randomMoveRange > 0f ? Mathf.Min(m_randomMoveRange, ModConfig.WanderRadius.Value) : ModConfig.WanderRadius.Value;
        if (Utils.DistanceXZ(center, transform.position) > range + 2f)
        {
            GoTo(dt, center, range * 0.5f);
            return;
        }
        m_randomMoveRange = range;
        m_randomMoveInterval = ModConfig.WanderInterval.Value;
        RandomMovement(dt, center, true);
    }

    /// <summary>
    /// Brings carried items that match into a storage piece, as far as it has room. True once
    /// nothing matching is carried any more (what does not fit is put down beside it).
    /// </summary>
    private bool DeliverTo(float dt, VillageStorage storage, System.Func<ItemDrop.ItemData, bool> which, bool showCarrying = true)
    {
        List<ItemDrop.ItemData> carried = _villager.GetCarriedItems().Where(which).ToList();
        if (carried.Count == 0)
            return true;
        if (showCarrying)
            _villager.SetState(VillagerState.Delivering);
        if (!ApproachPiece(dt, storage))
            return false;
        LookAt(storage.transform.position);
        if (storage.IsInUse())
            return false;
        storage.ClaimForChange();
        int stored = StoreInto(storage, carried);
        int dropped = 0;
        foreach (ItemDrop.ItemData item in _villager.GetCarriedItems().Where(which).ToList())
        {
            Vector3 at = transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.35f;
            ItemDrop.DropItem(item, item.m_stack, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            _villager.GetInventory().RemoveItem(item);
            dropped += item.m_stack;
        }
        VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' puts {stored} item(s) into {Utils.GetPrefabName(storage.gameObject)}" +
            (dropped > 0 ? $" and leaves {dropped} beside it (full)." : "."));
        return true;
    }

    /// <summary>
    /// Whether a plot lies on the farm's ground in a field that takes some crop the seed stock
    /// covers: an open field, or one listing a crop with a full sowing in stock.
    /// </summary>
    private static bool HasAny(Workplace farm, Dictionary<string, int> stock, Vector3 plot)
    {
        if (!new FarmGround(farm).At(plot, out List<FarmCrops.Crop> crops))
            return false;
        return crops.Count == 0 ? FarmCrops.All.Any(crop => Has(stock, crop)) : crops.Any(crop => Has(stock, crop));
    }

    /// <summary>A sleeping creature is left alone rather than woken by a fight.</summary>
    private static bool IsIgnoredThreat(Character character)
    {
        return character.GetBaseAI() is MonsterAI monster && monster.IsSleeping();
    }

    /// <summary>
    /// Called to a spot (the horn): whatever it does is dropped and it walks there, where it
    /// waits until its routine takes it on again.
    /// </summary>
    internal void Recall(Vector3 spot)
    {
        StopWork();
        EndLeisure();
        _haul = HaulPhase.None;
        _recallSpot = spot;
        _recalled = true;
        _recallTime = 0f;
        _recallWaited = 0f;
        VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' is called to {spot:F1}.");
    }

    /// <summary>
    /// Walks to the spot it was called to (running, for at most RecallWalkLimit seconds) and
    /// waits there RecallWait seconds. True while the call holds it.
    /// </summary>
    private bool UpdateRecall(float dt)
    {
        if (!_recalled)
            return false;
        _recallTime += dt;
        if (_recallWaited <= 0f && Utils.DistanceXZ(_recallSpot, transform.position) > 2f && _recallTime < RecallWalkLimit)
        {
            _villager.SetState(VillagerState.WalkingToHorn);
            _villager.PutAwayTool();
            m_character.SetWalk(false);
            GoTo(dt, _recallSpot, 1f, true);
            return true;
        }
        StopMoving();
        _villager.SetState(VillagerState.WaitingAtHorn);
        _recallWaited += dt;
        if (_recallWaited < RecallWait)
            return true;
        _recalled = false;
        _recallWaited = 0f;
        return false;
    }
}
