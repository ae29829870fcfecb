using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Villagers;

public partial class VillagerBrain : MonoBehaviour, Hoverable
{
    /// <summary>Watches progress toward the current target or goal and escalates when it
    /// stalls: re-path, open a door or clear/walk around an obstacle, sidestep left and
    /// right, and finally teleport or give the target up for a while.</summary>
    void CheckStuck()
    {
        if (_detour.HasValue)
        {
            if (Vector3.Distance(transform.position, _detour.Value) < 1.2f || Time.time > _detourUntil)
            {
                Dbg("detour waypoint " + (Time.time > _detourUntil ? "timed out" : "reached") + ", resuming");
                _detour = null;
                _lastPos = transform.position;
                _stuckT = Time.time;
            }
            return;
        }
        // Away means outside working reach of the target (2.5 m), or more than 3.5 m from the
        // goal. A stump job already within 2.5 m of its target never counts as away, even when not
        // working.
        bool away = !(Working || St == State.Stump && Target && Reach(Target) < 2.5f) && Target && Reach(Target) > 2.5f
                    || Goal.HasValue && Vector3.Distance(transform.position, Goal.Value) > 3.5f;
        // Tries reset only when the target or goal changes. With neither set the id is 0, so
        // losing both also restarts the count.
        int id = Target ? Target.GetInstanceID() : Goal.HasValue ? Goal.Value.GetHashCode() : 0;
        if (id != _stuckId) { _stuckId = id; _stuckTries = 0; }
        // Best distance and its time use their own id so they reset together on a new target,
        // apart from the try counter.
        if (id != _bestForId) { _bestForId = id; _bestD = float.MaxValue; _bestT = Time.time; }
        float dist = Target ? Reach(Target) : Goal.HasValue ? Vector3.Distance(transform.position, Goal.Value) : 0f;
        // While a navmesh route is active, the remaining path length replaces the straight
        // distance, so winding routes are not judged by their beeline.
        if (NavI.Active) dist = NavI.Remaining(transform.position);
        // A new route may be longer than the best distance so far: start measuring from it.
        int sig = NavI.Active ? NavI.Waypoints * 31 + 1 : 0;
        if (sig != _navSig)
        {
            _navSig = sig;
            if (dist > _bestD) { _bestD = dist; _bestT = Time.time; }
        }
        // Progress must beat the best distance by over 1 m to count. Jitter in place does not
        // reset the 20 s patience clock.
        if (dist < _bestD - 1f) { _bestD = dist; _bestT = Time.time; }

        bool toBed = St == State.Sleep && Target && Target.GetComponent<Bed>();
        float patience = 20f;
        // Slow stall check: 20 s without a 1 m gain is handled even if the villager keeps moving,
        // for example while circling.
        bool noProgress = away && Time.time - _bestT > patience;
        if (noProgress)
        {
            _bestT = Time.time;
            // The second stall on one target jumps the tries to 4, so the step below makes 5 and
            // lands in the teleport-or-give-up branch. A bed is never given up this way.
            bool giveUp = _stuckTries >= 1 && !toBed;
            Dbg($"no progress toward target for {patience:0} s (closest {_bestD:0.0} m) - {(giveUp ? "giving up on it" : "treating as stuck")}");
            if (giveUp) _stuckTries = 4;
            else if (!toBed) TrapCheck("no route progress");
        }
        else
        {
            // Fast stall check: any 0.5 m of movement, or not being away, resets the 4 s clock.
            if (!away || Vector3.Distance(transform.position, _lastPos) > 0.5f) { _lastPos = transform.position; _stuckT = Time.time; return; }
            if (Time.time - _stuckT < 4f) return;
        }
        // Back-dating by 5 s lets a slow stall pass the 4 s gate below at once.
        if (noProgress) _stuckT = Time.time - 5f;
        if (Time.time - _stuckT < 4f) return;
        _stuckT = Time.time;
        _stuckTries++;

        var to = Target ? Target.transform.position : Goal.Value;
        var what = Target ? Utils.GetPrefabName(Target) : $"point {to:F0}";
        var fwd = Vector3.ProjectOnPlane(to - transform.position, Vector3.up).normalized;
        var side = Vector3.Cross(Vector3.up, fwd);

        if (St == State.Sleep && Target && Target.GetComponent<Bed>() is Bed bed)
        {
            // On the second try within 3 m of the bed, lying down beats walking further.
            if (Reach(Target) < 3f && _stuckTries >= 2)
            {
                ZLog.Log($"[Villagers] {Npc}: bed approach stuck {Reach(Target):0.0} m out - close enough, lying down");
                _stuckTries = 0; _bedDirect = null; NavI.Clear(); _detour = null;
                AttachBed(bed);
                return;
            }
            // First try near the bed: walk to its open side before falling back to the generic
            // steps.
            if (_stuckTries == 1 && Reach(Target) < 12f)
            {
                var approach = OpenSidePoint(bed, out var why);
                if (approach.HasValue)
                {
                    NavI.Clear(); _detour = approach; _detourUntil = Time.time + 8f;
                    ZLog.Log($"[Villagers] {Npc}: stuck going to bed (try 1) - heading to its open-side approach point {approach.Value:F1}");
                    return;
                }
                ZLog.Log("[Villagers] " + Npc + ": bed has no open-side approach point (" + why + "), re-pathing");
            }
        }
        // Still stuck near the bed: place the villager on its open side once and walk in from there.
        if (St == State.Sleep && !_bedNudged && _stuckTries >= 2 && Target && Target.GetComponent<Bed>() is Bed stuckBed && Reach(Target) < 10f)
        {
            // Set before the attempt, so the nudge is tried only once even when no spot is found.
            _bedNudged = true;
            var spot = OpenSidePoint(stuckBed, out var why) ?? ClearGroundPoint(stuckBed.transform.position, out why, stuckBed);
            if (spot.HasValue && SaneTp(spot.Value, stuckBed.transform.position))
            {
                var rb = GetComponent<Rigidbody>();
                var at = spot.Value + Vector3.up * 0.1f;
                // The rigidbody and the transform are both moved and the velocity is zeroed, so
                // the body does not carry on from where it was.
                if (rb) { rb.position = at; rb.velocity = Vector3.zero; }
                transform.position = at;
                NavI.Clear(); _detour = null;
                // From here the villager walks straight to the sleep point, skipping navmesh
                // routing.
                _bedDirect = SleepPoint(stuckBed);
                _stuckTries = 0; _lastPos = at; _stuckT = Time.time;
                ZLog.Log($"[Villagers] {Npc}: bed approach stuck {Reach(Target):0.0} m out - placed on its open side {spot.Value:F1}, walking in");
                return;
            }
            ZLog.Log("[Villagers] " + Npc + ": bed approach stuck and no open-side point (" + why + ")");
        }

        switch (_stuckTries)
        {
            case 1:
                OffMeshNudge();
                JumpLip(fwd);
                // Marks the current route as blocked, so the next move re-paths on the navmesh.
                NavI.Blocked();
                ZLog.Log("[Villagers] " + Npc + ": stuck going to " + what + " (try 1) - re-pathing on navmesh" + (NavI.Active ? $" ({NavI.Waypoints} waypoints)" : ", no path yet"));
                return;
            case 2:
            {
                // Only the first closed door within 2.5 m is opened, whichever way it faces.
                var door = Physics.OverlapSphere(transform.position, 2.5f).Select(x => x.GetComponentInParent<Door>())
                    .FirstOrDefault(d => d && IsClosed(d));
                if (door)
                {
                    try
                    {
                        door.Interact(Body, false, false);
                        ZLog.Log("[Villagers] " + Npc + ": stuck going to " + what + " (try 2) - opened door " + Utils.GetPrefabName(door.gameObject));
                        NavI.Blocked();
                        return;
                    }
                    catch (Exception e) { ZLog.Log("[Villagers] " + Npc + ": door open failed: " + e.Message); }
                }
                var ob = Obstacle(fwd);
                // Only wild objects are chopped. Planted crops and built pieces are handled
                // differently.
                if (ob && !ob.GetComponent<Plant>() && !ob.GetComponent<Piece>())
                {
                    ZLog.Log("[Villagers] " + Npc + ": stuck going to " + what + " (try 2) - clearing wild obstacle " + Utils.GetPrefabName(ob));
                    EquipFor(Job.Woodcutter, VillageStone.Nearest(transform.position), 0);
                    // At most three swings, and it stops as soon as the obstacle is destroyed.
                    for (int i = 0; i < 3 && ob; i++) Swing(ob);
                    return;
                }
                if (ob && ob.GetComponent<Piece>())
                {
                    // Built pieces are never chopped: walk round the side nearer to the destination.
                    var bb = Nav.BoundsOf(ob);
                    var mid = bb.center; mid.y = transform.position.y;
                    // Radius is the larger horizontal half-extent plus 1.6 m. For example, a 4 x 2
                    // m piece gives 2 + 1.6 = 3.6 m from its centre.
                    float r = Mathf.Max(bb.extents.x, bb.extents.z) + 1.6f;
                    var outDir = Vector3.ProjectOnPlane(transform.position - mid, Vector3.up).normalized;
                    var perp = Vector3.Cross(Vector3.up, outDir);
                    var left = mid + perp * r;
                    var right = mid - perp * r;
                    var via = Vector3.Distance(left, to) < Vector3.Distance(right, to) ? left : right;
                    if (Pathfinding.instance && Nav.FindValid(Pathfinding.instance, out var v, via, 1.5f, Nav.Agent)) via = v;
                    // The tries stay at 2, so if the detour fails the next stall goes on to
                    // sidestepping (3).
                    _detour = via; _detourUntil = Time.time + 6f; _stuckTries = 2;
                    ZLog.Log($"[Villagers] {Npc}: stuck going to {what} (try 2) - walking around {Utils.GetPrefabName(ob)} via {via:F0}");
                    return;
                }
                ZLog.Log("[Villagers] " + Npc + ": stuck going to " + what + " (try 2) - " + (ob ? Utils.GetPrefabName(ob) + " is planted/built, not chopping" : "no choppable obstacle") + ", will detour");
                return;
            }
            case 3:
            case 4:
            {
                JumpLip(fwd);
                // Try 3 steps to one side and try 4 to the other. Each goes 3 m sideways and 1.5 m
                // forward, with 5 s to get there.
                var step = _stuckTries == 3 ? side : -side;
                _detour = transform.position + step * 3f + fwd * 1.5f;
                _detourUntil = Time.time + 5f;
                ZLog.Log($"[Villagers] {Npc}: stuck going to {what} (try {_stuckTries}) - sidestepping {(_stuckTries == 3 ? "left" : "right")} via {_detour.Value:F0}");
                return;
            }
            default:
                if (StuckTeleport(Target, to, what)) { _stuckTries = 0; _stuckId = 0; return; }
                if (Target)
                {
                    // A bed is skipped for 45 s, so sleep can try again soon. Any other target is
                    // skipped for 300 s.
                    _blacklist.Add(Target.GetInstanceID(), Target.GetComponent<Bed>() ? 45f : 300f);
                    BedFail(Target, "stuck ladder gave up");
                }
                StepOffPlatform(to);
                ZLog.Log("[Villagers] " + Npc + ": stuck going to " + what + " - giving up, ignoring it for 5 min and picking another target");
                // Sleeping or resting villagers get their home bed again instead of going idle.
                if (St == State.Sleep || St == State.Rest) Target = Bed(VillageStone.Home(transform.position));
                else { Target = null; Goal = null; St = State.Idle; _decideT = 0f; }
                _stuckTries = 0;
                _stuckId = 0;
                break;
        }
    }

    /// <summary>Standing just off the navmesh: step onto the nearest walkable spot if it is
    /// close, level enough and safe.</summary>
    void OffMeshNudge()
    {
        var pf = Pathfinding.instance;
        if (!pf || _attached) return;
        var me = transform.position;
        if (Nav.FindValid(pf, out _, me, 0.6f, Nav.Agent)) return; // already on it
        // The nudge is refused if the nearest walkable spot is over 4 m away, more than 1.5 m
        // higher or lower, or in a hazard.
        if (!Nav.FindValid(pf, out var on, me, 4f, Nav.Agent) || Mathf.Abs(on.y - me.y) > 1.5f || Hazard(on, 1f)) return;
        PlaceAt(on);
        _lastPos = on;
        _stuckT = Time.time;
        ZLog.Log($"[Villagers] {Npc}: off the navmesh at {me:F1} - stepped onto it at {on:F1}");
    }

    /// <summary>Is there a ground path of sane length from our feet to a spot beside this
    /// object? Without a pathfinder nothing can be judged, so it counts as reachable.</summary>
    bool QuickReach(GameObject g)
    {
        var pf = Pathfinding.instance;
        // With no pathfinder or no object, the answer is true, so the caller still tries.
        if (!pf || !g) return true;
        var from = transform.position;
        if (Nav.FindValid(pf, out var valid, from, 3f, Nav.Agent)) from = valid;
        var b = Nav.BoundsOf(g);
        var c = b.center; c.y = g.transform.position.y;
        var dir = Vector3.ProjectOnPlane(from - c, Vector3.up).normalized;
        // The check aims at a spot 1 m outside the object's footprint on our side. The half-extent
        // is clamped to 0.3–8 m, so huge bounds still give a nearby spot.
        var sc = c + dir * (Mathf.Clamp(Mathf.Max(b.extents.x, b.extents.z), 0.3f, 8f) + 1f);
        if (!Nav.FindValid(pf, out var to, sc, 2.5f, Nav.Agent)) return false; // piece fully encloses it
        if (!pf.HavePath(from, to, Nav.Agent)) return false;
        _qrPath.Clear();
        // If the path cannot be read, or is too short to measure, it counts as reachable.
        if (!pf.GetPath(from, to, _qrPath, Nav.Agent, true, true, false) || _qrPath.Count < 2) return true;
        // A path that does not end at the asked spot only got as far as it could.
        if (Vector3.Distance(_qrPath[_qrPath.Count - 1], to) > 4f) return false;
        // A legitimate route around a base is at most a few times the straight line.
        float path = 0f;
        for (int i = 1; i < _qrPath.Count; i++) path += Vector3.Distance(_qrPath[i - 1], _qrPath[i]);
        float straight = Vector3.Distance(from, to);
        // Allowed length is 3× the straight line, or the straight line plus 90 m if that is more.
        // For a 10 m gap the limit is max(30, 100) = 100 m.
        return path <= Mathf.Max(straight * 3f, straight + 90f);
    }

    static bool IsClosed(Door d)
    {
        var z = d ? d.GetComponent<ZNetView>()?.GetZDO() : null;
        // A door state of 0 is read as closed. With no ZDO the door never counts as closed.
        return z != null && z.GetInt(ZDOVars.s_state, 0) == 0;
    }

    /// <summary>If targets nearby are unreachable, a closed door may be what shuts the
    /// villager in: head for the closest closed door within 30 m so it gets opened.</summary>
    bool TrapCheck(string why)
    {
        // Rate-limited to once per 8 s. In between, it reports whether a door escape is still
        // pending.
        if (_attached || St == State.Sleep || St == State.Rest || Time.time < _trapT) return _exitDoor;
        _trapT = Time.time + 8f;
        var me = transform.position;
        var c = Physics.OverlapSphere(me, 30f).Select(x => x.GetComponentInParent<Door>())
            .Where(d => d && IsClosed(d)).Distinct().OrderBy(d => Vector3.Distance(d.transform.position, me)).FirstOrDefault();
        if (!c) { Dbg("trapped? (" + why + ") - no closed door within 30 m"); return false; }
        var p = c.transform.position;
        // The side of the door nearer to us is inside; the far side is where to go once it is open.
        var across = Vector3.ProjectOnPlane(c.transform.forward, Vector3.up).normalized;
        // A door facing straight up or down has no horizontal direction, so a fixed axis is used
        // instead.
        if (across.sqrMagnitude < 0.01f) across = Vector3.forward;
        var s1 = p + across * 1.6f;
        var s2 = p - across * 1.6f;
        var near = Vector3.Distance(s1, me) < Vector3.Distance(s2, me);
        var inside = near ? s1 : s2;
        var beyond = near ? s2 : s1;
        // The inside point is set to our height before snapping to the navmesh, so a door base at
        // another level does not skew it.
        inside.y = me.y;
        var pf = Pathfinding.instance;
        if (pf && Nav.FindValid(pf, out var v, inside, 1.5f, Nav.Agent)) inside = v;
        // The escape is given up after 25 s, and the walk to the door after 15 s.
        _exitDoor = c; _exitBeyond = beyond; _exitUntil = Time.time + 25f;
        NavI.Clear(); _detour = inside; _detourUntil = Time.time + 15f;
        ZLog.Log($"[Villagers] {Npc}: looks shut in ({why}) - heading to closed {Utils.GetPrefabName(c.gameObject)} at {p:F0} to open it");
        return true;
    }

    /// <summary>Walked through a door we opened: close it again.</summary>
    void CloseBehind()
    {
        if (!_closeDoor) return;
        // A door whose network view is gone is dropped, so the code never touches a removed
        // object.
        if (Time.time > _closeUntil || (_closeDoor.GetComponent<ZNetView>()?.IsValid() == false)) { _closeDoor = null; return; }
        var p = _closeDoor.transform.position;
        var me = transform.position;
        {
            if (IsClosed(_closeDoor)) { _closeDoor = null; return; } // closed itself, or someone did
            if (Flat2(me, p) < 2.5f) return;                         // still standing in it - leave it be
            var across = Vector3.ProjectOnPlane(_closeDoor.transform.forward, Vector3.up);
            // The product is ≥ 0 when we and the start point are on the same side of the door
            // plane, so we have not crossed yet. Going more than 6 m away on that side drops the
            // door.
            if (Vector3.Dot(me - p, across) * Vector3.Dot(_closeFrom - p, across) >= 0f)
            { if (Flat2(me, p) > 6f) _closeDoor = null; return; } // still on the side it came from
            // A door with any other character within 2 m stays open, so nobody is shut in or hit.
            if (Physics.OverlapSphere(p, 2f).Any(c => { var ch = c.GetComponentInParent<Character>(); return ch && ch != Body; })) return;
            try { _closeDoor.Interact(Body, false, false); ZLog.Log($"[Villagers] {Npc}: closed {Utils.GetPrefabName(_closeDoor.gameObject)} behind me"); } catch { }
            _closeDoor = null;
        }
    }

    static float Flat2(Vector3 a, Vector3 b) { a.y = 0f; b.y = 0f; return Vector3.Distance(a, b); }

    void DoorTick()
    {
        if (_attached) return;
        // Standing in an open door: remember it so it gets closed once we are through.
        if (!_closeDoor)
        {
            var seen = Physics.OverlapSphere(transform.position, 1.3f)
                .Select(x => x.GetComponentInParent<Door>())
                .FirstOrDefault(x => x && !IsClosed(x) && !x.m_keyItem); // locked doors are left alone
            // The side we came from is guessed as 1.5 m behind our facing.
            if (seen) { _closeDoor = seen; _closeFrom = transform.position - Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized * 1.5f; _closeUntil = Time.time + 20f; }
        }
        if (_exitDoor && Time.time > _exitUntil) { ZLog.Log($"[Villagers] {Npc}: door escape timed out"); _exitDoor = null; }
        if (!Target && !Goal.HasValue && !_detour.HasValue && !_exitDoor) return;
        // Open a closed door in front of us on the way to the waypoint or the goal.
        var dest = _detour ?? (NavI.Active ? NavI.Next : Target ? Target.transform.position : Goal ?? transform.position);
        var to = Vector3.ProjectOnPlane(dest - transform.position, Vector3.up);
        var fwd = to.normalized;
        var door = Physics.OverlapSphere(transform.position, 2.2f).Select(x => x.GetComponentInParent<Door>())
            .FirstOrDefault(x => x && IsClosed(x) && (x == _exitDoor || Vector3.Dot(fwd, Vector3.ProjectOnPlane(x.transform.position - transform.position, Vector3.up).normalized) > 0.3f));
        if (door) { try { door.Interact(Body, false, false); ZLog.Log($"[Villagers] {Npc}: opened {Utils.GetPrefabName(door.gameObject)} at {door.transform.position:F0}"); } catch (Exception e) { Dbg("door open failed: " + e.Message); } _closeDoor = door; _closeFrom = transform.position; _closeUntil = Time.time + 20f; }
        // Once the escape door opens, the villager heads 1.6 m past it and decides anew.
        if (door && door == _exitDoor) { _detour = _exitBeyond; _detourUntil = Time.time + 6f; _exitDoor = null; _decideT = 0; NavI.Blocked(); }
    }

    /// <summary>Nearest candidates get a ground-path check instead of being taken blind.
    /// Unreachable ones are blacklisted briefly; if none of the nearest six is walkable,
    /// trap-escape is told so it can walk for a closed door.</summary>
    GameObject PickReachable(List<GameObject> cands, List<float> scores, string what)
    {
        // Lowest score is tried first. Scores must line up index for index with the candidates.
        var order = Enumerable.Range(0, cands.Count).OrderBy(i => scores[i]).ToList();
        int tried = 0;
        foreach (var i in order)
        {
            var c = cands[i];
            if (!c) continue;
            // After six failed checks, the seventh valid candidate is returned unchecked, unless a
            // door escape started.
            if (tried >= 6)
            {
                if (TrapCheck($"{tried} nearest {what} targets unreachable")) return null;
                return c; // nothing walkable yet; still worth a real attempt
            }
            tried++;
            if (QuickReach(c)) return c;
            // An unreachable candidate is skipped for 120 s, so the next picks do not check it
            // again.
            _blacklist.Add(c.GetInstanceID(), 120f);
            Dbg($"{what}: {Utils.GetPrefabName(c)} at {Vector3.Distance(transform.position, c.transform.position):0} m has no sane path - trying the next nearest");
        }
        return null;
    }

    /// <summary>Candidate spots on three rings of 12 around the home stone: on the navmesh,
    /// within 4 m of the stone's height, not on a piece, not in a hazard and with no piece
    /// in the way at body height. Cached 120 s per stone.</summary>
    List<Vector3> HomeRing(VillageStone st)
    {
        var at = st.transform.position;
        // The cache is reused only for the same stone (within 0.5 m) until it expires, and only if
        // it is not empty. An empty result is rebuilt on every call.
        if (_ring.Count > 0 && Vector3.Distance(_ringFor, at) < 0.5f && Time.time < _ringT) return _ring;
        _ring.Clear(); _ringFor = at; _ringT = Time.time + 120f;
        var pf = Pathfinding.instance;
        foreach (float ringR in new[] { 6f, 8f, 11f })
        {
            for (int i = 0; i < 12; i++)
            {
                // 30° steps give 12 points on each ring of 6, 8 and 11 m, up to 36 spots.
                var p = at + Quaternion.Euler(0, i * 30f, 0) * Vector3.forward * ringR;
                if (!pf || !Nav.FindValid(pf, out var v, p, 1.5f, Nav.Agent)) continue;
                if (Mathf.Abs(v.y - at.y) > 4f) continue;
                if (PieceUnder(v)) continue;
                if (Hazard(v, 1f)) continue;
                if (Physics.OverlapCapsule(v + Vector3.up * 0.5f, v + Vector3.up * 1.6f, 0.35f, _pieceMask).Any(col => col.GetComponentInParent<Piece>())) continue;
                _ring.Add(v);
            }
        }
        return _ring;
    }

    /// <summary>Near = this villager's nearest free spot (spread the crowd); random = any
    /// free spot (stop them stacking in one corner).</summary>
    Vector3 HomePoint(VillageStone st, Vector3 near, bool random = false)
    {
        var ring = HomeRing(st);
        // With no free spot, a point 4 m in front of the stone is used.
        if (ring.Count == 0) return st.transform.position + st.transform.forward * 4f;
        return random ? ring[UnityEngine.Random.Range(0, ring.Count)]
                      : ring.OrderBy(p => Vector3.Distance(p, near)).First();
    }

    /// <summary>Jump a waist-high lip toward dir when a piece blocks it, instead of walking
    /// into it over and over.</summary>
    void JumpLip(Vector3 dir)
    {
        if (Time.time < _jumpT || dir.sqrMagnitude < 0.01f) return;
        var p = transform.position;
        bool lip = Physics.Raycast(p + Vector3.up * 0.25f, dir, out var lo, 1.2f, _pieceMask)
                   && lo.collider.GetComponentInParent<Piece>();
        // A hit at 1.3 m means the obstacle is too tall to jump, so no jump.
        if (!lip || Physics.Raycast(p + Vector3.up * 1.3f, dir, 1.4f, _pieceMask)) return; // head room or too high
        // Jumps are at least 2 s apart.
        _jumpT = Time.time + 2f;
        Face(p + dir);
        Body.SetMoveDir(dir);
        try { Body.Jump(false); } catch { }
        ZLog.Log($"[Villagers] {Npc}: low edge of {Utils.GetPrefabName(lo.collider.transform.root.gameObject)} ahead - jumping it");
    }
}
