using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Villagers
{
    public partial class VillagerBrain : MonoBehaviour, Hoverable
    {
        // Universal stall detector - no state is allowed to spin forever. Once the grace
        // time passes without progress, the target is banned for 5 min, the plan is dropped and a
        // fresh decision is made against the home stone.
        private void Watchdog()
        {
            // Resetting the clock here means time spent unowned, attached, asleep or resting never
            // adds up to a stall.
            if (!NView || !NView.IsValid() || !NView.IsOwner() || _attached || St == State.Sleep || St == State.Rest)
            {
                _wdT = Time.time;
                return;
            }
            // Any change of state or target, a move of more than 1 m, or active work counts as
            // progress and restarts the clock.
            if (St != _wdSt || Target != _wdTgt || Vector3.Distance(transform.position, _wdPos) > 1f || Working)
            {
                _wdSt = St; _wdTgt = Target; _wdPos = transform.position; _wdT = Time.time;
                return;
            }
            // A stall counts only after this long without progress: 30 s in Collect, 2 s in Idle,
            // 60 s in every other state.
            float grace = St == State.Collect ? 30f : (St == State.Idle ? 2f : 60f);  // Idle has no target by definition
            if (Time.time - _wdT < grace)
            {
                return;
            }
            ZLog.Log("[Villagers] watchdog " + Npc + ": " + St + " target=" + (Target ? Utils.GetPrefabName(Target) : "none") +
                     " no progress for " + (Time.time - _wdT).ToString("0") + " s" +
                     (_skip != null ? " (brain skipped: " + _skip + ")" : "") + " -> forcing re-plan");
            // An Idle target is not banned, because Idle was never chasing it.
            if (Target && St != State.Idle)
            {
                _blacklist.Add(Target.GetInstanceID(), 300f);
            }
            Target = null; Goal = null; _detour = null;
            NavI.Clear();
            St = State.Idle;
            // A zero decision time forces a new decision on the next tick as well.
            _decideT = 0f;
            _wdT = Time.time;
            VillageStone home = VillageStone.Home(transform.position);
            if (home)
            {
                try
                {
                    Decide(home);
                }
                catch (Exception e)
                {
                    ZLog.LogWarning("[Villagers] " + Npc + ": Decide failed: " + e);
                }
            }
            else
            {
                ZLog.Log("[Villagers] watchdog " + Npc + ": no Village Stone within 250 m of " + transform.position.ToString("F0") +
                         " (" + VillageStone.All.Count + " loaded" +
                         (VillageStone.All.Count > 0
                             ? ", nearest " + VillageStone.All.Where(x => x).Min(x => Vector3.Distance(x.transform.position, transform.position)).ToString("0") + " m"
                             : "") + ")");
            }
            // Pushing the clock 28 s ahead means a villager still stuck in Idle (2 s grace) is
            // forced again only after 30 s. A 60 s state waits 88 s.
            _wdT = Time.time + 28f;  // one full re-plan window before another tick can escalate again
        }

        // ---------------- expedition hooks (called by ExpeditionPortal) ----------------

        // move the body towards `p` once
        public void ExpMove(Vector3 p) { Target = null; Goal = null; MoveTowards(p, 0.5f); }

        // keep the body frozen at `p` while away
        public void ExpHold(Vector3 p)
        {
            Body.SetMoveDir(Vector3.zero);
            Rigidbody rb = GetComponent<Rigidbody>();
            if (rb && !rb.isKinematic)
            {
                rb.velocity = Vector3.zero;
            }
            // He is teleported only when more than 0.5 m off, so small drift isn't rewritten each
            // call. The ZDO position is set too so other clients see him in place.
            if (Vector3.Distance(transform.position, p) > 0.5f)
            {
                transform.position = p;
                try { NView.GetZDO().SetPosition(p); } catch { }
            }
        }

        // return: put him back at `p`, release him to normal AI
        public void ExpRelease(Vector3 p)
        {
            Rigidbody rb = GetComponent<Rigidbody>();
            // Physics is turned back on before placing him, so he isn't left kinematic.
            if (rb) { rb.isKinematic = false; }
            PlaceAt(p);
            // A zero decision time makes him decide on the next tick.
            Target = null; Goal = null; St = State.Idle; _decideT = 0f;
        }

        // each client: hide villagers whose body is away on an expedition. This runs on all
        // clients, not only the owner, so remote clients stop rendering him too.
        private void AwayVisual()
        {
            // Only expedition state 2 hides the body.
            bool away = NView && NView.IsValid() && NView.GetZDO().GetInt("vv_exp_state", 0) == 2;
            // Renderers and colliders are changed only when the away flag flips, not every frame.
            if (away == _awayVis)
            {
                return;
            }
            _awayVis = away;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = !away;
            }
            // Colliders are turned off only on clients that don't own him; the owner keeps them.
            if (!NView.IsOwner())
            {
                // also stop remote clients from colliding with an empty body
                foreach (Collider cl in GetComponentsInChildren<Collider>(true))
                {
                    cl.enabled = !away;
                }
            }
        }

        private void Update()
        {
            // Cleared every frame, so the heartbeat shows only this frame's skip reason.
            _skip = null;
            // Errors from the visual toggle are swallowed so they can't stop the AI below.
            try { AwayVisual(); } catch { }
            // Never let an exception here kill the whole AI loop (it did, repeatedly), and always
            // recover: drop whatever target/path it was stuck on and start over.
            try
            {
                UpdateInner();
            }
            catch (Exception e)
            {
                // Only the log is limited to once per 30 s; the recovery below runs on every
                // exception.
                if (Time.time > _errLogT)
                {
                    _errLogT = Time.time + 30f;
                    ZLog.LogWarning("[Villagers] " + Npc + ": error in " + St + " (target " +
                                    (Target ? Utils.GetPrefabName(Target) : "none") + "): " + e.GetType().Name +
                                    ": " + e.Message + "\n" + e.StackTrace);
                }
                if (Target) { _blacklist.Add(Target.GetInstanceID(), 300f); ZLog.Log("[Villagers] " + Npc + ": ignoring " + Utils.GetPrefabName(Target) + " for 5 min after error"); }
                Target = null; Goal = null; _detour = null; St = State.Idle; _decideT = 0f;
            }
            // The watchdog still runs after an exception was caught above.
            Watchdog();
            if (Time.time > _hbT)
            {
                _hbT = Time.time + 60f;
                ZDO z = (NView && NView.IsValid()) ? NView.GetZDO() : null;
                ZLog.Log("[Villagers] heartbeat " + Npc + ": " + St + " job=" + Job + " target=" +
                         (Target ? Utils.GetPrefabName(Target) : "none") + " pos=" + transform.position.ToString("F0") +
                         " owner=" + (z == null ? "invalid" : NView.IsOwner() ? "server" : z.GetOwner().ToString()) +
                         " inv=" + (_invLoaded ? "loaded" : "NOT loaded") + (_skip != null ? " SKIPPED: " + _skip : ""));
            }
        }

        private void UpdateInner()
        {
            if (!NView || !NView.IsValid())
            {
                _skip = "no valid ZNetView";
                return;
            }
            // Only the server re-claims ownership. A client that isn't owner just skips the frame
            // below.
            if (ZNet.instance && ZNet.instance.IsServer() && !NView.IsOwner())
            {
                // ZDO ownership never re-settles by itself once something moves it - a sleeping
                // client grabbing this ZDO leaves the body permanently owner-less and frozen.
                long was = NView.GetZDO().GetOwner();
                NView.ClaimOwnership();
                // Ownership is claimed every frame; only the log is limited to once per 30 s.
                if (Time.time > _ownLogT)
                {
                    _ownLogT = Time.time + 30f;
                    ZLog.Log("[Villagers] " + Npc + ": ZDO owner was " + was + ", re-claimed for server");
                }
            }
            if (!NView.IsOwner())
            {
                _skip = "not owner";
                return;
            }
            // LoadInv is retried every frame. Nothing below runs, including SaveInv, until the
            // inventory has loaded.
            if (!_invLoaded)
            {
                LoadInv();
                if (!_invLoaded)
                {
                    _skip = "inventory not loaded";
                    return;
                }
            }

            // While the expedition holds the body, the cooldown is not advanced and no other AI
            // runs.
            if (ExpeditionPortal.Tick(this))
            {
                _skip = "on expedition";
                return;
            }
            ExpeditionPortal.CooldownTick(this, Time.deltaTime);

            // Stop sitting once a task, a target or an expedition takes over.
            if (_sitting &&
                (St != State.Wander || Target || NView.GetZDO().GetInt("vv_exp_state", 0) != 0))
            {
                StopSit(Target ? "threat/target " + Utils.GetPrefabName(Target) : "job: " + St);
            }

            // The movement steering below runs every frame, and the first matching branch wins.
            // The order is: attached, sitting, fleeing, hopping, posed rest, direct bed walk,
            // detour, nav path, rock approach, target, goal.
            if (_attached)
            {
                HoldAttach();
            }
            else if (_sitting)
            {
                HoldSit();
            }
            else if (_fleeTo.HasValue)
            {
                MoveTowards(_fleeTo.Value, 0.3f);
            }
            else if (_hopTo.HasValue)
            {
                MoveTowards(_hopTo.Value, 0.3f);
            }
            else if (St == State.Rest && _posed)
            {
                Body.SetMoveDir(Vector3.zero);
            }
            else if (_bedDirect.HasValue && St == State.Sleep)
            {
                // bed confirmed visible and reachable: walk straight in, no waypoints to dwell on
                MoveTowards(_bedDirect.Value, 0.3f);
            }
            else if (_detour.HasValue)
            {
                MoveTowards(_detour.Value, 0.5f);
            }
            else if (NavI.Active && !Working)
            {
                // The nav path is not followed while Working, so the target or goal branches below
                // steer instead.
                MoveTowards(NavI.Next, 0.5f);
            }
            else if (_approach.HasValue && St == State.GoRock)
            {
                MoveTowards(_approach.Value, 0.5f);
            }
            else if (Target)
            {
                MoveTowards(Target.transform.position, 0.5f);
            }
            else if (Goal.HasValue)
            {
                MoveTowards(Goal.Value, 0.5f);
            }

            // Fast loop for threats.
            if (Time.time > _fireT)
            {
                _fireT = Time.time + 0.25f;
                FireCheck();
            }

            // The decision logic below runs at most every 0.5 s. The counter is zeroed rather than
            // reduced, so any time past 0.5 s is dropped.
            _tick += Time.deltaTime;
            if (_tick < 0.5f)
            {
                return;
            }
            _tick = 0f;

            AttachFailsafe();
            FeetCheck();
            DoorTick();
            CloseBehind();

            VillageStone stone = VillageStone.Home(transform.position);
            if (!stone)
            {
                _skip = "no Village Stone loaded within 250 m (" + VillageStone.All.Count + " loaded)";
                return;
            }

            if (RescueHome(stone))
            {
                return;
            }
            // far from the village base -> head home (unless that was the decision)
            if (!(Target && St != State.Wander && Vector3.Distance(Target.transform.position, stone.transform.position) < stone.Radius * 1.5f &&
                  Vector3.Distance(transform.position, stone.transform.position) < stone.Radius * 1.5f + 30f) &&
                !VillageStone.Nearest(transform.position) && Time.time > _homeLogT)
            {
                // Don't drop a bed-bound villager the instant he's past the stone's radius - walking
                // home from a task is exactly how he gets 500 m away before lying down, and re-aiming
                // at the stone mid-trip is what made him pace in front of his own bed. A decided bed
                // task stays as the target.
                _homeLogT = Time.time + 30f;
                if (St == State.Sleep || St == State.Rest)
                {
                    ZLog.Log("[Villagers] " + Npc + ": " + Vector3.Distance(transform.position, stone.transform.position).ToString("0") +
                             " m from the Village Stone while " + St + " - keeping the bed as target, navmesh path leads home");
                }
                else
                {
                    ZLog.Log("[Villagers] " + Npc + ": " + Vector3.Distance(transform.position, stone.transform.position).ToString("0") +
                             " m from the Village Stone (outside its " + (stone.Radius * 1.5f).ToString("0") + " m range) - heading home");
                }
                // Sleep and Rest keep their bed or stone target; only other states are sent back
                // to a home point.
                if (St != State.Sleep && St != State.Rest)
                {
                    Target = null;
                    Goal = HomePoint(stone, transform.position, false);
                    St = State.Wander;
                }
            }

        // re-check the worn armor every 30 s
        if (_armorT <= Time.time) { _armorT = Time.time + 30f; EquipArmor(stone); }

            // Villagers whose nearest stone is this one are ranked by ZDO id, and the first
            // Beds(stone) of them count as housed. Because the id order is stable, the same ones
            // stay homeless every tick. With 5 villagers and 3 beds, ranks 3 and 4 are homeless. A
            // villager missing from the list gets IndexOf -1 and is never homeless.
            Homeless = VillagersApi.AllVillagers().Where(v => VillageStone.Nearest(v.transform.position) == stone).OrderBy(v => v.NView.GetZDO().m_uid.ID)
                .ToList()
                .IndexOf(this) >= Recruitment.Beds(stone);
            if (Homeless)
            {
                // Homeless villagers return here, before the threat, hurt and sleep handling
                // below, so none of that runs for them.
                SetTask(Villagers.Job.Idle, State.Wander);
                if (!Goal.HasValue) { Goal = HomePoint(stone, transform.position, false); }
                Target = null;
                LogState();
                return;
            }

            // A wild threat the villagers could handle (see VillagersApi.RaiseOverride) wakes them
            // just like a nearby monster would: leave the bed and let the API-driven branch steer them.
            if (VillagersApi.RaiseOverride(this, stone))
            {
                if (St == State.Sleep)
                {
                    ZLog.Log("[Villagers] " + Npc + " woken by danger");
                }
                Detach("danger");
                NavI.Clear(); // the old route would out-steer the API's Target
                St = State.Addon;
                return;
            }
            if (St == State.Addon)
            {
                St = State.Idle;
                Target = null;
                Goal = null;
                Run = false;
            }

            if (_wasWeak != Weakened)
            {
                _wasWeak = Weakened;
                ApplyStats();
                if (!_wasWeak) { ZLog.Log("[Villagers] " + Npc + " is no longer weakened"); }
            }

            // A badly wounded villager puts down what he's doing and makes for a bed to rest,
            // rather than keeping at it. Once fully healed he goes back to work.
            if (St != State.Dodge && St != State.Rest && Body.GetHealthPercentage() <= 0.5f)
            {
                Detach("hurt");
                St = State.Rest;
                Target = Bed(stone);
                Goal = null;
                Job = Villagers.Job.Idle;
                ZLog.Log("[Villagers] " + Npc + " hurt (" + Body.GetHealthPercentage().ToString("P0") + ") -> resting at " +
                         (Target == stone.gameObject ? "Village Stone" : "bed"));
            }

            bool sleeping = IsSleepTime();

            // This block runs once per sleep period. It clears bans, nudges and stuck tries, so
            // beds banned the night before become candidates again.
            if (_seenEpoch != SleepEpoch)
            {
                _seenEpoch = SleepEpoch;
                _blacklist.Clear();          // new sleep period: forget earlier bans
                _bedNudged = false;
                _stuckTries = 0;
                // A villager still on the ground from an earlier period is detached so he can try
                // a real bed.
                if (_attached && !_bedObj)
                {
                    Detach("vv_sleep: retry real bed");  // lying on the ground: try a real bed again
                    St = State.Idle;
                }
                if (St == State.Sleep && !_attached)
                {
                    St = State.Idle;
                }
                _bedTripT = Time.time;
                _stairPhase = 0;
                ZLog.Log("[Villagers] " + Npc + ": vv_sleep - cleared bed bans, re-resolving bed");
            }
            // A resting villager is not switched to Sleep, so healing finishes first.
            if (sleeping && St != State.Sleep && St != State.Rest)
            {
                _bedTripT = Time.time; _stairPhase = 0;
                St = State.Sleep;
                Job = Villagers.Job.Idle;
                Goal = null;
                Target = Bed(stone);
                Run = false;
                ZLog.Log("[Villagers] " + Npc + " heads to " +
                         (Target == stone.gameObject ? "the Village Stone" : "bed") + " for the night");
            }

            if (St == State.Sleep)
            {
                if (!sleeping)
                {
                    _bedDirect = null; _bedNudged = false;
                    Detach("woke up");
                    St = State.Idle;
                    Target = null;
                    ZLog.Log("[Villagers] " + Npc + " wakes up");
                }
                else
                {
                    if (!_attached)
                    {
                        if (!Target) { Target = Bed(stone); }
                        Bed bd = Target ? Target.GetComponent<Bed>() : null;
                        if (bd)
                        {
                            float bdist = Reach(Target);
                            if (BedTimeout(bd, bdist))
                            {
                                LogState();
                                return;
                            }
                            StairStep(bd);
                            // clear view to the bedroll -> straight line, bypass waypoints.
                            // Unreachable bed + clear sight = sleeping through walls, so vertical distance gates it.
                            if (!_detour.HasValue && bdist < 8f &&
                                Mathf.Abs(SleepPoint(bd).y - transform.position.y) < 1.5f && BedLos(bd, transform.position, transform, out _))
                            {
                                if (!_bedDirect.HasValue) { ZLog.Log("[Villagers] " + Npc + ": bed in clear view " + bdist.ToString("0.0") + " m away - walking straight in"); }
                                // A direct walk needs a bed within 8 m, less than 1.5 m of height
                                // difference and a clear line of sight. Clearing the path keeps
                                // old waypoints from pulling him back.
                                _bedDirect = SleepPoint(bd); NavI.Clear();
                            }
                            else
                            {
                                _bedDirect = null; NavTick();
                            }
                            // He attaches at 1.5 m only when no built piece blocks the mattress.
                            if (bdist < 1.5f && BedClear(bd))   // close enough and nothing built between him and the mattress
                            {
                                _bedDirect = null; _bedNearT = 0f; AttachBed(bd);
                            }
                            else if (bdist < 3f)
                            {
                                // Within 3 m of the bed but not attaching - don't dance in
                                // front of the bed forever, snap him in after 6 s.
                                if (_bedNearT == 0f) { _bedNearT = Time.time; }
                                else if (Time.time - _bedNearT > 6f)
                                {
                                    // The 6 s snap skips the blocker check, so he gets in even
                                    // with a piece in the way.
                                    ZLog.Log("[Villagers] " + Npc + ": " + bdist.ToString("0.0") + " m from bed for 6 s without getting in - snapping into it");
                                    _bedDirect = null; _bedNearT = 0f; NavI.Clear(); _detour = null; AttachBed(bd);
                                }
                            }
                            else { _bedNearT = 0f; }
                        }
                        else if (Target && Reach(Target) < 2.5f)
                        {
                            // With no usable bed the target is the stone, and within 2.5 m of it
                            // he lies on the ground.
                            AttachGround(stone);  // no usable bed: directly on the ground
                        }
                        else { NavTick(); }
                        CheckStuck();
                    }
                    // A ground sleeper looks for a free bed again at most once every 60 s.
                    if (_attached && !_bedObj && Time.time > _groundRetryT)  // on the ground: retry a bed every 60 s
                    {
                        _groundRetryT = Time.time + 60f;
                        GameObject freebed = stone.BedFor(this, id => _blacklist.Contains(id));
                        if (freebed)
                        {
                            Detach("bed available again");
                            Target = freebed;
                            _bedNudged = false;
                            ZLog.Log("[Villagers] " + Npc + ": retrying bed " + freebed.transform.position.ToString("F0"));
                        }
                    }
                    if (_attached)
                    {
                        // This heal applies 1% of max health per 0.5 s tick while attached, so an
                        // empty bar refills in about 50 s.
                        Body.Heal(Body.GetMaxHealth() * 0.01f, false);  // regeneration while attached
                    }
                    LogState();
                    return;
                }
            }

            if (St == State.Rest)
            {
                if (Near(Target, 2.5f))
                {
                    // Resting heals 3% per tick within 2.5 m of the target, so going from 50% to
                    // full takes about 17 ticks, roughly 8.5 s.
                    Body.Heal(Body.GetMaxHealth() * 0.03f, false);
                    Pose(true);
                }
                else { NavTick(); }
                // The 0.999 threshold leaves room for float rounding, so he is not stuck waiting
                // for an exact 1.0.
                if (Body.GetHealthPercentage() >= 0.999f)
                {
                    ZLog.Log("[Villagers] " + Npc + " fully healed -> back to work");
                    Pose(false);
                    St = State.Idle;
                    Target = null;
                }
                CheckStuck();
                LogState();
                return;
            }

            // Never wander into a tree that's about to fall on him: only start a fresh dodge here.
            if (St != State.Dodge && St != State.Sleep && St != State.Rest && TreeSafety.Danger(transform.position, out Vector3 safe))
            {
                St = State.Dodge; Target = null; Goal = safe; _dodgeUntil = Time.time + 6f; Run = true;
                Dbg("moving clear of a falling tree");
            }
            CheckStuck();
            // Dodging isn't a task decision: the decision clock keeps counting in the
            // background so the villager doesn't snap straight into a new job afterwards.
            if (St != State.Dodge)
            {
                // In Idle a decision is made on every tick, without waiting for the decision
                // timer.
                if (Time.time >= _decideT || St == State.Idle) { Decide(stone); }
            }
            Act(stone);
            NavTick();

            int cw = CarriedWood;
            // A drop of carried wood is reported only when no deposit, craft or death set the flag
            // this tick. The flag is cleared after every check.
            if (cw < _lastCarry && !_explainedDrop)
            {
                // cargo disappeared with no deposit/craft/death: a racing double-add or a deleted item
                ZLog.LogWarning("[Villagers][items] " + Npc + ": cargo dropped " + _lastCarry + " -> " + cw + " with no deposit/craft/death (state " + St + "); now holding: " + ItemLog.Dump(Body.GetInventory()));
            }
            if (cw != _lastCarry) { MarkInvDirty(); }
            _lastCarry = cw;
            _explainedDrop = false;

            SaveInv();
            ZDO zdo = NView.GetZDO();
            zdo.Set("vv_wood", CarriedWood);
            // vv_job is written only when it differs, while vv_wood is set on every tick.
            if (zdo.GetInt("vv_job", 0) != (int)Job)
            {
                zdo.Set("vv_job", (int)Job);  // nameplate must not read other clients' _job
            }
            LogState();
        }

        // --------------- sleep ---------------

        // A free bed for him, or the Village Stone itself when there is none (retried every 60 s).
        private GameObject Bed(VillageStone st)
        {
            GameObject bed = st.BedFor(this, id => _blacklist.Contains(id));
            if (bed)
            {
                return bed;
            }
            ZLog.Log("[Villagers] " + Npc + ": no usable bed right now (" + st.BedReport(this, id => _blacklist.Contains(id)) +
                     ") - sleeping at the Village Stone, will retry in 60 s");
            // The ground retry timer is armed here so the 60 s retry below starts now.
            _groundRetryT = Time.time + 60f;
            return st.gameObject;
        }

        // Counts a failed trip to his own bed; after the third one at night he is warped into it.
        private void BedFail(GameObject t, string how)
        {
            Bed bd = t ? t.GetComponent<Bed>() : null;
            if (!bd)
            {
                return;
            }
            try
            {
                ZDO zdo = NView.GetZDO();
                // The id is 0 when the bed has no ZDO. Failures count only against the bed stored
                // in vv_bed.
                long id = bd.GetComponent<ZNetView>()?.GetZDO()?.m_uid.ID ?? 0u;
                if (zdo == null || id == 0 || zdo.GetLong("vv_bed", 0L) != id)
                {
                    return;
                }
                int fails = zdo.GetInt("vv_bed_fail", 0) + 1;
                zdo.Set("vv_bed_fail", fails);
                ZLog.Log("[Villagers][beds] " + Npc + ": couldn't reach my bed #" + id + " (" + how + ") - failure " + fails + "/3" +
                         (fails >= 3 ? ", will reassign" : ""));
                // The count is not reset here, so every failed trip from the third on warps him at
                // night. Only reaching the bed in AttachBed clears it.
                if (fails >= 3 && St == State.Sleep && IsSleepTime() && !_attached)
                {
                    ZLog.Log("[Villagers][beds] " + Npc + ": LAST RESORT - " + fails + " walking trips to bed #" + id + " failed, warping into it");
                    SnapToBed(bd, fails + " failed trips");
                }
            }
            catch { }
        }

        // Places him beside the bed (open side first, else clear ground) and attaches him to it.
        private void SnapToBed(Bed bd, string why)
        {
            // The spot is tried beside the bed's open side first, then on clear ground twice. If
            // none is found he is attached from where he stands.
            Vector3? spot = OpenSidePoint(bd, out _) ??
                            ClearGroundPoint(bd.transform.position, out _, bd) ??
                            ClearGroundPoint(bd.transform.position, out _);
            if (spot.HasValue)
            {
                PlaceAt(spot.Value);
            }
            NavI.Clear();
            _detour = null; _bedDirect = null; _bedNearT = 0f;
            // Stuck tracking restarts from the new spot so the warp is counted neither as progress
            // nor as being stuck. With MaxValue, any later distance counts as an improvement.
            _stuckTries = 0; _bestD = float.MaxValue; _bestT = Time.time;
            _lastPos = transform.position; _stuckT = Time.time;
            Target = bd.gameObject;
            _entrySnap = true;
            AttachBed(bd);
            ZLog.Log("[Villagers][beds] " + Npc + ": night fallback (" + why + ") - snapped " +
                     (spot.HasValue ? "beside bed at " + spot.Value.ToString("F1") + " and " : "") +
                     "into bed #" + bd.GetComponent<ZNetView>()?.GetZDO()?.m_uid.ID);
        }

        public static Vector3 SleepPoint(Bed bed)
        {
            // Without a spawn point the bed's origin is used.
            return bed.m_spawnPoint ? bed.m_spawnPoint.position : bed.transform.position;
        }

        // Clear view from chest height (feet+1) to the mattress. Only built pieces block it; the bed
        // itself, the sleeper, other beds, characters and floor-like surfaces (normal pointing up) don't.
        public static bool BedLos(Bed bed, Vector3 standAt, Transform self, out GameObject blocker)
        {
            blocker = null;
            // The ray runs from 1 m above the feet to 0.6 m above the sleep point.
            Vector3 from = standAt + Vector3.up * 1f;
            Vector3 ray = SleepPoint(bed) + Vector3.up * 0.6f - from;
            // The mask -1 tests all layers, and trigger colliders are ignored.
            foreach (RaycastHit hit in Physics.RaycastAll(from, ray.normalized, ray.magnitude, -1, QueryTriggerInteraction.Ignore))
            {
                Transform t = hit.collider.transform;
                if (t.IsChildOf(bed.transform) || (self && t.IsChildOf(self)))
                {
                    continue;
                }
                // Beds, characters and surfaces whose normal has y above 0.7 (slopes under about
                // 45 degrees) are passed through. Any piece hit blocks, whatever the order of
                // hits.
                if (hit.collider.GetComponentInParent<Bed>() || hit.collider.GetComponentInParent<Character>() || hit.normal.y > 0.7f)
                {
                    continue;
                }
                if (hit.collider.GetComponentInParent<Piece>() || hit.collider.GetComponentInParent<WearNTear>())
                {
                    // The root object is reported as the blocker so the log names the whole piece.
                    blocker = hit.collider.transform.root.gameObject;
                    return false;
                }
            }
            return true;
        }

        private bool BedClear(Bed bed)
        {
            if (BedLos(bed, transform.position, transform, out GameObject blocker))
            {
                return true;
            }
            // The log and the Blocked report to navigation happen at most once every 10 s while
            // the bed stays blocked.
            if (Time.time > _bedBlockLog)
            {
                _bedBlockLog = Time.time + 10f;
                ZLog.Log("[Villagers] " + Npc + ": bed blocked by " + Utils.GetPrefabName(blocker) + ", pathing to open side");
                NavI.Blocked();
            }
            return false;
        }

        private void AttachBed(Bed bed)
        {
            Transform spot = bed.m_spawnPoint ? bed.m_spawnPoint : bed.transform;
            if (!bed.m_spawnPoint)
            {
                ZLog.Log("[Villagers] " + Npc + ": bed " + Utils.GetPrefabName(bed.gameObject) + " has no spawn point, using its origin");
            }
            try
            {
                // reaching his own bed resets its failure count
                ZDO zdo = NView.GetZDO();
                // The failure count is reset only for his own bed, and only when it is non-zero,
                // so no ZDO write happens otherwise.
                long id = bed.GetComponent<ZNetView>()?.GetZDO()?.m_uid.ID ?? 0u;
                if (zdo != null && id != 0 && zdo.GetLong("vv_bed", 0L) == id && zdo.GetInt("vv_bed_fail", 0) != 0)
                {
                    zdo.Set("vv_bed_fail", 0);
                }
            }
            catch { }
            // The bed object is stored before Attach runs.
            _bedForAttach = bed.gameObject;
            Attach(spot.position, spot.rotation,
                   "bed " + Utils.GetPrefabName(bed.gameObject) + "#" + bed.GetComponent<ZNetView>()?.GetZDO()?.m_uid.ID);
        }

        // Sleeping on the ground next to the stone, each villager on his own side of it.
        private void AttachGround(VillageStone st)
        {
            // The hash gives one of 8 slots, 45 degrees apart at 2.5 m from the stone. Slot 3, for
            // example, lies at 135 degrees. Two villagers can share a slot.
            int slot = Mathf.Abs(Npc.GetHashCode()) % 8;
            Vector3 dir = Quaternion.Euler(0f, slot * 45f, 0f) * Vector3.forward;
            Vector3 p = st.transform.position + dir * 2.5f;
            // He is snapped to solid ground when a height is found; otherwise he keeps the stone's
            // height.
            if (ZoneSystem.instance && ZoneSystem.instance.GetSolidHeight(p, out float h, 1000))
            {
                p.y = h;
            }
            _bedForAttach = null;
            // -dir turns him to face the stone.
            Attach(p, Quaternion.LookRotation(-dir), "the ground by the Village Stone");
        }
    }
}
