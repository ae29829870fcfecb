/*
 * Sends a villager on stoker errands between a shed and a Smelter, and runs the mining work loop.
 * TryErrand decides whether a collect, fuel or load errand is worth doing and can be reached. It
 * then fills the shared errand fields and reserves the station in s_busyStations. FetchForErrand,
 * FeedStation or CollectFromStation, and ReturnToShed then run through the StokerStep values, and
 * EndErrand clears the fields and frees the station. For mining, FindRockPhase picks a rock and
 * reserves it in s_reservedTrees, GoToRockPhase and MinePhase work it, and FinishRock hands over
 * to gathering the dropped stone; CatchUpStone credits stone mined while nobody was around in a
 * single step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Villagers;

public partial class VillagerAI : BaseAI
{
    /// <summary>
    /// Returns false and changes nothing when the errand has no work, or marks the station skipped
    /// when it cannot be reached; only a true result sets up the errand state.
    /// </summary>
    private bool TryErrand(Workplace shed, Smelter station, StokerErrand kind,
                           bool urgentFuelOnly)
    {
        string? item = null;
        int want = 0;
        switch (kind)
        {
            // A collect errand is declined only when the station has no ready output and no
            // matching items lie near its output point.
            case StokerErrand.Collect:    // cooked loaves or smelted ingots waiting
                if (StokerStations.Ready(station) <= 0 &&
                    !LooseOutputs(station).Any())
                    return false; // nothing waiting
                break;
            case StokerErrand.Fuel:
                if (station.m_maxFuel <= 0 || station.m_fuelItem == null) return false;
                float fuel = StokerStations.Fuel(station);
                // Fuel is fractional, so it is rounded up first: with m_maxFuel 10 and 3.2 fuel,
                // CeilToInt gives 4 and need is 6.
                int need = station.m_maxFuel - Mathf.CeilToInt(fuel);
                // The && binds tighter than ||. With urgentFuelOnly, only a station at or below
                // the UrgentFuelShare of its max fuel is topped up.
                if (need <= 0 || urgentFuelOnly && fuel > station.m_maxFuel * UrgentFuelShare)
                    return false;
                item = station.m_fuelItem.gameObject.name;
                // The load is capped by what the shed holds, so it can be zero; that case is
                // rejected further down.
                want = Mathf.Min(need, shed.CountItem(item));
                break;
            case StokerErrand.Load:
                if (station.m_maxOre <= 0) return false;
                // Queued ore counts against m_maxOre: with max 10 and 7 queued, 3 slots are open.
                int open = station.m_maxOre - StokerStations.Queued(station);
                if (open <= 0) return false;
                // Of the station's distinct input items, the one the shed holds most of wins; with
                // 5 copper ore and 12 tin ore in the shed, tin ore is chosen.
                var candidate = station.m_conversion
                    .Where(c => c.m_from != null)
                    .Select(c => c.m_from.gameObject.name)
                    .Distinct()
                    .Select(n => (n, shed.CountItem(n)))
                    .Where(n => n.Item2 > 0)
                    .OrderByDescending(n => n.Item2)
                    .FirstOrDefault();
                // When no input is in stock, FirstOrDefault returns the default tuple, whose name
                // is null.
                if (candidate.n == null) return false;
                item = candidate.n;
                want = Mathf.Min(open, candidate.Item2);
                break;
        }

        // Collect errands leave want at zero, so only fuel and load errands are rejected on an
        // empty amount.
        if (kind != StokerErrand.Collect && want <= 0) return false;
        ZNetView stationZnv = station.GetComponentInParent<ZNetView>();
        // An unreachable station is left alone for 60 seconds instead of being tried again on
        // every check.
        if (!CanReach(ApproachTarget(station)))
        {
            s_skippedStations[VillageWorld.GetId(stationZnv)] = Time.time + 60f;
            return false;
        }

        _errand = kind;
        _station = station;
        _stationId = VillageWorld.GetId(stationZnv);
        _errandItem = item;
        _errandAmount = want;
        _errandTime = 0f;
        _stokerTimer = 0f;
        // A collect errand has nothing to fetch from the shed, so it starts at the carry step.
        _step = kind == StokerErrand.Collect
            ? StokerStep.Carry : StokerStep.Fetch;
        // This reservation is removed in EndErrand.
        s_busyStations.Add(_stationId);
        VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' goes to {kind.ToString().ToLowerInvariant()} {StokerStations.DisplayName(station)}" +
            (item != null ? $" ({want} {item})" : "") + ".");
        return true;
    }

    /// <summary>
    /// True only while the station reference is set and StokerStations.ZdoOf still finds data for
    /// it.
    /// </summary>
    private bool StationAlive() =>
        _station != null && StokerStations.ZdoOf(_station) != null;


    private static Vector3 ApproachTarget(Smelter station) =>
        station.transform.position;

    /// <summary>
    /// Each call either keeps walking or waits while another user holds the shed open. Once next to
    /// a free shed, it moves the errand item into the villager's inventory in one go.
    /// </summary>
    private void FetchForErrand(float dt, Workplace shed)
    {
        _villager.SetState(VillagerState.StokerFetching);
        if (!ApproachPiece(dt, shed)) return;
        LookAt(shed.transform.position);
        if (shed.IsInUse()) return;
        shed.ClaimForChange();
        int moved = MoveByName(shed.Inventory, _villager.GetInventory(),
                               _errandItem, _errandAmount);
        if (moved <= 0) { EndErrand(false); return; } // someone emptied the box
        // The amount is lowered to what was actually taken, so FeedStation stops after those
        // items.
        _errandAmount = moved;
        _step = StokerStep.Carry;
    }

    /// <summary>
    /// Hands over one item per beat of 0.55 / JobSpeed seconds; a JobSpeed of 1.1 gives one item
    /// every 0.5 seconds.
    /// </summary>
    private void FeedStation(float dt)
    {
        _villager.SetState(_errand == StokerErrand.Fuel
            ? VillagerState.StokerFueling : VillagerState.StokerLoading);
        StopMoving();
        LookAt(_station.transform.position + Vector3.up);
        _stokerTimer -= dt;
        if (_stokerTimer > 0f) return;
        _stokerTimer = 0.55f / _villager.JobSpeed;
        ZNetView znv = _station.GetComponentInParent<ZNetView>();
        Inventory inv = _villager.GetInventory();
        // Fuel is fractional, so the station counts as full once it is within one unit of
        // m_maxFuel.
        bool stationFull = _errand == StokerErrand.Fuel
            ? StokerStations.Fuel(_station) > _station.m_maxFuel - 1f
            : StokerStations.Queued(_station) >= _station.m_maxOre;
        // The errand moves to the return step when the amount is used up, the station is full, or
        // the carried items are gone. Anything still carried is taken back to the shed.
        if (_errandAmount <= 0 || stationFull || CountByName(inv, _errandItem!) <= 0)
        {
            _step = StokerStep.Return;
            return;
        }

        // The item leaves the inventory before the RPC, so each call passes on exactly one item.
        RemoveByName(inv, _errandItem!, 1);
        if (_errand == StokerErrand.Fuel)
            znv.InvokeRPC("RPC_AddFuel");
        else
            znv.InvokeRPC("RPC_AddOre", _errandItem, false);
        m_character.GetZAnim().SetTrigger("interact");
        _errandAmount--;
    }

    /// <summary>
    /// The timer counts up here rather than down. The first beat pulls any ready output, and the
    /// second beat, at 1.1 / JobSpeed seconds, gathers what landed on the ground.
    /// </summary>
    private void CollectFromStation(float dt)
    {
        _villager.SetState(VillagerState.StokerCollecting);
        StopMoving();
        LookAt(_station.transform.position + Vector3.up);
        _stokerTimer += dt;
        if (_stokerTimer < 0.55f / _villager.JobSpeed) return;
        // Two beats: pull the output with its RPC, then give the instance a
        // couple of frames to settle - and its nearby-item cache to expire -
        // before chasing what fell onto the floor.
        if (StokerStations.Ready(_station) > 0 && _errandAmount == 0)
        {
            _station.GetComponentInParent<ZNetView>().InvokeRPC("RPC_EmptyProcessed");
            m_character.GetZAnim().SetTrigger("interact");
            _errandAmount = 1; // pulled this visit
            _stokerTimer = 0f;
            return;
        }
        if (_stokerTimer < 1.1f / _villager.JobSpeed) return;
        // The found items are copied into a list before walking and picking up.
        foreach (ItemDrop item in LooseOutputs(_station).ToList())
        {
            // Only one item is walked to per call: the method returns while the villager moves and
            // continues on a later frame.
            if (Utils.DistanceXZ(item.transform.position, transform.position)
                > 0.8f)
            {
                GoTo(dt, item.transform.position, 0.8f, false);
                return;
            }
            PickUp(item);
        }
        // Reached once no loose output needs walking to, or none was found.
        _step = StokerStep.Return;
    }

    // The station's products lying around its output point.
    private static IEnumerable<ItemDrop> LooseOutputs(Smelter station) =>
        VillageWorld.FindComponents<ItemDrop>(
                station.m_outputPoint != null ? station.m_outputPoint.position
                                              : station.transform.position, 3f, ItemMask)
            .Where(i => IsAlive(i) && StokerStations.IsOutputOf(
                station, Utils.GetPrefabName(i.gameObject)));

    /// <summary>
    /// Returns true when nothing is carried or once storing has been attempted, and false while
    /// still walking or waiting for the shed.
    /// </summary>
    private bool ReturnToShed(float dt, Workplace shed)
    {
        if (_villager.GetCarriedItems().Count == 0) return true;
        _villager.SetState(VillagerState.Delivering);
        if (!ApproachPiece(dt, shed)) return false;
        LookAt(shed.transform.position);
        if (shed.IsInUse()) return false;

        shed.ClaimForChange();
        StoreInto(shed, _villager.GetCarriedItems());
        // When the shed could not take everything, the villager shows LodgeFull and the ten-second
        // timer holds off the next stoker check; it still returns true with the rest carried.
        if (_villager.GetCarriedItems().Count > 0)
        {
            _villager.SetState(VillagerState.LodgeFull);
            _stokerTimer = 10f;
            return true;
        }
        return true;
    }

    /// <summary>
    /// Resets every errand field; with skip set, the station is also left alone for 60 seconds.
    /// </summary>
    private void EndErrand(bool skip)
    {
        // A station id is set only once TryErrand has accepted an errand, so a cleared errand
        // frees nothing.
        if (!_stationId.IsNone())
        {
            s_busyStations.Remove(_stationId);
            if (skip) s_skippedStations[_stationId] = Time.time + 60f;
        }
        _errand = StokerErrand.None;
        _station = null;
        _stationId = ZDOID.None;
        _errandItem = null;
        _errandAmount = 0;
        _stokerTimer = 0.5f; // a beat before asking the station again
    }

    // End of shift: nothing will pick an errand up again, the carry stays
    // with whoever was holding it.
    private void StopStoker()
    {
        if (_errand != StokerErrand.None) EndErrand(false);
    }

    /// <summary>
    /// Builds the stoker part of the status text: errand, step, seconds spent, station name,
    /// machine count near the shed, and carried stack total.
    /// </summary>
    private string DescribeStoker(Workplace shed) =>
        $", stoker, errand {_errand} ({_step}, {_errandTime:0} s)" +
        $"{(_station != null ? $" at {StokerStations.DisplayName(_station)}" : "")}, " +
        $"machines {StokerStations.Around(shed.transform.position).Count}, " +
        $"carrying {_villager.GetCarriedItems().Sum(i => i.m_stack)}";

    /// <summary>
    /// Works in a fixed order. It delivers anything carried first, then limits scans to one every
    /// five seconds. After that it walks to a quarry zone when outside one, gathers loose stone,
    /// and only then picks a new rock.
    /// </summary>
    private void FindRockPhase(float dt, Workplace workplace, ItemDrop.ItemData pickaxe)
    {
        if (_villager.GetCarriedItems().Count > 0)
        {
            SetPhase(WorkPhase.Deliver);
            return;
        }

        // Rescanning the nearby piece lists is not free: check occasionally.
        _workTimer -= dt;
        if (_workTimer > 0f)
        {
            // Between scans the ZoneTooFar state is kept if it is already showing; otherwise
            // NoRocks is shown.
            IdleWithoutWork(dt, _villager.GetState() == VillagerState.ZoneTooFar
                ? VillagerState.ZoneTooFar : VillagerState.NoRocks);
            return;
        }
        _workTimer = 5f;

        var areas = WorkAreas(workplace, out bool far);
        if (far)
        {
            _villager.SetState(VillagerState.ZoneTooFar);
            return;
        }

        // A separate zone walk happens only for quarry zones, not the lodge's own area, when the
        // villager is inside none of them and the block time has passed.
        if (!IsLodgeArea(areas, workplace) && !InsideAnyArea(areas) && Time.time > _zoneBlockedUntil)
        {
            // Chooses the nearest zone that holds a minable rock or leftover stone.
            var zone = areas
                .Where(a => FindMinableRocks([a], pickaxe.m_shared.m_toolTier).Any() ||
                            FindLeftoverWood([a], false, RockYield.AllItemNames) != null)
                .OrderBy(a => Utils.DistanceXZ(a.center, transform.position))
                .Select(a => ((Vector3 Point, float Radius)?)a)
                .FirstOrDefault();
            if (zone == null)
            {
                _villager.SetState(VillagerState.NoRocks);
                return;
            }
            _zoneTarget = zone.Value;
            SetPhase(WorkPhase.GoToZone);
            // The walk allows 60 seconds plus the distance divided by 1.2; a 48 m walk gives 60 +
            // 40 = 100 seconds.
            _walkTimeout = 60f + Utils.DistanceXZ(_zoneTarget.Point, transform.position) / 1.2f;
            return;
        }

        // Stone already lying around is gathered before any new rock is mined.
        ItemDrop? looseStone = FindLeftoverWood(areas, true, RockYield.AllItemNames);
        if (looseStone != null)
        {
            _site = looseStone.transform.position;
            _wanted = RockYield.AllItemNames;
            SetPhase(WorkPhase.Gather);
            return;
        }

        Component? pick = PickRock(workplace, areas, pickaxe.m_shared.m_toolTier);
        if (pick == null)
        {
            _villager.SetState(VillagerState.NoRocks);
            return;
        }
        TargetRock(pick);
        SetPhase(WorkPhase.GoToRock);
        _walkTimeout = 60f + Utils.DistanceXZ(_site, transform.position) / 1.2f;
    }

    // Mark a deposit for mining and remember where it is; reservations keep
    // two villagers out of the same outcrop.
    private void TargetRock(Component rock)
    {
        // A previously reserved rock is released first, so a villager holds at most one
        // reservation.
        if (!_treeId.IsNone()) s_reservedTrees.Remove(_treeId);
        _rock = rock;
        _area = null;
        _treeId = VillageWorld.GetId(rock);
        Bounds bounds = RockBounds(rock);
        // The site is the centre of the bounds around all live pieces, and FinishRock later
        // gathers stone there.
        _site = bounds.center;
        _wanted = RockYield.ItemNames(rock);
        s_reservedTrees.Add(_treeId);
    }

    private void GoToRockPhase(float dt)
    {
        // A rock that is gone is only finished when no replacement rock turned up within 4 m of
        // the site.
        if (!IsAlive(_rock) && !FollowSpawnedRock())
        {
            FinishRock();
            return;
        }

        _villager.SetState(VillagerState.GoingToRock);
        // The nearest of the marked deposit's pieces is the one to work on.
        _area = NearestArea();
        if (_area == null) { FinishRock(); return; }
        Vector3 surface = AreaPoint(_area);
        if (Utils.DistanceXZ(surface, transform.position) < MineReach)
        {
            StopMoving();
            SetPhase(WorkPhase.Mine);
            return;
        }

        // The villager heads for a spot 1.1 m off the surface point; once it is within MineReach,
        // mining starts.
        bool moved = GoTo(dt, StandingSpot(surface, 1.1f), 0.3f, false);
        // _stuckTime builds up while GoTo returns true and resets to zero when it returns false;
        // more than four seconds of this abandons the rock.
        _stuckTime = moved ? _stuckTime + dt : 0f;
        if (_stuckTime > 4f)
        {
            AbandonTree("stopped short of it");
            return;
        }
        if (_phaseTime > _walkTimeout)
            AbandonTree("could not reach it");
    }

    /// <summary>
    /// Re-checks the target each frame, swings while within 2.5 m of the aimed surface, and goes
    /// back to walking when farther away.
    /// </summary>
    private void MinePhase(float dt, ItemDrop.ItemData pickaxe)
    {
        if (!IsAlive(_rock) && !FollowSpawnedRock())
        {
            FinishRock();
            return;
        }

        _villager.SetState(VillagerState.Mining);
        // Pick the nearest live piece again every second, or as soon as the
        // current one is gone.
        _areaPickTimer -= dt;
        // A piece that was deactivated, for example knocked off, forces a new choice at once,
        // without waiting for the one-second timer.
        bool stale = _area == null || !_area.gameObject.activeInHierarchy ||
                     _areaPickTimer <= 0f;
        if (stale)
        {
            _areaPickTimer = 1f;
            _area = NearestArea();
        }
        if (_area == null) { FinishRock(); return; }
        Vector3 surface = AreaPoint(_area);
        if (Utils.DistanceXZ(surface, transform.position) > 2.5f)
        {
            SetPhase(WorkPhase.GoToRock);
            return;
        }

        StopMoving();
        LookAt(surface);
        Swing(dt, (IDestructible)_rock!, surface, pickaxe, _area);
        // Mining one rock for more than 240 seconds in this phase gives it up.
        if (_phaseTime > 240f) AbandonTree("took too long");
    }

    /// <summary>
    /// Site and wanted items are copied before ReleaseTree and SetPhase and put back afterwards, so
    /// the Gather phase looks for this rock's drops at its site.
    /// </summary>
    private void FinishRock()
    {
        // Carry on to the dropped stones, keeping the stopwatch.
        Vector3 site = _site;
        HashSet<string> wanted = _wanted;
        ReleaseTree();
        SetPhase(WorkPhase.Gather);
        _site = site;
        // An empty item set falls back to every stone item name.
        _wanted = wanted.Count > 0 ? wanted : RockYield.AllItemNames;
    }

    // When the worked rock is gone, carry on with another live rock that
    // turned up near the site.
    private bool FollowSpawnedRock()
    {
        // Takes the first other live rock within 4 m of the site and reserves it through
        // TargetRock.
        var spawned = RocksAround(_site, 4f)
            .FirstOrDefault(r => r != _rock && RockYield.AliveAreas(r).Count > 0);
        if (spawned == null) return false;
        TargetRock(spawned);
        return true;
    }

    // The live collider of the rock closest to the villager, within working
    // height of its feet.
    private Collider? NearestArea()
    {
        // Only pieces between 1 m below the feet and MineHeight above them count, and the closest
        // of those on the ground plane wins.
        if (!IsAlive(_rock)) return null;
        float feet = transform.position.y;
        return RockYield.AliveAreas(_rock)
            .Select(a => (a, point: AreaPoint(a)))
            .Where(p => p.point.y > feet - 1f && p.point.y < feet + MineHeight)
            .OrderBy(p => Utils.DistanceXZ(p.point, transform.position))
            .Select(p => p.a)
            .FirstOrDefault();
    }

    // Where the pick is aimed: the point nearest the villager's chest.
    // Non-convex mesh colliders answer with their bounds instead.
    private Vector3 AreaPoint(Collider area)
    {
        // Aims at chest height, 1 m above the villager's position.
        Vector3 towards = transform.position + Vector3.up * 1f;
        if (area is MeshCollider mesh && !mesh.convex)
            return area.bounds.ClosestPoint(towards);
        return area.ClosestPoint(towards);
    }

    /// <summary>
    /// Returns the nearest reachable, unreserved rock that is not being skipped, testing at most
    /// the eight nearest. Each unreachable one is skipped for 300 seconds, and the no-rock log line
    /// is written at most once a minute.
    /// </summary>
    private Component? PickRock(Workplace workplace,
        List<(Vector3 Point, float Radius)> areas, int toolTier)
    {
        float now = Time.time;
        var candidates = FindMinableRocks(areas, toolTier).ToList();
        // The candidate list is handed to RememberTargets at most every 120 seconds.
        if (now - _rockSaveTime > 120f) // saving walks the zone area quadtrees
        {
            _rockSaveTime = now;
            workplace.RememberTargets(candidates);
        }

        var untaken = candidates
            .Where(r =>
            {
                ZDOID id = VillageWorld.GetId(r);
                return !s_reservedTrees.Contains(id) && !(s_skippedTrees.TryGetValue(id, out float t) && t > now);
            })
            .OrderBy(r => Vector3.Distance(RockBounds(r).center, transform.position))
            .Take(8).ToList();
        foreach (var candidate in untaken)
        {
            Bounds bounds = RockBounds(candidate);
            Vector3 hoverPoint = bounds.ClosestPoint(transform.position);
            if (CanReach(StandingSpot(hoverPoint, 1.1f))) return candidate;
            s_skippedTrees[VillageWorld.GetId(candidate)] = now + 300f;
        }

        if (now - _treeReportTime > 60f)
        {
            _treeReportTime = now;
            string where = IsLodgeArea(areas, workplace)
                ? $"around the quarry (within {ModConfig.WorkRadius.Value:0} m)"
                : $"in {areas.Count} quarry zone(s)";
            VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' finds no rock: " +
                $"{candidates.Count} minable {where} " +
                $"(tier {toolTier}, away from buildings), {untaken.Count} tried and " +
                $"unreachable, the others reserved or recently skipped.");
        }
        return null;
    }

    /// <summary>
    /// Distinct removes rocks found by more than one overlapping area. A rock must also be mineable
    /// with the tool tier, still have a live piece, and be clear of buildings by its bounds' extent
    /// plus 3 m.
    /// </summary>
    private IEnumerable<Component> FindMinableRocks(
        List<(Vector3 Point, float Radius)> areas, int toolTier) =>
        areas.SelectMany(a => RocksAround(a.Point, a.Radius))
            .Distinct()
            .Where(r => RockYield.MinToolTier(r) <= toolTier && RockYield.AliveAreas(r).Count > 0)
            // Deposits close to buildings are left alone.
            .Where(r =>
            {
                Bounds bounds = RockBounds(r);
                return IsValidRandomMovePoint(bounds.center) &&
                       !VillageWorld.AnyBuildingNear(bounds.center, bounds.extents.magnitude + 3f);
            });

    /// <summary>
    /// Rocks may carry any of three components; all three are searched and then limited to live
    /// ones that RockYield treats as rock.
    /// </summary>
    private static IEnumerable<Component> RocksAround(Vector3 center, float radius) =>
        VillageWorld.FindComponents<MineRock>(center, radius, RockMask).Cast<Component>()
            .Concat(VillageWorld.FindComponents<MineRock5>(center, radius, RockMask))
            .Concat(VillageWorld.FindComponents<Destructible>(center, radius, RockMask))
            .Where(r => IsAlive(r) && RockYield.IsRock(r));

    // The whole footprint of a deposit, pieces included: the search radius
    // and the lodge exclusion cover what the broken-off neighbours still
    // stand on, not just the first collider's share of it.
    private static Bounds RockBounds(Component rock)
    {
        // A rock with no live pieces falls back to a one-metre box at its transform.
        var areas = RockYield.AliveAreas(rock);
        if (areas.Count == 0) return new Bounds(rock.transform.position, Vector3.one);
        Bounds bounds = areas[0].bounds;
        foreach (Collider a in areas.Skip(1)) bounds.Encapsulate(a.bounds);
        return bounds;
    }

    /// <summary>
    /// Always returns true. Example: 3600 s away, with a WorkDayShare of 0.5, 300 s per rock and
    /// efficiency 1, gives floor(3600 × 0.5 / 300) = 6 rocks. The time away is first capped at
    /// OfflineMaxDays days, and a day counts as 1800 s when there is no EnvMan.
    /// </summary>
    private bool CatchUpStone(Workplace workplace, float elapsedSeconds, ItemDrop.ItemData pickaxe)
    {
        long dayLength = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800L;
        float worldSeconds = Mathf.Min(elapsedSeconds, ModConfig.OfflineMaxDays.Value * dayLength);
        int rocks = Mathf.FloorToInt(
            worldSeconds * WorkDayShare / ModConfig.OfflineSecondsPerRock.Value *
            _villager.Efficiency());
        if (rocks <= 0) return true;

        var areas = WorkAreas(workplace, out bool zonesAway);
        // With its zones away, the lodge uses remembered prefabs, because the live rocks around it
        // may not be loaded.
        List<Component> targets = zonesAway
            ? workplace.RememberedPrefabs()
                .Select(p => (Component?)p.GetComponent<MineRock5>() ?? (Component?)p.GetComponent<MineRock>() ?? p.GetComponent<Destructible>())
                .Where(r => r != null && RockYield.IsRock(r) &&
                            RockYield.MinToolTier(r) <= pickaxe.m_shared.m_toolTier)
                .ToList()!
            : FindMinableRocks(areas, pickaxe.m_shared.m_toolTier).ToList();
        if (!zonesAway) workplace.RememberTargets(targets);
        if (targets.Count == 0) return true;

        // Yields and health are averaged over the targets: two rocks yielding 10 and 20 stone
        // count as 15 stone per rock.
        var stone = new Dictionary<GameObject, float>();
        float totalHealth = 0f;
        foreach (Component rock in targets)
        {
            foreach (var y in RockYield.Expected(rock))
            {
                stone.TryGetValue(y.Key, out float have);
                stone[y.Key] = have + y.Value / targets.Count;
            }
            totalHealth += RockYield.TotalHealth(rock, 0) / targets.Count;
        }

        // The pickaxe's remaining durability caps how many rocks it mines.
        float swing = Mathf.Max(1f, pickaxe.GetDamage().m_pickaxe * ModConfig.MinePower.Value);
        float blows = Mathf.Ceil(totalHealth / swing);
        if (pickaxe.m_shared.m_useDurability && pickaxe.m_shared.m_useDurabilityDrain > 0f)
        {
            // Example: durability 100, 20 blows per rock and a drain of 1 per blow allow floor(100
            // / 20) = 5 rocks, which then caps the time-based count.
            int rocksByWear = Mathf.FloorToInt(pickaxe.m_durability /
                                          (blows * pickaxe.m_shared.m_useDurabilityDrain));
            rocks = Mathf.Min(rocks, Mathf.Max(0, rocksByWear));
        }
        if (rocks <= 0) return true;
        // Ownership of the workplace is claimed before items are added to it.
        workplace.GetComponent<ZNetView>().ClaimOwnership();

        var parts = new List<string>();
        foreach (var s in stone)
        {
            // Each item gets its per-rock average times the rock count, rounded. AddToWorkplace
            // may store fewer, and only stored amounts are reported.
            int count = Mathf.RoundToInt(s.Value * rocks);
            int stored = AddToWorkplace(workplace, s.Key, count);
            if (stored > 0)
                parts.Add($"{stored} {Localization.instance.Localize(s.Key.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)}");
        }
        // Wear is charged for every blow the credited rocks needed, even when the quarry could not
        // hold all the stone.
        DrainAxe(workplace, Mathf.RoundToInt(blows * rocks));

        string got = parts.Count > 0 ? string.Join(", ", parts) : "nothing (the quarry is full)";
        string text = $"{_villager.GetHoverName()} mined {rocks} rock(s) while nobody was around: {got}.";
        VillagersPlugin.LogActivity($"{text} (away {worldSeconds / 3600f:0.0} h of world time)");
        // The message appears on screen only when the local player is within 64 m; the log line is
        // always written.
        if (Player.m_localPlayer != null &&
            Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) < 64f)
        {
            MessageHud hud = MessageHud.instance;
            if (hud != null)
                hud.ShowMessage(MessageHud.MessageType.TopLeft, text);
        }
        return true;
    }
}
