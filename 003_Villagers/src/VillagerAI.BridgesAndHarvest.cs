/*
 * Drives a villager across drawbridges and through farm work. BridgeAhead, TryDrawbridge and
 * ReachableOverDrawbridge decide when a bridge is needed. The villager then moves through the
 * phases Walking, Waiting and Crossing. WalkToBridge, WaitForBridge and CrossBridge run one phase
 * per tick until EndBridge resets everything. The static tables s_bridgeUsers, s_uselessBridges
 * and s_bridgeBanks are shared by all villagers: they count who is using a bridge, skip bridges
 * that failed for 300 s, and cache bank positions. FarmWork chooses a handler from _phase, and the
 * find phase hands crops and plots on to the walking, harvesting and sowing phases.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Villagers;

public partial class VillagerAI : BaseAI
{
    /// <summary>
    /// Returns a lowered-but-unready or raised drawbridge lying within 3 m along the villager's
    /// next steps. The route is the current position plus either the first two waypoints or up to
    /// six path points, whichever source the path currently comes from. A bridge already underfoot
    /// (0.2 m margin) or already passable is skipped, so a villager on the plank never stops for
    /// it.
    /// </summary>
    private Door? BridgeAhead()
    {
        var pieces = VillageWorld.FindPieces<Door>(transform.position, BridgeScanRadius)
            .Where(d => VillagerNavMesh.IsDrawbridge(d) && IsAlive(d) && !IsUseless(d)).ToList();
        if (pieces.Count == 0)
        {
            return null;
        }
        var route = new List<Vector3> { transform.position };
        route.AddRange(_waypoints.Count > 0 && !_legByMap
            ? _waypoints.Take(2).Select(w => w.Point)
            : PathRef(this).Take(6));
        foreach (var door in pieces)
        {
            var foot = FootprintOf(door);
            if (foot.Contains(transform.position, 0.2f) || IsReady(door))
            {
                continue;
            }
            // Total route length used so far, checked before starting each new leg.
            float along = 0f;
            for (int i = 0; i + 1 < route.Count && along < 3f; i++)
            {
                var a = route[i];
                var b = route[i + 1];
                float legLength = Vector3.Distance(a, b);
                // Each leg is sampled every 0.5 m; the 3 m budget includes what
                // earlier legs used, so a 2 m first leg leaves 1 m for the next.
                for (float step = 0f; step <= legLength && along + step < 3f; step += 0.5f)
                {
                    // A near-zero leg is sampled only at its start point, which avoids dividing by
                    // zero.
                    var p = Vector3.Lerp(a, b, legLength > 0.01f ? step / legLength : 0f);
                    if (foot.Contains(p, 0.5f))
                    {
                        return door;
                    }
                }
                along += legLength;
            }
        }
        return null;
    }
    /// <summary>
    /// Enters the Waiting phase with fresh timers. The bridge is used only when it is not already
    /// lowered, so one that someone else lowered is left as it is.
    /// </summary>
    private void StartWaiting()
    {
        StopMoving();
        _bridgePhase = BridgePhase.Waiting;
        _bridgeTimer = 0f;
        _bridgeUseTimer = 0f;
        if (!IsLowered(_bridge!))
        {
            LowerBridge();
        }
    }

    /// <summary>
    /// Marks the bridge as lowered by this villager, so that EndBridge may later raise it. Also
    /// arms a 6 s cooldown, during which WaitForBridge will not use the door again.
    /// </summary>
    private void LowerBridge()
    {
        UseDoor(_bridge!);
        _bridgeLoweredByMe = true;
        _bridgeUseTimer = 6f;
        VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' lowers {Utils.GetPrefabName(_bridge!.gameObject)} and waits for it.");
    }

    /// <summary>
    /// Returns false once waiting is over, either because the bridge is gone or because crossing
    /// has begun. Returns true while the villager is still standing and waiting, including on the
    /// tick it gives up.
    /// </summary>
    private bool WaitForBridge(float dt)
    {
        if (!IsAlive(_bridge))
        {
            EndBridge(false);
            return false;
        }
        StopMoving();
        LookAt(_bridgeFoot.Center + Vector3.up);
        _bridgeTimer += dt;
        _bridgeUseTimer -= dt;
        // Re-lowers only when the bridge is still up, the 6 s cooldown has run out and the bridge
        // has Settled. This keeps a second use from landing mid-motion.
        if (!IsLowered(_bridge!) && _bridgeUseTimer <= 0f && Settled(_bridge!))
        {
            LowerBridge();
        }
        if (IsReady(_bridge!))
        {
            StartCrossing();
            return false;
        }
        // After 30 s of waiting the bridge is blacklisted for 300 s, and EndBridge(true) may raise
        // it if this villager lowered it.
        if (_bridgeTimer > 30f)
        {
            VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' gives up waiting for {Utils.GetPrefabName(_bridge!.gameObject)}.");
            s_uselessBridges[_bridge!] = Time.time + 300f;
            EndBridge(true);
        }
        return true;
    }

    /// <summary>
    /// Switches to Crossing. The footprint is re-read so that CrossBridge measures against the
    /// bridge as it now lies, and the path toward _goToTarget is rebuilt.
    /// </summary>
    private void StartCrossing()
    {
        _bridgePhase = BridgePhase.Crossing;
        _bridgeTimer = 0f;
        _bridgeReached = false;
        _bridgeFoot = FootprintOf(_bridge!);
        _noWayTime = 0f;
        RefreshPath();
        MapRegion(transform.position, _goToTarget);
    }

    /// <summary>
    /// Lets go once it is standing on its own side, or after the trip took longer than any trip should.
    /// Measured against the bridge and not the road: the road passes both banks of the moat, and coming back
    /// off it at the first one would raise the bridge with the villager still on its plank.
    /// </summary>
    private void CrossBridge(float dt)
    {
        _bridgeTimer += dt;
        if (!IsAlive(_bridge))
        {
            EndBridge(false);
            return;
        }
        // It has to have actually stepped onto it first.
        if (_bridgeFoot.Contains(transform.position, 0f))
        {
            _bridgeReached = true;
        }
        // The 2.5 m margin means the villager must be well clear of the plank before the bridge
        // may be raised. The 60 s cap ends a crossing that never touched or never left the
        // footprint.
        if ((_bridgeReached && !_bridgeFoot.Contains(transform.position, 2.5f)) || _bridgeTimer > 60f)
        {
            EndBridge(true);
        }
    }

    /// <summary>
    /// Picks a drawbridge worth detouring to for the given target. Returns true if a bridge phase
    /// is already running or one was just begun, and false when no candidate has a reachable spot
    /// beside it.
    /// </summary>
    private bool TryDrawbridge(Vector3 target)
    {
        if (_bridgePhase != BridgePhase.None)
        {
            return true;
        }
        float straight = Utils.DistanceXZ(transform.position, target);
        foreach (var (door, foot) in VillageWorld.FindPieces<Door>(transform.position, 40f)
                     .Where(d => VillagerNavMesh.IsDrawbridge(d) && IsAlive(d) && !IsUseless(d))
                     .Select(d => (Door: d, Foot: FootprintOf(d)))
                     .Where(b => Utils.DistanceXZ(transform.position, b.Foot.Center) + Utils.DistanceXZ(b.Foot.Center, target) - straight
                                 < 20f)
                     .OrderBy(b => Utils.DistanceXZ(transform.position, b.Foot.Center))
                     .Take(3).ToList())
        {
            if (!FindBridgeSpot(foot, out var spot))
            {
                continue;
            }
            BeginBridge(door);
            _bridgeSpot = spot;
            _bridgePhase = BridgePhase.Walking;
            _bridgeTimer = 0f;
            VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' goes to {Utils.GetPrefabName(door.gameObject)} at {foot.Center:F0} " + $"(on its way to {target:F0}).");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Walks to the bank spot chosen by FindBridgeSpot. Returns false only when the bridge is gone;
    /// otherwise it returns true, even on the tick it gives up.
    /// </summary>
    private bool WalkToBridge(float dt)
    {
        if (!IsAlive(_bridge))
        {
            EndBridge(false);
            return false;
        }
        _bridgeTimer += dt;
        float distance = Utils.DistanceXZ(_bridgeSpot, transform.position);
        bool stopped = MoveTo(dt, _bridgeSpot, 0.5f, false);
        // Waiting starts within 1.2 m of the spot, after stopping within 3 m, or when a point 0.8
        // m ahead is already on the plank. The last check keeps the villager from walking onto a
        // raised deck.
        if (distance < 1.2f || (stopped && distance < 3f) ||
            _bridgeFoot.Contains(transform.position + transform.forward * 0.8f, 0.3f))
        {
            StartWaiting();
        }
        else if (_bridgeTimer > BridgeWalkTimeout || (stopped && distance >= 3f))
        {
            VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' cannot get to the drawbridge ({distance:0} m away).");
            s_uselessBridges[_bridge!] = Time.time + 300f;
            EndBridge(false);
        }
        return true;
    }

    /// <summary>
    /// The closest walkable ground there is beside either end of the bridge that it can reach.
    /// </summary>
    private bool FindBridgeSpot(Footprint foot, out Vector3 spot)
    {
        // Up to six candidates: 1.2, 2 and 3 m past each end along the bridge axis, set at deck
        // height. For example, with HalfLength 4 they lie 5.2, 6 and 7 m from the centre. Each
        // must snap to navmesh within 1.5 m and stay within 2 m of the deck height.
        var candidates = new List<Vector3>();
        foreach (float beyond in new[] { 1.2f, 2f, 3f })
        {
            foreach (bool forward in new[] { true, false })
            {
                var direction = forward ? foot.Out : -foot.Out;
                var point = foot.Center + direction * (foot.HalfLength + beyond);
                point.y = foot.DeckY;
                if (VillagerNavMesh.Sample(point, 1.5f, out var sampled) && Mathf.Abs(sampled.y - foot.DeckY) < 2f)
                {
                    candidates.Add(sampled);
                }
            }
        }
        // Nearest first, so the villager approaches from its own bank whenever that bank is
        // reachable.
        foreach (var point in candidates.OrderBy(c => Utils.DistanceXZ(c, transform.position)))
        {
            if (!Reachable(transform.position, point, 1.5f))
            {
                continue;
            }
            spot = point;
            return true;
        }
        spot = Vector3.zero;
        return false;
    }

    /// <summary>
    /// Tells whether the target could be reached by going through a drawbridge that is not passable
    /// yet. This needs one bank reachable from here and the other bank able to reach the target, in
    /// either orientation. Only the first three such bridges within 60 m are checked.
    /// </summary>
    private bool ReachableOverDrawbridge(Vector3 target)
    {
        foreach (var bridge in VillageWorld.FindPieces<Door>(transform.position, 60f)
                     .Where(d => VillagerNavMesh.IsDrawbridge(d) && IsAlive(d) && !IsUseless(d) && !IsReady(d))
                     .Take(3).ToList())
        {
            if (!BridgeBanks(bridge, out var a, out var b))
            {
                continue;
            }
            if ((Reachable(transform.position, a, 1.5f) && Reachable(b, target, 3f))
                || (Reachable(transform.position, b, 1.5f) && Reachable(a, target, 3f)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Both banks of a drawbridge, cached.
    /// </summary>
    private static bool BridgeBanks(Door bridge, out Vector3 a, out Vector3 b)
    {
        // Cached results expire after 60 s when both banks were found and after 10 s when not.
        // This lets a failed lookup be retried sooner.
        if (s_bridgeBanks.TryGetValue(bridge, out var cached)
            && Time.time - cached.Item4 < (cached.Item3 ? 60f : 10f))
        {
            (a, b) = (cached.Item1, cached.Item2);
            return cached.Item3;
        }
        var foot = FootprintOf(bridge);
        // A non-short-circuit & so that both Bank calls run. That way both out points are always
        // assigned and cached, even when the first bank fails.
        bool reachable = Bank(foot, foot.Out, out a) & Bank(foot, -foot.Out, out b);
        s_bridgeBanks[bridge] = (a, b, reachable, Time.time);
        return reachable;
    }

    /// <summary>
    /// Returns the first of the 1.2, 2 and 3 m offsets beyond the given end that snaps to navmesh
    /// near deck height. When none do, it leaves the point at zero and returns false.
    /// </summary>
    private static bool Bank(Footprint foot, Vector3 direction, out Vector3 point)
    {
        foreach (float beyond in new[] { 1.2f, 2f, 3f })
        {
            var candidate = foot.Center + direction * (foot.HalfLength + beyond);
            candidate.y = foot.DeckY;
            if (VillagerNavMesh.Sample(candidate, 1.5f, out point) && Mathf.Abs(point.y - foot.DeckY) < 2f)
            {
                return true;
            }
        }
        point = Vector3.zero;
        return false;
    }

    private bool ClimbOutOfMoat(float dt)
    {
        // Counts as in the moat when within 1.5 m of a drawbridge footprint and more than 1.5 m
        // below its deck. Bridges marked useless are included here.
        bool inMoat = VillageWorld.FindPieces<Door>(transform.position, BridgeScanRadius)
                .Where(d => VillagerNavMesh.IsDrawbridge(d) && IsAlive(d))
                .Select(FootprintOf)
                .Any(f => f.Contains(transform.position, 1.5f) && transform.position.y < f.DeckY - 1.5f);
        // The clock resets whenever the villager is out of the moat, so only 4 s spent
        // continuously in it triggers the warp.
        _moatTime = inMoat ? _moatTime + dt : 0f;
        if (_moatTime < 4f)
        {
            return false;
        }
        _moatTime = 0f;
        VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' is in the moat at {transform.position:F1}: climbs out.");
        // Warps straight to the current goal, and returns whether the warp succeeded.
        return WarpTo(_goToTarget);
    }

    /// <summary>
    /// Tells whether the bridge is blacklisted; an entry counts only until its stored expiry time
    /// passes.
    /// </summary>
    private static bool IsUseless(Door bridge)
    {
        return s_uselessBridges.TryGetValue(bridge, out float until) && until > Time.time;
    }

    /// <summary>
    /// Claims a bridge for this villager and increments the shared user count. Every BeginBridge
    /// must be balanced by an EndBridge so the count can fall back to zero.
    /// </summary>
    private void BeginBridge(Door door)
    {
        _bridge = door;
        _bridgeFoot = FootprintOf(door);
        _bridgeTimer = 0f;
        _bridgeLoweredByMe = false;
        s_bridgeUsers.TryGetValue(door, out int users);
        s_bridgeUsers[door] = users + 1;
    }

    private void EndBridge(bool raise)
    {
        if (_bridge != null)
        {
            s_bridgeUsers.TryGetValue(_bridge, out int users);
            // users holds the count before this villager leaves, so a value of 1 or less means
            // this was the last user.
            if (users <= 1)
            {
                s_bridgeUsers.Remove(_bridge);
            }
            else
            {
                s_bridgeUsers[_bridge] = users - 1;
            }
            // The last one off raises what it lowered.
            if (raise && _bridgeLoweredByMe && users <= 1 && IsAlive(_bridge) && IsLowered(_bridge) && !SomeoneOnBridge())
            {
                UseDoor(_bridge);
                VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' raises {Utils.GetPrefabName(_bridge.gameObject)} behind itself.");
            }
        }
        _bridge = null;
        _bridgePhase = BridgePhase.None;
        _bridgeLoweredByMe = false;
        // Ends every phase and clears the bridge, so it is safe to call with no bridge held.
        _bridgeScanTimer = 1f;
    }

    /// <summary>A bridge closes on anyone standing on it.</summary>
    private bool SomeoneOnBridge()
    {
        var foot = _bridgeFoot;
        // Other characters count when they are not enemies of this villager and are within 2.5 m
        // of the footprint. A copy of the footprint is captured for the lambda.
        return Character.GetAllCharacters().Any(c => c != m_character && !IsEnemy(c, m_character) && foot.Contains(c.transform.position, 2.5f));
    }

    /// <summary>
    /// Ends a bridge phase whose handling has not run for over 0.5 s, which means the villager
    /// turned to something else. It raises the bridge on leaving if this villager lowered it.
    /// </summary>
    private void AbandonBridgeIfIdle()
    {
        if (_bridgePhase != BridgePhase.None && Time.time - _lastBridgeTime > 0.5f)
        {
            EndBridge(true);
        }
    }

    /// <summary>
    /// Returns a suffix for a status text, which is empty when no bridge phase is active.
    /// </summary>
    private string DescribeBridge()
    {
        if (_bridgePhase == BridgePhase.None)
        {
            return "";
        }
        return $", drawbridge {_bridgePhase} ({_bridgeTimer:0} s)";
    }

    /// <summary>
    /// Holds the best cultivator outside the FindTree phase and puts the tool away when the farm
    /// has none. It walks rather than runs, then runs the handler for the current phase, with
    /// FindTree and any phase not listed falling through to FarmFindPhase.
    /// </summary>
    private void FarmWork(float dt, Workplace farm)
    {
        var cultivator = farm.GetBestTool();
        if (cultivator == null)
        {
            _villager.PutAwayTool();
        }
        else if (_phase != WorkPhase.FindTree)
        {
            _villager.HoldTool(cultivator);
        }
        m_character.SetWalk(true);
        _phaseTime += dt;
        switch (_phase)
        {
            case WorkPhase.GoToZone:
                GoToZonePhase(dt);
                break;
            case WorkPhase.GoToCrop:
                GoToCropPhase(dt);
                break;
            case WorkPhase.Harvest:
                HarvestPhase(farm, cultivator);
                break;
            case WorkPhase.FetchSeeds:
                FetchSeedsPhase(dt, farm);
                break;
            case WorkPhase.GoToPlot:
                GoToPlotPhase(dt);
                break;
            case WorkPhase.Sow:
                SowPhase(cultivator);
                break;
            case WorkPhase.Deliver:
                FarmDeliverPhase(dt, farm);
                break;
            default:
                FarmFindPhase(dt, farm, cultivator);
                break;
        }
    }

    private void FarmFindPhase(float dt, Workplace farm, ItemDrop.ItemData? cultivator)
    {
        // Searches at most every 4 s. In between, the villager idles and keeps a ZoneTooFar or
        // NeedsCultivator state, or else shows NothingToFarm.
        _workTimer -= dt;
        if (_workTimer > 0f)
        {
            var state = _villager.GetState();
            IdleWithoutWork(dt, state is VillagerState.ZoneTooFar or VillagerState.NeedsCultivator
                ? state
                : VillagerState.NothingToFarm);
            return;
        }
        _workTimer = 4f;
        var areas = WorkAreas(farm, out bool tooFar);
        if (tooFar)
        {
            _villager.SetState(VillagerState.ZoneTooFar);
            return;
        }
        var carried = _villager.GetCarriedItems();
        // A full load (HarvestCarry items in total) is delivered before any new work is looked
        // for.
        if (carried.Sum(i => i.m_stack) >= ModConfig.HarvestCarry.Value)
        {
            SetPhase(WorkPhase.Deliver);
            return;
        }
        // Outside every field, and not blocked by _zoneBlockedUntil, the villager first walks to
        // the nearest field that has work. The nullable cast lets FirstOrDefault report "none"
        // rather than a zero tuple.
        if (!IsLodgeArea(areas, farm) && !InsideAnyArea(areas) && Time.time > _zoneBlockedUntil)
        {
            var zone = areas
                .Where(a => FieldHasWork(a, farm, cultivator))
                .OrderBy(a => Utils.DistanceXZ(a.Item1, transform.position))
                .Select(a => ((Vector3, float)?)a)
                .FirstOrDefault();
            if (zone.HasValue)
            {
                _zoneTarget = zone.Value;
                SetPhase(WorkPhase.GoToZone);
                // Walk timeout is 60 s plus 1 s per 1.2 m; for example, 36 m away gives 90 s.
                _walkTimeout = 60f + Utils.DistanceXZ(_zoneTarget.Item1, transform.position) / 1.2f;
                return;
            }
        }
        // Priority order: ripe crops, then a plot to sow, then delivering a partial load, then
        // reporting the reason for being idle.
        var crop = PickCrop(areas, new FarmGround(farm));
        if (crop != null)
        {
            _crop = crop;
            _treeId = VillageWorld.GetId(crop);
            _site = crop.transform.position;
            // Reserves the crop id so that other villagers' PickCrop skips it until ReleaseTree.
            s_reservedTrees.Add(_treeId);
            SetPhase(WorkPhase.GoToCrop);
            _walkTimeout = 60f + Utils.DistanceXZ(_site, transform.position) / 1.2f;
            return;
        }
        if (PickPlot(areas, farm, cultivator, out var reason))
        {
            // If seeds for the chosen plot are already carried, the villager goes straight to the
            // plot; otherwise it fetches them first.
            SetPhase(CountByName(_villager.GetInventory(), _plotCrop!.SeedName) >= _plotCrop.SeedAmount
                ? WorkPhase.GoToPlot
                : WorkPhase.FetchSeeds);
            _walkTimeout = 60f + Utils.DistanceXZ(_plot, transform.position) / 1.2f;
            return;
        }
        if (carried.Count > 0)
        {
            SetPhase(WorkPhase.Deliver);
            return;
        }
        _villager.SetState(reason);
        // The idle report is logged at most once every 60 s per villager.
        if (Time.time - _farmReportTime > 60f)
        {
            _farmReportTime = Time.time;
            VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' finds nothing to do in its {areas.Count} field(s): {DescribeFields(areas, farm)}, "
                + $"cultivator {(cultivator != null ? cultivator.m_shared.m_name : "none")}.");
        }
    }

    /// <summary>
    /// A field has work if it holds a ripe crop. With a cultivator it also has work when some crop
    /// has seeds in the farm's stock and a free plot that the farm ground allows.
    /// </summary>
    private bool FieldHasWork((Vector3 Centre, float Radius) field, Workplace farm, ItemDrop.ItemData? cultivator)
    {
        var areas = new List<(Vector3, float)> { field };
        var ground = new FarmGround(farm);
        if (Enumerable.Any(RipeCrops(areas, ground)))
        {
            return true;
        }
        if (cultivator == null)
        {
            return false;
        }
        var stock = SeedStock(farm, false);
        return FarmCrops.All.Any(c => Has(stock, c) && FreePlots(areas, c).Any(p => ground.Allows(c, p)));
    }

    /// <summary>
    /// Builds a log line with tilled cell count, ripe count, and each seed stock with its free
    /// plots and grow radius.
    /// </summary>
    private string DescribeFields(List<(Vector3 Centre, float Radius)> areas, Workplace farm)
    {
        var seeds = SeedStock(farm, false);
        int tilled = TilledCells(areas);
        string stock = seeds.Count == 0
            ? "no seeds"
            : string.Join(", ", seeds.Select(s =>
            {
                var crop = FarmCrops.SownFrom(s.Key).FirstOrDefault();
                int sowable = crop != null ? FreePlots(areas, crop).Count : 0;
                return $"{s.Key} {s.Value} ({sowable} free spot(s){(crop != null ? $", radius {crop.Plant.m_growRadius:0.00}" : "")})";
            }));
        return $"{tilled} tilled cell(s) of 0.5 m, {RipeCrops(areas, new FarmGround(farm)).Count()} ripe, seeds: {stock}";
    }

    /// <summary>
    /// Samples each circle on a 0.5 m grid and counts cultivated ground. For example, radius 1
    /// gives 25 grid points, of which 13 lie inside the circle. Overlapping areas count shared
    /// cells twice.
    /// </summary>
    private static int TilledCells(List<(Vector3 Centre, float Radius)> areas)
    {
        const float Step = 0.5f;
        int cells = 0;
        foreach (var (centre, radius) in areas)
        {
            for (float x = -radius; x <= radius; x += Step)
            {
                for (float z = -radius; z <= radius; z += Step)
                {
                    var pos = centre + new Vector3(x, 0f, z);
                    if (x * x + z * z > radius * radius)
                    {
                        continue;
                    }
                    var heightmap = Heightmap.FindHeightmap(pos);
                    if (heightmap != null && heightmap.IsCultivated(pos))
                    {
                        cells++;
                    }
                }
            }
        }
        return cells;
    }

    private IEnumerable<Pickable> RipeCrops(List<(Vector3, float)> areas, FarmGround ground)
    {
        // Queries each area's bounding region and trims to the true XZ radius. Distinct removes
        // crops found by overlapping areas, and a crop must be alive, pickable, a known crop and
        // inside the farm ground.
        return areas
            .SelectMany(a => VillageWorld.FindComponents<Pickable>(a.Item1, a.Item2, CropMask)
                .Where(p => Utils.DistanceXZ(p.transform.position, a.Item1) <= a.Item2))
            .Distinct()
            .Where(p => IsAlive(p) && p.CanBePicked() && FarmCrops.CropOf(p) != null
                        && ground.Inside(p.transform.position));
    }

    private Pickable? PickCrop(List<(Vector3, float)> areas, FarmGround ground)
    {
        float now = Time.time;
        // Leaves out crops reserved by other villagers and crops still blacklisted. It then takes
        // the six nearest by 3D distance.
        var candidates = RipeCrops(areas, ground)
            .Where(p => !s_reservedTrees.Contains(VillageWorld.GetId(p))
                        && (!s_skippedTrees.TryGetValue(VillageWorld.GetId(p), out float blacklistUntil) || blacklistUntil <= now))
            .OrderBy(p => Vector3.Distance(p.transform.position, transform.position))
            .Take(6);
        // The list is materialised before the loop, so blacklisting entries inside it does not
        // disturb the enumeration. Each unreachable crop is skipped for 300 s.
        foreach (var crop in candidates.ToList())
        {
            if (CanReach(StandingSpot(crop.transform.position, 0.8f)))
            {
                return crop;
            }
            s_skippedTrees[VillageWorld.GetId(crop)] = now + 300f;
        }
        return null;
    }

    private void GoToCropPhase(float dt)
    {
        if (!IsAlive(_crop!) || !_crop!.CanBePicked())
        {
            ReleaseTree();
            SetPhase(WorkPhase.FindTree);
            return;
        }
        _villager.SetState(VillagerState.GoingToCrop);
        // Within 1.8 m the villager harvests without walking to the exact standing spot.
        if (Utils.DistanceXZ(_crop!.transform.position, transform.position) < 1.8f)
        {
            StopMoving();
            SetPhase(WorkPhase.Harvest);
            return;
        }
        bool stuck = GoTo(dt, StandingSpot(_crop!.transform.position, 0.8f), 0.3f, false);
        // Only continuous time without progress counts; any progress resets it.
        _stuckTime = stuck ? _stuckTime + dt : 0f;
        // After 1.5 s stuck, a crop within StoppedReach is harvested from where the villager
        // stands. After 4 s, or past the walk timeout, the crop is abandoned.
        if (_stuckTime > 1.5f && Utils.DistanceXZ(_crop!.transform.position, transform.position) < StoppedReach)
        {
            StopMoving();
            SetPhase(WorkPhase.Harvest);
            return;
        }
        if (_stuckTime > 4f)
        {
            AbandonTree("stopped short of it");
        }
        else if (_phaseTime > _walkTimeout)
        {
            AbandonTree("could not reach it");
        }
    }

    private void HarvestPhase(Workplace farm, ItemDrop.ItemData? cultivator)
    {
        if (!IsAlive(_crop!) || !_crop!.CanBePicked())
        {
            // Gone while it was walking: picked over by someone else, or cut down.
            ReleaseTree();
            SetPhase(WorkPhase.FindTree);
            return;
        }
        _villager.SetState(VillagerState.Harvesting);
        StopMoving();
        LookAt(_crop!.transform.position);
        // _acted makes the interact animation fire only once per visit rather than every tick.
        if (!_acted)
        {
            _acted = true;
            m_character.GetZAnim().SetTrigger("interact");
        }
        // The wait shrinks with job speed; for example, a 2 s HarvestDelay at JobSpeed 2 takes 1
        // s.
        if (_phaseTime >= HarvestDelay / _villager.JobSpeed)
        {
            // The crop type and position are read before Harvest, because picking may remove or
            // change the object.
            var crop = FarmCrops.CropOf(_crop!);
            var at = _crop!.transform.position;
            bool picked = Harvest(_crop!);
            ReleaseTree();
            if (!picked || crop == null)
            {
                SetPhase(WorkPhase.FindTree);
                return;
            }
            // Replants on the spot only with a cultivator, enough seeds, ground that suits it and
            // the farm's permission; otherwise the spot is remembered for ReplantWindow seconds.
            if (cultivator != null && CountByName(_villager.GetInventory(), crop.SeedName) >= crop.SeedAmount
                && FarmCrops.CanGrowAt(crop, at) && MayReplant(farm, crop, at))
            {
                SetPhase(WorkPhase.Sow);
                // Reserves the picked spot for this crop, and _replantNow marks the sowing as an
                // immediate replant.
                ReservePlot(at, crop);
                _replantNow = true;
            }
            else
            {
                _replant.Add((at, crop, Time.time));
                SetPhase(WorkPhase.FindTree);
            }
        }
    }
}
