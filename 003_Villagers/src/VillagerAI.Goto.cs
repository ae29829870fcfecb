using HarmonyLib;
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Villagers
{
  /// <summary>
  /// Following the player's path markers, keeping the job in step with the
  /// workplace, and the woodcutter's work.
  /// </summary>
  public partial class VillagerAI : BaseAI
  {
    /// <summary>Headed anywhere the player has marked: follow the markers from
    /// the nearest one that leads on, to one that leads out again. Returns
    /// false to use the ordinary pathfinder (no markers, or none reachable).</summary>
    bool PlanWaypoints(Vector3 target)
    {
      if (Time.time < _waypointRetry)
      {
        return false;
      }
      // A failed or successful plan both push the next try five seconds out, so a villager with no
      // usable markers does not rebuild the network every frame.
      _waypointRetry = Time.time + 5f;
      Vector3 here = transform.position;
      List<PathMarker> network = MarkerNetwork(here, target);
      if (network.Count == 0)
      {
        return false;
      }
      // Entry markers must be within EntryRadius of the villager, while exit markers may lie up to
      // 40 m from the destination; the two checks run in opposite directions.
      List<PathMarker> enters = Accessible(network, here, EntryRadius, toMarker: true, out string enterWhy);
      List<PathMarker> leaves = Accessible(network, target, 40f, toMarker: false, out string leaveWhy);
      if (enters.Count == 0 || leaves.Count == 0)
      {
        Report(target, enters.Count == 0
          ? $"{network.Count} marker(s) around, none to enter from here ({enterWhy})"
          : $"{network.Count} marker(s) around, none to leave near the destination ({leaveWhy})");
        return false;
      }
      Dictionary<PathMarker, float> cost = new Dictionary<PathMarker, float>();
      Dictionary<PathMarker, PathMarker> from = new Dictionary<PathMarker, PathMarker>();
      List<PathMarker> open = new List<PathMarker>();
      foreach (PathMarker stop in enters)
      {
        cost[stop] = Vector3.Distance(here, stop.Point);
        open.Add(stop);
      }
      HashSet<PathMarker> visited = new HashSet<PathMarker>();
      while (open.Count > 0)
      {
        // Picking the cheapest open marker by sorting each round makes this Dijkstra's search at
        // quadratic cost, acceptable because the network is capped at 300 markers.
        PathMarker marker = open.OrderBy(m => cost[m]).First();
        open.Remove(marker);
        // A marker can sit in the open list several times with different costs; only its first,
        // cheapest, removal is expanded.
        if (!visited.Add(marker))
        {
          continue;
        }
        foreach (PathMarker next in marker.Linked())
        {
          // Links leading outside the gathered network are ignored, so the search never leaves the
          // markers found around the two ends.
          if (visited.Contains(next) || !network.Contains(next) || !LinkWalkable(marker, next))
          {
            continue;
          }
          // Cost is straight-line distance along links; entry markers start at their straight
          // distance from the villager.
          float total = cost[marker] + Vector3.Distance(marker.Point, next.Point);
          if (!cost.TryGetValue(next, out float old) || total < old)
          {
            cost[next] = total;
            from[next] = marker;
            open.Add(next);
          }
        }
      }
      // The exit is chosen by cost to reach it plus the straight distance on to the target, so a
      // marker slightly farther along the links can win if it lands closer to the destination.
      PathMarker end = leaves.Where(cost.ContainsKey).OrderBy(m => cost[m] + Vector3.Distance(m.Point, target)).FirstOrDefault();
      if (end == null)
      {
        Report(target, $"the links do not join the {enters.Count} marker(s) near it to the {leaves.Count} near the destination " + "(missing or red links)");
        return false;
      }
      List<PathMarker> route = new List<PathMarker>();
      // Walking back through the predecessor map ends at an entry marker, which has no entry in
      // it; TryGetValue then sets the variable to null and stops the loop.
      for (PathMarker marker = end; marker != null; from.TryGetValue(marker, out marker))
      {
        route.Add(marker);
      }
      route.Reverse();
      _waypoints.Clear();
      _waypoints.AddRange(route.Select(m => new Waypoint { Point = m.Point }));
      // Zeroing the leg timer makes the first step recheck at once whether the first marker can be
      // reached through the map.
      _legCheckTimer = 0f;
      ResetStuck();
      VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' follows the path markers to {target:F1}: enters at {route[0].Point:F1} " + $"({Vector3.Distance(here, route[0].Point):0} m away), {route.Count} marker(s), leaves " + $"{Vector3.Distance(end.Point, target):0} m from the destination.");
      return true;
    }

    /// <summary>The markers within the radius of the place that can be walked
    /// to (or from), closest first, at most three; <paramref name="why"/> tells
    /// what stopped the closest one that could not.</summary>
    List<PathMarker> Accessible(List<PathMarker> markers, Vector3 place, float radius, bool toMarker, out string why)
    {
      List<PathMarker> ok = new List<PathMarker>();
      // This message stands if no marker lies in range; it is replaced only by the reason the
      // closest tried marker failed.
      why = $"no marker within {radius:0} m";
      int tried = 0;
      // Markers are filtered by ground distance but sorted by full 3D distance, so one on another
      // level still counts within the radius.
      foreach (PathMarker marker in markers.Where(m => Utils.DistanceXZ(m.Point, place) <= radius).OrderBy(m => Vector3.Distance(m.Point, place)))
      {
        Vector3 a = toMarker ? place : marker.Point;
        Vector3 b = toMarker ? marker.Point : place;
        PathMarker.LegCheck leg = PathMarker.Check(a, b, radius);
        // A leg blocked by the marker check is still accepted if the pathfinder can reach it;
        // leaving a marker toward the destination allows a looser 3 m tolerance than entering one
        // (1.2 m).
        if (leg.Status != PathMarker.LegStatus.Blocked || Reachable(a, b, toMarker ? 1.2f : 3f))
        {
          ok.Add(marker);
          if (ok.Count >= 3)
          {
            break;
          }
        }
        else if (tried == 0)
        {
          why = $"the closest, {Vector3.Distance(marker.Point, place):0} m away, is {leg.Reason} at {leg.Point:F1}";
        }
        // At most 10 markers are tried, reachable or not, which bounds the cost of the
        // reachability checks.
        if (++tried >= 10)
        {
          break;
        }
      }
      return ok;
    }

    void Report(Vector3 target, string why)
    {
      // Reports are throttled to one per minute per villager so a repeatedly failing plan does not
      // flood the log.
      if (Time.time - _markerReportTime > 60f)
      {
        _markerReportTime = Time.time;
        VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' does not use the path markers to {target:F1}: {why}.");
      }
    }

    /// <summary>Whether a person can get across the link between two markers,
    /// cached for ten seconds, because working it out is costly.</summary>
    static bool LinkWalkable(PathMarker a, PathMarker b)
    {
      (ZDOID, ZDOID) key = a.Id.CompareTo(b.Id) < 0 ? (a.Id, b.Id) : (b.Id, a.Id);
      // The key orders the two ids so A-to-B and B-to-A share one cache entry; entries older than
      // ten seconds are recomputed, not removed.
      if (s_linkCache.TryGetValue(key, out (bool ok, float time) cached) && Time.time - cached.time < 10f)
      {
        return cached.ok;
      }
      bool walkable = PathMarker.Walkable(a, b);
      s_linkCache[key] = (walkable, Time.time);
      return walkable;
    }

    /// <summary>Whether the player has marked the way (a marker either end of
    /// it), so the villager knows it has something to look for.</summary>
    bool MarkersAround(Vector3 target)
    {
      // This uses the same radii as planning (EntryRadius around the villager, 40 m around the
      // target), whereas the network itself is gathered within 60 m.
      return VillageWorld.FindPieces<PathMarker>(transform.position, EntryRadius).Any() || VillageWorld.FindPieces<PathMarker>(target, 40f).Any();
    }

    /// <summary>The connected markers near the villager or the destination,
    /// walking the links between them like the seeds of a flood fill.</summary>
    static List<PathMarker> MarkerNetwork(Vector3 start, Vector3 target)
    {
      List<PathMarker> found = new List<PathMarker>();
      HashSet<PathMarker> seen = new HashSet<PathMarker>();
      // The search is seeded from markers within 60 m of both ends, so two separate marker groups
      // may be gathered and joined only if links connect them.
      Queue<PathMarker> queue = new Queue<PathMarker>(VillageWorld.FindPieces<PathMarker>(start, 60f).Concat(VillageWorld.FindPieces<PathMarker>(target, 60f)));
      // The network stops growing at 300 markers; beyond that, markers linked further out are left
      // unexplored.
      while (queue.Count > 0 && found.Count < 300)
      {
        PathMarker marker = queue.Dequeue();
        // Linked markers may already be destroyed, giving null; duplicates are skipped so loops in
        // the links end.
        if (marker == null || !seen.Add(marker))
        {
          continue;
        }
        found.Add(marker);
        foreach (PathMarker next in marker.Linked())
        {
          queue.Enqueue(next);
        }
      }
      return found;
    }

    /// <summary>One step along the marker path: toward the next marker,
    /// hopping over sills on the way. Returns false when the path has run
    /// out.</summary>
    bool FollowWaypoints(float dt, bool run)
    {
      Waypoint next = _waypoints[0];
      // A marker counts as reached within 0.9 m across the ground and within 1.5 m in height,
      // so a marker on a floor above or below is not taken as reached.
      if (Utils.DistanceXZ(next.Point, transform.position) < 0.9f && Mathf.Abs(next.Point.y - transform.position.y) < 1.5f)
      {
        _waypoints.RemoveAt(0);
        _trappedTime = 0f;
        _progressAnchor = transform.position;
        _legCheckTimer = 0f;
        ResetStuck();
        // After each marker is passed the map path is refreshed, since the next leg starts from a
        // new place.
        RefreshPath();
        if (_waypoints.Count == 0)
        {
          return false;
        }
        next = _waypoints[0];
      }
      _legCheckTimer -= dt;
      if (_legCheckTimer <= 0f)
      {
        _legCheckTimer = 1f;
        // Whether the pathfinder can reach the next marker is rechecked only once a second; in
        // between, the villager steers straight at it.
        _legByMap = Reachable(transform.position, next.Point, 1f);
      }
      if (_legByMap)
      {
        // If MoveTo reports arrival while still 0.9 m or more from the marker, the map route has
        // given out short of it and the straight steering takes over.
        if (MoveTo(dt, next.Point, 0.5f, run) && Utils.DistanceXZ(next.Point, transform.position) >= 0.9f)
        {
          _legByMap = false;
        }
      }
      else
      {
        Vector3 toward = next.Point - transform.position;
        toward.y = 0f;
        MoveTowards(toward.normalized, run);
      }
      HopOverSill();
      if (CheckStuck(dt))
      {
        VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' loses the marker path at {transform.position:F1} " + $"(next marker {next.Point:F1}).");
        _waypoints.Clear();
        // After losing the path, markers are not tried again for ten seconds, twice the usual
        // retry wait.
        _waypointRetry = Time.time + 10f;
      }
      return true;
    }

    string DescribeWaypoints()
    {
      return _waypoints.Count > 0 ? $", following markers ({_waypoints.Count} left, next {_waypoints[0].Point:F1})" : "";
    }

    /// <summary>Keep the workplace and the claim in step with the villager's
    /// job: catch up on the work done while nobody was around, release
    /// the tree, and put the tool away.</summary>
    void UpdateJob(float dt)
    {
      // A job change is found by comparing against what we saw last, not with
      // a cooldown, so the work stops at once.
      ZDOID idJob = _villager.GetJobId();
      // The first job seen is only recorded, so loading a villager does not count as a change of
      // job.
      if (!_jobSeen)
      {
        _jobSeen = true;
        _knownJob = idJob;
      }
      else if (idJob != _knownJob)
      {
        _knownJob = idJob;
        StopWork();
        ReleaseTree();
        SetPhase(VillagerAI.WorkPhase.FindTree);
        // A job change skips the catch-up, so work done away from the old workplace is never
        // credited to the new one.
        _catchUpDone = true;
        _villager.PutAwayTool();
      }
      _jobCheckTimer -= dt;
      if (_jobCheckTimer <= 0f)
      {
        _jobCheckTimer = 5f;
        CheckJob();
      }
      Workplace workplace = VillageWorld.GetPiece<Workplace>(_villager.GetJobId());
      if (workplace == null || ZNet.instance == null)
      {
        return;
      }
      long now = ZNet.instance.GetTime().Ticks;
      long last = _villager.GetLastActive();
      if (!_catchUpDone)
      {
        // With no record of activity (zero), nothing is made up. Ticks are turned into seconds of
        // world time, not real time.
        float elapsed = (last > 0L) ? (float)TimeSpan.FromTicks(now - last).TotalSeconds : 0f;
        // Absences under two minutes are not made up. While CatchUp returns false (the workplace
        // is in use), the activity time stays old so the full absence is tried again later.
        if (elapsed < 120f || CatchUp(workplace, elapsed))
        {
          _catchUpDone = true;
          _villager.SetLastActive(now);
        }
      }
      else
      {
        _lastActiveTimer -= dt;
        if (_lastActiveTimer <= 0f)
        {
          _lastActiveTimer = 5f;
          // Activity is stamped every five seconds, so a later absence is measured to within about
          // five seconds.
          _villager.SetLastActive(now);
        }
      }
    }

    /// <summary>The claim belongs to the villager it names, and the villager
    /// to the lodge it names; when they disagree the villager loses the
    /// job, when the lodge is his but the claim is gone he is given it back.</summary>
    void CheckJob()
    {
      ZDOID id = _villager.GetId();
      if (!_villager.HasJob())
      {
        return;
      }
      ZDOID jobId = _villager.GetJobId();
      Workplace workplace = VillageWorld.GetPiece<Workplace>(jobId);
      if (workplace == null)
      {
        // The lodge is not loaded: only near home, where it would be, and
        // with no record of it left, does the villager lose the job.
        if (Utils.DistanceXZ(_villager.GetHome(), transform.position) < TileSize && ZDOMan.instance.GetZDO(jobId) == null)
        {
          StopWork();
          _villager.LoseJob("lodge destroyed");
        }
        return;
      }
      // If someone else now holds the claim, give up this job; if nobody
      // holds it, take it back for our villager.
      if (!VillageWorld.WorkClaim.IsFreeFor(workplace, id))
      {
        StopWork();
        _villager.LoseJob("taken by another villager");
        return;
      }
      if (!VillageWorld.WorkClaim.IsHeldBy(workplace, id))
      {
        VillageWorld.WorkClaim.Take(workplace, id, _villager.GetHoverName());
      }
    }

    /// <summary>Makes up for the work done while nobody was around. Farmers
    /// and jobs that need no tool have nothing to make up, and neither has a
    /// workplace without a tool; a workplace in use is tried again later.</summary>
    bool CatchUp(Workplace workplace, float elapsedSeconds)
    {
      if (workplace.Kind == JobKind.Farmer || Workplace.NeedsNoTool(workplace.Kind))
      {
        return true;
      }
      if (workplace.IsInUse())
      {
        return false;
      }
      ItemDrop.ItemData tool = workplace.GetBestTool();
      if (tool == null)
      {
        return true;
      }
      return CatchUpProduction(workplace, elapsedSeconds, tool);
    }

    /// <summary>The trees a woodcutter would have felled while nobody was
    /// around: as many as the time away (capped), his share of the day and
    /// the axe allow, with their average yield added to the lodge and the axe
    /// worn accordingly. Stone is made up for separately.</summary>
    /// <param name="elapsedSeconds">How long the villager was away, in seconds.</param>
    /// <returns>Whether the catch-up is done.</returns>
    bool CatchUpGathering(Workplace workplace, float elapsedSeconds, ItemDrop.ItemData axe)
    {
      if (workplace.Kind == JobKind.Stonecutter)
      {
        return CatchUpStone(workplace, elapsedSeconds, axe);
      }
      long dayLength = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800L;
      float seconds = Mathf.Min(elapsedSeconds, ModConfig.OfflineMaxDays.Value * dayLength);
      // Example: 3600 s away with a work share of 0.5, 60 s per tree and an efficiency of 1 gives
      // 3600 × 0.5 / 60 = 30 trees, before the axe limit below.
      int trees = Mathf.FloorToInt(seconds * WorkDayShare / ModConfig.OfflineSecondsPerTree.Value * _villager.Efficiency());
      if (trees <= 0)
      {
        return true;
      }
      List<(Vector3, float)> areas = WorkAreas(workplace, out bool fallback);
      List<TreeBase> selection;
      if (fallback)
      {
        // The work areas are out of reach: use the trees remembered from
        // the last time they were not.
        selection = workplace.RememberedForest().Where((t) => t.m_minToolTier <= axe.m_shared.m_toolTier).ToList<TreeBase>();
      }
      else
      {
        selection = FindCuttableTrees(areas, axe.m_shared.m_toolTier).ToList<TreeBase>();
        // The trees found now are remembered so a later catch-up can use them when the areas are
        // out of reach.
        workplace.RememberForest(selection);
      }
      if (selection.Count == 0)
      {
        return true;
      }
      Dictionary<UnityEngine.GameObject, float> shares = new Dictionary<UnityEngine.GameObject, float>();
      float health = 0f;
      foreach (TreeBase tree in selection)
      {
        foreach (KeyValuePair<UnityEngine.GameObject, float> part in TreeYield.Expected(tree))
        {
          shares.TryGetValue(part.Key, out float has);
          // Shares are each item's average count per tree across the selection, so mixed tree
          // kinds give a blended yield.
          shares[part.Key] = has + (part.Value / selection.Count);
        }
        health += TreeYield.TotalHealth(tree) / selection.Count;
      }
      // Strokes needed to fell an average tree with this axe.
      float damagePerStroke = UnityEngine.Mathf.Max(1f, axe.GetDamage().m_chop * ModConfig.ChopPower.Value);
      // Example: 200 average health and 40 damage per stroke make 5 strokes per tree; damage per
      // stroke is at least 1 so this never divides by zero.
      float strokes = UnityEngine.Mathf.Ceil(health / damagePerStroke);
      // No more trees than the axe's durability allows.
      if (axe.m_shared.m_useDurability && axe.m_shared.m_useDurabilityDrain > 0f)
      {
        // Example: 100 durability, 5 strokes and a drain of 1 allow 20 trees; a worn-out axe gives
        // 0 and the catch-up ends with nothing.
        int left = UnityEngine.Mathf.FloorToInt(axe.m_durability / (strokes * axe.m_shared.m_useDurabilityDrain));
        trees = UnityEngine.Mathf.Min(trees, UnityEngine.Mathf.Max(0, left));
      }
      if (trees <= 0)
      {
        return true;
      }
      // The lodge's ownership is claimed before its contents and axe are changed, so this client's
      // writes are the ones kept.
      workplace.GetComponent<ZNetView>().ClaimOwnership();
      List<string> done = new List<string>();
      foreach (KeyValuePair<UnityEngine.GameObject, float> share in shares)
      {
        // Rounding each share separately means the totals can differ slightly from the exact yield
        // times the number of trees.
        int count = Mathf.RoundToInt(share.Value * trees);
        int put = AddToWorkplace(workplace, share.Key, count);
        if (put > 0)
        {
          done.Add(string.Format("{0} {1}", put, Localization.instance.Localize(share.Key.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)));
        }
      }
      // Wear the axe by the strokes those trees took.
      DrainAxe(workplace, UnityEngine.Mathf.RoundToInt(strokes * trees));
      float hoursAway = seconds / 3600f;
      string what = done.Count > 0 ? string.Join(", ", done) : "nothing (the lodge is full)";
      string message = $"{_villager.GetHoverName()} felled {trees} tree(s) while nobody was around: {what}.";
      VillagersPlugin.LogActivity($"{message} (away {hoursAway:0.0} h of world time)");
      // The message is shown only to a local player within 64 m of the villager; it is always
      // written to the log.
      if (Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) < 64f)
      {
        MessageHud hud = MessageHud.instance;
        if (hud != null)
        {
          hud.ShowMessage(MessageHud.MessageType.TopLeft, message, 0, null, false, true);
        }
      }
      return true;
    }

    void Work(float dt, Workplace workplace)
    {
      if (workplace.Kind == JobKind.Farmer)
      {
        FarmWork(dt, workplace);
        return;
      }
      if (workplace.Kind == JobKind.Stoker)
      {
        StokerWork(dt, workplace);
        return;
      }
      if (workplace.Kind == JobKind.Caretaker)
      {
        CaretakerWork(dt, workplace);
        return;
      }
      ProduceWork(dt, workplace);
    }

    void GatherWork(float dt, Workplace workplace)
    {
      bool stone = workplace.Kind == JobKind.Stonecutter;
      ItemDrop.ItemData tool = workplace.GetBestTool();
      if (tool == null)
      {
        StopWork();
        IdleWithoutWork(dt, stone ? VillagerState.NeedsPickaxe : VillagerState.NeedsAxe);
        return;
      }
      if (_phase != WorkPhase.FindTree)
      {
        // The tool is kept out of hand while looking for a tree and held in every other phase.
        _villager.HoldTool(tool);
      }
      m_character.SetWalk(true);
      _phaseTime += dt;
      switch (_phase)
      {
        case WorkPhase.FindTree:
          {
            if (stone)
            {
              FindRockPhase(dt, workplace, tool);
            }
            else
            {
              FindTreePhase(dt, workplace, tool);
            }
            break;
          }
        case WorkPhase.GoToRock:
          {
            GoToRockPhase(dt);
            break;
          }
        case WorkPhase.Mine:
          {
            MinePhase(dt, tool);
            break;
          }
        case WorkPhase.GoToZone:
          {
            GoToZonePhase(dt);
            break;
          }
        case WorkPhase.GoToTree:
          {
            GoToTreePhase(dt);
            break;
          }
        case WorkPhase.ChopTree:
          {
            ChopTreePhase(dt, tool);
            break;
          }
        case WorkPhase.WaitForLogs:
          {
            _villager.SetState(VillagerState.Chopping);
            StopMoving();
            if (_phaseTime > 3f)
            {
              SetPhase(VillagerAI.WorkPhase.ChopLogs);
            }
            break;
          }
        case WorkPhase.ChopLogs:
          {
            ChopLogsPhase(dt, tool);
            break;
          }
        case WorkPhase.Gather:
          {
            GatherPhase(dt);
            break;
          }
        case WorkPhase.Deliver:
          {
            DeliverPhase(dt, workplace);
            break;
          }
      }
    }

    void FindTreePhase(float dt, Workplace workplace, ItemDrop.ItemData axe)
    {
      if (_villager.GetCarriedItems().Count > 0)
      {
        SetPhase(VillagerAI.WorkPhase.Deliver);
        return;
      }
      // A new search happens at most every five seconds; in between, the villager idles and keeps
      // showing the reason for having no work.
      _workTimer -= dt;
      if (_workTimer > 0f)
      {
        IdleWithoutWork(dt, _villager.GetState() == VillagerState.ZoneTooFar ? VillagerState.ZoneTooFar : VillagerState.NoTrees);
        return;
      }
      _workTimer = 5f;
      List<(Vector3, float)> areas = WorkAreas(workplace, out bool fallback);
      if (fallback)
      {
        _villager.SetState(VillagerState.ZoneTooFar);
        return;
      }
      // Outside the work areas, and not lately found unreachable: walk to the
      // nearest area with trees to fell or wood on the ground.
      if (!IsLodgeArea(areas, workplace) && !InsideAnyArea(areas) && Time.time > _zoneBlockedUntil)
      {
        (Vector3, float)? zone = areas.Where(a => FindCuttableTrees(new List<(Vector3, float)> { a }, axe.m_shared.m_toolTier).Any<TreeBase>() || FindLeftoverWood(new List<(Vector3, float)> { a }, false, null) != null).OrderBy(a => Utils.DistanceXZ(a.Item1, transform.position)).Select(a => (((Vector3, float)?)a)).FirstOrDefault<(Vector3, float)?>();
        if (zone == null)
        {
          _villager.SetState(VillagerState.NoTrees);
          return;
        }
        _zoneTarget = zone.Value;
        SetPhase(VillagerAI.WorkPhase.GoToZone);
        // The time allowed is 60 s plus the distance at 1.2 m/s, so far zones get proportionally
        // longer.
        _walkTimeout = 60f + Utils.DistanceXZ(_zoneTarget.Item1, transform.position) / 1.2f;
        return;
      }
      // Wood left lying in the areas is gathered before a new tree is felled.
      ItemDrop fallen = FindLeftoverWood(areas, true, null);
      if (fallen != null)
      {
        _site = fallen.transform.position;
        _wanted = TreeYield.AllItemNames;
        SetPhase(VillagerAI.WorkPhase.Gather);
        return;
      }
      TreeBase found = PickTree(workplace, areas, axe.m_shared.m_toolTier);
      if (found == null)
      {
        _villager.SetState(VillagerState.NoTrees);
        return;
      }
      _tree = found;
      _treeId = VillageWorld.GetId(found);
      _site = found.transform.position;
      _wanted = TreeYield.ItemNames(found);
      // The tree is reserved so other villagers do not pick it while this one walks to it and
      // chops it.
      s_reservedTrees.Add(_treeId);
      SetPhase(VillagerAI.WorkPhase.GoToTree);
      _walkTimeout = 60f + Utils.DistanceXZ(_site, transform.position) / 1.2f;
    }

    void GoToZonePhase(float dt)
    {
      _villager.SetState(VillagerState.GoingToZone);
      // The villager counts as arrived halfway inside the zone's radius, so it ends up well within
      // the area.
      if (Utils.DistanceXZ(_zoneTarget.Item1, transform.position) < _zoneTarget.Item2 * 0.5f)
      {
        StopMoving();
        WoodcuttingZone.ClearUnreachable(_zoneTarget.Item1);
        SetPhase(VillagerAI.WorkPhase.FindTree);
        return;
      }
      bool passed = GoTo(dt, _zoneTarget.Item1, 2.5f, false);
      // Time counts as stuck only while GoTo reports it passed and no door is being handled; any
      // other step resets it.
      _stuckTime = ((passed && _doorPhase == DoorPhase.None) ? (_stuckTime + dt) : 0f);
      if (_stuckTime > 20f || _phaseTime > _walkTimeout)
      {
        VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' cannot reach its work zone at {_zoneTarget.Item1:F0} " + $"(stopped {Utils.DistanceXZ(_zoneTarget.Item1, transform.position):0} m away).");
        WoodcuttingZone.ReportUnreachable(_zoneTarget.Item1, _noWayStop.Length > 0 ? "the way stops " + _noWayStop : $"stopped {Utils.DistanceXZ(_zoneTarget.Item1, transform.position):0} m away");
        _zoneBlockedUntil = Time.time + 120f;
        SetPhase(VillagerAI.WorkPhase.FindTree);
      }
    }

    bool InsideAnyArea(List<(Vector3, float)> areas)
    {
      return areas.Any(a => Utils.DistanceXZ(a.Item1, transform.position) < a.Item2);
    }

    static bool IsLodgeArea(List<(Vector3, float)> areas, Workplace workplace)
    {
      return areas.Count == 1 && areas[0].Item1 == workplace.transform.position;
    }

    void GoToTreePhase(float dt)
    {
      if (!IsAlive(_tree))
      {
        // A tree that fell before the villager got there goes straight to waiting for its logs.
        SetPhase(VillagerAI.WorkPhase.WaitForLogs);
        return;
      }
      _villager.SetState(VillagerState.GoingToTree);
      float trunk = TrunkRadius(_tree);
      if (Utils.DistanceXZ(_tree.transform.position, transform.position) < trunk + 1.8f)
      {
        StopMoving();
        SetPhase(VillagerAI.WorkPhase.ChopTree);
        return;
      }
      Vector3 spot = StandingSpot(_tree.transform.position, trunk + 0.9f);
      bool passed = GoTo(dt, spot, 0.3f, false);
      _stuckTime = (passed ? (_stuckTime + dt) : 0f);
      if (_stuckTime > 4f)
      {
        AbandonTree("stopped short of it");
        return;
      }
      if (_phaseTime > _walkTimeout)
      {
        AbandonTree("could not reach it");
      }
    }

    void ChopTreePhase(float dt, ItemDrop.ItemData axe)
    {
      if (!IsAlive(_tree))
      {
        ReleaseTree();
        SetPhase(VillagerAI.WorkPhase.WaitForLogs);
        return;
      }
      _villager.SetState(VillagerState.Chopping);
      Vector3 point = _tree.transform.position + Vector3.up * 1f;
      // The chopping range allows StandAtWork beyond the 1.8 m arrival distance, so small drifts
      // do not send the villager back to walking.
      if (Utils.DistanceXZ(_tree.transform.position, transform.position) > TrunkRadius(_tree) + 1.8f + StandAtWork)
      {
        SetPhase(VillagerAI.WorkPhase.GoToTree);
        return;
      }
      StopMoving();
      LookAt(point);
      Swing(dt, _tree, point, axe, null);
      if (_phaseTime > 180f)
      {
        AbandonTree("took too long");
      }
    }

    void ChopLogsPhase(float dt, ItemDrop.ItemData axe)
    {
      _villager.SetState(VillagerState.Chopping);
      _workTimer -= dt;
      if (!IsAlive(_log) || _workTimer <= 0f)
      {
        _workTimer = 1f;
        // The nearest log within 20 m of the felled tree is looked up again every second, so a
        // split or destroyed log is replaced promptly.
        _log = VillageWorld.FindComponents<TreeLog>(_site, 20f, -1).Where(IsAlive).OrderBy(l => Vector3.Distance(l.transform.position, transform.position)).FirstOrDefault();
      }
      if (_log == null || _phaseTime > 180f)
      {
        SetPhase(VillagerAI.WorkPhase.Gather);
        return;
      }
      Vector3 point = ClosestPoint(_log, transform.position);
      if (Utils.DistanceXZ(point, transform.position) > 1.8f)
      {
        GoTo(dt, point, 1.2f, false);
        return;
      }
      StopMoving();
      LookAt(point);
      Swing(dt, _log, point, axe, null);
    }

    void GatherPhase(float dt)
    {
      _villager.SetState(VillagerState.Gathering);
      _workTimer -= dt;
      if (!IsAlive(_item) || _workTimer <= 0f)
      {
        _workTimer = 1f;
        // Items already at the haul spot are left alone so delivered wood is not picked up again.
        _item = VillageWorld.FindComponents<ItemDrop>(_site, GatherRadius, ItemMask).Where(i => IsAlive(i) && _wanted.Contains(Utils.GetPrefabName(i.gameObject)) && !IsAtHaulSpot(i.transform.position)).OrderBy(i => Vector3.Distance(i.transform.position, transform.position)).FirstOrDefault();
      }
      if (_item == null || _phaseTime > 90f)
      {
        SetPhase(VillagerAI.WorkPhase.Deliver);
        return;
      }
      if (Utils.DistanceXZ(_item.transform.position, transform.position) > 1.2f)
      {
        GoTo(dt, _item.transform.position, 0.8f, false);
        return;
      }
      StopMoving();
      // Everything wanted within 2.5 m is picked up at once, so a pile is cleared in one stop; the
      // list is copied first because picking up changes what the search returns.
      foreach (ItemDrop nearby in VillageWorld.FindComponents<ItemDrop>(transform.position, 2.5f, ItemMask).ToList())
      {
        if (IsAlive(nearby) && _wanted.Contains(Utils.GetPrefabName(nearby.gameObject)) && !IsAtHaulSpot(nearby.transform.position))
        {
          PickUp(nearby);
        }
      }
      _item = null;
    }
  }
}
