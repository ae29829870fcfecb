using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Villagers
{
    // World-wide villager census. It is slow on purpose (one full ZDO scan) and runs on the lowest-UID stone,
    // only on the server that owns that stone.
    public static class Census
    {
        public static float Interval = 180f;
        private static float _next = -1f;
        private static readonly List<ZDO> _buf = new List<ZDO>();

        // Every villager ZDO in the world, loaded or not.
        public static List<ZDO> AllVillagerZdos()
        {
            _buf.Clear();
            int idx = 0;
            // The shared buffer is cleared first, so a call with no ZDOMan leaves it empty.
            if (ZDOMan.instance == null) return new List<ZDO>();
            // Each call fills only part of the scan and advances idx; loop until it reports done.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("vv_villager", _buf, ref idx)) { }
            return _buf.Where(z => z != null && z.IsValid()).ToList();
        }

        // The stone that runs the census, so two overlapping stones never both claim a dead body.
        public static VillageStone Keeper()
        {
            // Every peer picks the stone whose ZDO has the lowest uid ID, so the same stone is
            // chosen everywhere.
            return VillageStone.All.Where(s => s && s.Nv != null && s.Nv.IsValid())
                .OrderBy(s => s.Nv.GetZDO().m_uid.ID).FirstOrDefault();
        }

        // Known persons, persisted on the keeper stone so they survive restarts.
        public static Dictionary<string, Death.Grave> Known(VillageStone s)
        {
            var d = new Dictionary<string, Death.Grave>();
            string raw = s?.Nv?.GetZDO()?.GetString("vv_known", "") ?? "";
            foreach (string part in raw.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
                try { var g = Death.Grave.De(part); if (!string.IsNullOrEmpty(g.name)) d[g.name] = g; } catch { }
            return d;
        }
        private static void SaveKnown(VillageStone s, Dictionary<string, Death.Grave> d)
        {
            if (s && s.Nv && s.Nv.IsValid())
                s.Nv.GetZDO().Set("vv_known", string.Join(";", d.Values.Select(g => g.Ser()).ToArray()));
        }
        public static void Forget(string nm)
        {
            var s = Keeper(); if (!s) return;
            var d = Known(s);
            if (d.Remove(nm)) SaveKnown(s, d);
        }
        public static void Remember(Death.Grave g)
        {
            // Does nothing when no stone exists or the grave has no name.
            var s = Keeper(); if (!s || string.IsNullOrEmpty(g.name)) return;
            var d = Known(s);
            g.due = 0; d[g.name] = g;               // never persist a pending-respawn timer
            SaveKnown(s, d);
        }
        public static void ForgetAll()
        {
            foreach (var s in VillageStone.All.Where(x => x && x.Nv && x.Nv.IsValid()))
                s.Nv.GetZDO().Set("vv_known", "");
        }

        public static void Tick()
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            var s = Keeper();
            // Runs only on the server, and only while it owns the keeper stone, so one census runs
            // at a time.
            if (s == null || !s.Nv.IsOwner()) return;
            // The first call only arms the timer; the first scan runs 60 seconds later, then every
            // Interval seconds.
            if (_next < 0) { _next = Time.time + 60f; return; }     // first run one minute in
            if (Time.time < _next) return;
            _next = Time.time + Interval;
            Reconcile(s, false);
        }

        // Compare every villager ZDO with what is known: learn every body, warn on duplicate names, and
        // re-queue anyone who has neither a body nor a pending respawn.
        public static string Reconcile(VillageStone s, bool verbose)
        {
            var all = AllVillagerZdos();
            var known = Known(s);
            var issues = new List<string>();
            bool changed = false;
            // Count ZDO copies per name so that two bodies under one name get a warning.
            var counts = new Dictionary<string, int>();
            foreach (var z in all)
            {
                string nm = z.GetString("vv_name", "");
                if (string.IsNullOrEmpty(nm)) continue;
                counts[nm] = counts.TryGetValue(nm, out int c) ? c + 1 : 1;
                var g = Death.Grave.FromZdo(z, 0);
                Death.Grave old;
                // Comparing the serialised form updates an entry whose body changed, and marks it
                // for saving.
                if (!known.TryGetValue(nm, out old) || old.Ser() != g.Ser())
                {
                    // Only a new name is reported; a changed one is updated quietly.
                    if (!known.ContainsKey(nm)) issues.Add("learned " + nm);
                    known[nm] = g; changed = true;
                }
            }
            // A name with two or more ZDOs is only warned about, never removed.
            foreach (var kv in counts.Where(k => k.Value > 1))
                issues.Add($"WARNING: {kv.Value} bodies named {kv.Key}");
            // Any known person with no body and no pending respawn anywhere in the world: resurrect at the stone.
            var pending = new HashSet<string>(
                VillageStone.All.Where(x => x).SelectMany(x => x.Graves()).Select(g => g.name));
            foreach (var g in known.Values.ToList())
            {
                if (counts.ContainsKey(g.name) || pending.Contains(g.name)) continue;
                // gg is a separate copy, so the known record keeps its stored due value.
                var gg = g; gg.due = 0; gg.starter = 1;             // immediate respawn, kitted like the rest
                // A re-queued person is not added to the known set here, so the census alone does
                // not save it.
                s.AddGrave(gg);
                issues.Add($"{g.name} has NO body anywhere in the world and no pending respawn - re-queued for an immediate respawn at the Village Stone @{s.transform.position:F0}");
            }
            if (changed) SaveKnown(s, known);
            string msg = $"census: {all.Count} villager ZDO(s) world-wide, {known.Count} known, {pending.Count} pending"
                + (issues.Count > 0 ? "; " + string.Join("; ", issues.ToArray()) : "");
            // A quiet run with nothing to report writes no log unless verbose is set.
            if (verbose || issues.Count > 0) ZLog.Log("[Villagers][census] " + msg);
            return msg;
        }

        // Re-queue a named person who has NO body anywhere in the world for an immediate, deliberate respawn
        // at the keeper stone - the operator route for an identity that has genuinely been lost.
        public static string Requeue(string nm, bool fem)
        {
            var s = Keeper();
            if (!s) return "no Village Stone";
            if (string.IsNullOrEmpty(nm)) return "usage: <Name> [f|m]";
            // Refuses if any body anywhere already carries the name, loaded or not.
            if (AllVillagerZdos().Any(z => z.GetString("vv_name", "") == nm))
                return nm + " already has a body";
            if (VillageStone.All.Where(x => x).Any(x => x.Graves().Any(g => g.name == nm)))
                return nm + " already pending";
            var known = Known(s);
            // A remembered person keeps their stored look; otherwise the look is built from the
            // gender flag alone.
            Death.Grave g = known.TryGetValue(nm, out var k) ? k : new Death.Grave {
                name = nm, female = fem ? 1 : 0,
                hair = fem ? "Hair10" : "Hair3", beard = fem ? "BeardNone" : "Beard5",
                haircol = new Vector3(0.6f, 0.45f, 0.3f), skin = Vector3.one * 0.85f, tier = 1, trait = 0 };
            g.due = 0; g.starter = 1;
            // Remember resets due to zero before saving, so only the look and starter flag are
            // kept on the keeper stone.
            Remember(g);
            s.AddGrave(g);
            return $"{nm} queued for an immediate respawn at the Village Stone @{s.transform.position:F0} ({(known.ContainsKey(nm) ? "remembered look" : "default look")}, starter gear)";
        }

        // Operator dump: every villager ZDO in the world with where it is and its state, then each stone's queue.
        public static string Dump()
        {
            var all = AllVillagerZdos();
            var stoneAnchor = VillageAnchor.Anchor;
            var sb = new StringBuilder();
            sb.Append($"ALL villager ZDOs world-wide: {all.Count}");
            foreach (var z in all)
            {
                Vector3 p = z.GetPosition();
                var nv = ZNetScene.instance ? ZNetScene.instance.FindInstance(z) : null;
                // Owner shows "server" for this session, "none" for 0, and the raw ID otherwise.
                sb.Append($"\n  {z.GetString("vv_name", ""),-10} pos {p:F0} zone {ZoneSystem.GetZone(p)} {(nv ? "LOADED" : "not loaded")} owner {(z.GetOwner() == ZDOMan.GetSessionID() ? "server" : (z.GetOwner() == 0 ? "none" : z.GetOwner().ToString()))} persistent {z.Persistent}"
                    + $" job {(Job)z.GetInt("vv_job", 0)} exp {z.GetInt("vv_exp_state", 0)} hp {z.GetFloat(ZDOVars.s_health, -1):0}"
                    + (stoneAnchor != null ? $" {Vector3.Distance(stoneAnchor.Value, p):0} m from stone" : "")
                    + $" id {z.m_uid}");
            }
            foreach (var s in VillageStone.All.Where(x => x))
            {
                sb.Append($"\nStone @{s.transform.position:F0}: pending " + string.Join(", ", s.Graves().Select(g => g.name).ToArray()));
                // Only the keeper stone stores the known list, so only its line shows it.
                if (s == Keeper()) sb.Append("; known " + string.Join(", ", Known(s).Keys.ToArray()));
            }
            return sb.ToString();
        }
    }
}
