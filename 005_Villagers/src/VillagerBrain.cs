using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Villagers
{
    /// <summary>The villager mind: jobs, Zzz, wander.</summary>
    public partial class VillagerBrain : MonoBehaviour, Hoverable
    {
        public State St = State.Idle;
        public int Trait;              // 0 none, 1 swift, 2 strong, 3 keen, 4 stalwart, 5 master builder, 6 hardy
        private float _noHomeLogT; // throttle for the spot-unhealthy explanation
        public const string HaulKey = "vv_haul";
        public bool Homeless;      // sleeps in the open: evicted, burned or otherwise homeless
        public GameObject Target;
        public Vector3? Goal;
        public bool Run;
        private float _tick, _actT, _decideT;
        private float _stuckT;
        private Vector3 _lastPos;

        /// <summary>Loose cargo in the bag (no worn gear), minus what the village currently has no room for.</summary>
        public int CarriedWood => !Body ? 0 :
            Body.GetInventory().GetAllItems().Where(IsCargo).Where(i => !NoHomeNow(i)).Sum(i => i.m_stack);

        /// <summary>Is there a box or chest in the village that takes this prefab? Cached for 5 s per prefab.</summary>
        public static bool HasHome(VillageStone s, string prefab)
        {
            // No stone or no prefab name counts as having a home, so such items are never filtered
            // out of the carried count.
            if (!s || string.IsNullOrEmpty(prefab)) return true;
            // Answers are shared by all villagers of a stone and keyed by stone and prefab name.
            string key = s.GetInstanceID() + ":" + prefab;
            if (_homeT.TryGetValue(key, out var t) && Time.time - t < 5f) return _homeOk[key];
            // First choice is a sorting box that accepts this prefab; the chest scan below is the
            // fallback.
            bool ok = StorageBox.Accepting(s, prefab, s.transform.position, null, out _) != null;
            if (!ok)
            {
                var drop = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
                if (drop)
                {
                    string nm = drop.m_itemData.m_shared.m_name;
                    ok = s.Chests().Any(ch =>
                    {
                        var inv = ch.GetInventory();
                        // A chest qualifies by a free slot or by a same-named stack that still has
                        // room below its max stack size.
                        return inv != null && (inv.GetEmptySlots() > 0 || inv.GetAllItems().Any(x => x.m_shared.m_name == nm && x.m_stack < x.m_shared.m_maxStackSize));
                    });
                }
            }
            // Both outcomes are cached, so a full village is rechecked at most every 5 s per
            // prefab.
            _homeT[key] = Time.time;
            _homeOk[key] = ok;
            return ok;
        }
        /// <summary>
        /// An item counts as unplaceable only when it has a drop prefab, the villager stands in a
        /// village, and no container there takes it.
        /// </summary>
        private bool NoHomeNow(ItemDrop.ItemData i)
        {
            if (!i.m_dropPrefab) return false;
            var s = VillageStone.Home(transform.position);
            return s && !HasHome(s, i.m_dropPrefab.name);
        }
        /// <summary>
        /// Worn gear is never cargo; equipable items count as cargo only once tagged with HaulKey.
        /// </summary>
        public static bool IsCargo(ItemDrop.ItemData i) => !i.m_equipped && (!i.IsEquipable() || IsHaul(i));
        public static bool IsHaul(ItemDrop.ItemData i) => i.m_customData != null && i.m_customData.ContainsKey(HaulKey);
        public static void MarkHaul(ItemDrop.ItemData i)
        {
            // Only equipable items are tagged, since everything else is cargo anyway.
            if (!i.IsEquipable()) return;
            if (i.m_customData == null) i.m_customData = new Dictionary<string, string>();
            i.m_customData[HaulKey] = "1";
        }

        private void Awake()
        {
            NView = GetComponent<ZNetView>();
            Body = GetComponent<Humanoid>();
            var z = NView ? NView.GetZDO() : null;
            if (z != null)
            {
                Npc   = z.GetString("vv_name", Npc);
                Tier  = z.GetInt("vv_tier", 1);
                Trait = z.GetInt("vv_trait", 0);
                Job   = (Job)z.GetInt("vv_job", (int)Job.Idle);
            }
            ApplyStats();
        }

        public void ApplyStats()   // tier and trait stats
        {
            if (!Body) return;
            // Tier adds 40% of the 60 base per step: tier 1 is 60, tier 3 is 60 * 1.8 = 108.
            float hp = 60f * (1f + 0.4f * (Tier - 1));
            // Trait multipliers apply before the weakness factor, so a weakened stalwart still
            // keeps the 1.3x relative to others.
            if (Trait == 4) hp *= StalwartHp;
            if (Trait == 6) hp *= HardyHp;
            if (Weakened) hp *= Death.WeakHealth;       // post death-matter weakness
            Body.SetMaxHealth(hp);
            // Work speed gains 20% per tier above 1, e.g. tier 3 gives 1.4, then scaled down while
            // weakened.
            WorkMult = (1f + 0.2f * (Tier - 1)) * (Weakened ? Death.WeakWork : 1f);
            CarryMax = Trait == 2 ? StrongCarry : BaseCarry;
            // 1.92 is 1.6 * 1.2; the run speed is set outright rather than scaled.
            if (Trait == 1) { Body.m_runSpeed = 6f; Body.m_walkSpeed = 1.9200001f; }   // swift: 1.2x
        }

        /// <summary>
        /// False whenever the view, ZDO or network is missing, so stats fall back to full strength.
        /// </summary>
        public bool Weakened => NView && NView.GetZDO() != null && ZNet.instance &&
            ZNet.instance.GetTimeSeconds() < NView.GetZDO().GetFloat("vv_weak_until", 0f);
        /// <summary>
        /// The clamp keeps an out-of-range saved trait from indexing past the trait table.
        /// </summary>
        public string TraitName => Recruitment.Traits[Mathf.Clamp(Trait, 0, Recruitment.Traits.Length - 1)];
        public const float SwiftMult = 1.2f, KeenChop = 1.5f, StalwartHp = 1.3f, HardyHp = 1.5f;
        public const int BaseCarry = 20, StrongCarry = 40; // a strong one carries twice as much
        private bool _wasWeak;
        public string Title => $"{Npc} the {Job}";
        public string GetHoverName() => Npc;             // keeps the inspect keys, see Hoverable
        public float GetHoverOffset() => 0f;
        public string GetHoverText() => Localization.instance.Localize(
            $"{Npc}  <size=80%>(tier {Tier}{(Trait > 0 ? ", " + TraitName : "")})</size>\nTask: {Job}  State: {(Homeless ? "no bed!" : St.ToString())}\nCarrying: {CarriedWood} items");

        private void Start() { Refresh(); VillagersApi.RaiseSpawned(this); }   // other mods get the villager now spawned

        private bool _invLoaded; private float _saveT;
        public ZNetView NView { get; private set; }
        public Humanoid Body { get; private set; }

        private void LoadInv()
        {
            var z = NView ? NView.GetZDO() : null;
            // Only the owner loads, so non-owners never mark the inventory loaded and never save
            // over it.
            if (z == null || !NView.IsOwner()) return;
            // Set before the empty check so a fresh villager with nothing saved still starts
            // saving.
            _invLoaded = true;
            var b64 = z.GetString("vv_inv", "");
            if (string.IsNullOrEmpty(b64)) { ZLog.Log($"[Villagers][items] {Npc}: no saved inventory"); return; }
            try
            {
                var inv = Body.GetInventory();
                inv.Load(new ZPackage(b64));
                // Saved items come back flagged equipped without being worn; clearing the flag
                // first lets EquipItem actually put them on.
                foreach (var it in inv.GetAllItems().Where(i => i.m_equipped).ToList()) { it.m_equipped = false; Body.EquipItem(it, false); }
                ZLog.Log($"[Villagers][items] {Npc}: inventory restored: {ItemLog.Dump(inv)}");
                // Baseline for the carried count, so restored cargo is not read as freshly picked
                // up.
                _lastCarry = CarriedWood;
            }
            catch (Exception e) { ZLog.LogWarning($"[Villagers] {Npc}: inventory load failed: {e.Message}"); }
        }
        public void MarkInvDirty() => _saveT = 0f;       // save on the next pass
        private void SaveInv()
        {
            // Saves are throttled to one per 5 s; MarkInvDirty zeroes the timer to force the next
            // pass through.
            if (!_invLoaded || Time.time < _saveT) return;
            _saveT = Time.time + 5f;
            var pkg = new ZPackage();
            Body.GetInventory().Save(pkg);
            NView.GetZDO().Set("vv_inv", pkg.GetBase64());
        }

        public void Refresh(bool first = false)
        {
            var z = NView ? NView.GetZDO() : null;
            if (z == null || !Body) return;
            // Looks are rolled once by the owner, only when no hair has been stored yet.
            if (NView.IsOwner() && string.IsNullOrEmpty(z.GetString("vv_hair", ""))) HumanBody.RollLooks(z);
            Npc   = z.GetString("vv_name", Npc);
            Job   = (Job)z.GetInt("vv_job", (int)Job);
            Body.m_name = Title;
            HumanBody.ApplyLooks(Body, z);
        }
        private float _lookT;
        private float _errLogT;
        private void LateUpdate()   // looks arrive after Start: re-draw regularly, cheap
        {
            _lookT -= Time.deltaTime;
            // Every 2 s the name, job and looks are re-read from the ZDO so values synced after
            // Start show up.
            if (_lookT <= 0f) { _lookT = 2f; Refresh(); }
        }

        public ItemDrop.ItemData Held => Body.GetCurrentWeapon();

        /// <summary>Equip the best matching tool for this task: a better one in a village chest wins.
        /// Starter tools are only created when there is no tool to be had at all.</summary>
        public ItemDrop.ItemData EquipFor(Job task, VillageStone s, int minTier = 0)
        {
            var inv = Body.GetInventory();
            // Broken tools with durability are skipped so a villager never equips one at 0.
            bool ok(ItemDrop.ItemData i) => HumanBody.IsTool(i, task) && i.m_shared.m_toolTier >= minTier && (!i.m_shared.m_useDurability || i.m_durability > 0f);
            var best = inv.GetAllItems().Where(ok).OrderByDescending(HumanBody.Score).FirstOrDefault();   // highest tool tier first, hoarded worse copies lose
            var cand = HumanBody.PeekBest(s, ok);
            // A chest tool is taken only when it strictly outscores the best carried one; a tie
            // keeps the carried tool.
            if (cand != null && (best == null || HumanBody.Score(cand) > HumanBody.Score(best)))
            {
                best = HumanBody.TakeBest(s, ok, Npc);
                inv.AddItem(best);
                Dbg($"took {best.m_shared.m_name} from chest");
            }
            // Starter tools are only made when no minimum tier is asked, so tiered jobs never get
            // a starter tool.
            if (best == null && minTier <= 0)
            {
                // no tool anywhere: start with a starter one
                best = HumanBody.Starter(task);
                if (best != null) { inv.AddItem(best); ItemLog.Created(Npc, best, $"no {task} tool anywhere"); }
            }
            if (best != null && Held != best) Body.EquipItem(best, true);   // right hand only
            return best;
        }

        /// <summary>Wear the best armour per slot: a better piece in a village chest wins; bare chest and legs get rags.</summary>
        public void EquipArmor(VillageStone s)
        {
            var inv = Body.GetInventory();
            var slots = new[]
            {
                ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Helmet,
                ItemDrop.ItemData.ItemType.Shoulder, ItemDrop.ItemData.ItemType.Shield
            };
            foreach (var slot in slots)
            {
                var worn = inv.GetAllItems().FirstOrDefault(i => i.m_shared.m_itemType == slot && i.m_equipped);
                Func<ItemDrop.ItemData, bool> fits = i => i.m_shared.m_itemType == slot;
                var cand = HumanBody.PeekBest(s, fits);
                // Chest armour replaces the worn piece only on a strictly higher score; the old
                // piece stays in the bag.
                if (cand != null && (worn == null || HumanBody.Score(cand) > HumanBody.Score(worn)))
                {
                    var got = HumanBody.TakeBest(s, fits, Npc);
                    inv.AddItem(got);
                    Body.EquipItem(got, false);
                    continue;
                }
                // Rags only fill an empty chest or legs slot; helmet, shoulder and shield may stay
                // bare.
                if (worn == null && (slot == ItemDrop.ItemData.ItemType.Chest || slot == ItemDrop.ItemData.ItemType.Legs))
                {
                    var rags = HumanBody.Make(slot == ItemDrop.ItemData.ItemType.Chest ? "ArmorRagsChest" : "ArmorRagsLegs");
                    inv.AddItem(rags);
                    Body.EquipItem(rags, false);
                }
            }
        }

        private Nav NavI => _nav ?? (_nav = new Nav(this));
        private Nav _nav;
        public float Reach(GameObject g) => Nav.Reach(transform.position, g);

        private int _lastCarry;
        private bool _explainedDrop;   // why a cancel dropped logs
        private float _sideT;

        /// <summary>Admin rescue: a hard reset back to the stone for a stuck villager.
        /// Only works where the body is owned. Keeps gear, bed and tier.</summary>
        public string ResetNow(VillageStone s, string by)
        {
            // Moving an unowned body would be overwritten by the owner's sync, so the reset
            // refuses.
            if (!NView || !NView.IsValid() || !NView.IsOwner()) return $"{Npc}: not owned by the server";
            if (NView.GetZDO().GetInt("vv_exp_state", 0) != 0) return $"{Npc} is away on an expedition - not reset";
            // Claims on orders, smelters, crops and fires are handed back first so other villagers
            // can take them up.
            if (_order != null) { Crafting.Release(s, _order.prefab); _order = null; }
            if (_smelter) { Smelting.Release(_smelter); _smelter = null; }
            if (_attached) Detach("reset");
            if (_sitting) StopSit("reset");
            ReleaseSeat();
            Target = null; Goal = null; _detour = null; _approach = null; _fleeTo = null; _bedDirect = null;
            NavI.Clear(); _blacklist.Clear();
            // All work cool-downs are zeroed so the villager can take any job right after the
            // reset.
            _noTreeUntil = _noRockUntil = _noStumpUntil = _noRepairUntil = _noCraftUntil = _noSmeltUntil = _noForageUntil = _noLootUntil = _noFarmUntil = _noFireUntil = 0f;
            if (_crop) { Farming.Release(_crop); _crop = null; }
            _farmSpot = null;
            if (_fire) { Firekeeping.Release(_fire); _fire = null; }
            Job = Job.Idle; St = State.Idle; Run = false; _actT = 0f; _decideT = 0f; _wdT = Time.time;
            // A flat or vertical stone forward falls back to world forward so the direction never
            // normalizes from near zero.
            var fwd = s.transform.forward; fwd.y = 0f; if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            var guess = s.transform.position + fwd.normalized * 2f;
            var p = guess;
            // The spot 2 m in front of the stone is snapped to the navmesh within 3 m; with no
            // match the raw point is used.
            if (Pathfinding.instance && Nav.FindValid(Pathfinding.instance, out var v, guess, 3f, Nav.Agent)) p = v;
            var rb = GetComponent<Rigidbody>();
            var at = p + Vector3.up * 0.1f;
            // Rigidbody and transform are both moved and velocity cleared so physics does not pull
            // the body back.
            if (rb) { rb.position = at; rb.velocity = Vector3.zero; }
            transform.position = at;
            MarkInvDirty();
            var msg = $"[reset] {Npc} by {by} -> {p:F1} (gear/bed/tier kept)";
            ZLog.Log("[Villagers]" + msg); return msg;
        }
        public static string ResetByName(string name, string by)
        {
            // Name matching ignores case and takes the first match, so two villagers with one name
            // reset only one.
            var v = VillagersApi.AllVillagers().FirstOrDefault(x => x && string.Equals(x.Npc, name, StringComparison.OrdinalIgnoreCase));
            if (!v) return $"no villager named '{name}' loaded on the server";
            var s = VillageStone.Home(v.transform.position);
            if (!s) return $"{v.Npc}: no Village Stone near";
            return v.ResetNow(s, by);
        }

        /// <summary>An idle tour point inside the lands: jittered around the stone, on real ground, kept clear of other villagers and their goals.
        /// Nothing safe found: HomePoint.</summary>
        private Vector3 IdleRoamPoint(VillageStone st)
        {
            // The roam radius is held to 90% of the village radius so tour points stay inside the
            // lands.
            float want = Mathf.Min(RoamRadius, st.Radius * 0.9f);
            var others = VillagersApi.AllVillagers().Where(v => v && v != this).ToList();
            // Up to 12 random tries; a miss on all of them falls back to HomePoint.
            for (int i = 0; i < 12; i++)
            {
                var r = UnityEngine.Random.insideUnitCircle * want;
                var c = st.transform.position + new Vector3(r.x, 0f, r.y);
                if (!Pathfinding.instance || !Nav.FindValid(Pathfinding.instance, out var p, c, 2f, Nav.Agent)) continue;
                // Points more than 12 m above or below the stone are rejected, so villagers do not
                // roam onto cliffs or into pits.
                if (Mathf.Abs(p.y - st.transform.position.y) > 12f) continue;
                if (Hazard(p, 1f)) continue;     // never stroll through flames
                // A point is refused within 3 m of another villager or of the goal of one who is
                // wandering.
                if (others.Any(v => Vector3.Distance(v.transform.position, p) < 3f || v.St == State.Wander && v.Goal.HasValue && Vector3.Distance(v.Goal.Value, p) < 3f)) continue;
                return p;
            }
            return HomePoint(st, transform.position, true);
        }

        private Chair _seat;
        private bool _sitting;
        private float _sitUntil;
        private float _sitHp;            // hp logged at sit down: any drop means hostiles worked it out
        private Vector3 _sitPos;
        private Quaternion _sitRot;
        private string _sitAnim;

        /// <summary>Find a free chair to sit on (sometimes) or a burning fire to warm up by.
        /// Returns false when nothing fits so the caller wanders instead.</summary>
        private bool IdleSpot(VillageStone s)
        {
            // Chairs are tried 60% of the time; otherwise, or when no chair fits, a fire is tried.
            if (UnityEngine.Random.value < 0.6f)
            {
                // Chairs reserved by another villager or blacklisted are skipped; the nearest free
                // one wins.
                var seat = Physics.OverlapSphere(s.transform.position, s.Radius).Select(c => c.GetComponentInParent<Chair>()).Distinct()
                    .Where(c => c && c.m_attachPoint && !_seats.ContainsKey(c.GetInstanceID()) && !_blacklist.Contains(c.gameObject.GetInstanceID()) && !InFlames(c.m_attachPoint.position, transform, out _))
                    .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
                if (seat)
                {
                    // a player sitting (or standing) on or next to it already: keep out of their way
                    if (!Physics.OverlapSphere(seat.m_attachPoint.position, 0.4f).Any(c => c.GetComponentInParent<Player>()))
                    {
                        // The seat is reserved on picking, before walking, so two idlers do not
                        // head for the same chair.
                        ReleaseSeat(); _seat = seat; _seats[seat.GetInstanceID()] = Npc;
                        Goal = seat.m_attachPoint.position;
                        ZLog.Log($"[Villagers][idle] {Npc}: going to sit on {Utils.GetPrefabName(seat.gameObject)} @{seat.transform.position:F0}");
                        return true;
                    }
                }
            }
            var fire = Physics.OverlapSphere(s.transform.position, s.Radius).Select(c => c.GetComponentInParent<Fireplace>()).Distinct()
                .Where(f => f && f.IsBurning()).OrderBy(f => Vector3.Distance(f.transform.position, transform.position)).FirstOrDefault();
            if (fire)
            {
                for (int i = 0; i < 6; i++)   // a few angles: not every idler piles onto the same side
                {
                    var dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                    // A spot 2.2 to 3 m out is snapped to the navmesh; the 2 m check below rejects
                    // snaps that pulled it too close.
                    var c = fire.transform.position + dir * UnityEngine.Random.Range(2.2f, 3f);
                    if (Pathfinding.instance && Nav.FindValid(Pathfinding.instance, out var v, c, 1f, Nav.Agent)) c = v;
                    else continue;
                    var off = c - fire.transform.position; off.y = 0f;
                    if (off.magnitude >= 2f && !InFlames(c, transform, out _))
                    {
                        ReleaseSeat();
                        Goal = c;
                        ZLog.Log($"[Villagers][idle] {Npc}: warming up by {Utils.GetPrefabName(fire.gameObject)} @{fire.transform.position:F0} ({off.magnitude:0.0} m)");
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Take the seat at the chair's attach point and hold the pose.</summary>
        private void StartSit()
        {
            // A chair destroyed on the way drops the reservation.
            if (!_seat || !_seat.m_attachPoint) { ReleaseSeat(); return; }
            if (Physics.OverlapSphere(_seat.m_attachPoint.position, 0.4f).Any(c => c.GetComponentInParent<Player>()))
            {
                // a player chose this chair while we walked to it: find another idea
                ZLog.Log($"[Villagers][idle] {Npc}: seat taken by a player");
                ReleaseSeat(); Goal = null; return;
            }
            _sitPos = _seat.m_attachPoint.position;
            _sitRot = _seat.m_attachPoint.rotation;
            _sitAnim = string.IsNullOrEmpty(_seat.m_attachAnimation) ? "attach_chair" : _seat.m_attachAnimation;
            NavI.Clear(); Goal = null; Target = null;
            var rb = GetComponent<Rigidbody>();
            // Kinematic so physics does not push the body off the attach point while it sits.
            if (rb) { rb.velocity = Vector3.zero; rb.isKinematic = true; }
            try { Body.HideHandItems(false, true); } catch { }   // sit without the axe in their lap
            _sitting = true;
            // Sitting lasts a random 20 to 45 s.
            _sitUntil = Time.time + UnityEngine.Random.Range(20f, 45f);   // a while, then back to work
            // Health at sit down is the baseline for the damage check.
            _sitHp = Body ? Body.GetHealth() : 0f;
            HoldSit();
            _zanim.Invoke(Body)?.SetBool(_sitAnim, true);
            ZLog.Log($"[Villagers][idle] {Npc} sat down on {Utils.GetPrefabName(_seat.gameObject)}");
        }
        private void HoldSit()   // keep the frozen sit pose
        {
            transform.position = _sitPos;
            transform.rotation = _sitRot;
            Body.SetMoveDir(Vector3.zero);
        }
        private void StopSit(string why)
        {
            // Not sitting: only the reservation is dropped, with no stand-up move.
            if (!_sitting) { ReleaseSeat(); return; }
            _sitting = false;
            _zanim.Invoke(Body)?.SetBool(_sitAnim ?? "attach_chair", false);
            var rb = GetComponent<Rigidbody>();
            if (rb) rb.isKinematic = false;
            // Stand 0.9 m in front of the seat, snapped to the navmesh within 1.5 m so the body
            // does not stand inside the chair.
            var stand = _sitPos + _sitRot * Vector3.forward * 0.9f;
            if (Pathfinding.instance && Nav.FindValid(Pathfinding.instance, out var sp, stand, 1.5f, Nav.Agent)) stand = sp;
            transform.position = stand + Vector3.up * 0.05f;
            try { _showHands.Invoke(Body, new object[] { false, true }); } catch { }
            ZLog.Log($"[Villagers][idle] {Npc} stood up ({why})");
            ReleaseSeat();
        }
        private void ReleaseSeat()
        {
            // Only our own reservation is removed, so a seat another villager has taken is left
            // alone.
            if (_seat && _seats.TryGetValue(_seat.GetInstanceID(), out var o) && o == Npc) _seats.Remove(_seat.GetInstanceID());
            _seat = null;
        }

        // navigation / goal steering (the nav pipeline: Nav.cs)
        private Vector3? _approach;         // walk to this point instead of Target center
        private GameObject _bedObj;
        private GameObject _bedForAttach;
        private float _wakeSeenT;
        private float _bedBlockLog;
        private Vector3? _bedDirect;
        private Vector3 _getUpPos;
        private float _getUpCheckUntil;
        private int _getUpFixes;
        private bool _entrySnap;
        private State _wdSt;                // park watchdog: when did state/target last change?
        private GameObject _wdTgt;
        private Vector3 _wdPos;
        private float _wdT;
        private static Vector3 _ringFor;
        private static float _ringT;
        private float _homeLogT, _hbT;   // heartbeat window + throttle for the "home ring" lines
        private float _ownLogT;          // throttle for Own()'s "cap hit" line
        private float _bestT;
        private string _skip;

        // expedition coordination
        public float? ExpWalkT;
        public float? ExpLeft;
        public float? ExpCd;
        public float ExpCdSaveT;
        public float ExpLogT;
        public float ExpSaveT;
        private bool _awayVis;    // tail hidden during an expedition walk
        private float _groundRetryT;
        private const int SnapAfter = 3;   // arrival stalls before the snap
        private int _stuckTries, _stuckId, _bestForId;   // obstacle steps between goal advances; the target ids the tries and the best distance belong to
        private int _navSig;                            // last seen mob signature
        private bool _attached;
        private bool _hidHands;
        private Vector3 _attPos;
        private Vector3 _detachPos;
        private Quaternion _attRot;
        private float _trapT;

        // rescue / flee
        private float _rescueT;
        private Vector3? _fleeTo;
        private float _fleeUntil;
        private float _fleeLogT;
        private float _rescue2;
        private float _fireT;
        private float _feetT;
        private Vector3? _hopTo;
        private int _hopTries;
        private float _hopUntil;
        private float _offSince;
        private float _bedNearT;
        private float _hopLogT;
        private float _armorT;
        private float _dodgeUntil;

        // sleep control
        public static float ForceWakeUntil;
        public static float ForceSleepUntil;
        public static int SleepEpoch;
        private int _seenEpoch;
        private bool _bedNudged;
        private bool _posed;
        private float _capLogT;
        private float _jobPickLogT;

        // work cool-downs and claims
        private float _noTreeUntil;
        private float _noRockUntil;
        private float _noStumpUntil;
        private float _noRepairUntil;
        private float _noCraftUntil;
        private float _noSmeltUntil;
        private float _noLootUntil;
        private float _noFarmUntil;
        private float _replantAt;
        private int _replantTries;
        private Farming.Spot _farmSpot;
        private Pickable _crop;
        private Crafting.Order _order;
        private Smelter _smelter;
        private Fireplace _fire;
        private float _noFireUntil;
        private float _boxLogT;
        private float _stillLogT;
        private float _forLogT;
        private float _noForageUntil;
        private float _mineLogT;
        public float MineWhyT;
        private float _navLogT;
        private float _stumpLogT;
        private Vector3? _detour;
        private float _detourUntil;

        // door routing
        private Door _exitDoor;       // door we just passed through (about to seal behind us)
        private Vector3 _exitBeyond;  // destination side, so reentry detection doesn't have to re-scan
        private float _exitUntil;
        private Door _closeDoor;      // nearby door we opened while standing in it (or just beside it); close once we've stepped free
        private Vector3 _closeFrom;   // position when opened: free once we're ~1.5 m from here
        private float _closeUntil;
        private float _jumpT;
        private float _tpT;
        private float _fleeStart;     // when the flee detour was set (progress check)
        private int _fleeJumps;       // jumps already spent on the current escape
        private string _fleeWhat;     // what set the flee goal (line for the log)

        // bed trip
        private float _bedTripT;
        private float _btBest, _btProgT;   // walk-progress watchdog: best distance to current goal, last time it improved
        private Bed _btFor;

        // stair trigger
        private int _stairPhase;
        private Vector3 _stairFoot;
        private Vector3 _stairTop;
        private GameObject _stairFor;
        private float _steerLogT;
        private float _rdT;

        // log throttles
        private float _grLogT;
        private float _dbgT;
        private string _lastDbg;
        private float _logT;
    }
}
