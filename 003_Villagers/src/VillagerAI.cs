using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Villagers;

public partial class VillagerAI : BaseAI
{
    private Character FindThreat()
    {
        // First a stronger signal: somebody hit the villager not long ago.
        if (_lastAttacker != null && !_lastAttacker.IsDead() && m_timeSinceHurt < 8f)
            return _lastAttacker;
        _lastAttacker = null;

        float radius = ModConfig.ThreatRadius.Value * (_villager.InBed() ? 0.5f : 1f);
        Character best = null;
        float bestDist = float.MaxValue;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == m_character || c.IsDead() || c.IsPlayer() || IsIgnoredThreat(c))
                continue;
            if (c.IsTamed())
                continue;
            if (c.GetBaseAI() is not MonsterAI m)
                continue;
            if (!BaseAI.IsEnemy(c, m_character))
                continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            bool inSight = (m.GetTargetCreature() == m_character && (d < radius || CanSee(c)))
                || (d < radius && c.GetFaction() != Character.Faction.AnimalsVeg && CanSee(c));
            if (inSight && d < bestDist)
            {
                best = c;
                bestDist = d;
            }
        }
        return best;
    }

    private bool CanSee(Character other)
    {
        if (s_sightBlockMask == 0)
            s_sightBlockMask = LayerMask.GetMask("piece", "static_solid", "terrain", "Default");
        return !Physics.Linecast(m_character.GetEyePoint(), other.GetCenterPoint(), s_sightBlockMask,
            QueryTriggerInteraction.Ignore);
    }

    protected override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null && attacker != m_character)
        {
            _lastAttacker = attacker;
            // deal with it now
            _threatScanTimer = 0f;
        }
    }

    // Walks to a point: on the villagers' own map first, on the game's map
    // when only that one has a way there, and along planned waypoints when
    // neither has. Returns true once it is there or has given up.
    private bool GoTo(float dt, Vector3 target, float distance, bool run = false)
    {
        string Left(float left) => left == float.MaxValue ? "not mapped" : $"{left:0.0} m short";

        // After a pause in walking, progress is measured from here.
        if (Time.time - _lastGoToTime > 2f)
        {
            _progressAnchor = transform.position;
            _trappedTime = 0f;
        }
        _lastGoToTime = Time.time;

        // A target that moved under 1 m counts as the same one, so a target that drifts slightly
        // keeps its waypoints and its no-way time.
        bool newTarget = Vector3.Distance(target, _goToTarget) > 1f;
        if (newTarget)
        {
            _goToTarget = target;
            _noWayTime = 0f;
            _useVanillaMap = false;
            _waypoints.Clear();
            ResetStuck();
        }
        m_pathAgentType = _useVanillaMap ? Pathfinding.AgentType.Humanoid : VillagerNavMesh.Agent;

        // Arrival allows 1 m of slack beyond the requested distance, measured on the ground plane
        // only.
        bool done = Utils.DistanceXZ(target, transform.position) <= distance + 1f;
        // Any 4 m of movement from the anchor counts as progress and resets the trapped time, even
        // if it isn't towards the target.
        if (done || Vector3.Distance(transform.position, _progressAnchor) > 4f)
        {
            _progressAnchor = transform.position;
            _trappedTime = 0f;
        }
        else if (_doorPhase == DoorPhase.None && _bridgePhase == BridgePhase.None)
        {
            _trappedTime += dt;
            if (ModConfig.UnstuckTeleport.Value && _trappedTime > ModConfig.UnstuckTeleportDelay.Value
                && WarpTo(target))
                return false;
        }

        // Door and bridge handling come before everything else and stop the stuck checks while
        // they run.
        if (UpdateDrawbridge(dt) || UpdateDoor(dt))
        {
            ResetStuck();
            return false;
        }
        if (_unstickTimer > 0f)
        {
            _unstickTimer -= dt;
            MoveTowards(_unstickDirection, false);
            return false;
        }
        // Waypoints are only planned when the target is new and more than 10 m away; closer
        // targets go to the map search directly.
        if (newTarget && !done && Utils.DistanceXZ(target, transform.position) > 10f && MarkersAround(target))
        {
            _waypointRetry = 0f;
            PlanWaypoints(target);
        }
        if (_waypoints.Count > 0 && FollowWaypoints(dt, run))
            return false;
        _mapTimer -= dt;
        if (_mapTimer <= 0f && Utils.DistanceXZ(target, transform.position) > TakeOverDistance)
        {
            _mapTimer = 10f; // not every frame
            MapRegion(transform.position, target);
        }
        bool moved = MoveTo(dt, target, distance, run);
        // Not there while the move either runs or the search's path ends over 2 m short of the
        // target: there is no way yet.
        if (Utils.DistanceXZ(target, transform.position) > distance + 1f
            && (moved || PathEndsShort(target, distance)))
        {
            _noWayTime += dt;
            _noWayCheckTimer -= dt;
            // The heavier checks run once a second and not every frame.
            if (_noWayCheckTimer <= 0f)
            {
                _noWayCheckTimer = 1f;
                MapRegion(transform.position, target);
                if (_noWayTime > 1f && _bridgePhase == BridgePhase.None && TryDrawbridge(target))
                    return false;
                // The game's map is only tried after 2 s without a way on the villagers' own map,
                // and only when doors count as passable.
                if (!_useVanillaMap && VillagerNavMesh.DoorsPassable && _noWayTime > 2f
                    && ReachableWithoutDoors(transform.position, target))
                {
                    _useVanillaMap = true;
                    RefreshPath();
                    VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' walks to {target:F1} on the game's map (none on the villagers' map yet).");
                    return false;
                }
                if (_noWayTime > 2f && PlanWaypoints(target))
                    return false;
            }
            // A few seconds for a drawbridge to come down and be settled
            // on; after that, the search's way was no way.
            if (_noWayTime < 6f || _bridgePhase == BridgePhase.Crossing)
            {
                StopMoving();
                RefreshPath(); // and look again
                return false;
            }
            // The no-way report is written at most once a minute per villager, but giving up below
            // happens every time.
            if (Time.time - _noWayReportTime > 60f)
            {
                _noWayReportTime = Time.time;
                float upTo = Remaining(transform.position, target, VillagerNavMesh.Agent);
                float onlyVanilla = Remaining(transform.position, target, Pathfinding.AgentType.Humanoid);
                _noWayStop = WayStop(transform.position, target);
                VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' finds no way to {target:F1} "
                    + $"(from {transform.position:F1}, {Utils.DistanceXZ(target, transform.position):0} m away; "
                    + $"villagers' map: {Left(upTo)}, game's map: {Left(onlyVanilla)}, doors passable {VillagerNavMesh.DoorsPassable})"
                    + (_noWayStop.Length > 0 ? ": the way stops " + _noWayStop : "") + ".");
            }
            StopMoving();
            ResetStuck();
            // True here means given up, not arrived.
            return true;
        }
        _noWayTime = 0f;
        if (moved)
        {
            // there
            ResetStuck();
            return true;
        }
        // Not moved yet: hop a knee-high sill in front before checking whether it is stuck.
        HopOverSill();
        return CheckStuck(dt);
    }

    private bool WarpTo(Vector3 target)
    {
        // Only to a point on the villagers' own map.
        if (!VillagerNavMesh.Sample(target, 4f, out var point))
            return false;
        VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' makes no progress for {_trappedTime:0} s: appears at {point:F1} (from {transform.position:F1}).");
        EndDoor(true);
        StopMoving();
        // Lifted 0.1 m so the villager doesn't land inside the ground.
        _villager.Warp(point + Vector3.up * 0.1f);
        _trappedTime = 0f;
        _noWayTime = 0f;
        ResetStuck();
        RefreshPath();
        return true;
    }

    private void HopOverSill()
    {
        _hopCooldown -= Time.deltaTime;
        // The cooldown keeps it from jumping again before the last jump lands.
        if (_hopCooldown > 0f || !m_character.IsOnGround())
            return;
        if (s_sillMask == 0)
            s_sillMask = LayerMask.GetMask("piece");
        Vector3 look = transform.forward;
        look.y = 0f;
        look.Normalize();
        Vector3 pos = transform.position;
        // something at knee height, but nothing higher up
        if (Physics.Raycast(pos + Vector3.up * 0.3f, look, 0.7f, s_sillMask, QueryTriggerInteraction.Ignore)
            && !Physics.Raycast(pos + Vector3.up * 1f, look, 1f, s_sillMask, QueryTriggerInteraction.Ignore))
        {
            _hopCooldown = 1.2f;
            m_character.Jump(false);
        }
    }

    private bool PathEndsShort(Vector3 target, float distance)
    {
        var path = PathRef(this);
        // The way is short when its end lies more than 2 m beyond max(distance, 1); for a distance
        // of 0.5 that is 3 m.
        return path.Count > 0 && Utils.DistanceXZ(path[path.Count - 1], target) > Mathf.Max(distance, 1f) + 2f;
    }

    // the game's own "only search in a few seconds" guard, broken for one search
    private void RefreshPath()
    {
        // Pulls the game's last search time back so that at least 4 s have passed; Min keeps an
        // older time, so the next search may run now without the guard moving forward.
        LastFindPathTimeRef(this) = Mathf.Min(LastFindPathTimeRef(this), Time.time - 4f);
    }

    private bool CheckStuck(float dt)
    {
        _stuckSampleTimer -= dt;
        if (_stuckSampleTimer > 0f)
            return false;
        _stuckSampleTimer = 1f;
        // The ring holds the last five one-second positions; the count keeps growing, so modulo
        // picks the slot, and once it reaches the length every slot holds a real sample.
        _stuckSamples[_stuckSampleCount++ % _stuckSamples.Length] = transform.position;
        if (_stuckSampleCount < _stuckSamples.Length)
            return false;
        // Spread is the farthest of the samples from where the villager stands now; if none is
        // StuckMoveDistance away, it has stayed on the spot for about five seconds.
        float spread = 0f;
        foreach (var s in _stuckSamples)
            spread = Mathf.Max(spread, Vector3.Distance(s, transform.position));
        if (spread >= StuckMoveDistance)
            return false;
        _stuckCount++;
        // Starting the count again means the next verdict needs a full ring of new samples, so the
        // sidestep gets time to work before the next try is counted.
        _stuckSampleCount = 0; // sample fresh over the next second
        // Five verdicts in a row end the walk: GoTo returns true and the caller takes the target
        // as given up.
        if (_stuckCount >= 5)
        {
            VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' is stuck at {transform.position:F1} on its way to {_goToTarget:F1}: gives up.");
            ResetStuck();
            StopMoving();
            return true;
        }

        VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' is stuck at {transform.position:F1} (try {_stuckCount}): steps aside"
            + (_stuckCount % 2 == 0 ? " and jumps." : "."));
        RefreshPath();
        // Sideways, picked at random, and a half step back, normalised; the backward part moves
        // the villager off whatever it faces.
        var side = (UnityEngine.Random.value < 0.5f ? transform.right : -transform.right) - transform.forward * 0.5f;
        _unstickDirection = side.normalized;
        _unstickTimer = 0.8f;
        // Every second try also jumps, so tries 2 and 4 jump and 1, 3 and 5 only step.
        if (_stuckCount % 2 == 0)
            m_character.Jump(false);
        return false;
    }

    private void ResetStuck()
    {
        _stuckCount = 0;
        _stuckSampleCount = 0;
        _stuckSampleTimer = 1f;
        _unstickTimer = 0f;
    }

    // returns true while standing at a door, so the walking doesn't start
    // before the door has finished opening
    private bool UpdateDoor(float dt)
    {
        switch (_doorPhase)
        {
            case DoorPhase.Opening:
                if (!IsAlive(_door))
                {
                    EndDoor(false);
                    return false;
                }
                StopMoving();
                LookAt(_doorCenter + Vector3.up);
                _doorTimer += dt;
                // The 0.9 s wait gives the door time to swing open before walking on.
                if (_doorTimer >= 0.9f)
                {
                    _doorPhase = DoorPhase.Passing;
                    _doorTimer = 0f;
                    _doorClosest = float.MaxValue;
                    // Forces a new search now that the door is open.
                    RefreshPath(); // drive up to the opening
                }
                return true;
            case DoorPhase.Passing:
                _doorTimer += dt;
                float dist = Utils.DistanceXZ(_doorCenter, transform.position);
                _doorClosest = Mathf.Min(_doorClosest, dist);
                // the door shut again before the villager got through: open it again
                if (IsAlive(_door) && GetDoorState(_door) == 0 && _doorTimer > 1.5f
                    && dist < 3f && _doorClosest > 1.2f)
                {
                    UseDoor(_door);
                    _doorOpenedByMe = true;
                    _doorPhase = DoorPhase.Opening;
                    _doorTimer = 0f;
                    return true;
                }
                // gone past, gone away, or taking too long: forget the door
                if (!IsAlive(_door) || (_doorClosest < 1.5f && dist > 2.2f) || _doorTimer > 10f)
                    EndDoor(true);
                return false;
            default:
                _doorScanTimer -= dt;
                if (_doorScanTimer > 0f || !VillagerNavMesh.DoorsPassable)
                    return false;
                // Doors are looked for five times a second, not every frame.
                _doorScanTimer = 0.2f;
                var door = ClosedDoorAhead();
                if (door == null)
                    return false;
                StartDoor(door);
                return true;
        }
    }

    // A closed, passable door on the way ahead: either the villager stands in
    // it facing it, or the next couple of metres of the path run through it.
    private Door ClosedDoorAhead()
    {
        var doors = VillageWorld.FindPieces<Door>(transform.position, 6f)
            .Where(d => VillagerNavMesh.IsPassable(d) && IsAlive(d) && GetDoorState(d) == 0)
            .ToList();
        if (doors.Count == 0)
            return null;
        var foot = transform.position;
        var path = new List<Vector3> { foot };
        // The planned waypoints are used only when the current leg isn't run by the map search;
        // otherwise the first four points of the search's path.
        path.AddRange((_waypoints.Count > 0 && !_legByMap
            ? _waypoints.Take(2).Select(w => w.Point) : PathRef(this).Take(4)));
        // Rays run 0.6 m above the feet so they hit the door and not the ground.
        var reach = Vector3.up * 0.6f;
        foreach (var door in doors)
        {
            var box = DoorBounds(door);
            box.Expand(0.5f);
            var toDoor = box.center - transform.position;
            toDoor.y = 0f;
            // Only when inside the widened box and facing it: more than 0.3 in the dot product, so
            // under about 73 degrees off.
            if (box.Contains(transform.position + reach)
                && Vector3.Dot(transform.forward, toDoor.normalized) > 0.3f)
                return door; // passing through it right now
            float ahead = 0f;
            for (int i = 0; i + 1 < path.Count && ahead < 2.2f; i++)
            {
                var from = path[i] + reach;
                var to = path[i + 1] + reach;
                float len = Vector3.Distance(from, to);
                if (len < 0.01f)
                    continue;
                // Only a hit within the first 2.2 m of the way ahead counts.
                if (box.IntersectRay(new Ray(from, (to - from) / len), out float hit) && hit <= len
                    && ahead + hit <= 2.2f)
                    return door;
                ahead += len;
            }
        }
        return null;
    }

    private void StartDoor(Door door)
    {
        _door = door;
        var box = DoorBounds(door);
        _doorCenter = box.center;
        _doorPhase = DoorPhase.Opening;
        _doorTimer = 0f;
        _doorOpenedByMe = false;
        // Counts the villagers using this door, so only the last one closes it.
        s_doorUsers[door] = s_doorUsers.TryGetValue(door, out int users) ? users + 1 : 1;
        StopMoving();
        if (GetDoorState(door) == 0) // closed: open it
        {
            UseDoor(door);
            _doorOpenedByMe = true;
            VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' opens {Utils.GetPrefabName(door.gameObject)}.");
        }
    }

    private void EndDoor(bool close)
    {
        if (_door != null)
        {
            if (s_doorUsers.TryGetValue(_door, out int users))
            {
                if (users <= 1)
                    s_doorUsers.Remove(_door);
                else
                    s_doorUsers[_door] = users - 1;
            }
            // users is the count before this villager left; it closes only if it opened the door
            // itself and was the last user.
            if (close && _doorOpenedByMe && users <= 1 && IsAlive(_door) && GetDoorState(_door) != 0
                && !SomeoneInDoorway())
            {
                // the last one through closes it behind itself
                UseDoor(_door);
                // Remembered so the door can be closed later if someone stood in the doorway now.
                _closingDoor = _door;
                _closingDoorCenter = _doorCenter;
                _closingTime = Time.time;
                VillagersPlugin.LogActivity($"'{_villager.GetHoverName()}' closes {Utils.GetPrefabName(_door.gameObject)} behind itself.");
            }
        }
        _door = null;
        _doorPhase = DoorPhase.None;
        _doorOpenedByMe = false;
        _doorScanTimer = 0f;
    }

    // Walking stopped elsewhere while passing through: let the door go, so
    // it doesn't sit there open.
    private void AbandonDoorIfIdle()
    {
        if (_doorPhase != DoorPhase.None && Time.time - _lastGoToTime > 0.5f)
            EndDoor(true);
        // After 1.5 s one more try to close it; after that the door is no longer tracked.
        if (_closingDoor != null && Time.time - _closingTime >= 1.5f)
        {
            var door = _closingDoor;
            _closingDoor = null;
            // Close it once nobody is using it or standing in it.
            if (IsAlive(door) && GetDoorState(door) != 0
                && (!s_doorUsers.TryGetValue(door, out int users) || users <= 0)
                && !Character.GetAllCharacters().Any(c => c != m_character && !BaseAI.IsEnemy(c, m_character)
                    && Utils.DistanceXZ(c.transform.position, _closingDoorCenter) < NextToPiece))
            {
                UseDoor(door);
            }
        }
    }

    // any character that is not an enemy, standing in the doorway
    private bool SomeoneInDoorway() =>
        Character.GetAllCharacters().Any(c => c != m_character && !BaseAI.IsEnemy(c, m_character)
            && Utils.DistanceXZ(c.transform.position, _doorCenter) < NextToPiece);

    private static Bounds DoorBounds(Door door)
    {
        var colliders = door.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToList();
        // Without solid colliders, a 1 m box at the door's position stands in.
        if (colliders.Count == 0)
            return new Bounds(door.transform.position, Vector3.one);
        var bounds = colliders[0].bounds;
        foreach (var c in colliders.Skip(1))
            bounds.Encapsulate(c.bounds);
        return bounds;
    }

    // vanilla's own interaction: the door opens towards whoever uses it
    private void UseDoor(Door door)
    {
        var pos = transform.position;
        var box = DoorBounds(door);
        var fromInside = pos - box.center;
        fromInside.y = 0f;
        // Tells the door which side this villager stands on, so it opens away from it.
        bool alt = Vector3.Dot(door.transform.forward, fromInside) < 0f;
        door.GetComponent<ZNetView>().InvokeRPC("UseDoor", [alt]);
    }

    private static int GetDoorState(Door door)
    {
        var zdo = VillageWorld.GetZdo(door);
        // With no ZDO the door counts as closed.
        return zdo == null ? 0 : zdo.GetInt(ZDOVars.s_state, 0);
    }

    private bool Reachable(Vector3 from, Vector3 target, float tolerance = 3f)
        => Remaining(from, target, VillagerNavMesh.Agent) < tolerance;

    // a way there on the game's own map, without opening any door
    private bool ReachableWithoutDoors(Vector3 from, Vector3 target)
        => Remaining(from, target, Pathfinding.AgentType.Humanoid) < 3f;

    private bool CanReach(Vector3 target)
    {
        // On the villagers' map or over a drawbridge; otherwise the region
        // gets mapped for the next try.
        if (Reachable(transform.position, target) || ReachableOverDrawbridge(target))
            return true;
        MapRegion(transform.position, target);
        return false;
    }

    // How far from the target the search's way ends, on the given agent's map.
    private float Remaining(Vector3 from, Vector3 target, Pathfinding.AgentType agent)
    {
        if (!Pathfinding.instance.GetPath(from, target, s_probePath, agent, false, false, false) || s_probePath.Count == 0)
            return float.MaxValue;
        return Utils.DistanceXZ(s_probePath[s_probePath.Count - 1], target);
    }

    // Where the game's own way stops, and what is built near that point, for
    // the log.
    private string WayStop(Vector3 from, Vector3 target)
    {
        if (!Pathfinding.instance.GetPath(from, target, s_probePath, Pathfinding.AgentType.Humanoid, false, false, false)
            || s_probePath.Count == 0)
            return "";
        var end = s_probePath[s_probePath.Count - 1];
        var by = Physics.OverlapSphere(end, 4f, VillageWorld.PieceMask)
            .Select(c => c.GetComponentInParent<Piece>())
            .Where(p => p != null).OrderBy(p => Utils.DistanceXZ(p.transform.position, end))
            .Select(p => Localization.instance.Localize(p.m_name)).Distinct().Take(4).ToList();
        return $"near ({end.x:0}, {end.z:0})" + (by.Count > 0 ? ", by " + string.Join(", ", by) : ", by nothing built");
    }

    private static float PathLength(List<Vector3> path)
    {
        float total = 0f;
        for (int i = 1; i < path.Count; i++)
            total += Vector3.Distance(path[i - 1], path[i]);
        return total;
    }

    // Has the game build the villagers' navmesh tiles around both ends, as
    // long as the region isn't too large.
    private void MapRegion(Vector3 from, Vector3 to)
    {
        if (PokeTileMethod == null || Pathfinding.instance == null)
            return;
        // The box around both ends is 40 m wider on each side; 12 m is added to both
        // min and max, which shifts the box rather than widening it.
        int ax = Mathf.FloorToInt((Mathf.Min(from.x, to.x) - 40f + 12f) / TileSize);
        int bx = Mathf.FloorToInt((Mathf.Max(from.x, to.x) + 40f + 12f) / TileSize);
        int az = Mathf.FloorToInt((Mathf.Min(from.z, to.z) - 40f + 12f) / TileSize);
        int bz = Mathf.FloorToInt((Mathf.Max(from.z, to.z) + 40f + 12f) / TileSize);
        // A large region maps nothing at all rather than part of it.
        if ((bx - ax + 1) * (bz - az + 1) > MaxMappedTiles)
            return;
        var args = new object[1];
        for (int x = ax; x <= bx; x++)
            for (int z = az; z <= bz; z++)
            {
                // tile (x, z) for the villagers' agent
                args[0] = new Vector3Int(x, z, (int)VillagerNavMesh.Agent);
                PokeTileMethod.Invoke(Pathfinding.instance, args);
            }
    }

    // For the console: how far the way to the target gets, on both maps.
    internal string DescribePathTo(Vector3 target)
    {
        string Walk(Pathfinding.AgentType agent)
        {
            float remaining = Remaining(transform.position, target, agent);
            if (remaining == float.MaxValue)
                return "no map there yet (try again in a few seconds)";
            // Remaining has just filled s_probePath for this agent, so its last point is the end
            // of this way.
            Vector3 end = s_probePath[s_probePath.Count - 1];
            return remaining < 3f ? $"gets there ({PathLength(s_probePath):0} m)"
                : $"stops {remaining:0.0} m short at {end:F1}";
        }
        m_pathAgentType = VillagerNavMesh.Agent;
        MapRegion(transform.position, target);
        return $"at {transform.position:F1}; through doors: {Walk(VillagerNavMesh.Agent)}; "
            + $"without opening doors: {Walk(Pathfinding.AgentType.Humanoid)}; doors passable: {VillagerNavMesh.DoorsPassable}";
    }

    // For the console: the walking map around a point.
    internal string ShowWalkingMap(Vector3 center, float radius)
    {
        MapRegion(transform.position, center);
        return WalkingMapOverlay.Show(transform.position, center, radius);
    }

    private string DescribeDoor()
        => (_doorPhase == DoorPhase.None ? "" : $", door {_doorPhase} ({_doorTimer:0} s)")
        + (_stuckCount > 0 ? $", stuck tries {_stuckCount}" : "")
        + (_noWayTime > 0f ? $", no way for {_noWayTime:0} s" : "")
        + DescribeWaypoints();

    private static bool IsLowered(Door bridge) => GetDoorState(bridge) != 0;

    // Lowered and settled: ready to walk on.
    private static bool IsReady(Door bridge) => IsLowered(bridge) && Settled(bridge);

    // A bridge seen for the first time counts as settled; after a change of
    // state it needs BridgeSettleTime seconds without another one.
    private static bool Settled(Door bridge)
    {
        int phase = GetDoorState(bridge);
        if (!s_bridgeStates.TryGetValue(bridge, out var seen))
        {
            // A time of -1000 makes it count as settled right away.
            s_bridgeStates[bridge] = (phase, -1000f);
            return true;
        }
        if (seen.Item1 != phase)
        {
            // A change starts the settle time again from now.
            s_bridgeStates[bridge] = (phase, Time.time);
            return false;
        }
        return Time.time - seen.Item2 > BridgeSettleTime;
    }

    // Where the bridge's deck lies, or will lie once lowered; kept once the
    // bridge is lowered and settled.
    private static Footprint FootprintOf(Door bridge)
    {
        // Once stored, a lowered footprint stays for good, even if the bridge is raised later.
        if (s_footprints.TryGetValue(bridge, out var entry))
            return entry;
        if (IsLowered(bridge) && Settled(bridge))
        {
            var lowered = FromLowered(bridge);
            s_footprints[bridge] = lowered;
            return lowered;
        }
        // raised, or within the settle window: worked out from the raised bridge
        return FromRaised(bridge);
    }

    // The direction the bridge spans, on the ground; forward when the bridge
    // points straight up or down.
    private static Vector3 Across(Door bridge)
    {
        var look = bridge.transform.forward;
        look.y = 0f;
        return look.sqrMagnitude > 0.01f ? look.normalized : Vector3.forward;
    }

    private static float Extent(Bounds bounds, Vector3 axis) =>
        Mathf.Abs(bounds.extents.x * axis.x) + Mathf.Abs(bounds.extents.z * axis.z);

    // Raised: the bridge's height is its length once down, and it comes down
    // on the side where the ground is lower.
    private static Footprint FromRaised(Door bridge)
    {
        var box = DoorBounds(bridge);
        var across = Across(bridge);
        var lengthways = Vector3.Cross(Vector3.up, across);
        // For example, a bridge 6 m tall gives a 6 m deck: the half length is 3 m, and the deck
        // centre is 3 m out from the hinge.
        float length = Mathf.Max(1.5f, box.size.y);
        var turn = new Vector3(box.center.x, box.min.y, box.center.z);
        float turnGround = ZoneSystem.instance.GetGroundHeight(turn + across * (length * 0.5f));
        float farGround = ZoneSystem.instance.GetGroundHeight(turn - across * (length * 0.5f));
        // It falls towards the lower ground; a tie picks forward.
        var side = turnGround <= farGround ? across : -across;
        return new Footprint
        {
            Center = turn + side * (length * 0.5f),
            Out = side,
            HalfLength = length * 0.5f,
            HalfWidth = Mathf.Max(0.8f, Extent(box, lengthways)),
            DeckY = turn.y
        };
    }

    // Lowered: the bounds are the deck.
    private static Footprint FromLowered(Door bridge)
    {
        var box = DoorBounds(bridge);
        var across = Across(bridge);
        var lengthways = Vector3.Cross(Vector3.up, across);
        return new Footprint
        {
            Center = new Vector3(box.center.x, box.min.y, box.center.z),
            Out = across,
            HalfLength = Mathf.Max(1f, Extent(box, across)),
            HalfWidth = Mathf.Max(0.8f, Extent(box, lengthways)),
            DeckY = box.min.y
        };
    }

    private bool UpdateDrawbridge(float dt)
    {
        _lastBridgeTime = Time.time;
        switch (_bridgePhase)
        {
            case BridgePhase.None:
                _bridgeScanTimer -= dt;
                if (_bridgeScanTimer > 0f)
                    return false;
                _bridgeScanTimer = 0.2f;
                // Climbing out of a moat comes before looking for a bridge, and it stops walking.
                if (ClimbOutOfMoat(0.2f))
                    return true;
                var bridge = BridgeAhead();
                if (bridge == null)
                    return false;
                BeginBridge(bridge);
                StartWaiting();
                return true;
            case BridgePhase.Walking:
                return WalkToBridge(dt);
            case BridgePhase.Waiting:
                return WaitForBridge(dt);
            default:
                CrossBridge(dt);
                // Crossing returns false, so the walk goes on over the deck.
                return false; // carried along; nothing to stop for
        }
    }
}
