/*
 * A village stone component registers itself in a static list and answers spatial queries: which
 * stone is nearest, which vanilla chests and beds lie in range, and where patrols go. Bed
 * assignment, pending respawns and hut build progress are kept on the stone's or each villager's
 * ZDO, so they persist and are shared. On the server, Update respawns villagers whose grave timer
 * has run out and drops graves whose villager already has a body again. Building goes
 * NextBuildStep, then CanAffordStep, then PlaceStep, which takes materials and advances the
 * persisted step counter. A Harmony postfix also marks "vv_" pieces as known in the build menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Villagers
{
    // Village Stone
    public class VillageStone : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// Each stone adds itself in Awake and removes itself in OnDestroy. The static queries
        /// filter entries with the Unity null check.
        /// </summary>
        public static readonly List<VillageStone> All = new List<VillageStone>();
        /// <summary>
        /// A global gate read by NextBuildStep. While it is false, NextBuildStep returns null, so
        /// CanAffordStep and PlaceStep both return false.
        /// </summary>
        public static bool BuildingEnabled = false;
        /// <summary>
        /// Sets every search range: chests within Radius, beds within 1.5×Radius, Nearest within
        /// 1.5×Radius, and patrol points at 0.6×Radius.
        /// </summary>
        public float Radius = 40f;
        /// <summary>
        /// BedFor gives up a bed once the villager's vv_bed_fail counter reaches this value.
        /// </summary>
        public const int BedFailLimit = 3;
        private ZNetView _nv; public ZNetView Nv { get { return _nv; } }
        /// <summary>
        /// Blueprint pieces are laid out relative to _origin, a point 8 units in front of the
        /// stone, using the stone's rotation at Awake.
        /// </summary>
        private void Awake() { _nv = GetComponent<ZNetView>(); All.Add(this); _bp = CorePlugin.Hut; _origin = transform.position + transform.forward * 8f; }
        private void OnDestroy() { All.Remove(this); }
        public string GetHoverName() { return "Village Stone"; }
        public float GetHoverOffset() { return 0f; }
        public string GetHoverText()
        {
            int beds = Recruitment.Beds(this), pop = Recruitment.Population(this);
            // Step is clamped to the piece count, so the hover never shows more pieces done than
            // exist, such as 12/10.
            int total = _bp == null ? 0 : _bp.Pieces.Count, done = Mathf.Min(Step, total);
            var graves = new System.Text.StringBuilder();
            double now = ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0;
            // Overdue graves show 0 minutes rather than a negative number.
            foreach (var g in Graves()) graves.Append(string.Format("\n<color=#ff8080>{0}: back in {1:0} min</color>", g.name, Math.Max(0, (g.due - now) / 60.0)));
            // Only villagers whose nearest stone is this one are listed. vv_weak_until is compared
            // against server time in seconds.
            foreach (var v in VillagersApi.AllVillagers().Where(v => v && Nearest(v.transform.position) == this && v.NView && v.NView.GetZDO() != null))
            {
                double until = v.NView.GetZDO().GetFloat("vv_weak_until", 0f);
                if (until > now) graves.Append(string.Format("\n<color=#ffd080>{0}: weakened, {1:0} min left</color>", v.Npc, (until - now) / 60.0));
            }
            return Localization.instance.Localize(string.Format(
                "Village Stone\nVillagers: {0} / beds: {1}\nHut: {2}/{3} pieces{4}\n<size=80%>Use the Job Board to set stock targets</size>",
                pop, beds, done, total, graves));
        }
        public static VillageStone Nearest(Vector3 p)
        {
            // Only stones closer than 1.5×Radius count. With Radius 40, that is 60 m. Returns null
            // when no stone is that close.
            return All.Where(s => s && Vector3.Distance(s.transform.position, p) < s.Radius * 1.5f).OrderBy(s => Vector3.Distance(s.transform.position, p)).FirstOrDefault();
        }
        /// <summary>
        /// Falls back to the closest stone within 250 m when no stone is in its own 1.5×Radius
        /// range.
        /// </summary>
        public static VillageStone Home(Vector3 p) { return Nearest(p) ?? All.Where(s => s && Vector3.Distance(s.transform.position, p) < 250f).OrderBy(s => Vector3.Distance(s.transform.position, p)).FirstOrDefault(); }

        private Blueprint _bp;
        private Vector3 _origin;
        private float _noBedLogT;
        /// <summary>
        /// Build progress lives in the ZDO key vv_step, so it survives reloads. It needs _nv to
        /// have a ZDO.
        /// </summary>
        private int Step { get { return _nv.GetZDO().GetInt("vv_step", 0); } set { _nv.GetZDO().Set("vv_step", value); } }
        // Plain vanilla chest, judged by its prefab name.
        private static bool IsVanillaChest(Container c)
        {
            if (!c) return false;
            string p = Utils.GetPrefabName(c.gameObject);
            if (string.IsNullOrEmpty(p)) p = c.name;
            // Cuts a suffix such as "(Clone)": "piece_chest_wood(Clone)" becomes
            // "piece_chest_wood". Because of the i > 0 test, a name starting with '(' is not cut.
            int i = p.IndexOf('('); if (i > 0) p = p.Substring(0, i);
            return p.StartsWith("piece_chest");
        }
        public System.Collections.Generic.IEnumerable<Container> Chests()
        {
            // A HashSet because one container can have several colliders in the sphere.
            var seen = new HashSet<Container>();
            int mask = LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid", "vehicle");
            // If none of the named layers resolve, the mask is 0, so all layers (~0) are searched
            // instead. Trigger colliders are included.
            foreach (var col in Physics.OverlapSphere(transform.position, Radius, mask == 0 ? ~0 : mask, QueryTriggerInteraction.Collide))
            {
                var c = col.GetComponentInParent<Container>();
                if (IsVanillaChest(c)) seen.Add(c);
            }
            // The fallback scans every Container in the scene by distance, used only when the
            // physics query found no vanilla chest.
            if (seen.Count == 0)
                foreach (var c in FindObjectsOfType<Container>())
                    if (IsVanillaChest(c) && Vector3.Distance(c.transform.position, transform.position) <= Radius) seen.Add(c);
            return seen;
        }
        // the nearest chest with a free slot: build/material deposit
        public Container Chest() { return Chests().Where(c => c.GetInventory() != null && c.GetInventory().GetEmptySlots() > 0).OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault(); }
        public IEnumerable<Container> WritableChests() { return Chests().Where(Villagers.HumanBody.Writable); }
        // Where a villager sorts a loose item: a chest that already holds the same item first,
        // otherwise the nearest chest with room. Null when no chest has room.
        public Container ChestFor(ItemDrop.ItemData it)
        {
            // Ordering descending on a bool puts chests that already hold the item first, and ties
            // are broken by distance. Chests that cannot take the whole stack are excluded
            // beforehand.
            return WritableChests()
                .Where(c => { Inventory i = c.GetInventory(); return i != null && i.CanAddItem(it, it.m_stack); })
                .OrderByDescending(c => c.GetInventory().CountItems(it.m_shared.m_name, -1, true) > 0)
                .ThenBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        }
        /// <summary>
        /// Returns the nearest chest within 10 m of the stone, whether or not it has room.
        /// </summary>
        public Container OldChest() { return Chests().Where(c => Vector3.Distance(c.transform.position, transform.position) <= 10f).OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault(); }
        // sleep target for humans: an unowned bed inside build range
        public GameObject Shelter()
        {
            // Takes the first qualifying bed in collider order, not the nearest. It ignores vv_bed
            // claims by villagers.
            var bed = Physics.OverlapSphere(transform.position, Radius).Select(c => c.GetComponentInParent<Bed>())
                .FirstOrDefault(b => b && (b.GetComponent<ZNetView>()?.GetZDO() != null) && !PlayerOwned(b));
            // With no bed, Shelter returns null until the hut is finished, then the stone itself.
            // With no blueprint the count defaults to 1, so the stone is returned once Step
            // reaches 1.
            if (!bed) { if (Step < (_bp?.Pieces.Count ?? 1)) return null; return gameObject; }
            return bed.gameObject;
        }
        public Vector3[] PatrolPoints()
        {
            Vector3 c = transform.position; float r = Radius * 0.6f;
            // Four points on the world X and Z axes. With Radius 40, they sit 24 m east, north,
            // west and south of the stone.
            return new[] { c + new Vector3(r, 0, 0), c + new Vector3(0, 0, r), c + new Vector3(-r, 0, 0), c + new Vector3(0, 0, -r) };
        }
        public BuildStep NextBuildStep()
        {
            if (!BuildingEnabled) return null;
            if (_bp == null || Step >= _bp.Pieces.Count) return null;
            var p = _bp.Pieces[Step];
            // The piece offset is rotated by the stone's current rotation and added to _origin.
            // The piece's rotY is applied on top of the stone's rotation.
            Vector3 wp = _origin + transform.rotation * p.pos;
            return new BuildStep { prefab = p.prefab, worldPos = wp, rot = transform.rotation * Quaternion.Euler(0, p.rotY, 0) };
        }
        // bed diagnostics
        public string BedReport(VillagerBrain b, Func<int, bool> banned)
        {
            // Distinct removes duplicates from beds with several colliders.
            var beds = Physics.OverlapSphere(transform.position, Radius * 1.5f)
                .Select(c => c.GetComponentInParent<Bed>()).Where(x => x && x.GetComponent<ZNetView>()?.GetZDO() != null).Distinct().ToList();
            int owned = beds.Count(x => x.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_owner, 0) != 0);
            var others = VillagersApi.AllVillagers().Where(v => v != b && v.NView && v.NView.GetZDO() != null)
                .Select(v => v.NView.GetZDO().GetLong("vv_bed", 0)).Where(x => x != 0).ToList();
            int claimed = beds.Count(x => others.Contains(x.GetComponent<ZNetView>().GetZDO().m_uid.ID));
            // `banned` is keyed by Unity instance id, not by ZDO id.
            int bannedN = beds.Count(x => banned(x.gameObject.GetInstanceID()));
            // Counts every villager in the world, not just this village. `free` is compared
            // against this number for the warning.
            int vilN = VillagersApi.AllVillagers().Count();
            int free = beds.Count - owned;
            return string.Format("{0} bed(s): {1} player-owned, {2} claimed by other villagers, {3} temporarily banned{4}",
                beds.Count, owned, claimed, bannedN,
                free < vilN ? string.Format(" - NOT ENOUGH BEDS: {0} villager bed(s) for {1} villagers", free, vilN) : "");
        }
        public System.Collections.Generic.List<Bed> VillageBeds()
        {
            return Physics.OverlapSphere(transform.position, Radius * 1.5f)
                .Select(c => c.GetComponentInParent<Bed>()).Where(x => x && x.GetComponent<ZNetView>()?.GetZDO() != null).Distinct().ToList();
        }
        /// <summary>
        /// The ZDO uid ID is the same value that is stored in each villager's vv_bed key.
        /// </summary>
        private static long BedId(Bed x) { return x.GetComponent<ZNetView>().GetZDO().m_uid.ID; }
        public static bool PlayerOwned(Bed x) { return x.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_owner, 0) != 0; }
        // Bed assignment. Every villager holds one bed (vv_bed, the bed's ZDO id). A bed that became
        // player-owned, that a villager with a lower id also holds, or that was unreachable too often
        // is given up, and the nearest free bed is picked instead.
        public GameObject BedFor(VillagerBrain b, Func<int, bool> banned = null)
        {
            var beds = VillageBeds();
            ZDO bz = b.NView.GetZDO();
            long mine = bz.GetLong("vv_bed", 0);
            int fail = bz.GetInt("vv_bed_fail", 0);
            // Beds held by other villagers. A value of 0 means no bed and is dropped.
            var others = VillagersApi.AllVillagers().Where(v => v != b && v.NView && v.NView.GetZDO() != null)
                .Select(v => v.NView.GetZDO().GetLong("vv_bed", 0)).Where(x => x != 0).ToList();
            var otherVillagers = VillagersApi.AllVillagers().Where(v => v != b && v.NView && v.NView.GetZDO() != null).ToList();
            // The current bed counts only while it is still among this stone's beds. Otherwise the
            // "gone" branch runs.
            var cur = mine != 0 ? beds.FirstOrDefault(x => BedId(x) == mine) : null;
            string why = mine == 0 ? "had no bed" : null;
            // Checks run in this order: player-owned, then shared with a lower-id villager, then
            // too many failures. Only if none applies is the bed kept. Example: villagers with ZDO
            // ids 5 and 9 both hold bed X; 5 keeps it and 9 re-picks.
            if (cur)
            {
                var winner = otherVillagers.FirstOrDefault(v => v.NView.GetZDO().GetLong("vv_bed", 0) == mine
                    && v.NView.GetZDO().m_uid.ID < bz.m_uid.ID);
                if (PlayerOwned(cur)) { why = "my bed is now player-owned"; }
                else if (winner) { why = winner.Npc + " also had it (keeps it)"; }    // lowest id keeps it; loser re-picks
                else if (fail >= VillageStone.BedFailLimit) { why = string.Format("my bed was unreachable {0} times", fail); }
                else return cur.gameObject;
            }
            else if (mine != 0) why = string.Format("my bed #{0} is gone (destroyed or out of the village)", mine);
            // Excludes player-owned beds, beds any other villager holds, the bed being given up,
            // and banned beds. The closest remaining bed to the villager wins.
            var best = beds
                .Where(x => !PlayerOwned(x) && !others.Contains(BedId(x)) && (!cur || BedId(x) != mine) && (banned == null || !banned(x.gameObject.GetInstanceID())))
                .OrderBy(x => Vector3.Distance(x.transform.position, b.transform.position)).FirstOrDefault();
            long pick = best ? BedId(best) : 0;
            // Whenever a bed is chosen, or a held id must be cleared to 0, the failure counter is
            // reset with it. When the villager had no bed and none is found, nothing is written.
            if (pick != mine || best) { bz.Set("vv_bed", pick); bz.Set("vv_bed_fail", 0); }
            if (best) ZLog.Log(string.Format("[Villagers][beds] {0}: assigned bed {1}#{2} @{3:F0} ({4})",
                b.Npc, Utils.GetPrefabName(best.gameObject), pick, best.transform.position, why));
            else if (Time.time > _noBedLogT)
            {
                // The no-bed log is throttled to once per 30 seconds per stone. A null return
                // means the villager sleeps at the stone.
                _noBedLogT = Time.time + 30f;
                ZLog.Log(string.Format("[Villagers][beds] {0}: no free bed ({1}; {2} bed(s), {3} player-owned, {4} claimed by others) - will sleep at the Village Stone",
                    b.Npc, why, beds.Count, beds.Count(PlayerOwned), others.Count));
            }
            return best ? best.gameObject : null;
        }
        public string BedsReport()
        {
            var beds = VillageBeds();
            var vils = VillagersApi.AllVillagers().Where(v => v.NView && v.NView.GetZDO() != null).ToList();
            var rows = new System.Collections.Generic.List<string>();
            foreach (var v in vils)
            {
                ZDO z = v.NView.GetZDO();
                long bid = z.GetLong("vv_bed", 0);
                // "NOT FOUND" means the id is not among the beds within 1.5×Radius. The bed may
                // exist elsewhere.
                var bd = bid != 0 ? beds.FirstOrDefault(x => BedId(x) == bid) : null;
                rows.Add(string.Format("{0} -> {1}, path failures {2}/{3}", v.Npc,
                    bid == 0 ? "no bed (Village Stone)" : bd ? string.Format("bed#{0} @{1:F0} ({2:0} m away)", bid, bd.transform.position, Vector3.Distance(v.transform.position, bd.transform.position)) : string.Format("bed#{0} NOT FOUND", bid),
                    z.GetInt("vv_bed_fail", 0), VillageStone.BedFailLimit));
            }
            var claimed = vils.Select(v => v.NView.GetZDO().GetLong("vv_bed", 0)).ToList();
            // Lists beds in range that no villager's vv_bed points to.
            foreach (var x in beds.Where(x => !claimed.Contains(BedId(x))))
                rows.Add(string.Format("(unclaimed) bed#{0} @{1:F0}{2}", BedId(x), x.transform.position, PlayerOwned(x) ? " player-owned" : ""));
            return string.Format("Beds near the Village Stone @{0:F0}: {1}\n", transform.position, beds.Count) + string.Join("\n", rows.ToArray());
        }

        // ---------------- death and respawn ----------------

        private bool _gravesLogged; private float _graveT;    // [server] grave processing rhythm
        /// <summary>
        /// Records Time.time per grave name. Update uses it to wait 30 s before retrying a respawn.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, float> _spawnT = new System.Collections.Generic.Dictionary<string, float>();   // grave name -> last spawn attempt

        /// <summary>Logs this stone's pending respawns once on the server.</summary>
        private void LateUpdate()
        {
            // Runs once per stone instance on the server, and only after the ZDO exists. The flag
            // is set before logging.
            if (_gravesLogged || !ZNet.instance || !ZNet.instance.IsServer() || _nv == null || _nv.GetZDO() == null) return;
            _gravesLogged = true;
            var g = Graves(); double now = ZNet.instance.GetTimeSeconds();
            ZLog.Log("[Villagers] Village Stone @" + this.transform.position.ToString("F0") + ": " + g.Count + " pending respawn(s)" + string.Join("", g.Select(
                x => "; " + x.name + " back in " + Math.Max(0, (x.due - now) / 60.0).ToString("0") + " min").ToArray()));
        }
        /// <summary>
        /// This village's pending respawns. Grave records live on the stone's own ZDO (vv_graves).
        /// </summary>
        public System.Collections.Generic.List<Death.Grave> Graves()
        {
            string s = _nv?.GetZDO()?.GetString("vv_graves", "") ?? "";
            // vv_graves holds serialized graves joined by ';'. An empty or missing value yields an
            // empty list because empty segments are dropped.
            return s.Split(';').Where(x => x.Length > 0).Select(Death.Grave.De).ToList();
        }
        private void SaveGraves(List<Death.Grave> g) { _nv.GetZDO().Set("vv_graves", string.Join(";", g.Select(x => x.Ser()).ToArray())); }
        /// <summary>
        /// Rewrites the whole vv_graves string from a fresh read.
        /// </summary>
        public void AddGrave(Death.Grave g) { var l = Graves(); l.Add(g); SaveGraves(l); }
        /// <summary>Server tick: write off graves whose villager is already back; respawn the ones whose timer is done.</summary>
        private void Update()
        {
            // A server-only tick, throttled to once every 5 seconds.
            if (!_nv || !_nv.IsValid() || !ZNet.instance || !ZNet.instance.IsServer() || Time.time < _graveT) return;
            _graveT = Time.time + 5f;
            // Claims the stone's ZNetView so this server owns the ZDO it writes graves to.
            if (!_nv.IsOwner()) _nv.ClaimOwnership();
            // Census.Tick runs on every tick, even when there are no graves.
            Census.Tick();
            var all = Graves(); if (all.Count == 0) return;
            double now = ZNet.instance.GetTimeSeconds();
            var due = all.Where(g => g.due <= now).ToList(); if (due.Count == 0) return;
            // The names of all villagers whose body ZDO exists. A grave whose name is here is
            // already back.
            var live = new System.Collections.Generic.HashSet<string>(Census.AllVillagerZdos().Select(z => z.GetString("vv_name", "")));
            var done = new System.Collections.Generic.HashSet<string>();
            foreach (var g in due)
            {
                if (live.Contains(g.name))
                {
                    // Removing the name from _spawnT succeeds only if this stone attempted a
                    // spawn. That distinguishes a confirmed respawn from a duplicate grave.
                    if (_spawnT.Remove(g.name)) ZLog.Log("[Villagers] " + g.name + ": respawn confirmed (body ZDO exists), pending respawn cleared");
                    else ZLog.Log("[Villagers] " + g.name + ": already has a body - dropping the duplicate pending respawn");
                    done.Add(g.name); continue;
                }
                float t0;
                // Example: a first attempt at t=100 is skipped on later ticks until t=130, then
                // retried and logged as a retry.
                if (_spawnT.TryGetValue(g.name, out t0) && Time.time - t0 < 30f) continue;    // a spawn is in flight; give it 30s to show
                if (_spawnT.ContainsKey(g.name)) ZLog.Log("[Villagers] " + g.name + ": previous respawn left no body - retrying");
                _spawnT[g.name] = Time.time;
                Death.Respawn(this, g);
            }
            // Only confirmed graves are removed, matched by name, so every grave with that name
            // goes. Graves still awaiting a body stay stored.
            if (done.Count > 0) SaveGraves(all.Where(g => !done.Contains(g.name)).ToList());
        }

        // ---------------- building (server) ----------------
        public string BuildProgress() { return string.Format("{0}/{1}", Mathf.Min(Step, _bp?.Pieces.Count ?? 0), _bp?.Pieces.Count ?? 0); }
        // materials on hand - villagers only build with what's in the stone's chests and its storage box
        public bool CanAffordStep()
        {
            // Also returns false when building is disabled or the blueprint is finished, because
            // NextBuildStep returns null then.
            BuildStep s = NextBuildStep(); if (s == null) return false;
            GameObject prefab = ZNetScene.instance.GetPrefab(s.prefab);
            var chests = Chests().ToList();
            if (!prefab) return false;
            Piece piece = prefab.GetComponent<Piece>(); Piece.Requirement[] reqs = piece.m_resources;
            for (int i = 0; i < reqs.Length; i++)
            {
                Piece.Requirement r = reqs[i];
                // Sums the item across every vanilla chest in range plus the stone's storage box.
                // Each requirement is checked separately against its m_amount.
                int have = chests.Sum(c => c.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name)) + StorageBox.Count(this, r.m_resItem.m_itemData.m_shared.m_name);
                if (have < r.m_amount) return false;
            }
            return true;
        }
        // True when a step was placed.
        public bool PlaceStep()
        {
            BuildStep s = NextBuildStep(); if (s == null) return false;
            // Fails without a chest that has an empty slot (see Chest), even though materials are
            // then taken from WritableChests.
            GameObject prefab = ZNetScene.instance.GetPrefab(s.prefab); Container chest = Chest(); if (!prefab || !chest) return false;
            Piece piece = prefab.GetComponent<Piece>();
            if (!CanAffordStep()) { ZLog.Log("[Villagers] build waiting: materials for " + s.prefab); return false; }
            Piece.Requirement[] reqs = piece.m_resources;
            for (int i = 0; i < reqs.Length; i++)
            {
                // `left` counts down across sources. Example: 10 needed, chest A has 4 and chest B
                // has 8, so 4 come from A, 6 from B, and `left` ends at 0.
                Piece.Requirement r = reqs[i]; int left = r.m_amount; string name = r.m_resItem.m_itemData.m_shared.m_name;
                // writable chests first
                foreach (var c in WritableChests())
                {
                    Inventory inv = c.GetInventory(); int have = inv.CountItems(name), take = Mathf.Min(left, have);
                    if (take > 0) { inv.RemoveItem(name, take); left -= take; ItemLog.TookName("builder", name, take, c); }
                    if (left <= 0) break;
                }
                // then the stone's storage box
                if (left > 0) left -= StorageBox.Take(this, name, left, "builder");
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, s.worldPos, s.rot);
            // The log shows Step + 1 because Step is incremented only after placement. The first
            // piece logs as 1/N.
            ZLog.Log(string.Format("[Villagers] built {0} ({1}/{2})", s.prefab, Step + 1, _bp.Pieces.Count));
            Step++;
            // Listeners are notified only after the step counter has advanced.
            VillagersApi.RaisePiecePlaced(this, go);
            return true;
        }
    }

    // Show village pieces in the build menu without building materials.
    [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
    static class VisibilityPatch
    {
        // Forces true only for the IsKnown check on pieces named "vv_...". Every other mode keeps
        // the original result.
        static void Postfix(Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            if (mode == Player.RequirementMode.IsKnown && piece && piece.name.StartsWith("vv_")) __result = true;
        }
    }
}
