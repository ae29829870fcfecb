using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Villagers;

public partial class VillagerAI : BaseAI
{
    private ZDOID _treeId = ZDOID.None;
    private readonly List<Vector3> _approachFailed = new();
    private ZDOID _careTargetId = ZDOID.None;
    private readonly List<ItemDrop> _looseQueue = new();
    private float _careReportTime = -1000f;
    private float _hitTimer = -1f;
    private float _walkTimeout = 60f;
    private float _combatHitTimer = -1f;
    private float _bedClosest = float.MaxValue;
    private Vector3 _goToTarget = new(float.MaxValue, 0f, 0f);
    private string _noWayStop = "";
    private float _noWayReportTime = -1000f;
    private readonly Vector3[] _stuckSamples = new Vector3[3];
    private float _zoneBlockedUntil = -1000f;
    private float _treeReportTime = -1000f;
    private float _forestSaveTime = -1000f;
    private float _farmReportTime = -1000f;
    private readonly List<(Vector3 Position, FarmCrops.Crop crop, float HarvestedAt)> _replant = new();
    private float _seatReportTime = -1000f;
    private float _eatRetry = -1000f;
    private long _sortNight = -1;
    private readonly HashSet<Component> _sortSkipped = new();
    private ZDOID _stationId = ZDOID.None;
    private HashSet<string> _wanted = new();
    private float _rockSaveTime = -1000f;
    private readonly List<Waypoint> _waypoints = new();
    private float _waypointRetry = -1000f;
    private float _markerReportTime = -1000f;

    // Villagers of the same lodge don't all fetch the same tree or rock: each
    // one claims it for itself.
    private static readonly HashSet<ZDOID> s_reservedTrees = new();
    private static readonly Dictionary<ZDOID, float> s_skippedTrees = new();
    private static readonly Dictionary<Door, int> s_doorUsers = new();
    private static readonly Dictionary<ZDOID, float> s_careSkip = new();
    private static readonly HashSet<ZDOID> s_careBusy = new();

    private static readonly AccessTools.FieldRef<BaseAI, List<Vector3>> PathRef = AccessTools.FieldRefAccess<BaseAI, List<Vector3>>("m_path");
    private static readonly AccessTools.FieldRef<BaseAI, float> LastFindPathTimeRef = AccessTools.FieldRefAccess<BaseAI, float>("m_lastFindPathTime");
    private static readonly List<Vector3> s_probePath = new();

    private static readonly MethodInfo PokeTileMethod = AccessTools.Method(typeof(Pathfinding), "PokeTile", new System.Type[] { typeof(Vector3Int) });
    private static readonly Dictionary<Door, int> s_bridgeUsers = new();
    private static readonly Dictionary<Door, float> s_uselessBridges = new();
    private static readonly Dictionary<Door, (int state, float retryAt)> s_bridgeStates = new();
    private static readonly HashSet<UnityEngine.Vector3Int> s_reservedPlots = new();
    private static readonly Dictionary<UnityEngine.Vector3Int, float> s_skippedPlots = new();
    private static readonly List<Piece> s_pieces = new();
    private static readonly HashSet<ZDOID> s_busyStations = new();
    private static readonly Dictionary<ZDOID, float> s_skippedStations = new();
    private static readonly Dictionary<(ZDOID, ZDOID), (bool ok, float time)> s_linkCache = new();
    private static readonly MethodInfo InventoryChanged = AccessTools.Method(typeof(Inventory), "Changed");

    /// <summary>
    /// A deck's footprint: the centre, the heading out, the half length and
    /// half width of the deck and its height.
    /// </summary>
    private struct Footprint
    {
        internal Vector3 Center;
        internal Vector3 Out;
        internal float HalfLength;
        internal float HalfWidth;
        internal float DeckY;

        internal bool Contains(Vector3 point, float margin)
        {
            Vector3 rel = point - Center;
            rel.y = 0f;
            Vector3 across = Vector3.Cross(Vector3.up, Out);
            // Off the deck in height by 3 m or more never counts as inside, whatever the margin;
            // the heading is projected flat, so Out is expected to be horizontal and of unit
            // length.
            return Mathf.Abs(Vector3.Dot(rel, Out)) <= HalfLength + margin
                   && Mathf.Abs(Vector3.Dot(rel, across)) <= HalfWidth + margin
                   && Mathf.Abs(point.y - DeckY) < 3f;
        }
    }
    private static readonly Dictionary<Door, Footprint> s_footprints = new();
    private static readonly Dictionary<Door, (Vector3 exit, Vector3 enter, bool valid, float time)> s_bridgeBanks = new();

    /// <summary>
    /// The fields of a farm: each zone with the crops it is meant for. A farm
    /// without any zone is open to every crop everywhere.
    /// </summary>
    private sealed class FarmGround
    {
        private static readonly List<FarmCrops.Crop> AnyCrop = new();
        private readonly List<(WoodcuttingZone zone, List<FarmCrops.Crop> crops)> _fields;

        internal FarmGround(Workplace farm)
        {
            _fields = WoodcuttingZone.ZonesOf(farm)
                .Select(z => (zone: z, crops: z.FieldCrops)).ToList();
        }

        internal bool HasField(FarmCrops.Crop crop)
        {
            return _fields.Any(f => f.crops.Contains(crop));
        }

        /// <summary>
        /// The crops allowed at a position, from the nearest zone covering it.
        /// False when the farm has zones and none of them covers it.
        /// </summary>
        internal bool At(Vector3 position, out List<FarmCrops.Crop> crops)
        {
            // The shared empty list stands for "any crop", so callers must never add to it; an
            // empty crop list on a zone means the same.
            crops = AnyCrop;
            if (_fields.Count == 0)
            {
                return true;
            }
            bool found = false;
            float best = float.MaxValue;
            foreach ((WoodcuttingZone zone, List<FarmCrops.Crop> fieldCrops) in _fields)
            {
                float distance = Utils.DistanceXZ(zone.transform.position, position);
                // Only the nearest covering zone decides: a point inside two zones takes the crops
                // of the one whose centre is closer, even if the other allows more.
                if (distance < best && zone.Covers(position))
                {
                    best = distance;
                    crops = fieldCrops;
                    found = true;
                }
            }
            return found;
        }

        internal bool Inside(Vector3 position)
        {
            return At(position, out _);
        }

        internal bool IsOpen(Vector3 position)
        {
            // Open means a field with no crop limit, including the whole ground of a farm without
            // zones.
            return At(position, out List<FarmCrops.Crop> crops) && crops.Count == 0;
        }

        internal bool IsFieldOf(FarmCrops.Crop crop, Vector3 position)
        {
            return At(position, out List<FarmCrops.Crop> crops) && crops.Contains(crop);
        }

        internal bool Allows(FarmCrops.Crop crop, Vector3 position)
        {
            // Allows accepts both an open field and a field listing the crop, while IsFieldOf
            // accepts only the latter.
            return At(position, out List<FarmCrops.Crop> crops) && (crops.Count == 0 || crops.Contains(crop));
        }
    }

    public VillagerAI() { }

    /// <summary>
    /// Carries the villager's goods into the lodge's chest, as much of each
    /// stack as fits, and wears the tool for the swings since the last
    /// delivery. What does not fit leaves the villager waiting at a full lodge.
    /// </summary>
    private void DeliverPhase(float dt, Workplace workplace)
    {
        List<ItemDrop.ItemData> loot = _villager.GetCarriedItems();
        if (loot.Count == 0)
        {
            // Even with nothing carried, swings made since the last delivery still wear the tool,
            // so the count never carries past a trip with no loot.
            DrainAxe(workplace, _swingsSinceDelivery);
            SetPhase(WorkPhase.FindTree);
            return;
        }
        _villager.SetState(VillagerState.Delivering);
        Vector3 target = workplace.transform.position;
        if (!ApproachPiece(dt, workplace))
        {
            return;
        }
        LookAt(target);
        _workTimer -= dt;
        // A chest someone has open is left alone, and the villager retries on a later tick rather
        // than writing to it.
        if (_workTimer > 0f || workplace.IsInUse())
        {
            return;
        }
        _workTimer = 2f;
        // Ownership of the lodge is taken before its inventory is changed, so the change is made
        // on this client's copy.
        workplace.GetComponent<ZNetView>().ClaimOwnership();
        Inventory inventory = _villager.GetInventory();
        foreach (ItemDrop.ItemData item in loot)
        {
            // Only what fits is stowed; e.g. a stack of 50 with room for 30 moves 30 and keeps 20
            // in the villager's hands.
            int stow = Mathf.Min(workplace.FreeSpaceFor(item), item.m_stack);
            if (stow <= 0)
            {
                continue;
            }
            // A clone is added so the carried item keeps its own stack; it is reduced only after
            // the add succeeds.
            ItemDrop.ItemData added = item.Clone();
            added.m_stack = stow;
            if (workplace.Inventory.AddItem(added))
            {
                inventory.RemoveItem(item, stow);
            }
        }
        DrainAxe(workplace, _swingsSinceDelivery);
        if (_villager.GetCarriedItems().Count > 0)
        {
            _villager.SetState(VillagerState.LodgeFull);
            // A full lodge is tried again only after 10 s instead of the usual 2 s.
            _workTimer = 10f;
        }
        else
        {
            SetPhase(WorkPhase.FindTree);
        }
    }

    /// <summary>
    /// Swings the tool at a tree or rock once per swing interval while looking
    /// at it. The swing interval shrinks with the villager's efficiency and job
    /// speed; the blow follows 0.45 s after the swing starts.
    /// </summary>
    private void Swing(float dt, IDestructible target, Vector3 point, ItemDrop.ItemData axe, Collider area = null)
    {
        // While a blow is pending, the swing timer is paused; the blow lands once the 0.45 s delay
        // runs out.
        if (_hitTimer >= 0f)
        {
            _hitTimer -= dt;
            if (_hitTimer < 0f)
            {
                Hit(target, point, axe, area);
            }
            return;
        }
        _swingTimer -= dt;
        // The villager must face the point within 30 degrees before a new swing starts.
        if (_swingTimer > 0f || !IsLookingAt(point, 30f))
        {
            return;
        }
        _swingTimer = ModConfig.SwingInterval.Value
                      / Mathf.Max(0.3f, _villager.Efficiency() * _villager.JobSpeed);
        _hitTimer = 0.45f;
        string animation = SwingAnimation(axe.m_shared.m_attack);
        if (!string.IsNullOrEmpty(animation))
        {
            m_character.GetZAnim().SetTrigger(animation);
        }
    }

    /// <summary>
    /// The animation trigger of a swing: a chained attack alternates between
    /// its first two strokes, a randomised one picks one of its variants.
    /// </summary>
    private string SwingAnimation(Attack attack)
    {
        if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation))
        {
            return null;
        }
        if (attack.m_attackChainLevels > 1)
        {
            // Only the first two chain strokes are used; e.g. with 3 levels the trigger alternates
            // between suffix 1 and 0.
            _swingChain = (_swingChain + 1) % Mathf.Min(2, attack.m_attackChainLevels);
            return attack.m_attackAnimation + _swingChain;
        }
        if (attack.m_attackRandomAnimations >= 2)
        {
            // Random.Range with ints excludes the upper bound, so the suffix runs from 0 to the
            // count minus one.
            return attack.m_attackAnimation + UnityEngine.Random.Range(0, attack.m_attackRandomAnimations);
        }
        return attack.m_attackAnimation;
    }

    /// <summary>
    /// The blow of a swing: pickaxe or chop damage from the tool, scaled by the
    /// villager's efficiency and work power, dealt only while the target and
    /// its area still stand.
    /// </summary>
    private void Hit(IDestructible target, Vector3 point, ItemDrop.ItemData axe, Collider area = null)
    {
        Component component = target as Component;
        // A target that is not a Component is struck anyway; a Component must still have a valid
        // network view.
        if (component == null || IsAlive(component))
        {
            // A target area that has been deactivated, e.g. a broken part of a rock, is not
            // struck.
            if (area != null && !area.gameObject.activeInHierarchy)
            {
                return;
            }
            Vector3 dir = point - transform.position;
            dir.y = 0f;
            HitData hit = new HitData();
            bool rock = axe.m_shared.m_skillType == Skills.SkillType.Pickaxes;
            if (rock)
            {
                hit.m_damage.m_pickaxe = axe.GetDamage().m_pickaxe * ModConfig.MinePower.Value
                                         * _villager.Efficiency() * _villager.TraitWorkPower;
            }
            else
            {
                hit.m_damage.m_chop = axe.GetDamage().m_chop * ModConfig.ChopPower.Value
                                      * _villager.Efficiency() * _villager.TraitWorkPower;
            }
            hit.m_hitCollider = area;
            hit.m_toolTier = (short)axe.m_shared.m_toolTier;
            hit.m_point = point;
            // When the villager stands almost on the hit point the direction would be zero, so its
            // facing is used instead.
            hit.m_dir = dir.sqrMagnitude > 0.001f ? dir.normalized : transform.forward;
            hit.m_skill = rock ? Skills.SkillType.Pickaxes : Skills.SkillType.Axes;
            hit.SetAttacker(m_character);
            target.Damage(hit);
            // Each blow dealt counts toward tool wear, charged at the next delivery.
            _swingsSinceDelivery++;
        }
    }

    private void PickUp(ItemDrop drop)
    {
        ZNetView view = drop.GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
        {
            return;
        }
        // The drop is destroyed only if the whole item fits into the villager's inventory, so
        // nothing is lost when it is full.
        if (_villager.GetInventory().AddItem(drop.m_itemData.Clone()))
        {
            // Ownership is claimed so that the destroy is applied from this client.
            view.ClaimOwnership();
            ZNetScene.instance.Destroy(drop.gameObject);
        }
    }

    /// <summary>
    /// The areas this lodge works. The lodge's zones override the default disc
    /// around the lodge. A zoned lodge with every zone away is signalled
    /// through <c>zonesAway</c> and gets no area; only a lodge that never had
    /// a zone falls back to the disc.
    /// </summary>
    private static List<(Vector3 center, float radius)> WorkAreas(Workplace workplace, out bool zonesAway)
    {
        zonesAway = false;
        List<WoodcuttingZone> zones = WoodcuttingZone.ZonesOf(workplace);
        if (zones.Count > 0)
        {
            return zones.Select(z => (z.transform.position, z.Radius)).ToList();
        }
        // A lodge whose zones are all in unloaded areas gets no work area at all, rather than
        // silently working around the lodge.
        if (WoodcuttingZone.KnownZoneCount(VillageWorld.GetId(workplace)) > 0)
        {
            zonesAway = true;
            return new List<(Vector3 center, float radius)>();
        }
        float radius = workplace.Kind == JobKind.Farmer ? ModConfig.FieldRadius.Value : ModConfig.WorkRadius.Value;
        return new List<(Vector3 center, float radius)>
            { (workplace.transform.position, radius) };
    }

    /// <summary>
    /// The nearest loose item of the given kinds (wood by default) lying in the
    /// work areas and not at a haul spot, optionally only a reachable one.
    /// </summary>
    private ItemDrop FindLeftoverWood(List<(Vector3 center, float radius)> areas, bool checkPath = true,
        HashSet<string> names = null)
    {
        names ??= TreeYield.AllItemNames;
        return areas.SelectMany(a => VillageWorld.FindComponents<ItemDrop>(a.center, a.radius, ItemMask))
            .Distinct().Where(i => IsAlive(i) && names.Contains(Utils.GetPrefabName(i.gameObject)) &&
                                   !IsAtHaulSpot(i.transform.position))
            .OrderBy(i => Vector3.Distance(i.transform.position, transform.position))
            .Take(4).FirstOrDefault(i => !checkPath || CanReach(i.transform.position));
    }

    private TreeBase PickTree(Workplace workplace, List<(Vector3 center, float radius)> areas, int toolTier)
    {
        float now = Time.time;
        List<TreeBase> forest = FindCuttableTrees(areas, toolTier).ToList();
        // The forest list is saved on the lodge at most once every 120 s.
        if (now - _forestSaveTime > 120f)
        {
            _forestSaveTime = now;
            workplace.RememberForest(forest);
        }
        List<TreeBase> cuttable = forest
            .Where(t => !s_reservedTrees.Contains(VillageWorld.GetId(t)) &&
                        (!s_skippedTrees.TryGetValue(VillageWorld.GetId(t), out float skippedUntil) ||
                         skippedUntil <= now))
            .OrderBy(t => Vector3.Distance(t.transform.position, transform.position))
            .Take(8)
            .ToList();
        foreach (TreeBase candidate in cuttable)
        {
            // Reachability is tested at a spot just outside the trunk on the villager's side, 0.9
            // m beyond its radius, not at the trunk itself.
            if (CanReach(StandingSpot(candidate.transform.position, TrunkRadius(candidate) + 0.9f)))
            {
                return candidate;
            }
            // An unreachable tree is skipped by every villager for 300 s.
            s_skippedTrees[VillageWorld.GetId(candidate)] = now + 300f;
        }
        // The "no tree" message is logged at most once a minute per villager.
        if (now - _treeReportTime > 60f)
        {
            _treeReportTime = now;
            string where = IsLodgeArea(areas, workplace)
                ? $"around the lodge (within {ModConfig.WorkRadius.Value:0} m)"
                : $"in {areas.Count} woodcutting zone(s)";
            VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' finds no tree: {forest.Count} cuttable {where} " +
                                        $"(tier {toolTier}, away from buildings), " +
                                        $"{cuttable.Count} tried and unreachable, the others reserved or recently skipped.");
        }
        return null;
    }

    /// <summary>
    /// Every tree this lodge may cut from the areas it works: standing, on a
    /// valid move point, not too near a building and cuttable with the given
    /// tool tier.
    /// </summary>
    private IEnumerable<TreeBase> FindCuttableTrees(List<(Vector3 center, float radius)> areas, int toolTier)
    {
        float safety = ModConfig.TreeSafetyRadius.Value;
        return areas.SelectMany(
                a => VillageWorld.FindComponents<TreeBase>(a.center, a.radius, TreeMask)).Distinct()
            .Where(t => IsAlive(t) && t.m_minToolTier <= toolTier)
            .Where(t => IsValidRandomMovePoint(t.transform.position))
            .Where(t => !VillageWorld.AnyBuildingNear(t.transform.position, safety));
    }

    private Vector3 StandingSpot(Vector3 target, float distance)
    {
        Vector3 away = transform.position - target;
        away.y = 0f;
        // When the villager stands on the target, the spot is taken behind it so the direction is
        // never zero.
        if (away.sqrMagnitude < 0.01f)
        {
            away = -transform.forward;
        }
        return target + away.normalized * distance;
    }

    private static float TrunkRadius(TreeBase tree)
    {
        Collider col = tree.GetComponentInChildren<Collider>();
        if (col == null)
        {
            return 0.5f;
        }
        Vector3 ext = col.bounds.extents;
        // The smaller horizontal extent is used so a long fallen log doesn't count as a thick
        // trunk; the result is kept between 0.2 and 2.5 m.
        return Mathf.Clamp(Mathf.Min(ext.x, ext.z), 0.2f, 2.5f);
    }

    /// <summary>
    /// The point of a target's own collider nearest <paramref name="from"/>.
    /// </summary>
    private static Vector3 ClosestPoint(Component target, Vector3 from)
    {
        Collider col = target.GetComponentInChildren<Collider>();
        if (col == null)
        {
            return target.transform.position;
        }
        // A non convex mesh collider can't answer ClosestPoint, so its bounds
        // box is used instead.
        MeshCollider mesh = col as MeshCollider;
        return mesh != null && !mesh.convex ? col.bounds.ClosestPoint(from) : col.ClosestPoint(from);
    }

    private static bool IsAlive(Component component)
    {
        if (component == null)
        {
            return false;
        }
        ZNetView view = component.GetComponent<ZNetView>();
        return view != null && view.IsValid();
    }

    /// <summary>
    /// Puts up to <paramref name="amount"/> of an item onto a workplace, stack
    /// by stack, and returns the total placed, so a refused move can be
    /// handed back.
    /// </summary>
    private static int AddToWorkplace(Workplace workplace, GameObject prefab, int amount)
    {
        ItemDrop proto = prefab.GetComponent<ItemDrop>();
        if (proto == null || amount <= 0)
        {
            return 0;
        }
        int moved = 0;
        while (amount > 0)
        {
            ItemDrop.ItemData item = proto.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_worldLevel = Game.m_worldLevel;
            // Each step is capped by the amount left, a full stack (at least 1 even for a max
            // stack size of 0) and the room left for the item.
            int stack = Mathf.Min(new[] { amount, Mathf.Max(1, item.m_shared.m_maxStackSize), workplace.FreeSpaceFor(item) });
            if (stack <= 0)
            {
                // Stopping when no room or the add fails keeps the loop finite and lets the caller
                // hand back amount minus the result.
                break;
            }
            item.m_stack = stack;
            if (!workplace.Inventory.AddItem(item))
            {
                break;
            }
            moved += stack;
            amount -= stack;
        }
        return moved;
    }

    private void DrainAxe(Workplace workplace, int swings)
    {
        if (swings <= 0)
        {
            return;
        }
        // The counter is cleared before the checks, so swings are forgotten even when wear can't
        // be applied, e.g. with the lodge in use or without a tool.
        _swingsSinceDelivery = 0;
        ItemDrop.ItemData axe = workplace.GetBestAxe();
        if (axe == null || !axe.m_shared.m_useDurability || workplace.IsInUse())
        {
            return;
        }
        workplace.GetComponent<ZNetView>().ClaimOwnership();
        // Durability is floored at 0.
        axe.m_durability =
            Mathf.Max(0f, axe.m_durability - swings * axe.m_shared.m_useDurabilityDrain);
        // Changed is called through reflection with each parameter's default value, or null, so
        // the inventory saves and signals the new durability.
        InventoryChanged.Invoke(workplace.Inventory,
            InventoryChanged.GetParameters().Select(
                p => p.HasDefaultValue ? p.DefaultValue : null).ToArray());
    }

    private void SetPhase(WorkPhase phase)
    {
        _phase = phase;
        _phaseTime = 0f;
        _stuckTime = 0f;
        _workTimer = 0f;
        // Leaving a phase drops every per-phase target and timer, so a new phase never acts on the
        // last one's item or log.
        _log = null;
        _item = null;
        _acted = false;
    }

    private void AbandonTree(string reason)
    {
        if (!_treeId.IsNone())
        {
            // Giving up marks the target skipped for 300 s for all villagers, while ReleaseTree
            // alone only frees it.
            s_skippedTrees[_treeId] = Time.time + 300f;
            VillagersPlugin.LogActivity("'" + _villager.GetHoverName() + "' gives up on a " +
                                        (_rock != null ? "rock" : _crop != null ? "crop" : "tree") + " (" + reason + ").");
        }
        ReleaseTree();
        SetPhase(WorkPhase.FindTree);
    }

    /// <summary>
    /// Frees the target's reservation without marking it skipped, and forgets
    /// the tree, rock, area, crop and plot.
    /// </summary>
    private void ReleaseTree()
    {
        if (!_treeId.IsNone())
        {
            s_reservedTrees.Remove(_treeId);
        }
        _tree = null;
        _rock = null;
        _area = null;
        _crop = null;
        _treeId = ZDOID.None;
        ReleasePlot();
    }

    /// <summary>
    /// Stops the job when another need takes the villager away: a plot about
    /// to be sown is remembered for replanting, and the target of any working
    /// phase is released before the villager starts over.
    /// </summary>
    private void StopWork()
    {
        _hitTimer = -1f;
        _stuckTime = 0f;
        StopStoker();
        StopCaretaker();
        // A plot already remembered within 0.3 m is not added again, so the replant list holds no
        // near duplicates.
        if (_phase is WorkPhase.GoToPlot or WorkPhase.Sow or WorkPhase.FetchSeeds
            && _plotCrop != null
            && !_replant.Any(r => Utils.DistanceXZ(r.Position, _plot) < 0.3f))
        {
            _replant.Add((_plot, _plotCrop, Time.time));
        }
        // Only the working phases release their target; delivering or other phases keep going
        // after the interruption.
        if (_phase is WorkPhase.GoToTree or WorkPhase.ChopTree or WorkPhase.GoToZone or WorkPhase.GoToRock
            or WorkPhase.Mine or WorkPhase.Produce or WorkPhase.GoToCrop or WorkPhase.Harvest
            or WorkPhase.FetchSeeds or WorkPhase.GoToPlot or WorkPhase.Sow)
        {
            ReleaseTree();
            SetPhase(WorkPhase.FindTree);
        }
    }

    internal string DescribeWork()
    {
        Workplace workplace = VillageWorld.GetPiece<Workplace>(_villager.GetJobId());
        if (workplace == null)
        {
            // A villager with a job whose lodge is out of range is shown as such; one without a
            // job shows nothing.
            return _villager.HasJob() ? ", lodge not loaded" : "";
        }
        if (workplace.Kind == JobKind.Farmer)
        {
            return DescribeFarm(workplace);
        }
        if (workplace.Kind == JobKind.Stoker)
        {
            return DescribeStoker(workplace);
        }
        if (workplace.Kind == JobKind.Caretaker)
        {
            return DescribeCaretaker(workplace);
        }
        ItemDrop.ItemData axe = workplace.GetBestTool();
        bool stone = workplace.Kind == JobKind.Stonecutter;
        List<(Vector3 center, float radius)> areas = WorkAreas(workplace, out bool zonesAway);
        // This rescans the areas each time it is called, which may be slow with large zones.
        int found = axe == null ? 0
            : stone ? FindMinableRocks(areas, axe.m_shared.m_toolTier).Count()
            : FindCuttableTrees(areas, axe.m_shared.m_toolTier).Count();
        int zones = WoodcuttingZone.KnownZoneCount(VillageWorld.GetId(workplace));
        int carrying = _villager.GetCarriedItems().Sum(i => i.m_stack);
        return $", {workplace.WorkerTitle.ToLowerInvariant()}, work phase {_phase} ({_phaseTime:0} s), {workplace.ToolName} " +
               (axe == null ? "none" : axe.m_shared.m_name + " tier " + axe.m_shared.m_toolTier) + ", " +
               $"zones {zones}{(zonesAway ? " (none loaded)" : "")}, " +
               (stone ? "minable rocks" : "cuttable trees") + $" {found}, carrying {carrying}, swings {_swingsSinceDelivery}";
    }
}
