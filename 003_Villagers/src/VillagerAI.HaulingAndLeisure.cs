/*
 * Runs a villager's nightly haul of goods from its workplace, its leisure when there is no work,
 * and a periodic tick of its needs. UpdateHaul runs at most one haul per night: if there is
 * surplus or cargo, the phase goes ToLodge, where goods are stored and the surplus is taken, then
 * ToHome, where cargo goes into the nearest storehouse or is dropped at a haul spot. FinishHaul
 * records the night, which makes later calls return false until the night changes. Relax picks a
 * seat, a visit or a stroll, and EndLeisure releases any reserved seat before a new pick.
 * UpdateNeeds scales food, warmth and morale by the fraction of a day that has passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Villagers
{
  public partial class VillagerAI : BaseAI
  {
    // Seeds to count when deciding whether to replant: everything in the
    // work chest plus what the farmer carries.
    Dictionary<string, int> SeedStock(Workplace farm, bool replant)
    {
      var stock = new Dictionary<string, int>();
      if (farm.Inventory != null) Add(farm.Inventory.GetAllItems());
      // Carried items are filtered by the replant flag. With replant true, all of them count.
      // Otherwise produce counts only when it is a pure seed, while items that are not produce
      // still pass.
      Add(_villager.GetCarriedItems().Where(
        i => replant || !FarmCrops.IsProduce(i) || FarmCrops.IsPureSeed(i)));
      return stock;
      void Add(IEnumerable<ItemDrop.ItemData> items)
      {
        foreach (var i in items)
        {
          // Items with no crop name, or that fail Gear.IsReal, are skipped. Stacks with the same
          // name are summed, so stacks of 10 and 5 give 15.
          if (FarmCrops.NameOf(i) is { } n && Gear.IsReal(i))
            stock[n] = stock.GetValueOrDefault(n) + i.m_stack;
        }
      }
    }

    /// <summary>
    /// A null inventory counts as 0. Otherwise the matching stacks that pass Gear.IsReal are
    /// summed.
    /// </summary>
    static int CountByName(Inventory inventory, string name) =>
      inventory == null ? 0 : inventory.GetAllItems()
        .Where(i => FarmCrops.NameOf(i) == name && Gear.IsReal(i))
        .Sum(i => i.m_stack);

    static void RemoveByName(Inventory inventory, string name, int amount)
    {
      // The ToList snapshot is needed because RemoveItem changes the inventory during the loop.
      // Stacks are drained in inventory order: for amount 7 with stacks of 5 and 4, it removes 5
      // and then 2. If less is held, whatever exists is removed and nothing reports the shortfall.
      foreach (var i in inventory.GetAllItems().Where(
        i => FarmCrops.NameOf(i) == name && Gear.IsReal(i)).ToList())
      {
        if (amount <= 0) break;
        int take = Mathf.Min(amount, i.m_stack);
        inventory.RemoveItem(i, take);
        amount -= take;
      }
    }

    static int MoveByName(Inventory from, Inventory to, string name, int amount)
    {
      int took = 0;
      // Items match by crop name alone. The return value is the count actually moved, which can be
      // below the amount asked for.
      foreach (var i in from.GetAllItems().Where(i => FarmCrops.NameOf(i) == name).ToList())
      {
        if (amount <= 0) break;
        int take = Mathf.Min(amount, i.m_stack);
        var moved = i.Clone();
        moved.m_stack = take;
        // Each partial stack is cloned into the destination first. The source loses items only
        // after that add succeeds, and the first failed add stops the loop with the rest left in
        // place.
        if (!to.AddItem(moved)) break;
        from.RemoveItem(i, take);
        amount -= take;
        took += take;
      }
      return took;
    }

    // What a farm holds beyond what it keeps: pure seeds keep SeedReserve,
    // other produce keeps KeepForSowing percent of its total. The smallest
    // stacks are taken first.
    static List<(ItemDrop.ItemData item, int amount)> FarmSurplus(Workplace farm)
    {
      var surplus = new List<(ItemDrop.ItemData, int)>();
      if (farm.Inventory == null) return surplus;
      // Produce that is not a tool is grouped by crop name. Whether a group is a pure seed is
      // decided from its first item.
      foreach (var group in farm.Inventory.GetAllItems()
        .Where(i => FarmCrops.IsProduce(i) && !Workplace.IsTool(i)).GroupBy(FarmCrops.NameOf))
      {
        int total = group.Sum(i => i.m_stack);
        // Example: a total of 13 with KeepForSowing at 25 keeps ceil(3.25) = 4, which leaves 9 as
        // surplus. When the total is no more than the keep amount, left is 0 or below and the
        // group adds nothing.
        int keep = FarmCrops.IsPureSeed(group.First())
          ? ModConfig.SeedReserve.Value
          : Mathf.CeilToInt(total * ModConfig.KeepForSowing.Value / 100f);
        int left = total - keep;
        // Take smallest stacks first: with stacks of 2, 5 and 10 and 9 left over, the entries
        // become (2,2), (5,5) and (10,2).
        foreach (var item in group.OrderBy(i => i.m_stack))
        {
          if (left <= 0) break;
          int take = Mathf.Min(left, item.m_stack);
          surplus.Add((item, take));
          left -= take;
        }
      }
      return surplus;
    }

    string DescribeFarm(Workplace farm)
    {
      var tool = farm.GetBestTool();
      var areas = WorkAreas(farm, out bool zonesAway);
      int carried = _villager.GetCarriedItems().Sum(i => i.m_stack);
      // The text starts with ", " so it can be appended to another description. When zonesAway is
      // true, the field details are left out and so is the comma before "carrying".
      return $", farmer, work phase {_phase} ({_phaseTime:0} s), " +
             $"cultivator {(tool != null ? tool.m_shared.m_name : "none")}, " +
             $"fields {WoodcuttingZone.KnownZoneCount(VillageWorld.GetId(farm))}" +
             (zonesAway ? " (none loaded)" : "") + ", " +
             (zonesAway ? "" : DescribeFields(areas, farm)) +
             $"{(zonesAway ? "" : ", ")}carrying {carried}, " +
             $"to replant {_replant.Count}, sown {_sownCount}";
    }

    /// <summary>
    /// Returns true while the haul controls the villager this frame. False means the caller keeps
    /// control, except for a caretaker, which gets UpdateSorting's result.
    /// </summary>
    bool UpdateHaul(float dt)
    {
      var workplace = VillageWorld.GetPiece<Workplace>(_villager.GetJobId());
      // Without a workplace or the world singletons, any haul in progress is dropped.
      if (workplace == null || EnvMan.instance == null || ZNet.instance == null)
      {
        _haul = HaulPhase.None;
        return false;
      }

      // A caretaker does not haul; she sorts instead.
      if (workplace.Kind == JobKind.Caretaker)
      {
        _haul = HaulPhase.None;
        return UpdateSorting(dt);
      }

      long night = CurrentNight();
      // The night id comes from CurrentNight. Once a haul has been recorded for it, nothing
      // happens until the next night.
      if (_villager.GetHauledNight() == night) return false;

      // The start decision is made only from None. With nothing to carry, the night is still
      // recorded so the check is not repeated every frame.
      if (_haul == HaulPhase.None)
      {
        bool hasSurplus = HaulFromWorkplace(workplace).Count > 0;
        bool carrying = _villager.GetCarriedItems().Any(IsCargo);
        if (!hasSurplus && !carrying)
        {
          _villager.SetHauledNight(night);
          return false;
        }
        _haul = HaulPhase.ToLodge;
        _haulTime = 0f;
      }

      // A haul that takes too long is given up for tonight.
      if ((_haulTime += dt) > 150f)
      {
        VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' gives up carrying its goods home tonight.");
        FinishHaul(night);
        return false;
      }

      // State, tool and walking are set again every frame while hauling.
      _villager.SetState(VillagerState.Hauling);
      _villager.PutAwayTool();
      m_character.SetWalk(true);

      switch (_haul)
      {
        case HaulPhase.ToLodge: HaulFromLodge(dt, workplace); break;
        case HaulPhase.ToHome: HaulToHome(dt, night); break;
      }
      return true;
    }

    void HaulFromLodge(float dt, Workplace workplace)
    {
      // This waits until the villager is at the workplace and no one else is using it. After that,
      // the whole transfer happens within this one call.
      if (!ApproachPiece(dt, workplace) || workplace.IsInUse()) return;

      // The workplace is claimed before its inventory is changed.
      workplace.ClaimForChange();
      var inv = _villager.GetInventory();

      // A farmer first stores the cargo he carries in the workplace,
      // a stoker everything she carries; then the surplus is taken along.
      if (workplace.Kind == JobKind.Farmer)
        StoreInto(workplace, _villager.GetCarriedItems().Where(IsCargo));
      if (workplace.Kind == JobKind.Stoker)
        StoreInto(workplace, _villager.GetCarriedItems());

      int moved = 0;
      foreach (var (item, amount) in HaulFromWorkplace(workplace))
      {
        var carried = item.Clone();
        carried.m_stack = amount;
        // A workplace item is removed only after the villager's inventory accepted the clone.
        // Amounts that do not fit stay in the workplace, and the phase still moves to ToHome.
        if (inv.CanAddItem(carried, -1) && inv.AddItem(carried))
        {
          workplace.Inventory.RemoveItem(item, amount);
          moved += amount;
        }
      }

      VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' takes {moved} item(s) " +
        "from its workplace to bring home.");
      _haul = HaulPhase.ToHome;
    }

    // The storehouse nearest to home within the job search radius.
    Storehouse FindStorehouse()
    {
      var home = _villager.GetHome();
      // Candidates are sorted by straight-line distance from home. Null is returned when no
      // storehouse is in range.
      return VillageWorld.FindPieces<Storehouse>(home, ModConfig.JobSearchRadius.Value)
        .OrderBy(s => Vector3.Distance(s.transform.position, home))
        .FirstOrDefault();
    }

    void HaulToHome(float dt, long night)
    {
      // The storehouse is looked up every frame, so one found during the walk takes over from the
      // haul spot.
      var storehouse = FindStorehouse();
      if (storehouse != null)
      {
        HaulToStorehouse(dt, night, storehouse);
        return;
      }

      var spot = _villager.GetHaulSpot();
      // Vector3.zero means no spot is stored yet. The chosen spot is saved on the villager and
      // reused on later nights.
      if (spot == Vector3.zero)
      {
        spot = PickHaulSpot();
        _villager.SetHaulSpot(spot);
      }

      GoTo(dt, spot, 0.8f);
      // GoTo is called every frame, and dropping begins only within SowReach horizontally.
      if (Utils.DistanceXZ(spot, transform.position) > SowReach) return;

      StopMoving();
      int dropped = 0;

      // Only cargo is dropped at the spot.
      foreach (var item in _villager.GetCarriedItems().Where(IsCargo).ToList())
      {
        // Drops are scattered within 0.35 m of a point half a metre above the spot, each with a
        // random yaw.
        Vector3 at = spot + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.35f;
        ItemDrop.DropItem(item, item.m_stack, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        _villager.GetInventory().RemoveItem(item);
        dropped += item.m_stack;
      }

      VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' leaves {dropped} item(s) in the base at {spot}.");
      FinishHaul(night);
    }

    // Cargo goes into the storehouse as far as it has room.
    void HaulToStorehouse(float dt, long night, Storehouse storehouse)
    {
      var spot = storehouse.transform.position;
      // The villager waits while the storehouse is in use. It then claims the storehouse before
      // changing its inventory.
      if (!ApproachPiece(dt, storehouse)) return;
      LookAt(spot);
      if (storehouse.IsInUse()) return;

      storehouse.ClaimForChange();
      var inv = _villager.GetInventory();
      int stored = 0, dropped = 0;

      foreach (var item in _villager.GetCarriedItems().Where(IsCargo).ToList())
      {
        // Storing can be partial. For a stack of 50 with room for 30, 30 are added and removed
        // from the villager, and the remaining 20 stay carried until the next loop.
        int room = Mathf.Min(storehouse.FreeSpaceFor(item), item.m_stack);
        if (room > 0)
        {
          var moved = item.Clone();
          moved.m_stack = room;
          if (storehouse.Inventory.AddItem(moved))
          {
            inv.RemoveItem(item, room);
            stored += room;
          }
        }
      }

      // Whatever did not fit is left beside the chest.
      foreach (var item in _villager.GetCarriedItems().Where(IsCargo).ToList())
      {
        Vector3 at = transform.position + Vector3.up * 0.5f +
          UnityEngine.Random.insideUnitSphere * 0.35f;
        ItemDrop.DropItem(item, item.m_stack, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        inv.RemoveItem(item);
        dropped += item.m_stack;
      }

      VillagersPlugin.LogActivity(
        $"'{_villager.GetHoverName()}' brings {stored} item(s) to the storehouse" +
        (dropped > 0 ? $" and leaves {dropped} next to it (full)." : "."));
      FinishHaul(night);
    }

    void FinishHaul(long night)
    {
      // Recording the night is what stops UpdateHaul from starting again until CurrentNight
      // changes.
      _villager.SetHauledNight(night);
      _haul = HaulPhase.None;
    }

    // A free, reachable spot a few metres from home, tried in a widening
    // spiral; home itself when none is found.
    Vector3 PickHaulSpot()
    {
      var home = _villager.GetHome();
      int mask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid");
      // Sixteen tries. The distance grows from 2 m in steps of 0.25 m, up to 5.75 m, and the angle
      // turns 67.5 degrees each time; attempt 4, for example, lies 3 m away at 270 degrees.
      for (int attempt = 0; attempt < 16; attempt++)
      {
        float distance = 2f + attempt * 0.25f;
        var candidate = home + Quaternion.Euler(0f, attempt * 67.5f, 0f) * Vector3.forward * distance;
        // The candidate is placed on solid ground when a height is found. Otherwise it keeps
        // home's height.
        if (ZoneSystem.instance.GetSolidHeight(candidate, out float groundHeight, 1000))
          candidate.y = groundHeight;
        // A 0.45 m sphere centred 1 m above the candidate is checked against pieces and static
        // geometry. Triggers are ignored, and an occupied candidate is skipped.
        if (Physics.CheckSphere(candidate + Vector3.up * 1f, 0.45f, mask, QueryTriggerInteraction.Ignore))
          continue;
        // It is enough for either the villager's position or home to reach the candidate.
        if (!Reachable(transform.position, candidate, 3f) && !Reachable(home, candidate, 3f)) continue;
        return candidate;
      }

      // Home itself is the fallback when all sixteen tries fail.
      return home;
    }

    // Tree and rock yields and work products, but no tools.
    static bool IsWood(ItemDrop.ItemData item) =>
      item.m_dropPrefab != null && !Workplace.IsTool(item) && (
      TreeYield.AllItemNames.Contains(item.m_dropPrefab.name) ||
      RockYield.AllItemNames.Contains(item.m_dropPrefab.name) ||
      WorkProducts.IsProduct(item.m_dropPrefab.name));

    // What is hauled: wood and other yields, farm produce and the stoker's
    // finished goods; never tools.
    static bool IsCargo(ItemDrop.ItemData item) =>
      IsWood(item) || (item.m_dropPrefab != null && !Workplace.IsTool(item) &&
        (FarmCrops.IsProduce(item) || StokerStations.IsFinished(item.m_dropPrefab.name)));

    /// <summary>
    /// Farmers give up only the surplus above their reserve. Stokers give up every finished good as
    /// full stacks, and other jobs give up all work products that are not tools, also as full
    /// stacks.
    /// </summary>
    static List<(ItemDrop.ItemData item, int amount)> HaulFromWorkplace(Workplace workplace) =>
      workplace.Kind == JobKind.Farmer
        ? FarmSurplus(workplace)
        : workplace.Kind == JobKind.Stoker
          ? workplace.Inventory.GetAllItems()
            .Where(i => i.m_dropPrefab != null && StokerStations.IsFinished(i.m_dropPrefab.name))
            .Select(i => (i, i.m_stack)).ToList()
          : workplace.Inventory.GetAllItems()
            .Where(i => i.m_dropPrefab != null && !Workplace.IsTool(i) &&
              WorkProducts.IsProduct(i.m_dropPrefab.name))
            .Select(i => (i, i.m_stack)).ToList();

    // Calendar maths from the server clock: the current night.
    static long CurrentNight()
    {
      // The day index is the server time divided by the day length, truncated.
      long day = (long)(ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec);
      // Before the day fraction reaches 0.5, the time counts as the previous night. Day 10 at 0.7
      // and day 11 at 0.2 both give night 10.
      return EnvMan.instance.GetDayFraction() >= 0.5f ? day : day - 1;
    }

    // Whether a storehouse or a villager's haul spot is within six metres.
    static bool IsAtHaulSpot(Vector3 position)
    {
      // A storehouse within 6 m counts. So does any villager's stored haul spot within 6 m
      // horizontally, and unset zero spots are ignored.
      if (VillageWorld.FindPieces<Storehouse>(position, 6f).Any()) return true;
      return Villager.All.Any(other =>
      {
        var spot = other.GetHaulSpot();
        return spot != Vector3.zero && Utils.DistanceXZ(spot, position) < 6f;
      });
    }

    void IdleWithoutWork(float dt, VillagerState reason)
    {
      _idleAtWork = true;
      _villager.PutAwayTool();
      // Hold the given state while relaxing so it is the one shown.
      _villager.HoldState(reason);
      // The finally block releases the held state even if Relax throws. SetState(reason) runs only
      // when Relax completes.
      try { Relax(dt); _villager.SetState(reason); }
      finally { _villager.HoldState(null); }
    }

    // Leisure near home: back towards home when too far out, otherwise
    // sitting, a visit or a stroll.
    void Relax(float dt)
    {
      var home = _villager.GetHome();
      float radius = ModConfig.VillageRadius.Value;

      // Beyond the village radius plus 5 m, any leisure except sitting is ended and the villager
      // wanders home instead.
      if (_leisure != LeisureKind.Sit && Utils.DistanceXZ(home, transform.position) > radius + 5f)
      {
        EndLeisure();
        Wander(dt, home);
        return;
      }

      _leisureTime += dt;
      // Sitting and visiting reset the timer and duration on arrival. Their first duration
      // therefore limits the approach, and the second limits the stay.
      if (_leisure == LeisureKind.None || _leisureTime > _leisureDuration)
        PickLeisure(home, radius);

      switch (_leisure)
      {
        case LeisureKind.Visit: VisitPhase(dt); break;
        case LeisureKind.Sit: SitPhase(dt); break;
        default:
          // A stroll around where the stroll started.
          _villager.SetState(VillagerState.Idle);
          m_character.SetWalk(true);
          // The stroll wanders within 4 m of _leisureTarget, which is the position where the
          // stroll was picked.
          m_randomMoveRange = 4f;
          RandomMovement(dt, _leisureTarget, true);
          break;
      }
    }

    void PickLeisure(Vector3 home, float radius)
    {
      // EndLeisure runs first, so a previously reserved seat is released before anything new is
      // chosen.
      EndLeisure();
      if (TryPickSeat(home, radius)) return;

      // Mostly a visit among the houses; otherwise a short stroll.
      if (UnityEngine.Random.value < 0.6923077f && TryPickVisit(home, radius))
        return;

      _leisure = LeisureKind.Stroll;
      _leisureTarget = transform.position;
      // The fallback stroll lasts 10 to 20 seconds.
      _leisureDuration = UnityEngine.Random.Range(10f, 20f);
    }

    bool TryPickSeat(Vector3 home, float radius)
    {
      // s_pieces is a shared static list, so it is cleared right after the chairs are collected.
      Piece.GetAllPiecesInRadius(home, radius, s_pieces);
      var chairs = s_pieces.SelectMany(p => p.GetComponentsInChildren<Chair>())
        .Where(c => c.m_attachPoint != null && !c.m_inShip).ToList();
      s_pieces.Clear();

      // The nearest free chairs, tried in random order.
      var free = chairs.Where(c => !c.IsInUse()).OrderBy(c =>
        Vector3.Distance(c.m_attachPoint.position, transform.position)).Take(8)
        .OrderBy(_ => UnityEngine.Random.value).ToList();

      foreach (var seat in free)
      {
        // The seat is accepted if either its standing spot or its attach point can be reached.
        if (!CanReach(SeatStandingSpot(seat)) && !CanReach(seat.m_attachPoint.position)) continue;
        _seat = seat;
        // The reservation stays until EndLeisure releases it. The 30 seconds limit the walk there
        // before Relax picks again.
        Villager.ReserveSeat(seat.m_attachPoint, true);
        _leisure = LeisureKind.Sit;
        _leisureDuration = 30f;
        return true;
      }

      // The failure log is throttled to once every 60 seconds.
      if (Time.time - _seatReportTime > 60f)
      {
        _seatReportTime = Time.time;
        VillagersPlugin.LogActivity(
          $"'{_villager.GetHoverName()}' finds no seat: {chairs.Count} within {radius:0} m of home, " +
          $"{free.Count} free (nearest 8), none reachable, not even through the doors.");
      }
      return false;
    }

    void SitPhase(float dt)
    {
      // The seat is given up when it is gone or a player is on it.
      if (_seat == null || _seat.m_attachPoint == null ||
          Player.GetClosestPlayer(_seat.m_attachPoint.position, 0.3f) != null)
      {
        EndLeisure();
        return;
      }

      if (_leisureArrived)
      {
        // Relax while seated; end once no longer seated.
        _villager.SetState(VillagerState.Relaxing);
        StopMoving();
        // When the villager is no longer seated, the leisure ends and the reservation is released.
        if (!_villager.IsSeated()) EndLeisure();
        return;
      }

      _villager.SetState(VillagerState.Idle);
      m_character.SetWalk(true);

      var target = _seat.m_attachPoint.position;
      var standing = SeatStandingSpot(_seat);
      // The villager sits once within 1.3 m horizontally of the seat. It also sits when GoTo
      // reports arrival at the standing spot and the seat is within 2.2 m.
      if (Utils.DistanceXZ(target, transform.position) < 1.3f ||
          (GoTo(dt, standing, 0.3f) && Utils.DistanceXZ(target, transform.position) < 2.2f))
      {
        StopMoving();
        _villager.SitOn(_seat);
        _villager.MarkRested();
        _leisureArrived = true;
        _leisureTime = 0f;
        // After sitting down, the stay lasts 60 to 180 seconds before Relax picks again.
        _leisureDuration = UnityEngine.Random.Range(60f, 180f);
        // The log names the parent piece, or the chair's own object if there is no parent piece.
        var piece = _seat.GetComponentInParent<Piece>();
        VillagersPlugin.LogActivity(
          $"'{_villager.GetHoverName()}' sits down on {Utils.GetPrefabName(piece != null ? piece.gameObject : _seat.gameObject)}.");
      }
    }

    // Where to stand to sit at a seat: in front of it.
    static Vector3 SeatStandingSpot(Chair seat)
    {
      // The spot is 0.7 m in front of the seat on the horizontal plane. A forward vector that is
      // nearly vertical, with squared length up to 0.01, falls back to world forward.
      var forward = seat.m_attachPoint.forward;
      forward.y = 0f;
      return seat.m_attachPoint.position +
        (forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward) * 0.7f;
    }

    // A visit to one of the first few candidates that can be reached
    // without passing doors.
    bool TryPickVisit(Vector3 home, float radius)
    {
      // Only the first four candidates are path-checked, which keeps the cost of a pick bounded.
      foreach (var point in VisitCandidates(home, radius).Take(4))
      {
        if (!ReachableWithoutDoors(transform.position, point)) continue;
        _leisure = LeisureKind.Visit;
        _leisureTarget = point;
        _leisureDuration = 30f;
        return true;
      }
      return false;
    }

    // Points among the houses to walk to: road points near home, otherwise
    // comfort pieces, crafting stations and fires.
    IEnumerable<Vector3> VisitCandidates(Vector3 home, float radius)
    {
      var roads = new List<Vector3>();
      // Twenty-four random points are tried, each 6 to 20 m from the villager. A point is kept
      // only if it lies within the radius of home and on road ground.
      for (int i = 0; i < 24; i++)
      {
        var direction = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward *
          UnityEngine.Random.Range(6f, 20f);
        var point = transform.position + direction;
        if (Utils.DistanceXZ(point, home) > radius || !IsRoad(ref point)) continue;
        roads.Add(point);
      }
      // The shuffle is lazy, so the random order is drawn when TryPickVisit enumerates the points.
      if (roads.Count > 0) return roads.OrderBy(_ => UnityEngine.Random.value);

      Piece.GetAllPiecesInRadius(home, radius, s_pieces);
      // ToList materialises the positions before s_pieces is cleared. Pieces within 4 m of the
      // villager are left out.
      var options = s_pieces
        .Where(p => p.m_comfort > 0 || p.GetComponent<CraftingStation>() != null || p.GetComponent<Fireplace>() != null)
        .Select(p => p.transform.position)
        .Where(p => Vector3.Distance(p, transform.position) > 4f)
        .OrderBy(_ => UnityEngine.Random.value)
        .ToList();
      s_pieces.Clear();
      return options;
    }

    // Whether the ground at the point is dirt or paved but not cultivated;
    // the point is then moved to the ground height.
    static bool IsRoad(ref Vector3 point)
    {
      var heightmap = Heightmap.FindHeightmap(point);
      if (heightmap == null || !heightmap.GetWorldHeight(point, out float height)) return false;
      var mask = heightmap.GetPaintMask(point);
      // A point is rejected when the green channel is over 0.5, or when red and blue are both
      // under 0.5. A mask of (0.6, 0.2, 0.1) passes, and (0.6, 0.7, 0) fails.
      if (mask.g > 0.5f || (mask.r < 0.5f && mask.b < 0.5f)) return false;
      // The height is written back only on success.
      point.y = height;
      return true;
    }

    void VisitPhase(float dt)
    {
      _villager.SetState(VillagerState.Idle);
      m_character.SetWalk(true);
      // After arriving, the villager stands still until the 3 to 10 second stay runs out in Relax.
      if (_leisureArrived)
      {
        StopMoving();
        return;
      }
      // Arriving near the target starts a short stay there.
      if (Utils.DistanceXZ(_leisureTarget, transform.position) < 1.5f ||
          GoTo(dt, _leisureTarget, 1.2f))
      {
        StopMoving();
        _leisureArrived = true;
        _leisureTime = 0f;
        _leisureDuration = UnityEngine.Random.Range(3f, 10f);
      }
    }

    void EndLeisure()
    {
      // The reservation is released, and a seated villager is woken. The target and duration are
      // not reset, because the next pick sets them.
      if (_seat != null)
      {
        Villager.ReserveSeat(_seat.m_attachPoint, false);
        if (_villager.IsSeated()) _villager.WakeUp();
      }
      _seat = null;
      _leisure = LeisureKind.None;
      _leisureArrived = false;
      _leisureTime = 0f;
    }

    void UpdateNeeds(float dt)
    {
      _needsTimer += dt;
      // The needs update runs only once at least 2 seconds have built up, and it then applies all
      // of them at once.
      if (_needsTimer < 2f) return;
      if (!ModConfig.NeedsEnabled.Value) return;
      if (EnvMan.instance == null || _villager.IsWanderer) return;

      float elapsed = _needsTimer;
      _needsTimer = 0f;
      // The day length is floored at 60 seconds. The span is a fraction of a day: 3 seconds of a
      // 1200-second day gives 0.0025.
      float dayLength = Mathf.Max(60f, EnvMan.instance.m_dayLengthSec);
      float span = elapsed / dayLength;

      // Food falls by HungerPerDay times the hunger trait over each full day.
      _villager.SetFood(_villager.GetFood() - ModConfig.HungerPerDay.Value * _villager.TraitHunger * span);

      var position = transform.position;
      bool inside = EffectArea.IsPointInsideArea(position, EffectArea.Type.Heat, 1f) != null;
      Cover.GetCoverForPoint(m_character.GetCenterPoint(), out float cover, out bool under);
      // Shelter requires cover of at least 0.8 and being under something.
      bool sheltered = cover >= 0.8f && under;

      // Only losing warmth is scaled by the villager's cold trait.
      float coldRate = inside ? HeatedWarmthRate :
        IsBedtime() ? (sheltered ? -80f : -200f) :
        !sheltered && EnvMan.IsFreezing() ? -150f :
        sheltered || !EnvMan.IsCold() ? 100f : -60f;
      _villager.SetWarmth(_villager.GetWarmth() + (coldRate < 0f ? coldRate * _villager.TraitCold : coldRate) * span);

      // Comfort is updated only while the villager is in bed.
      if (_villager.InBed())
        _villager.SetComfort(SE_Rested.CalculateComfortLevel(sheltered, position));

      float target = MoraleTarget(dayLength);
      float morale = _villager.GetMorale();
      // Morale moves toward its target by at most 60 per day, so a span of 0.0025 allows a change
      // of 0.15.
      _villager.SetMorale(Mathf.MoveTowards(morale, target, 60f * span));
    }
  }
}
