using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Villagers
{
    public partial class VillagerBrain : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// Runs at most every 0.5 s, and never while attached to a bed or seat.
        /// </summary>
        private void FeetCheck()
        {
            if (_attached || Time.time < _feetT) return;
            _feetT = Time.time + 0.5f;
            // just-got-up fix: only within the first 3 s after getting up
            if (!_attached && Time.time < _getUpCheckUntil && _getUpFixes < 2 && OnPieceTop(out _, out _) && !PieceUnder(_getUpPos)) { _getUpFixes++; PlaceAt(_getUpPos); ZLog.Log($"[Villagers] {Npc}: back on a bed/furniture right after getting up - re-placed at {_getUpPos:F1} (fix {_getUpFixes}/2)"); return; }
            // Not on a piece. A pending get-off is dropped only after 1.5 s continuously off, so a
            // short drop onto the ground mid-hop doesn't reset it. The first frame off starts that
            // timer.
            if (!OnPieceTop(out var bed, out var under)) { if (_hopTo.HasValue && _offSince > 0f && Time.time - _offSince > 1.5f) { ZLog.Log($"[Villagers] {Npc}: off the bed/furniture{(_hopTries > 0 ? " after hop" : "")} - back on the ground"); _hopTo = null; _hopTries = 0; _offSince = 0f; } else if (_hopTo.HasValue && _offSince == 0f) _offSince = Time.time; return; }
            // Back on a piece: the off-timer restarts from zero next time.
            _offSince = 0f;
            // at the sleep target: lie down on the bed
            if (bed && St == State.Sleep && Target == bed.gameObject && IsSleepTime()) { _hopTo = null; _hopTries = 0; _bedDirect = null; NavI.Clear(); _detour = null; ZLog.Log($"[Villagers] {Npc}: reached the top of my bed - lying down"); AttachBed(bed); return; }
            // on a piece but not there: step off / hop off the top
            if (!_hopTo.HasValue)
            {
                // a saved pre-bed spot nearby: go straight back to it, no hop
                var pre = PreBedSpot(transform.position, 6f, bed ? bed.transform : null, out var bRot, out var how);
                // A saved spot wins over hopping. The get-up check window of 3 s and up to 2
                // re-placements below catch the body sliding back onto the furniture.
                if (pre != null)
                {
                    // Rotation goes on both the transform and the rigidbody so the two agree after
                    // the teleport.
                    ClearPreBed(); PlaceAt(pre.Value); transform.rotation = bRot; var brb = GetComponent<Rigidbody>(); if (brb) brb.rotation = bRot; _getUpPos = pre.Value; _getUpCheckUntil = Time.time + 3f; _getUpFixes = 0; NavI.Blocked();
                    ZLog.Log($"[Villagers] {Npc}: on {Utils.GetPrefabName(under)} - placed back on my saved pre-bed spot {pre.Value:F1}, no hop");
                    return;
                }
                string why = null;
                var off = GetOffChain(bed, under.transform.position, out why);
                if (off == null)
                {
                    // Logged at most once per 10 s, since this path repeats every check while
                    // stuck.
                    if (Time.time > _hopLogT) { _hopLogT = Time.time + 10f; ZLog.Log($"[Villagers] {Npc}: standing on {Utils.GetPrefabName(under)} but {why}"); }
                    return;
                }
                // The new get-off point starts with no tries and no airborne window. Navigation
                // and detour are cleared so they don't pull the body back onto the piece.
                _hopTo = off; _hopTries = 0; _hopUntil = 0f; NavI.Clear(); _detour = null;
                ZLog.Log($"[Villagers] {Npc}: standing on {Utils.GetPrefabName(under)} while {St} - getting off to {off.Value:F1}");
            }
            // While a hop is in the air, placement is held off so it doesn't cut the jump short.
            if (Time.time < _hopUntil) return; // airborne
            // Only one real hop per 30 s. Within that window the code goes straight to placing at
            // the get-off point.
            if (_hopTries == 0 && Time.time - _lastHopT > 30f)
            {
                _hopTries = 1; _lastHopT = Time.time; _hopUntil = Time.time + 1.5f;
                Face(_hopTo.Value);
                // The jump method is called through reflection. It gets no arguments if it takes
                // none, otherwise a single true. A failure is logged, and the placement fallback
                // still runs on a later check.
                try { var ps = _jump.GetParameters(); _jump.Invoke(Body, ps.Length == 0 ? new object[0] : new object[] { true }); }
                catch (Exception e) { ZLog.Log($"[Villagers] {Npc}: jump failed: {e.Message}"); }
                ZLog.Log($"[Villagers] {Npc}: hop toward {_hopTo.Value:F1}"); return;
            }
            // hop didn't clear it (or hopped recently): place at the get-off point if it validates
            var t = _hopTo.Value;
            // Placement only happens if the spot still validates from the current position. Either
            // way the hop target is cleared so the next check picks a fresh one.
            if (GetUpOk(t, transform.position)) { PlaceAt(t); NavI.Blocked(); ZLog.Log($"[Villagers] {Npc}: {(_hopTries > 0 ? "hop didn't clear it" : "hopped recently")} - placed off {Utils.GetPrefabName(under)} at {t:F1}"); }
            else ZLog.Log($"[Villagers] {Npc}: get-off spot {t:F1} failed validation, re-picking");
            _hopTo = null; _hopTries = 0;
        }
        // a spot beside the bed, on the navmesh, with clear rays and no hazard
        private Vector3? OpenSidePoint(Bed bed, out string why)
        {
            // Stays set unless a candidate is found, so callers get a reason on null.
            why = "no open-side navmesh spot within 3 m of the bed";
            var pf = Pathfinding.instance; var target = SleepPoint(bed); var center = bed.transform.position;
            Vector3? best = null; float bestD = float.MaxValue;
            // Rings from 1.2 m out to 3 m in 0.3 m steps, with 16 bearings 22.5° apart. That
            // is 16 samples per ring, and the closest valid one to the villager wins.
            for (float r = 1.2f; r <= 3.01f; r += 0.3f)
                for (int deg = 0; deg < 16; deg++)
                {
                    var p = center + Quaternion.Euler(0f, deg * 22.5f, 0f) * Vector3.forward * r;
                    if (!pf || !Nav.FindValid(pf, out var nav, p, 0.6f, Nav.Agent)) continue;
                    // Drops from above the navmesh point to find the real surface, either terrain
                    // or a piece.
                    if (!Physics.Raycast(nav + Vector3.up * 1.2f, Vector3.down, out var rh, 2.5f, _groundMask | _pieceMask)) continue;
                    // Steep surfaces (normal y under 0.7) and any part of a bed are rejected.
                    if (rh.normal.y < 0.7f || rh.collider.GetComponentInParent<Bed>()) continue; // the piece we are trying to get off
                    var st = rh.point;
                    if (Mathf.Abs(st.y - center.y) > 0.8f) continue; // get-off height limit is ~0.8 m
                    if (PieceUnder(st)) continue;
                    // A standing-height capsule (0.55 to 1.6 m up) must be free of any piece or
                    // destructible, not only beds.
                    if (Physics.OverlapCapsule(st + Vector3.up * 0.55f, st + Vector3.up * 1.6f, 0.3f, _pieceMask).Any(col => col.GetComponentInParent<Bed>() || col.GetComponentInParent<Piece>() || col.GetComponentInParent<Destructible>())) continue; // walls/fences/ground-level pieces
                    // Checked at two heights, 0.35 m and 1 m, so both a low rail and a head-height
                    // obstacle between the sleep point and the spot reject it.
                    if (!RayClear(target + Vector3.up * 0.35f, st + Vector3.up * 0.35f, bed.transform) || !RayClear(target + Vector3.up, st + Vector3.up, bed.transform)) continue;
                    if (Hazard(st, 1.2f)) continue;
                    var d = Vector3.Distance(st, transform.position);
                    if (d < bestD) { bestD = d; best = st; }
                }
            if (best != null) why = null;
            return best;
        }
        // ray clear of pieces/terrain (characters, our own body and the ignored piece excepted; floor surfaces below both ends allowed)
        private bool RayClear(Vector3 from, Vector3 to, Transform ignore)
        {
            // Endpoints closer than 1 cm count as clear.
            var dir = to - from; if (dir.magnitude < 0.01f) return true;
            foreach (var h in Physics.RaycastAll(from, dir.normalized, dir.magnitude, _pieceMask | _groundMask, QueryTriggerInteraction.Ignore))
            {
                var t = h.collider.transform;
                if (ignore && t.IsChildOf(ignore)) continue;
                if (t.IsChildOf(transform)) continue;
                if (h.collider.GetComponentInParent<Character>()) continue;
                // Upward-facing hits no more than 0.1 m above the lower endpoint are the floor
                // under the ray, not an obstacle.
                if (h.normal.y > 0.7f && h.point.y < Mathf.Min(from.y, to.y) + 0.1f) continue; // the surface we walked onto
                return false;
            }
            return true;
        }

        // Failsafe: attached while not in a sleep goal (state changed / target destroyed) => sit the body up
        private void AttachFailsafe()
        {
            // Only acts while attached.
            if (!_attached) return;
            if (St != State.Sleep) { Detach($"failsafe: state {St}"); return; }
            // Gives 10 s of waking time before forcing a detach. The timer resets whenever it is
            // sleep time again.
            if (!IsSleepTime()) { if (_wakeSeenT == 0f) _wakeSeenT = Time.time; else if (Time.time - _wakeSeenT > 10f) Detach("failsafe: still attached 10 s after wake"); }
            else _wakeSeenT = 0f;
        }

        public static bool IsSleepTime()
        {
            // A forced wake overrides a forced sleep, and both override the clock.
            if (Time.time < ForceWakeUntil) return false;
            if (Time.time < ForceSleepUntil) return true;
            // Also false for the first 15 s of play.
            if (!EnvMan.instance || Time.time < 15f) return false; // don't sleep through the first frames before EnvMan is up
            var f = EnvMan.instance.GetDayFraction();
            // Handles a window that wraps past midnight. For example, SleepAt 0.9 and WakeAt 0.25
            // give sleep for f ≥ 0.9 or f < 0.25. Otherwise it is the plain range [SleepAt,
            // WakeAt).
            return SleepAt > WakeAt ? (f >= SleepAt || f < WakeAt) : (f >= SleepAt && f < WakeAt);
        }

        private void Pose(bool on)
        {
            // The animator is only touched when the pose actually changes.
            if (_posed == on) return; _posed = on;
            var anim = _zanim(Body);
            if (anim) anim.SetBool("attach_bed", on);
        }

        // ---------- needs loop ----------
        // Decisions run every 4 s.

        private void Decide(VillageStone s)
        {
            // The next decision is pushed 4 s out first, so any return below still waits the full
            // interval.
            _decideT = Time.time + 4f;
            // A scheduled plot visit bypasses every other goal, caps included.
            if (_farmSpot != null) { if (St != State.Farm) SetTask(Job.Hauler, State.Farm); return; } // a scheduled plot visit comes first
            // Claims held for a state this villager has left are released before anything else
            // picks new work.
            if (St != State.Craft && _order != null) { Crafting.Release(s, _order.prefab); _order = null; } // dropped by a re-task: hand the claim back rather than lock it up
            if (St != State.Smelt && _smelter) { Smelting.Release(_smelter); _smelter = null; }
            bool chopping = (St == State.Chop || St == State.GoTree) && Target;
            // carry-full on wood beats walking off for more
            if (CarriedWood >= CarryMax) { SetTask(Job.Hauler, State.Haul); return; }
            // damaged gear goes to a crafting station in the village to be repaired
            if (_noRepairUntil <= Time.time && NeedsRepair(s, out _, out _)) { SetTask(Job.Idle, State.Repair); return; }
            // queued crafting orders: claim one and craft it
            if (Crafting.Enabled && St != State.Craft && _noCraftUntil <= Time.time)
            {
                var ord = Crafting.NextReady(s);
                if (ord != null && CapOk(s, State.Craft) && Crafting.Claim(s, ord)) { _order = ord; SetTask(Job.Idle, State.Craft); ZLog.Log($"[Villagers] {Npc} will craft {ord.prefab} ({ord.why})"); return; }
                // Backs off 20 s whenever no order was taken, including when the cap was full or
                // the claim was lost.
                _noCraftUntil = Time.time + 20f; // nothing ready
            }
            // The goals below run in priority order. Each return keeps the current task, so an
            // earlier goal always beats a later one.
            if (St == State.Craft && _order != null) return; // not done crafting - every other goal waits its turn
            // tending the smelters: keep going while one is claimed
            if (St == State.Smelt && _smelter) return;
            if (_noSmeltUntil <= Time.time && CapOk(s, State.Smelt))
            {
                var sm = Smelting.FindWork(s, transform.position);
                if (sm) { _smelter = sm; Smelting.Claim(sm, 90f); SetTask(Job.Hauler, State.Smelt); ZLog.Log($"[Villagers] {Npc}: tending {Utils.GetPrefabName(sm.gameObject)} ({Smelting.Why(s, sm, out _, out _, out _)})"); return; }
                _noSmeltUntil = Time.time + 20f; // nothing needs doing at the moment
            }
            // keeping the fires fuelled
            if (St == State.Refuel && _fire) return;
            if (St != State.Refuel && _fire) { Firekeeping.Release(_fire); _fire = null; }
            if (Firekeeping.Enabled && _noFireUntil <= Time.time && CapOk(s, State.Refuel))
            {
                var fp = Firekeeping.FindWork(s, transform.position);
                if (fp) { _fire = fp; Firekeeping.Claim(fp, 90f); SetTask(Job.Hauler, State.Refuel); ZLog.Log($"[Villagers] {Npc}: refuelling {Utils.GetPrefabName(fp.gameObject)} ({Firekeeping.Fuel(fp):0.#}/{fp.m_maxFuel:0} {fp.m_fuelItem.gameObject.name})"); return; }
                _noFireUntil = Time.time + 30f;
            }
            // crops: once claimed the pickable stays bound until the farming task ends
            if (St != State.Farm && _crop) { Farming.Release(_crop); _crop = null; }
            if (St == State.Farm && (_crop || _farmSpot != null)) return;
            if (Farming.Enabled && _noFarmUntil <= Time.time && CapOk(s, State.Farm))
            {
                var cr = Farming.FindWork(s, transform.position, g => _blacklist.Contains(g.GetInstanceID()));
                if (cr) { _crop = cr; Farming.Claim(cr, 90f); SetTask(Job.Hauler, State.Farm); ZLog.Log($"[Villagers][farm] {Npc}: harvesting {Utils.GetPrefabName(cr.gameObject)} @{cr.transform.position:F0}"); return; }
                _noFarmUntil = Time.time + 30f;
            }
            // an affordable build step with nobody else building comes next
            var step = s.NextBuildStep();
            if (step != null && s.CanAffordStep() && !OtherBuilder(s) && CapOk(s, State.Build)) { SetTask(Job.Builder, State.Build); return; }
            // a death crate: walk to it and take everything
            if (St == State.Loot && Target) return; // keep going
            if (_noLootUntil <= Time.time && CapOk(s, State.Loot))
            {
                var crate = FindDeathCrate(s);
                if (crate)
                {
                    SetTask(Job.Hauler, State.Loot); Target = crate.gameObject;
                    ZLog.Log($"[Villagers][deathloot] {Npc}: going to loot {Utils.GetPrefabName(crate.gameObject)} of {CrateOwner(crate)} @{crate.transform.position:F0} ({crate.GetInventory().NrOfItems()} stacks)");
                    return;
                }
                _noLootUntil = Time.time + 30f; // re-check in 30 s
            }
            // loose items close by get collected
            if (St != State.Collect && CloseLoose() && CapOk(s, State.Collect)) { SetTask(Job.Hauler, State.Collect); return; }
            if (St == State.Collect && Target) return; // keep going
            if ((St == State.Mine || St == State.GoRock) && Target) return; // keep going
            // wood is needed directly or to afford the next build step
            var needWood = NeedOf(s, "Wood"); var mu = MineUrgency(s);
            if (mu == 2 && needWood < 2 && CapOk(s, State.GoRock) && WantMine(s)) { SetTask(Job.Miner, State.GoRock); return; } // stone urgently short and wood not: mine first
            bool wantWood = needWood > 0 || (step != null && !s.CanAffordStep());
            bool preferWood = false;
            // Tie case only. Tool tiers limit which trees and rocks count as reachable targets.
            if (mu > 0 && wantWood && needWood == mu && _noTreeUntil <= Time.time)
            {
                // wood and stone equally needed: woodcutting only when a tree is clearly (5 m) nearer than a rock
                var wAxe = Body.GetInventory().GetAllItems().Where(i => HumanBody.IsTool(i, Job.Woodcutter) && i.m_durability > 0).OrderByDescending(HumanBody.Score).FirstOrDefault();
                var wTree = FindChoppable(s.transform.position, 60, wAxe?.m_shared.m_toolTier ?? 0, false, false);
                var mPick = Body.GetInventory().GetAllItems().Where(i => HumanBody.IsTool(i, Job.Miner) && i.m_durability > 0).OrderByDescending(HumanBody.Score).FirstOrDefault();
                var wRock = FindRock(s, mPick?.m_shared.m_toolTier ?? 0, true);
                float treeDist = wTree ? Vector3.Distance(transform.position, wTree.transform.position) : float.MaxValue;
                float rockDist = wRock ? Vector3.Distance(transform.position, wRock.transform.position) : float.MaxValue;
                // True only when a tree exists and is more than 5 m nearer than the rock. For
                // example, a tree at 10 m and a rock at 16 m gives 15 < 16, so true.
                preferWood = wTree && treeDist + 5f < rockDist;
                if (Time.time > _jobPickLogT) { _jobPickLogT = Time.time + 60f; ZLog.Log($"[Villagers] {Npc}: wood and stone equally needed - nearest tree {(wTree ? treeDist.ToString("0") + " m" : "none")}, nearest rock {(wRock ? rockDist.ToString("0") + " m" : "none")} -> {(preferWood ? "woodcutting" : "mining")}"); }
            }
            // && binds tighter than ||. So the last clause reads as: (needWood == mu and the mine
            // store is no fuller than wood) or tree search is backing off.
            if (mu > 0 && !preferWood && (!wantWood || needWood < mu || (needWood == mu && MineFill(s) <= Fill(s, "Wood") || _noTreeUntil > Time.time))) { if (CapOk(s, State.GoRock) && WantMine(s)) { SetTask(Job.Miner, State.GoRock); return; } }
            // foraging: below min always, below max when wood isn't needed or forage is the emptier store
            int fu = ForageUrgency(s);
            if (St == State.Forage && Target) return;
            // Below min (fu == 2) forages regardless of wood. Below max, it forages only if wood
            // isn't wanted or the forage store is emptier.
            if (fu > 0 && _noForageUntil <= Time.time && (fu == 2 || !wantWood || ForageFill(s) < Fill(s, "Wood")) && CapOk(s, State.Forage))
            {
                if (FindForage(s)) { SetTask(Job.Hauler, State.Forage); ZLog.Log($"[Villagers] {Npc}: foraging ({(fu == 2 ? "below min" : "below max")})"); return; }
                _noForageUntil = Time.time + 60f;
            }
            // stump before new tree
            bool chopStump = St == State.Stump && Target;
            if (_noStumpUntil <= Time.time)
            {
                // An ongoing stump job is kept, but only while the stump backoff has expired.
                if (chopStump) return;
                var axe = Body.GetInventory().GetAllItems().Where(i => HumanBody.IsTool(i, Job.Woodcutter) && i.m_durability > 0).OrderByDescending(HumanBody.Score).FirstOrDefault();
                if (CapOk(s, State.Stump) && FindStump(s, axe?.m_shared.m_toolTier ?? 0, false)) { SetTask(Job.Woodcutter, State.Stump); return; }
            }
            // Doesn't re-task while already chopping, so the current tree target survives.
            if (wantWood && _noTreeUntil <= Time.time && CapOk(s, State.GoTree)) { if (!chopping) SetTask(Job.Woodcutter, State.GoTree); return; }
            bool chopRock = (St == State.Mine || St == State.GoRock) && Target;
            if (MineNeeds(s).Count > 0 && _noRockUntil <= Time.time && CapOk(s, State.GoRock)) { if (!chopRock) SetTask(Job.Miner, State.GoRock); return; }
            // wood still in hand gets hauled home
            if (CarriedWood > 0 && CapOk(s, State.Haul)) { SetTask(Job.Hauler, State.Haul); return; }
            if (LooseItem(s) && CapOk(s, State.Collect)) { SetTask(Job.Hauler, State.Collect); return; } // hauler not idle: sweep loose stuff
            // This is the fallback. Wander is uncapped.
            SetTask(Job.Idle, State.Wander); // nothing to do right now; reconsider in 4s
        }
        // --- caps ---

        /// <summary>The cap bucket a task counts against. Null = uncapped (Sleep/Wander).</summary>
        public static string GroupOf(State st)
        {
            switch (st)
            {
                case State.GoTree: case State.Chop: return "Woodcutting";
                case State.GoRock: case State.Mine: return "Mining";
                case State.Stump: return "Stumps";
                case State.Collect: case State.Haul: case State.Loot: return "Hauling";
                case State.Build: return "Building";
                case State.Craft: return "Crafting";
                case State.Forage: return "Foraging";
                case State.Smelt: return "Smelting";
                case State.Farm: return "Farming";
                case State.Refuel: return "Firekeeping";
                default: return null;
            }
        }

        /// <summary>Live headcount per group among the villagers whose nearest village stone is this one.</summary>
        public static Dictionary<string, int> JobCounts(VillageStone s)
        {
            // Every capped group appears with 0, so callers can index any group.
            var counts = Caps.Keys.ToDictionary(k => k, k => 0);
            // A villager counts toward whichever stone is nearest to it, not toward a fixed home.
            foreach (var v in VillagersApi.AllVillagers().Where(v => VillageStone.Nearest(v.transform.position) == s))
            {
                var g = GroupOf(v.St);
                if (g != null) counts[g]++;
            }
            return counts;
        }

        /// <summary>True if claiming the group's task now keeps it within the village's cap (own current group does not count against itself).</summary>
        private bool CapOk(VillageStone s, State st)
        {
            var g = GroupOf(st);
            // Uncapped states, and staying in the same group, always pass.
            if (g == null || GroupOf(St) == g) return true;
            // A group with no configured cap allows 99. Negative caps are clamped to 0, which
            // blocks the group.
            int cap = (Caps.TryGetValue(g, out var c) ? Mathf.Max(0, c) : 99);
            // Counts the others only, matching the rule that the caller's own slot is not counted.
            int cur = VillagersApi.AllVillagers().Count(v => v != this && GroupOf(v.St) == g && VillageStone.Nearest(v.transform.position) == s);
            if (cur < cap) return true;
            // The "full" log is printed at most once per minute.
            if (Time.time > _capLogT) { _capLogT = Time.time + 60f; ZLog.Log($"[Villagers] {Npc}: {g} full ({cur}/{cap}), choosing next job"); }
            return false;
        }
        // ---------- equipment wear ----------
        /// <summary>Wear a used item. At 0 durability it is unequipped, and destroyed if it is an item that breaks for good.</summary>
        /// <param name="amount">Negative (the default) means the item's own use drain; otherwise the wear to apply.</param>
        public void Wear(ItemDrop.ItemData it, float amount = -1f)
        {
            // Items without durability use, or with no maximum, never wear.
            if (it == null || !it.m_shared.m_useDurability || it.m_shared.m_maxDurability <= 0f) return;
            // Clamped at 0. With the default -1, the item's own per-use drain applies.
            it.m_durability = Mathf.Max(0f, it.m_durability - (amount >= 0 ? amount : it.m_shared.m_useDurabilityDrain));
            if (it.m_durability > 0) return;
            if (it.m_shared.m_destroyBroken)
            {
                Body.UnequipItem(it, false);
                Body.GetInventory().RemoveItem(it);
                ZLog.Log($"[Villagers] {Npc}'s {it.m_shared.m_name.Replace("$item_", "")} broke and was destroyed");
            }
            else
            {
                Body.UnequipItem(it, false); // armor/shield/cape at 0: unequip, stays in inventory as broken gear until repaired
                ZLog.Log($"[Villagers] {Npc}'s {it.m_shared.m_name.Replace("$item_", "")} broke (0 durability) - needs repair");
            }
            // Forces a decision on the next check instead of waiting out the 4 s.
            _decideT = 0f; // redecide immediately with the new (lower) tool tier
        }

        /// <summary>Incoming-hit wear: one randomly chosen piece of worn armor loses the hit's physical damage in durability.</summary>
        public void WearArmor(HitData hit)
        {
            var worn = Body.GetInventory().GetAllItems().Where(i => i.m_equipped && i.m_shared.m_armor > 0 && i.m_shared.m_useDurability).ToList();
            if (worn.Count == 0) return; // no armor or shield worn: no wear at all
            // The full physical damage of the hit lands on a single random piece, not spread
            // across all worn armor.
            Wear(worn[UnityEngine.Random.Range(0, worn.Count)], hit.GetTotalPhysicalDamage());
        }

        /// <summary>A station in the village's range of the kind the item's recipe needs, at a level high enough for the item's quality, or null.</summary>
        private static CraftingStation StationFor(VillageStone s, ItemDrop.ItemData it)
        {
            var r = ObjectDB.instance.GetRecipe(it);
            if (r == null || !r.m_craftingStation) return null;
            // Level must be at least the item's quality, and at least 1. For example, a quality 3
            // item needs a level 3 station of the same name.
            return Physics.OverlapSphere(s.transform.position, s.Radius).Select(c => c.GetComponentInParent<CraftingStation>())
                .Where(cs => cs && cs.m_name == r.m_craftingStation.m_name
                    && cs.GetLevel(true) >= Mathf.Max(1, it.m_quality))
                .FirstOrDefault();
        }

        /// <summary>Most-worn item in the body's own inventory under 25% durability, with a station in range that can repair it.</summary>
        private bool NeedsRepair(VillageStone s, out ItemDrop.ItemData item, out CraftingStation station)
        {
            station = null;
            // Under a quarter of max durability. For example, max 200 means under 50. The lowest
            // current durability is picked first.
            item = Body.GetInventory().GetAllItems()
                .Where(NeedsRepairCandidate)
                .OrderBy(i => i.m_durability)
                .FirstOrDefault();
            if (item == null) return false;
            station = StationFor(s, item);
            // Worn gear with no suitable station doesn't count as needing repair, so it doesn't
            // block other work.
            return station != null;
        }

        private static bool NeedsRepairCandidate(ItemDrop.ItemData i)
            => i.m_shared.m_useDurability && i.m_shared.m_maxDurability > 0 && i.m_durability < i.GetMaxDurability() * 0.25f;

        /// <summary>Another villager is already building in this village.</summary>
        private bool OtherBuilder(VillageStone s)
            => VillagersApi.AllVillagers().Any(v => v != this && v.St == State.Build && VillageStone.Nearest(v.transform.position) == s);

        /// <summary>
        /// Hands back a held crafting claim so the order isn't left locked after this villager is
        /// gone.
        /// </summary>
        private void OnDestroy() { ReleaseSeat(); if (_order != null) { var home = VillageStone.Nearest(transform.position); if (home) Crafting.Release(home, _order.prefab); } }
        /// <summary>
        /// Target, goal and action timer reset only on a real state change. A repeated call keeps
        /// the current target.
        /// </summary>
        private void SetTask(Job j, State st) { if (St != st) { Target = null; Goal = null; _actT = 0; } Job = j; St = st; Run = false; }
    }
}
