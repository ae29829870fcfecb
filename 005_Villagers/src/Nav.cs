using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace Villagers
{
    /// <summary>
    /// Sets <see cref="Next"/> to the walkable point to head for, following real
    /// navmesh-shortest-path corners, or returns false when there is genuinely no
    /// way.
    /// </summary>
    public class Nav
    {
        /// <summary>The navmesh agent type to path on.</summary>
        public static Pathfinding.AgentType Agent = Pathfinding.AgentType.Humanoid;

        private readonly VillagerBrain _b;
        private readonly List<Vector3> _path = new List<Vector3>();
        private int _wp;
        private GameObject _for;
        private Vector3 _dest;
        private Vector3 _stand;
        private bool _have;
        private float _repathT;
        private int _fails;
        private float _standT;
        private float _longLogT;

        /// <summary>Navmesh-only valid-point search via reflection, sampling with
        /// the agent's own area mask. Falls back to the vanilla FindValidPoint
        /// when the private access fails.</summary>
        private static MethodInfo _getSettings, _poke;
        private static FieldInfo _build, _mask;
        private static bool _warned;
        public static bool FindValid(Pathfinding pf, out Vector3 point, Vector3 center, float range, Pathfinding.AgentType agent)
        {
            point = center;
            if (!pf)
            {
                return false;
            }
            try
            {
                if (_getSettings == null)
                {
                    _getSettings = AccessTools.Method(typeof(Pathfinding), "GetSettings");
                    _poke = AccessTools.Method(typeof(Pathfinding), "PokePoint");
                    var inner = AccessTools.Inner(typeof(Pathfinding), "AgentSettings");
                    _build = AccessTools.Field(inner, "m_build");
                    _mask = AccessTools.Field(inner, "m_areaMask");
                }
                // PokePoint runs before the settings are read, so the navmesh around the center is
                // expected to be ready for the sample below.
                _poke.Invoke(pf, new object[] { center, agent });
                var s = _getSettings.Invoke(pf, new object[] { agent });
                var b = (NavMeshBuildSettings)_build.GetValue(s);
                // The filter uses the agent's own build type and area mask, so the sampled point
                // lies on the navmesh that this agent type paths on.
                var q = new NavMeshQueryFilter() { agentTypeID = b.agentTypeID, areaMask = (int)_mask.GetValue(s) };
                if (NavMesh.SamplePosition(center, out var h, range, q))
                {
                    point = h.position;
                    return true;
                }
                return false;
            }
            catch (System.Exception e)
            {
                // The warning is logged only once per process; every later failure falls back to
                // the vanilla point search without a log line.
                if (!_warned)
                {
                    _warned = true;
                    ZLog.LogWarning("[Villagers] FindValid reflection failed, using vanilla: " + e.Message);
                }
                return pf.FindValidPoint(out point, center, range, agent);
            }
        }

        public Nav(VillagerBrain b) { _b = b; }

        public bool Active { get { return _have; } }
        public Vector3 Next { get; private set; }

        public void Clear()
        {
            _have = false; _path.Clear(); _for = null; _fails = 0;
            _standOk = false;
        }

        /// <summary>Bounds of the enabled, non-trigger colliders of the object
        /// itself and its children.</summary>
        public static Bounds BoundsOf(GameObject g)
        {
            var cs = g.GetComponentsInChildren<Collider>()
                .Where(c => c.enabled && !c.isTrigger).ToList();
            if (cs.Count == 0)
            {
                return new Bounds(g.transform.position, Vector3.one * 0.5f);
            }
            var b = cs[0].bounds;
            foreach (var c in cs.Skip(1))
            {
                b.Encapsulate(c.bounds);
            }
            // Merged colliders with extents over 30 m (for example a building that owns its floor)
            // are replaced by a 1 m box at the pivot, so Reach and the ring size still track the
            // object itself.
            if (b.extents.magnitude > 30f)
            {
                b = new Bounds(g.transform.position, Vector3.one);
            }
            return b;
        }

        /// <summary>Distance to the nearest part of the target; small height
        /// differences are ignored.</summary>
        public static float Reach(Vector3 from, GameObject g)
        {
            if (!g)
            {
                return float.MaxValue;
            }
            var d = BoundsOf(g).ClosestPoint(from) - from;
            // Height differences under 2 m count as zero, so a villager 1.5 m below a shelf is
            // still "at" it; a 3 m gap adds its full height.
            if (Mathf.Abs(d.y) < 2f)
            {
                d.y = 0f;
            }
            return d.magnitude;
        }

        private Vector3? StandPoint(GameObject g, Vector3 from)
        {
            var pf = Pathfinding.instance;
            if (!pf)
            {
                return null;
            }
            var bd = BoundsOf(g);
            // Work from where the villager stands NOW when that is ground to
            // snap from.
            if (FindValid(pf, out var fromNav, from, 3f, Agent) && Flat(fromNav, from) < 3.5f)
            {
                from = fromNav;
            }
            var rej = new Dictionary<string, int>();
            void Reject(string k) { rej[k] = rej.TryGetValue(k, out int v) ? v + 1 : 1; }
            // The ring sits 1 m outside the larger horizontal half-size, clamped to 1.2–9 m: a 0.5
            // m box gives 1.5 m, a 20 m wall gives 9 m.
            float ring = Mathf.Clamp(Mathf.Max(bd.extents.x, bd.extents.z) + 1f, 1.2f, 9f);
            Vector3? best = null;
            float bestD = float.MaxValue;
            // Candidate 0 faces the villager and the other eleven step 30 degrees apart. If the
            // villager is at the center, the flattened vector is near zero and the ring starts at
            // world forward.
            var away = Vector3.ProjectOnPlane(from - bd.center, Vector3.up).normalized;
            for (int k = 0; k < 12; k++)
            {
                var dir = Quaternion.Euler(0f, k * 30f, 0f) * (away.sqrMagnitude > 0.01f ? away : Vector3.forward);
                var want = new Vector3(bd.center.x, g.transform.position.y, bd.center.z) + dir * ring;
                // The first snap is taken at the target's pivot height. The later Reach check at
                // 2.6 m keeps only spots close enough to use the target.
                if (!FindValid(pf, out var p, want, 1.5f, Agent) || Reach(p, g) > 2.6f)
                {
                    // preferred spot has no ground (pier over water, hill edge):
                    // search around where the villager is actually going
                    want.y = from.y;
                    if (!FindValid(pf, out p, want, 1.5f, Agent)) { Reject("snap"); continue; }
                }
                // a snap to (near) the world origin is a failed query, not ground
                if (Junk(p, from, bd.center))
                {
                    Reject("origin"); continue;
                }
                if (Reach(p, g) > 2.6f) { Reject("reach"); continue; }
                if (VillagerBrain.InFlames(p, _b.transform, out _)) { Reject("hazard"); continue; }
                var bed = g.GetComponent<Bed>();
                if (bed && !VillagerBrain.BedLos(bed, p, _b.transform, out _))
                {
                    Reject("bedside"); continue;
                }
                float d = Vector3.Distance(from, p);
                // Only a candidate nearer than the best so far pays for the HavePath query, so at
                // most a few of the twelve cost a path test.
                if (d >= bestD) { Reject("farther"); continue; }
                // check each candidate's OWN route from the villager
                if (!pf.HavePath(from, p, Agent)) { Reject("nopath"); continue; }
                bestD = d; best = p;
                _bestCand = want;
            }
            // The log is limited to one line per 5 s per villager. The rej counts show which check
            // discarded each candidate.
            if (UnityEngine.Time.time > _spLogT)
            {
                _spLogT = UnityEngine.Time.time + 5f;
                ZLog.Log(best.HasValue
                    ? $"[Villagers][stand] {_b.Npc}: {Utils.GetPrefabName(g)} @{g.transform.position:F0} asked {_bestCand:F0} -> snapped {best.Value:F0} (snap {Flat(best.Value,_bestCand):0.0} m, {Flat(best.Value,g.transform.position):0.0} m from target, me {from:F0})"
                    : $"[Villagers][stand] {_b.Npc}: {Utils.GetPrefabName(g)} @{g.transform.position:F0} - no stand point (me {from:F0}) rej[{string.Join(",", rej.Select(kv => kv.Key + "=" + kv.Value))}]");
            }
            return best;
        }
        private Vector3 _bestCand;
        private float _spLogT, _rtLogT;
        private bool _standOk;

        /// <param name="target">object to be near, or null for the point itself</param>
        /// <returns>false when the target cannot be reached this way</returns>
        public bool Update(GameObject target, Vector3 point, Vector3 from)
        {
            var pf = Pathfinding.instance;
            if (!pf)
            {
                _have = false;
                return true;
            }
            // A new target, a target that moved more than 2 m, or a point that moved more than 1.5
            // m forces a fresh stand point and clears the failure count.
            bool changed = target != _for
                || (!target && Vector3.Distance(point, _dest) > 1.5f)
                || (target && Vector3.Distance(target.transform.position, _dest) > 2f);
            // An unchanged goal keeps its corners until the 6 s replan time, and only the current
            // corner is advanced.
            if (!changed && UnityEngine.Time.time <= _repathT && _have)
            {
                return Walk(from);
            }
            if (changed) { _fails = 0; _standT = 0f; _standOk = false; }
            _for = target;
            _dest = target ? target.transform.position : point;
            if (target)
            {
                // StandPoint snaps every candidate ring point to terrain - with
                // many villagers that drops frames. Done once per destination,
                // not every replan: a bad answer still re-plans 10 s later.
                if (changed || UnityEngine.Time.time > _standT)
                {
                    var s = StandPoint(target, from);
                    _standT = UnityEngine.Time.time + 10f;
                // On failure, a new stand search is allowed after 1 s instead of 10 s. The failure
                // still counts toward the 16-try limit in Fail.
                if (s.HasValue) { _stand = s.Value; _standOk = true; } else { _standOk = false; _standT = UnityEngine.Time.time + 1f; _have = false; _path.Clear(); return Fail("no reachable stand point around it"); }
                }
            }
            // This covers calls between searches after a failed search. Without it, a stale _stand
            // from an earlier target would be routed to.
            if (target && !_standOk)
            {
                _have = false; _path.Clear(); return Fail("no reachable stand point around it");
            }
            if (!target) { _stand = point; _standOk = true; }
            _path.Clear();
            if (FindValid(pf, out var fromValid, from, 3f, Agent) && Flat(fromValid, from) < 3.5f)
            {
                from = fromValid;   // see StandPoint
            }
            bool ok = pf.GetPath(from, _stand, _path, Agent, true, true, false)
                   || pf.GetPath(from, _stand, _path, Pathfinding.AgentType.Humanoid, true, true, false);
            _repathT = UnityEngine.Time.time + 6f;
            if (ok && _path.Count > 0)
            {
                // Reject anything that doesn't actually start where we are and
                // end where we asked.
                if (Flat(_path[_path.Count - 1], _stand) > 4f
                                        || Flat(_path[0], from) > 10f)
                {
                    ZLog.Log($"[Villagers] {_b.Npc}: rejected bogus navmesh path (start {_path[0]:F0}, end {_path[_path.Count - 1]:F0}, wanted {_stand:F0})");
                    ok = false;
                }
            }

            // Reject the other bogus-path shape: a corner at the world origin,
            // which is what a failed navmesh query returns.
            if (ok && _path.Any(q => Junk(q, from, _stand)))
            {
                if (UnityEngine.Time.time > _longLogT)
                {
                    _longLogT = UnityEngine.Time.time + 10f;
                    ZLog.Log($"[Villagers] {_b.Npc}: rejected navmesh path with a junk corner near world origin (to {(target ? Utils.GetPrefabName(target) : "spot")})");
                }
                ok = false;
            }
            if (ok && _path.Count > 1)
            {
                float len = 0f;
                for (int i = 1; i < _path.Count; i++)
                {
                    len += Vector3.Distance(_path[i - 1], _path[i]);
                }
                float direct = Vector3.Distance(from, _stand);
                // a real route is not many times the straight line
                if (len > Mathf.Max(direct * 3f, direct + 40f))
                {
                    if (UnityEngine.Time.time > _longLogT)
                    {
                        _longLogT = UnityEngine.Time.time + 10f;
                        ZLog.Log($"[Villagers] {_b.Npc}: rejected roundabout navmesh path to {(target ? Utils.GetPrefabName(target) : "spot")} ({len:0} m of path for {direct:0} m straight)");
                    }
                    ok = false;
                }
            }
            // Zeroing _standT forces a new stand search on the next call, since this stand point
            // is judged useless.
            if (ok && target && Flat(_stand, target.transform.position) > 15f)
            {
                if (UnityEngine.Time.time > _longLogT)
                {
                    _longLogT = UnityEngine.Time.time + 10f;
                    ZLog.Log($"[Villagers] {_b.Npc}: rejected path - stand point {_stand:F0} is {Flat(_stand,target.transform.position):0} m from {Utils.GetPrefabName(target)}");
                }
                // As above, the stand point is searched again at the next call.
                ok = false; _standT = 0f;
            }
            // a destination at the world origin is a failed query too
            if (ok && Junk(_stand, from, from))
            {
                ZLog.Log($"[Villagers][stand] {_b.Npc}: rejected path - destination {_stand:F0} is at the world origin ({(target ? Utils.GetPrefabName(target) : "spot " + point.ToString("F0"))})");
                ok = false; _standT = 0f;
            }
            if (ok && _path.Count > 0 && UnityEngine.Time.time > _rtLogT)
            {
                _rtLogT = UnityEngine.Time.time + 5f;
                ZLog.Log($"[Villagers][stand] {_b.Npc}: route to {(target ? Utils.GetPrefabName(target) + " @" + target.transform.position.ToString("F0") : "spot " + point.ToString("F0"))} stand {_stand:F0} end {_path[_path.Count-1]:F0} ({_path.Count} pts)");
            }
            if (changed && target && target.GetComponentInParent<Bed>())
            {
                ZLog.Log($"[Villagers][bedroute] {_b.Npc}: heading to bed @{target.transform.position:F1} from {from:F1}: stand {_stand:F1} ({Flat(_stand,target.transform.position):0.0} m from bed), path {(ok?"ok":"REJECTED/none")} {_path.Count} pts: "
                    + string.Join(" ", _path.Select(q => q.ToString("F0")).ToArray()));
            }
            // Any rejection above lands here: the corners are dropped and the miss is counted, but
            // Fail keeps returning true until the 16th miss.
            if (!ok || _path.Count == 0) { _have = false; _path.Clear(); return Fail("no navmesh path"); }
            _fails = 0;
            _have = true;
            _wp = 0;
            return Walk(from);
        }

        private bool Walk(Vector3 from)
        {
            // Corners within 1.8 m flat are treated as reached. The last corner is never skipped,
            // so Next ends at the stand point.
            while (_wp < _path.Count - 1 && Flat(from, _path[_wp]) < 1.8f) { _wp++; }
            Next = _path[Mathf.Min(_wp, _path.Count - 1)];
            return true;
        }

        private bool Fail(string why)
        {
            _fails++;
            // keep retrying quietly; give up only after repeated failures
            if (_fails < 16) { return true; }
            ZLog.Log($"[Villagers] {_b.Npc}: {(_for ? Utils.GetPrefabName(_for) : $"point {_dest:F0}")} unreachable ({why}, {_fails} tries)");
            _fails = 0;
            return false;
        }

        /// <summary>The walk was made and got nowhere: stop trusting this route now.</summary>
        public void Blocked()
        {
            // Zeroing both timers makes the next Update re-plan and re-run the stand search even
            // when the goal is unchanged.
            _repathT = 0f;
            _standT = 0f;
        }

        /// <summary>A (near) world-origin point for a spot this far from origin
        /// (and from the villager): the signature of a failed navmesh query
        /// rather than a real destination.</summary>
        public static bool Junk(Vector3 q, Vector3 a, Vector3 b)
        {
            // All three points must agree. A point near origin counts as junk only when both
            // reference points are more than 20 m out, so a village built near origin still paths
            // normally.
            if (new Vector2(q.x, q.z).magnitude < 10f
                && new Vector2(a.x, a.z).magnitude > 20f
                && new Vector2(b.x, b.z).magnitude > 20f)
            {
                return true;
            }
            return false;
        }

        private static float Flat(Vector3 a, Vector3 b) { a.y = 0; b.y = 0; return Vector3.Distance(a, b); }

        /// <summary>Distance along the current corners from where the villager is.</summary>
        public float Remaining(Vector3 from)
        {
            if (!_have || _path.Count == 0) { return 0f; }
            // Counting starts at the current corner, so corners already passed are left out of the
            // length.
            int i = Mathf.Min(_wp, _path.Count - 1);
            float d = Vector3.Distance(from, _path[i]);
            for (int j = i + 1; j < _path.Count; j++)
            {
                d += Vector3.Distance(_path[j - 1], _path[j]);
            }
            return d;
        }

        /// <summary>
        /// When no route is active, a new empty list is returned, so callers never see stale
        /// corners.
        /// </summary>
        public List<Vector3> PathPoints { get { return _have ? _path : new List<Vector3>(); } }
        public int Waypoints { get { return _path.Count; } }
        public int Index { get { return _wp; } }
    }

    /// <summary>
    /// On a dedicated server that owns a pickable, hand the ZDO to the client
    /// that picked it and re-deliver the pick RPC to that client shortly after.
    /// </summary>
    [HarmonyPatch(typeof(Pickable), "RPC_Pick")]
    internal static class PickableFix
    {
        private static bool Prefix(Pickable __instance, long sender, int bonus)
        {
            if (!ZNet.instance || !ZNet.instance.IsDedicated())
            {
                return true;
            }
            var nv = __instance.GetComponent<ZNetView>();
            var zdo = nv ? nv.GetZDO() : null;
            // The vanilla RPC runs when this server does not own the ZDO, or when the pick comes
            // from the server's own UID.
            if (zdo == null || !nv.IsOwner() || sender == ZNet.GetUID())
            {
                return true;
            }
            // Ownership passes to the picker and its ZDO is pushed at once, so the picker's client
            // holds the object when the replayed RPC reaches it.
            zdo.SetOwner(sender);
            ZDOMan.instance.ForceSendZDO(sender, zdo.m_uid);
            __instance.StartCoroutine(Replay(nv, sender, bonus));
            ZLog.Log($"[Villagers] player pick of {Utils.GetPrefabName(__instance.gameObject)} handed to its picker ({sender}) - server owned it");
            // Returning false skips the server's own RPC_Pick, so the pick is handled once, by the
            // new owner.
            return false;
        }

        private static System.Collections.IEnumerator Replay(ZNetView nv, long to, int bonus)
        {
            // The 0.25 s delay gives the forced ZDO send time to reach the picker before the RPC
            // is sent again.
            yield return new UnityEngine.WaitForSeconds(0.25f);
            // The object may have been destroyed or unloaded during the wait.
            if (nv && nv.IsValid())
            {
                nv.InvokeRPC(to, "RPC_Pick", bonus);
            }
        }
    }
}
