using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
namespace Villagers {
    /// <summary>Expedition Portal. Any villager whose home is that village can be sent away for a while: they walk
    /// to the portal, stand still "away", then reappear at the same portal with whatever the trip found, and
    /// rarely an injury or a lost piece of gear. The haul's main item defaults to the Job Board's current shortfall,
    /// otherwise it's a roll from a pool that widens with bosses killed.
    ///
    /// Switches: MaxAway (cap on villagers away at once), TripSeconds, CooldownSeconds, InjuryChance/GearLossChance.
    /// The hauled goods go straight into the villager's inventory. A villager who left stays gone for the whole trip,
    /// even across reloads ("vv_exp_state/until/target/portal/left" ZDO state).
    /// </summary>
    public class ExpeditionPortal : MonoBehaviour {
        public static readonly List<ExpeditionPortal> All = new List<ExpeditionPortal>();
        public const string KState = "vv_exp_state";     // 0 none, 1 heading to the portal, 2 away
        public const string KUntil = "vv_exp_until";     // total trip length in seconds (set at departure)
        public const string KTarget = "vv_exp_target";   // the item the trip is after
        public const string KPortal = "vv_exp_portal";   // the portal (or departure) spot
        public const string KLeft = "vv_exp_left";       // remaining seconds while away (saved once a second)
        public const string KCd = "vv_exp_cd";           // cooldown seconds remaining (saved every 5 s while counting down)
        public static int MaxAway = 1;
        public static float TripSeconds = 120f;
        public static float CooldownSeconds = 120f;   // time between trips, per villager
        public static float InjuryChance = 0.2f;
        public static float GearLossChance = 0.1f;
        public static bool AutoTrips = true;              // trips run themselves
        public static string Cost = "Wood:10,Stone:5";   // portal build cost

        // ---- piece registration ----

        private void Awake() { All.Add(this); }
        private void OnDestroy() { All.Remove(this); }

        static float _autoT;

        /// <summary>Vanilla prefabs ready: clone portal_wood as 'Expedition Portal', strip the stock teleporter, register it.</summary>
        public static void AddContent() {
            // Unsubscribes first so the clone and the registration happen only once, even if the
            // event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddContent;
            var cloned = PrefabManager.Instance.CreateClonedPrefab("vv_expedition_portal", "portal_wood");
            if (!cloned) { ZLog.LogWarning("[Villagers][expedition] portal_wood not found - no Expedition Portal piece"); return; }
            // Strip the vanilla teleport behaviour: this piece moves no one.
            foreach (var tw in cloned.GetComponentsInChildren<TeleportWorld>(true)) UnityEngine.Object.DestroyImmediate(tw);
            foreach (var trig in cloned.GetComponentsInChildren<TeleportWorldTrigger>(true)) UnityEngine.Object.DestroyImmediate(trig);
            cloned.AddComponent<ExpeditionPortal>();
            var req = new List<RequirementConfig>();
            foreach (var part in Cost.Split(',')) {
                var kv = part.Split(':');
                // Entries that are malformed or not a positive amount are skipped. An empty result
                // makes the piece free.
                if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out var a) && a > 0) req.Add(new RequirementConfig(kv[0].Trim(), a, 0, true));
            }
            PieceManager.Instance.AddPiece(new CustomPiece(cloned, false, new PieceConfig {
                Name = "Expedition Portal",
                Description = "Villagers step through to gather far away and come back with a haul.",
                PieceTable = "Hammer", Category = "Village", CraftingStation = "piece_workbench",
                Requirements = req.ToArray() }));
            ZLog.Log("[Villagers][expedition] portal piece registered, cost " + Cost);
        }

        // ---- goal picking ----

        /// <summary>Trip pool: what one away-trip can haul, by what the world offers.</summary>
        static string[] Pool() {
            bool K(string k) => ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(k);
            var p = new List<string> { "Wood", "Stone", "Resin", "Flint", "LeatherScraps", "DeerHide", "Feathers" };
            if (K("defeated_eikthyr")) p.AddRange(new[] { "CopperOre", "TinOre", "FineWood", "GreydwarfEye", "SurtlingCore" });
            if (K("defeated_gdking")) p.AddRange(new[] { "IronScrap", "Guck", "Chain", "ElderBark" });
            if (K("defeated_bonemass")) p.AddRange(new[] { "SilverOre", "Obsidian", "WolfPelt", "Crystal", "FreezeGland" });
            if (K("defeated_dragon")) p.AddRange(new[] { "BlackMetalScrap", "Flax", "Barley", "LoxPelt", "Needle" });
            if (K("defeated_goblinking")) p.AddRange(new[] { "BlackMarble", "YggdrasilWood", "Softtissue", "Carapace", "Sap" });
            if (K("defeated_queen")) p.AddRange(new[] { "FlametalOreNew", "Blackwood", "Grausten", "AskHide", "Charredbone" });
            if (!ObjectDB.instance) return p.ToArray();
            // Drops names this game build does not know. Without ObjectDB the unchecked list is
            // returned.
            return p.Where(i => ObjectDB.instance.GetItemPrefab(i)).ToArray();
        }

        /// <summary>The Job Board's pick when there is one (its biggest shortfall among the trip pool, stock below min first,
        /// then below max); without a board or a shortfall, "General".</summary>
        public static string PickTarget(VillageStone s) {
            var jb = JobBoard.For(s);
            var t = jb ? jb.Targets() : null;
            if (t == null) return "General";
            var pool = new HashSet<string>(Pool());
            string best = null; float bd = 0;
            foreach (var kv in t) {
                // min <= 0 is skipped so the division below never divides by zero. HasHome keeps
                // only items this village has a use for.
                if (!pool.Contains(kv.Key) || kv.Value.min <= 0 || !VillagerBrain.HasHome(s, kv.Key)) continue;   // only what this village can actually use
                // The shortfall is a fraction of min, so items with different scales compare
                // fairly. Example: min 50, stock 20 gives 0.6. Stock at or above min gives 0 or
                // less and is never picked, since bd starts at 0.
                float d = (kv.Value.min - JobBoard.StockOf(s, kv.Key)) / (float)kv.Value.min;
                if (d > bd) { bd = d; best = kv.Key; }
            }
            if (best != null) return best;
            // bd is not reset here, but it can only still be 0, because best is null only when no
            // min-pass item scored above 0.
            foreach (var kv in t) {          // nothing short: the biggest shortfall against max, if any
                if (!pool.Contains(kv.Key) || kv.Value.max <= 0 || !VillagerBrain.HasHome(s, kv.Key)) continue;
                // Same measure against max. Example: max 200, stock 150 gives 0.25.
                float d = (kv.Value.max - JobBoard.StockOf(s, kv.Key)) / (float)kv.Value.max;
                if (d > bd) { bd = d; best = kv.Key; }
            }
            return best ?? "General";
        }

        static string Kind(string item) {
            if (item == "General") return "general";
            // The suffix checks run after exact names, and the order matters: IronScrap is caught
            // as a swamp crypt item before the Scrap suffix rule.
            if (item.EndsWith("Ore") || item.EndsWith("OreNew") || item == "Stone" || item == "Flint"
                || item == "Obsidian" || item == "Crystal" || item == "BlackMarble" || item == "Grausten") return "mining";
            if (item == "IronScrap" || item == "Guck" || item == "Chain") return "swamp crypt";
            if (item.EndsWith("Scrap")) return "scavenging";
            if (item.Contains("Hide") || item.Contains("Pelt") || item == "Feathers" || item == "LeatherScraps"
                || item == "Needle" || item == "FreezeGland") return "hunting";
            return "forest";
        }

        /// <summary>What a random away-trip can return with, by what this world offers.</summary>
        public static string PoolText() => string.Join(", ", Pool());

        // ---- send / recall ----

        /// <summary>Sends a villager on an away-trip. force=false requires an Expedition Portal in their village.</summary>
        public static string Send(VillagerBrain v, float secs, bool force) {
            var z = v.NView?.GetZDO();
            if (z == null) return "no ZDO";
            // Any nonzero state, walking or away, blocks a second send. The caller gets a message
            // and the ZDO is left as it is.
            if (z.GetInt(KState, 0) != 0) return v.Npc + " is already on an expedition";
            var s = VillageStone.Home(v.transform.position);
            if (!s) return "no Village Stone";
            // their home village's portal where possible; force may launch them from where they stand when there is none
            var portal = ExpeditionPortal.All.Where(p => p && UnityEngine.Vector3.Distance(p.transform.position, s.transform.position) < s.Radius + 20f)
                .OrderBy(p => UnityEngine.Vector3.Distance(p.transform.position, v.transform.position)).FirstOrDefault();
            if (!portal && !force) return "no Expedition Portal in the village";
            string item = PickTarget(s);   // the Job Board's biggest shortfall when it has one, else "General"
            z.Set(KTarget, item);
            // With force and no portal, the villager's own spot becomes the portal spot, so the
            // walk is over at once.
            z.Set(KPortal, portal ? portal.transform.position : v.transform.position);
            // secs of 0 or less means the configured TripSeconds. Fractions are dropped by the
            // long cast.
            z.Set(KUntil, (long)(secs > 0 ? secs : TripSeconds));
            z.Set(KState, 1);
            ZLog.Log($"[Villagers][expedition] {v.Npc}: heading to the {(portal ? $"portal @{portal.transform.position:F0}" : "edge of the village (forced, no portal)")} - {Kind(item)} trip for {item} (Job Board pick), {(secs > 0 ? secs : TripSeconds):0} s; trip pool: {PoolText()}");
            return v.Npc + " sent for " + item;
        }

        /// <summary>Calls an away/walking villager back now (brings them home next tick).</summary>
        public static string Recall(VillagerBrain v) {
            var z = v.NView?.GetZDO();
            if (z == null) return "no ZDO";
            int st = z.GetInt(KState, 0);
            if (st == 0) return v.Npc + " is not on an expedition";
            // Still walking, so nothing was saved for the trip. Dropping back to state 0 and
            // stopping the walk clock is enough, and no cooldown is set.
            if (st == 1) { z.Set(KState, 0); v.ExpWalkT = null; ZLog.Log($"[Villagers][expedition] {v.Npc}: trip cancelled before departure"); return v.Npc + " cancelled"; }
            // Both the saved and the live remaining time go to zero. Otherwise Tick would keep
            // using the live ExpLeft.
            z.Set(KLeft, 0f);
            v.ExpLeft = 0f;
            return v.Npc + " recalled (returns next tick)";
        }

        // ---- cooldown / automatic trips ----

        static int Cap(int n) => MaxAway > 0 ? MaxAway : Mathf.Max(1, n / 2);

        /// <summary>Per-villager expedition cooldown ticking down; the live value is kept on the villager and saved to the ZDO throttled.</summary>
        public static void CooldownTick(VillagerBrain v, float dt) {
            var z = v.NView.GetZDO();
            // Takes the live value when the villager already holds one, else the saved ZDO value.
            // Clamping to CooldownSeconds means a reload after the setting was lowered waits at
            // most the new length. Example: saved 300, setting now 120, so it counts down from
            // 120.
            float cd = Mathf.Min(v.ExpCd ?? z.GetFloat(KCd, 0f), CooldownSeconds);   // never trust a stale overshoot (e.g. after CooldownSeconds shrank)
            if (cd <= 0f) { v.ExpCd = 0f; if (z.GetFloat(KCd, 0f) > 0f) z.Set(KCd, 0f); return; }
            cd -= dt; v.ExpCd = cd;
            // throttled save - saved the moment it hits 0 too, so a reload right at the end of a cooldown never sees a stale nonzero value.
            if (Time.time > v.ExpCdSaveT || cd <= 0f) { v.ExpCdSaveT = Time.time + 5f; z.Set(KCd, Mathf.Max(0f, cd)); }
        }

        /// <summary>Server only, every 30 s: while fewer than the cap are away, the first village with a portal and a Job Board
        /// sends its ready member nearest to that portal. No trips during a random event.</summary>
        public static void AutoTick() {
            // The 30 s gate is a static time, so the pass runs once per interval however many
            // tickers call it.
            if (!AutoTrips || !ZNet.instance || !ZNet.instance.IsServer() || Time.time < _autoT) return;
            _autoT = Time.time + 30f;
            if (All.Count == 0) return;
            var all = VillagersApi.AllVillagers().Where(v => v && v.NView && v.NView.IsValid()).ToArray();
            // Counts villagers in state 1 as well as 2, so walkers fill the cap before they leave.
            if (all.Count(v => v.NView.GetZDO().GetInt(KState, 0) != 0) >= Cap(all.Length)) return;
            foreach (var p in All) {
                if (!p) continue;
                var s = VillageStone.Home(p.transform.position);
                if (!s || !JobBoard.For(s)) continue;   // outside villages or without a Job Board: manual only
                // A random event stops the whole pass, not just this portal, so no village sends
                // anyone while it runs.
                if (RandEventSystem.instance && RandEventSystem.instance.GetCurrentRandomEvent() != null) return;
                // IsOwner keeps the pick to villagers this peer controls, so it can write their
                // ZDO.
                var sent = all.Where(v => v && v.NView && v.NView.IsOwner() && v.St != State.Rest && v.St != State.Sleep && v.St != State.Dodge && v.Body
                    && v.Body.GetHealth() >= v.Body.GetMaxHealth() * 0.5f   // not the walking-wounded
                    && v.NView.GetZDO().GetInt(KState, 0) == 0        // not already on one
                    && v.NView.GetZDO().GetFloat(KCd, 0f) <= 0f       // per-villager cooldown
                    && VillageStone.Home(v.transform.position) == s)  // must be a member of this village
                    .OrderBy(x => UnityEngine.Vector3.Distance(x.transform.position, p.transform.position)).FirstOrDefault();
                // At most one villager is sent per 30 s pass, from the first portal in All that
                // finds a candidate.
                if (sent) { Send(sent, 0f, false); return; }
            }
        }

        // ---- away-trip driver ----
        // Sequence: heading to the portal (walk, 90 s timeout) -> away counting down -> back at the portal spot with
        // haul + the rare injury/gear-lost roll, cooldown reset, released.

        /// <summary>true = handled as an expedition (caller returns early).</summary>
        public static bool Tick(VillagerBrain v) {
            var z = v.NView.GetZDO();
            int st = z.GetInt(KState, 0);
            if (st == 0) return false;   // no trip: normal AI resumes

            var portal = z.GetVec3(KPortal, v.transform.position);
            if (st == 1) {   // heading: walk to the portal spot
                float d = UnityEngine.Vector3.Distance(v.transform.position, portal);
                // Starts the 90 s walk clock on the first heading tick. It lives only on the
                // villager, not in the ZDO, so a reload gives the walk a fresh 90 s.
                if (v.ExpWalkT == null) v.ExpWalkT = Time.time;
                // The walk ends on reaching within 2.2 m or after 90 s, whichever comes first.
                // Either way the villager departs, so a blocked path never strands them in state
                // 1.
                if (d > 2.2f && Time.time - v.ExpWalkT.Value < 90f) { v.ExpMove(portal); return true; }   // timeout (not arrived): go away anyway
                v.ExpWalkT = null;
                long total = z.GetLong(KUntil, (long)TripSeconds);
                // The trip length is copied into KLeft only at departure. The walk time is not
                // taken out of the trip.
                z.Set(KLeft, (float)total);
                z.Set(KState, 2);
                ZLog.Log($"[Villagers][expedition] {v.Npc}: DEPARTED through the portal @{portal:F0} ({(d > 2.2f ? $"walk timed out {d:0.0} m away" : "walked in")}), gear score {GearScore(v):0.0}, back in {total} s, target {z.GetString(KTarget, "")}");
                return true;
            }
            v.ExpHold(portal);   // away: held at the portal spot
            // The live ExpLeft wins over the ZDO. The ZDO copy is only written once a second, so
            // reading it every frame would undo up to a second of countdown. After a reload
            // ExpLeft is null and the saved value takes over.
            float left = (v.ExpLeft ?? z.GetFloat(KLeft, 0f)) - Time.deltaTime;
            v.ExpLeft = left;
            if (Time.time > v.ExpSaveT) { v.ExpSaveT = Time.time + 1f; z.Set(KLeft, Mathf.Max(0f, left)); }   // throttled
            if (Time.time > v.ExpLogT) { v.ExpLogT = Time.time + 30f; ZLog.Log($"[Villagers][expedition] {v.Npc}: away, back in {Mathf.Max(0f, left):0} s"); }
            if (left > 0f) return true;
            // Clear the live value before Return so the next trip reads its fresh KLeft from the
            // ZDO instead of this spent, non-positive figure.
            v.ExpLeft = null;
            Return(v, z, portal);
            // false, though the trip was handled this tick: KState is already 0, so the caller can
            // run normal AI on the same frame.
            return false;
        }

        static float GearScore(VillagerBrain v) => v.Body.GetInventory().GetAllItems().Where(i => i.IsEquipable())
            .Sum(i => Mathf.Max(1, i.m_quality) * (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield || i.m_shared.m_armor > 0 ? 1.5f : 1f));

        static void Return(VillagerBrain v, ZDO z, UnityEngine.Vector3 portal) {
            string item = z.GetString(KTarget, "Wood");
            if (item == "General") { // General trip: a random pool item this village can use
                var home = VillageStone.Home(portal);
                var genp = Pool().Where(i => !home || VillagerBrain.HasHome(home, i)).ToArray();
                item = genp.Length > 0 ? genp[UnityEngine.Random.Range(0, genp.Length)] : "Wood";
            }
            float score = GearScore(v);   // better gear: a bigger main haul and lower risk below
            // The base pool has 7 items. After the first boss it has 12, so doubled minor finds
            // start only after a second boss.
            int n = Pool().Length > 12 ? 2 : 1;   // bigger minor finds once the pool has grown past the early game
            var haul = new Dictionary<string, int>();
            // Random.Range with ints excludes the top, so the base is 8 to 15. Example: gear score
            // 10 doubles it, so 12 becomes 24.
            int main = Mathf.RoundToInt(UnityEngine.Random.Range(8, 16) * (1f + score * 0.1f));
            haul[item] = main;
            var pool = Pool();
            // Two minor rolls. They may land on the main item or on each other, and then the
            // amounts add up.
            for (int i = 0; i < 2; i++) {
                string minor = pool[UnityEngine.Random.Range(0, pool.Length)];
                int m = UnityEngine.Random.Range(1, 5) * n;   // small top-up of other finds
                // The pool is assumed non-empty: it has 7 entries unless ObjectDB lacks them.
                haul[minor] = haul.TryGetValue(minor, out int ex) ? ex + m : m;
            }
            var pocket = v.Body.GetInventory();
            var lines = new List<string>();
            foreach (var kv in haul) {
                var prefab = ObjectDB.instance.GetItemPrefab(kv.Key);
                if (!prefab) continue;
                var data = prefab.GetComponent<ItemDrop>().m_itemData;
                int left = kv.Value;
                while (left > 0) {
                    // Adds at most one stack per AddItem. Example: 130 with a stack size of 50
                    // goes in as 50, 50 and 30.
                    int amt = Mathf.Min(left, data.m_shared.m_maxStackSize);
                    var copy = data.Clone(); copy.m_stack = amt; copy.m_dropPrefab = prefab;
                    // Stops at the first stack that fails. The rest of that item is counted as
                    // left behind, and the next item is still tried.
                    if (!pocket.AddItem(copy)) break;   // pack full: what did not fit is left behind
                    left -= amt;
                }
                if (kv.Value - left > 0) lines.Add($"{kv.Value - left} {kv.Key}");
                if (left > 0) lines.Add($"({left} {kv.Key} left behind, pack full)");
            }
            string extras = "";
            // Each gear point cuts both chances by 5 %. A score of 20 or more removes the risk.
            float risk = Mathf.Clamp01(score * 0.05f);   // gear score lowers both chances below
            if (UnityEngine.Random.value < InjuryChance * (1f - risk)) {   // the rare injury
                float hp = v.Body.GetMaxHealth() * UnityEngine.Random.Range(0.3f, 0.6f);
                v.Body.SetHealth(hp);
                extras += $", came back INJURED ({hp:0} hp)";
            }
            if (UnityEngine.Random.value < GearLossChance * (1f - risk)) {   // the rare loss: one random equipable piece (never a tool) vanishes from the pack
                var gear = pocket.GetAllItems().Where(i => i.IsEquipable() && i.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool).ToList();
                if (gear.Count > 0) {
                    var lost = gear[UnityEngine.Random.Range(0, gear.Count)];
                    // Unequipped first so the body drops the item from its worn slot before it
                    // leaves the pack.
                    if (v.Body.IsItemEquiped(lost)) v.Body.UnequipItem(lost, false);   // unequip first, then remove
                    pocket.RemoveItem(lost);
                    extras = extras + ", LOST " + lost.m_shared.m_name.Replace("$item_", "");
                }
            }
            // State clears and the cooldown starts in the same step, so an auto pass never resends
            // this villager at once.
            z.Set(KState, 0);
            z.Set(KCd, CooldownSeconds);
            v.ExpCd = CooldownSeconds;
            v.ExpRelease(portal);
            v.MarkInvDirty();
            ZLog.Log($"[Villagers][expedition] {v.Npc}: RETURNED through the portal @{portal:F0} with {string.Join(", ", lines)}{extras} (gear score {score:0.0}) - hauling it to storage; next trip possible in {CooldownSeconds / 60f:0} min (at {DateTime.Now.AddSeconds(CooldownSeconds):HH:mm} server time)");
        }
    }

    /// <summary>Drives the automatic expedition pass, and on a dedicated server polls flag files in the config folder:
    /// vv_expedition.flag holds "send name secs" or "recall name"; vv_roster, vv_spawn and vv_requeue flags run test dumps and actions.</summary>
    public class ExpeditionTicker : MonoBehaviour {
        public static string Command(string verb, string name, float secs) {
            var v = VillagersApi.AllVillagers().FirstOrDefault(x => x && string.Equals(x.Npc, name, StringComparison.OrdinalIgnoreCase));
            if (!v) return "no villager named " + name;
            if (!v.NView || !v.NView.IsOwner()) return v.Npc + " not owned by this peer";
            // Sends from a command always use force, so they work without a portal.
            return verb == "recall" ? ExpeditionPortal.Recall(v) : verb == "send" ? ExpeditionPortal.Send(v, secs, true) : "usage: send <name> [seconds] | recall <name>";
        }

        float _t;

        void Update() {   // the expedition auto pass every frame; flag files every 2 s on a dedicated host only
            ExpeditionPortal.AutoTick();
            if (!ZNet.instance || !ZNet.instance.IsDedicated()) return;
            // Flag files are checked every 2 s. Each one is deleted right after it is read, so
            // each runs once.
            _t -= Time.deltaTime; if (_t > 0) return; _t = 2f;
            var roster = Path.Combine(Paths.ConfigPath, "vv_roster.flag");
            if (File.Exists(roster)) {
                File.Delete(roster);
                var s = VillageStone.All.FirstOrDefault(x => x);
                ZLog.Log("[Villagers][roster] test dump:\n" + RosterBoard.Build(s ? s.transform.position : UnityEngine.Vector3.zero));
                var k = Census.Keeper();
                ZLog.Log("[Villagers][census] " + Census.Dump() + (k ? "\n" + Census.Reconcile(k, true) : ""));
            }
            var spawn = Path.Combine(Paths.ConfigPath, "vv_spawn.flag");
            if (File.Exists(spawn)) { // "count tier": recruit at the keeper Village Stone
                var sa = File.ReadAllText(spawn).Trim().Split(' '); File.Delete(spawn);
                var sk = Census.Keeper();
                // The count is clamped to 1 to 5 and the tier to 1 to 7. Text that does not parse
                // counts as 1.
                int n = Mathf.Clamp(int.TryParse(sa.ElementAtOrDefault(0), out var nn) ? nn : 1, 1, 5);
                int t = Mathf.Clamp(int.TryParse(sa.ElementAtOrDefault(1), out var tt) ? tt : 1, 1, 7);
                if (!sk) ZLog.Log("[Villagers] spawn flag: no Village Stone");
                else for (int j = 0; j < n; j++) {
                    // The recruits stand 2 m apart, starting 2 m to one side and 3 m in front of
                    // the stone.
                    var w = Recruitment.Spawn(sk, sk.transform.position + new UnityEngine.Vector3(j * 2f - 2f, 0f, 3f), t);
                    ZLog.Log($"[Villagers] spawn flag: recruited {w.Npc} (tier {t}) at the Village Stone; beds {Recruitment.Beds(sk)} / population {Recruitment.Population(sk)}");
                }
            }
            var req = Path.Combine(Paths.ConfigPath, "vv_requeue.flag");
            if (File.Exists(req)) { // census test
                var ra = File.ReadAllText(req).Trim().Split(' '); File.Delete(req);
                // Any second word other than "m" passes true.
                ZLog.Log("[Villagers][census] requeue flag: " + Census.Requeue(ra.ElementAtOrDefault(0), ra.ElementAtOrDefault(1) != "m"));
            }
            var f = Path.Combine(Paths.ConfigPath, "vv_expedition.flag");
            if (!File.Exists(f)) return;
            var a = File.ReadAllText(f).Trim().Split(' '); File.Delete(f);
            // A missing or unparsable seconds value passes 0, which means the default trip length.
            ZLog.Log("[Villagers][expedition] test flag: " + string.Join(" ", a) + " -> " + Command(a.ElementAtOrDefault(0), a.ElementAtOrDefault(1), a.Length > 2 && float.TryParse(a[2], out var sec) ? sec : 0f));
        }
    }
}
