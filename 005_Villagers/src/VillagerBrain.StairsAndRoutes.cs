using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Villagers;

public partial class VillagerBrain : MonoBehaviour, Hoverable
{
    // off the village platform: once it is stuck near its stone (or standing on a piece),
    // place it on the ring point around the stone that best suits the destination
    void StepOffPlatform(Vector3 dest)
    {
        var st = VillageStone.Home(transform.position);
        if (!st || _attached) return;
        if (Vector3.Distance(transform.position, st.transform.position) > 7f && !PieceUnder(transform.position))
            return; // not near its platform
        var ring = HomeRing(st);
        if (ring.Count == 0) return;
        // Lower score is better, and distance from the villager counts half as much as distance to
        // the destination. A ring point 4 m from dest and 6 m from the villager scores 4 + 3 = 7,
        // which beats one 2 m from dest but 12 m away (2 + 6 = 8).
        var p = ring.OrderBy(x => Vector3.Distance(x, dest) + Vector3.Distance(x, transform.position) * 0.5f).First();
        ZLog.Log($"[Villagers] {Npc}: gave up at the Village Stone platform {transform.position:F1} - stepping off " +
                 $"to ground {p:F1}");
        PlaceAt(p);
        // Resetting the stuck tracking and dropping the old route and detour makes the next step
        // start fresh from the new position, not from where it was stuck.
        _lastPos = p; _stuckT = Time.time; NavI.Clear(); _detour = null;
    }
    // open-sky floor with no solid piece at shoulder height, away from platforms and from its own body
    bool SafeSpot(Vector3 p)
    {
        if (PieceUnder(p)) return false;                  // hovering over a platform / house roof
        if (Hazard(p, 1f) || InFlames(p, transform, out _)) return false; // spawned onto a burning piece
        if (ZoneSystem.instance && p.y < ZoneSystem.instance.m_waterLevel + 0.3f) return false; // too close to the water level
        float ht = 0.5f, r = 0.35f;
        // The capsule spans 0.5 m to 1.7 m above the spot, so low floor pieces under the feet do
        // not count as blocking.
        var cols = Physics.OverlapCapsule(p + Vector3.up * ht, p + Vector3.up * 1.7f, r, _pieceMask);
        return cols.All(col => col.transform.IsChildOf(transform) // no overlap with its own body
            || !(col.GetComponentInParent<Piece>() || col.GetComponentInParent<Destructible>()
                 || col.GetComponentInParent<TreeBase>() || col.GetComponentInParent<MineRock5>()
                 || col.GetComponentInParent<MineRock>()));
    }
    // sustained stuck on the way to a target inside the village: drop it onto safe ground beside the
    // target, else onto a point further along its own route, else onto open ground by the Village Stone.
    // once per target, at most every 20 s
    bool StuckTeleport(GameObject t, Vector3 dest, string tn)
    {
        if (_attached || St == State.Sleep || St == State.Rest || Job == Job.Guard
            || (t && t.GetComponent<Character>()) || (t && t.GetComponent<Bed>())) return false;
        if (Time.time < _tpT) return false; // cooldown after a teleport
        var st = VillageStone.Home(transform.position);
        var pf = Pathfinding.instance;
        if (!st || !pf) return false;
        if (Vector3.Distance(dest, st.transform.position) > st.Radius * 1.5f) return false; // destination outside the village
        // Without a target, the key comes from the rounded destination, with * binding before ^.
        // For dest x=10, z=3 that is (10*73856) ^ 3 = 738563. Nearby spots that round alike share
        // a key and so share the once-only limit.
        var ti = t ? t.GetInstanceID() : Mathf.RoundToInt(dest.x) * 73856 ^ Mathf.RoundToInt(dest.z);
        if (_tpDone.Contains(ti)) return false;
        Vector3? np = null;
        // a pickable or item is picked up from close by: tighter reach for those
        float maxreach = t && (t.GetComponent<Pickable>() || t.GetComponent<ItemDrop>()) ? 1.6f : 2.1f;
        if (t)
        {
            var b = Nav.BoundsOf(t); var cc = b.center;
            var rad = Mathf.Clamp(Mathf.Max(b.extents.x, b.extents.z), 0.2f, 6f);
            var from = Vector3.ProjectOnPlane(transform.position - cc, Vector3.up).normalized;
            // If the villager stands exactly above the bounds centre, the projection is zero and
            // normalizing gives no direction, so it falls back to a fixed axis.
            if (from.sqrMagnitude < .01f) from = Vector3.forward;
            foreach (float off in new[] { 1.0f, 1.8f, 2.6f })
                for (int k = 0; k < 12 && !np.HasValue; k++) // alternating sides with growing arcs
                {
                    var raw = new Vector3(cc.x, t.transform.position.y, cc.z)
                              + Quaternion.Euler(0, ((k % 2 == 0 ? 1 : -1) * (((k + 1) / 2) * 30)), 0)
                                * from * (rad + off);
                    // Each candidate must snap to the navmesh within 1 m, be close enough to use
                    // the target, and be safe ground.
                    if (!Nav.FindValid(pf, out var p, raw, 1f, Nav.Agent) || Nav.Reach(p, t) > maxreach || !SafeSpot(p)) continue;
                    np = p;
                }
        }
        else if (Nav.FindValid(pf, out var p0, dest, 2.5f, Nav.Agent) && SafeSpot(p0))
            np = p0;
        var kind = "beside it";
        // nothing beside it: a point on the villager's own route that is closer to the target
        if (!np.HasValue)
        {
            var vp = transform.position; var dv = Vector3.Distance(vp, dest);
            var zp = st.transform.position; var zr = st.Radius * 1.5f;
            // The list is copied before sorting so the route itself is not enumerated while it
            // changes. The nearest points to the target are tried first, and the first that passes
            // is taken.
            foreach (var q in new List<Vector3>(NavI.PathPoints).OrderBy(x => Vector3.Distance(x, dest)))
            {
                if (Nav.Junk(q, vp, dest)) continue;
                var dist = Vector3.Distance(q, dest);
                if (dist >= dv - 2f || dist > 15f) continue;        // at least 2 m closer, within 15 m of the target
                if (Vector3.Distance(q, zp) > zr) continue;          // stays inside the total stone ring
                if (Vector3.Distance(q, vp) > dv + 5f) continue;     // stays near the current route
                if (!SafeSpot(q)) continue;
                np = q; kind = $"{dist:0} m short of it along the route"; break;
            }
        }
        if (!np.HasValue)
        {
            // last resort: an open-sky ring point by the stone, nearest the target, with a game path to it
            var goal = dest;
            if (Nav.FindValid(pf, out var gp, dest, 2.5f, Nav.Agent)) goal = gp;
            // The upward ray keeps only ring points with no piece overhead for 30 m. Only the 8
            // closest to the target get a path query, which bounds the cost of HavePath.
            var cands = HomeRing(st).Where(q => Vector3.Distance(q, transform.position) > 3f
                    && !Physics.Raycast(q + Vector3.up * 0.5f, Vector3.up, 30f, _pieceMask) && SafeSpot(q))
                .OrderBy(q => Vector3.Distance(q, dest)).Take(8).Where(q => pf.HavePath(q, goal, Nav.Agent)).Take(1).ToList();
            if (cands.Count == 0) Dbg("stuck going to " + tn + " - no open-sky ring point by the stone with a path to it");
            var best = cands.Count > 0 ? cands[0] : Vector3.zero;
            if (cands.Count > 0)
            {
                // The once-per-target set is simply emptied past 200 entries, so after that every
                // target can trigger a teleport again.
                _tpT = Time.time + 20f; _tpDone.Add(ti); if (_tpDone.Count > 200) _tpDone.Clear();
                var from = transform.position; PlaceAt(best); NavI.Clear(); _detour = null;
                _lastPos = best; _stuckT = Time.time; _bestD = float.MaxValue; _bestT = Time.time;
                ZLog.Log($"[Villagers] {Npc}: stuck going to {tn} - no safe ground near it, not moving: moved to open ground by the Village Stone {from:F0} -> {best:F1}");
                // This returns false even though the villager was moved, so callers cannot treat
                // the return value as "it moved".
                return false;
            }
            ZLog.Log($"[Villagers] {Npc}: stuck going to {tn} - no safe ground near it to teleport to");
            return false;
        }
        // never teleports far from the target, outside the stone ring or to a junk point
        if (Vector3.Distance(np.Value, dest) > 15f || Vector3.Distance(np.Value, st.transform.position) > st.Radius * 1.5f
            || Nav.Junk(np.Value, transform.position, dest))
        {
            ZLog.Log($"[Villagers] {Npc}: stuck going to {tn} - refusing teleport to {np.Value:F1} (not near the target)");
            return false;
        }
        _tpT = Time.time + 20f; _tpDone.Add(ti); if (_tpDone.Count > 200) _tpDone.Clear();
        var fromPos = transform.position; PlaceAt(np.Value); NavI.Clear(); _detour = null;
        _lastPos = np.Value; _stuckT = Time.time; _bestD = float.MaxValue; _bestT = Time.time;
        ZLog.Log($"[Villagers] {Npc}: stuck - teleporting near {tn}: {fromPos:F0} -> {np.Value:F1} ({kind})");
        return true;
    }

    // bed is upstairs: find the stairs piece near the bed, walk to its foot then to its top.
    // phases: 0 idle, -1 no stairs found, 1 walk to foot, 2 climb, 3 at the top
    void StairStep(Bed bed)
    {
        var sp = SleepPoint(bed); var p = transform.position;
        // A rise under 2 m means it is on the bed's floor already, and any stair state is dropped.
        if (sp.y - p.y < 2f) // the bed's floor is up here already - no stairs
        {
            if (_stairPhase != 0) { ZLog.Log($"[Villagers] {Npc}: up on the bed's floor - walking to bed"); _detour = null; }
            _stairPhase = 0; return;
        }
        if (_stairPhase == 0 || _stairFor != bed.gameObject)
        {
            if (!FindStairs(bed, out _stairFoot, out _stairTop))
            {
                if (_stairFor != bed.gameObject) ZLog.Log($"[Villagers] {Npc}: bed is upstairs but no stairs found within 15 m of it");
                // Phase -1 sticks until the bed changes, and the warning is logged only the first
                // time for each bed.
                _stairFor = bed.gameObject; _stairPhase = -1; return; // nothing found - leave it to the game AI
            }
            _stairFor = bed.gameObject; _stairPhase = 1;
            NavI.Clear();
            ZLog.Log($"[Villagers] {Npc}: bed is upstairs - heading to the foot of the stairs {_stairFoot:F1} (top {_stairTop:F1})");
        }
        // After a failed search, stairs are not looked for again every frame.
        if (_stairPhase == -1) return;
        if (_stairPhase == 1)
        {
            if (Flat2(p, _stairFoot) < 1.3f && Mathf.Abs(p.y - _stairFoot.y) < 1.2f) { _stairPhase = 2; ZLog.Log($"[Villagers] {Npc}: at the stairs - climbing"); }
            else { _detour = _stairFoot; _detourUntil = Time.time + 3f; return; }
        }
        if (_stairPhase == 2)
        {
            // Reaching the top counts either by horizontal nearness or by being within 0.6 m of
            // the top's height. The current route is then marked blocked so a new one is planned
            // from upstairs.
            if (Flat2(p, _stairTop) < 1.3f || p.y > _stairTop.y - 0.6f) { _stairPhase = 3; _detour = null; NavI.Blocked(); ZLog.Log($"[Villagers] {Npc}: top of the stairs"); }
            else { _detour = _stairTop; _detourUntil = Time.time + 3f; return; }
        }
        // phase 3: on the bed's floor - the AI walks to the bed from there
    }
    bool FindStairs(Bed bed, out Vector3 foot, out Vector3 top)
    {
        foot = top = Vector3.zero;
        var me = transform.position; var bedAt = bed.transform.position;
        float best = float.MaxValue;
        var found = false;
        // Only pieces whose object name contains "stair" are candidates. Distinct drops pieces hit
        // through several colliders.
        foreach (var st in Physics.OverlapSphere(bedAt, 15f, _pieceMask).Select(c => c.GetComponentInParent<Piece>()).Where(x => x && x.name.ToLower().Contains("stair")).Distinct())
        {
            var b = Nav.BoundsOf(st.gameObject);
            var along = b.extents.x >= b.extents.z ? Vector3.right * b.extents.x : Vector3.forward * b.extents.z;
            // Both probes sit at 85% of the half length along the longer horizontal axis, so they
            // land on the flight and not past its ends.
            var e1 = b.center + along * 0.85f; var e2 = b.center - along * 0.85f; // stair ends sit just inside the bounds
            if (!Physics.Raycast(new Vector3(e1.x, b.max.y + 1f, e1.z), Vector3.down, out var hit1, b.size.y + 3f, _pieceMask | _groundMask)) continue;
            if (!Physics.Raycast(new Vector3(e2.x, b.max.y + 1f, e2.z), Vector3.down, out var hit2, b.size.y + 3f, _pieceMask | _groundMask)) continue;
            var low = hit1.point.y < hit2.point.y ? hit1.point : hit2.point;
            var high = hit1.point.y < hit2.point.y ? hit2.point : hit1.point;
            // The two ends must differ by at least 1 m in height, or the piece is not treated as a
            // ramp.
            if (high.y - low.y < 1f) continue; // no rise across it - not a ramp
            var dir = Vector3.ProjectOnPlane(low - high, Vector3.up); // walking from the high end down reaches low
            var cf = dir.normalized;
            var f = low + cf * 0.8f; // just past the foot
            var t = high - cf * 0.6f; // just past the top
            if (Pathfinding.instance && Nav.FindValid(Pathfinding.instance, out var fp, f, 1.2f, Nav.Agent) && Mathf.Abs(fp.y - f.y) < 1f) f = fp;
            // Each metre of height mismatch with the sleep point costs 4 m of walking. With foot
            // 10 m away, top 2 m below the bed and top 3 m from the bed, the cost is 10 + 8 + 3 =
            // 21.
            var cost = Vector3.Distance(me, f) + Mathf.Abs(high.y - SleepPoint(bed).y) * 4f + Vector3.Distance(high, bedAt); // the flight must end near the bed
            if (cost >= best) continue;
            best = cost; foot = f; top = t; found = true;
        }
        return found;
    }

    // stuck on the way to the bed: walk there first; only when it really is unreachable, warp in and log
    bool BedTimeout(Bed bed, float rb)
    {
        if (_bedTripT <= 0) _bedTripT = Time.time;
        // During the first second of a trip, or when the bed changes, the best-progress mark is
        // reset to the current remaining distance.
        if (_btFor != bed || Time.time - _bedTripT < 1f) { _btFor = bed; _btBest = rb + Mathf.Abs(SleepPoint(bed).y - transform.position.y); _btProgT = Time.time; }
        var dy = Mathf.Abs(SleepPoint(bed).y - transform.position.y);
        var rem = rb + dy;
        // Progress only counts when the remaining distance plus height drops by more than 1 m.
        if (rem < _btBest - 1f) { _btBest = rem; _btProgT = Time.time; }
        var trip = Time.time - _bedTripT;
        // It never warps within 3 m of the bed or before 45 s. Between 45 and 90 s it warps only
        // after 20 s with no progress, and after 90 s it always warps.
        if (rb < 3f || trip < 45f) return false;
        if (trip < 90f && Time.time - _btProgT < 20f) return false;
        ZLog.Log($"[Villagers][beds] {Npc}: LAST RESORT - {trip:0} s trying to walk to bed #{bed.GetComponent<ZNetView>()?.GetZDO()?.m_uid.ID}, warping into it");
        // Restarting the trip clock means another warp needs a fresh 45 s.
        _stairPhase = 0; _bedTripT = Time.time;
        SnapToBed(bed, $"{trip:0} s without reaching it");
        return true;
    }
    // what blocks the way ahead: a plant or building piece, a small tree or a weak destructible -
    // never a character or the current target
    GameObject Obstacle(Vector3 dir)
    {
        foreach (var hit in Physics.SphereCastAll(transform.position + Vector3.up * 0.8f, 0.4f, dir, 2.5f))
        {
            if (hit.collider.GetComponentInParent<Character>()) continue;
            var go = hit.collider.attachedRigidbody ? hit.collider.attachedRigidbody.gameObject : hit.collider.transform.root.gameObject;
            if (Target && go == Target) continue;
            var tree = go.GetComponentInParent<TreeBase>();
            var des = go.GetComponentInParent<Destructible>();
            var plant = go.GetComponentInParent<Plant>();
            var piece = go.GetComponentInParent<Piece>();
            if (plant) return plant.gameObject;
            if (piece) return piece.gameObject;
            var n = go.name.ToLower();
            if (tree && (n.Contains("small") || n.Contains("sapling") || tree.m_health <= 40f)) return tree.gameObject;
            if (des && des.m_health <= 60f) return des.gameObject;
        }
        return null;
    }

    public void MoveTowards(Vector3 p, float arrive = 0.5f)
    {
        var ba = GetComponent<BaseAI>(); if (!ba) return;
        // a point at the world origin is junk from the pathfinder - never walk toward it
        if (Nav.Junk(p, transform.position, transform.position))
        {
            Body.SetMoveDir(Vector3.zero); NavI.Blocked(); _detour = null;
            if (Time.time > _steerLogT) { _steerLogT = Time.time + 30f; ZLog.Log($"[Villagers] {Npc}: refusing to walk toward {p:F0} (world origin junk point)"); }
            return;
        }
        _moveTo.Invoke(ba, new object[] { Time.deltaTime, p, arrive, Run });
        var d = p - transform.position; d.y = 0;
        // Near enough, nothing more is checked. For arrive 0.5 the horizontal limit is max(0.5, 1)
        // + 0.2 = 1.2 m.
        if (d.magnitude <= Mathf.Max(arrive, 1f) + .2f) return;
        bool aiOk = true;
        List<Vector3> lp = null;
        // If reading the AI fields fails, aiOk stays true and the game AI keeps steering. An empty
        // path counts as no path.
        try { aiOk = (bool)_aiPathOk.GetValue(ba); lp = _aiPath.GetValue(ba) as List<Vector3>; if (aiOk && lp != null && lp.Count == 0) aiOk = false; } catch { }
        RouteDiag(p, aiOk, lp);
        if (aiOk && lp != null && GameRouteBad(p, lp, out var why)) { aiOk = false; if (Time.time > _grLogT) { _grLogT = Time.time + 10f; ZLog.Log($"[Villagers][route] {Npc}: ignoring game AI path to {p:F0} ({why}) - steering straight"); } }
        if (aiOk) return;
        // no usable game path: steer straight toward the point
        Body.SetMoveDir(d.normalized);
        Body.SetRun(Run);
        if (Time.time > _steerLogT) { _steerLogT = Time.time + 30f; ZLog.Log($"[Villagers] {Npc}: game pathfinder found no path from {transform.position:F0} - steering straight toward {p:F0}"); }
    }
    static float PathLen(Vector3 from, List<Vector3> l) { float s = 0; var prev = from; foreach (var q in l) { s += Vector3.Distance(prev, q); prev = q; } return s; }
    static string Corners(List<Vector3> l, int n = 8) => l == null ? "null"
        : string.Join(" ", l.Take(n).Select(q => $"({q.x:0},{q.y:0},{q.z:0})")) + (l.Count > n ? $" ..+{l.Count - n}" : "");
    // one line every ~5 s per villager: straight-line dest dist, moveTo, both agent paths (leg.target =
    // how aligned the first route leg is with the goal direction - junk routes score near 0 or negative)
    void RouteDiag(Vector3 p, bool aiOk, List<Vector3> lp)
    {
        // This throttle is per villager, so there is at most one line every 5 s.
        if (Time.time < _rdT) return; _rdT = Time.time + 5f;
        var me = transform.position;
        var dest = Target ? Target.transform.position : Goal ?? p;
        var ln = new List<Vector3>(NavI.PathPoints);
        var idx = NavI.Index;
        string Leg(List<Vector3> l)
        {
            if (l == null || l.Count == 0) return "n/a";
            // If the first corner is under 0.5 m away, the second corner gives the leg direction.
            var seg = Vector3.ProjectOnPlane(l[0] - me, Vector3.up); if (seg.magnitude < .5f && l.Count > 1) seg = Vector3.ProjectOnPlane(l[1] - me, Vector3.up);
            var tgt = Vector3.ProjectOnPlane(dest - me, Vector3.up);
            return $"{Vector3.Dot(seg.normalized, tgt.normalized):0.00}";
        }
        var ba = GetComponent<BaseAI>();
        var aa = ba ? Traverse.Create(ba).Field("m_pathAgentType").GetValue()?.ToString() : "?";
        var snap = "no-valheim-navmesh-within-2m";
        try
        {
            if (Pathfinding.instance && Nav.FindValid(Pathfinding.instance, out var near, me, 2f, Nav.Agent))
                snap = $"snap {Vector3.Distance(near, me):0.0} m (y {near.y:0.0})";
        }
        catch { }
        // The leg index is capped at the last point, so a finished route still scores its final
        // leg and not "n/a".
        ZLog.Log($"[Villagers][route] {Npc}: St={St} tgt={(Target ? Utils.GetPrefabName(Target) : Goal.HasValue ? "spot" : "none")} me={me:F0} dest={dest:F0} straight={Vector3.Distance(me, dest):0.0} moveTo={p:F0} | NAV agent={Nav.Agent} active={NavI.Active} wp={idx}/{ln.Count} len={(ln.Count > 0 ? PathLen(me, ln.Skip(Mathf.Min(idx, ln.Count)).ToList()) : 0):0.0} leg·tgt={Leg(ln.Skip(Mathf.Min(idx, Mathf.Max(ln.Count - 1, 0))).ToList())} corners={Corners(ln.Skip(Mathf.Min(idx, ln.Count)).ToList())} | GAME agent={aa} ok={aiOk} n={(lp?.Count ?? -1)} len={(lp != null ? PathLen(me, lp) : 0):0.0} leg·tgt={Leg(lp)} corners={Corners(lp)} | area={snap}");
    }
    // experiment RouteFix: reject a game path that is junk - a corner at the world origin, total
    // length way out of proportion to the hop, or an end nowhere near the asked point
    bool GameRouteBad(Vector3 p, List<Vector3> lp, out string why)
    {
        why = null;
        // Nothing is rejected unless RouteFix is on.
        if (!RouteFix || lp.Count == 0) return false;
        var me = transform.position;
        if (lp.Any(q => Nav.Junk(q, me, p))) { why = "junk corner near world origin"; return true; }
        float direct = Vector3.Distance(me, p);
        float len = PathLen(me, lp);
        // For a 5 m hop, anything over 5*3 + 10 = 25 m of path is rejected.
        if (len > direct * 3f + 10f) { why = $"{len:0} m of path for a {direct:0} m hop"; return true; }
        if (Vector3.Distance(lp[lp.Count - 1], p) > 6f) { why = $"ends {Vector3.Distance(lp[lp.Count - 1], p):0} m from the point it was asked for"; return true; }
        return false;
    }
    public bool Near(GameObject g, float d) => g && Vector3.Distance(transform.position, g.transform.position) < d;
    public static T FindNearest<T>(Vector3 at, float r) where T : Component
    {
        // Starting from r keeps only hits strictly nearer than r. It returns null when nothing of
        // type T is in range.
        T best = null; float bd = r;
        foreach (var c in Physics.OverlapSphere(at, r))
        {
            var f = c.GetComponentInParent<T>(); if (!f) continue;
            float d = Vector3.Distance(at, f.transform.position); if (d < bd) { bd = d; best = f; }
        }
        return best;
    }
    /// <summary>
    /// A new message logs at once, and a repeated one at most every 6 s.
    /// </summary>
    public void Dbg(string m) { if (Verbose && (m != _lastDbg || Time.time >= _dbgT)) { _dbgT = Time.time + 6f; _lastDbg = m; ZLog.Log($"[Villagers] {Npc}: {m}"); } }
}
