/*
 * Sets up the villager plugin. When loaded, it carries over an older config file if needed, reads
 * the hut blueprint and copies each config setting into static fields of the gameplay classes. It
 * then applies the Harmony patches, opens the vl admin RPC, registers the console commands and
 * waits for vanilla prefabs before registering its own pieces and creature. Each console command
 * runs on the client: it packs a command string, two integers and the caller's position, and sends
 * them to the server peer. HandleAdmin on the server checks the admin list, acts, and replies with
 * one text line that the client prints. Update handles flag files on a dedicated server and runs a
 * one-time villager purge on the server.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Villagers
{
    /// <summary>
    /// Every peer must run this plugin with the same minor version, because the client's Send and
    /// the server's HandleAdmin read and write the same package layout over one RPC.
    /// </summary>
    [BepInPlugin("milano.villagers.core", "Villagers.Core", "0.1.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class CorePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Stays null when no blueprint file sits beside the plugin, which is why the load log
        /// reads Hut?.Pieces with a fallback of 0.
        /// </summary>
        public static Blueprint Hut;

        /// <summary>
        /// A static constructor runs before the first instance exists, so the copy is in place
        /// before Awake binds any setting. The copy happens only when the old file exists and the
        /// current one does not, so an existing current config is never overwritten. Any IO error
        /// is swallowed so the plugin still loads.
        /// </summary>
        static CorePlugin()
        {
            // one-time config carry-over from the old author prefix
            try
            {
                string cfg = Paths.ConfigPath;
                string old = System.IO.Path.Combine(cfg, "bramevan.villagers.core.cfg"), cur = System.IO.Path.Combine(cfg, "milano.villagers.core.cfg");
                if (System.IO.File.Exists(old) && !System.IO.File.Exists(cur))
                    System.IO.File.Copy(old, cur);
            }
            catch (System.Exception) { }
        }

        public void Awake()
        {
            // The path is built from the folder holding the plugin assembly, so the Blueprints
            // folder has to be deployed next to the DLL.
            var bp = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "Blueprints", "hut4x4.vvbp");

            if (File.Exists(bp)) Hut = Blueprint.Parse("hut4x4", File.ReadAllText(bp));
            // Each setting's Value is copied once into a static field, so gameplay code reads
            // plain fields. A change to the config entry after startup does not reach those fields
            // through this method.
            Death.Permadeath = Config.Bind("Death", "Permadeath", false, "true = dead villagers are gone for good").Value;
            Death.RespawnDays = Config.Bind("Death", "RespawnDays", 1f, "in-game days until a dead villager returns at the Village Stone").Value;
            Death.WeakDays = Config.Bind("Death", "WeakenedDays", 1f, "in-game days of Weakened after respawn").Value;
            Death.WeakHealth = Config.Bind("Death", "WeakenedHealthMult", 0.6f).Value;
            Death.WeakWork = Config.Bind("Death", "WeakenedWorkMult", 0.7f).Value;
            VillagerBrain.DepositReach = Config.Bind("Storage", "DepositReach", 10f, "metres: a villager within this distance of the right storage box deposits directly instead of walking up to it").Value;
            StorageBox.AutoPickup = Config.Bind("Storage", "GroundPickup", true, "mod storage boxes pull matching loose items off the ground").Value;
            StorageBox.PickupRadius = Config.Bind("Storage", "GroundPickupRadius", 25f, "metres around a box to pick up matching drops").Value;
            StorageBox.PickupInterval = Config.Bind("Storage", "GroundPickupInterval", 2f, "seconds between ground-pickup scans").Value;
            StorageBox.PickupDelay = Config.Bind("Storage", "GroundPickupDelay", 5f, "seconds a drop must lie on the ground first (so a player's just-dropped item isn't grabbed)").Value;
            AutoDoor.Enabled = Config.Bind("Doors", "AutoClose", true, "close doors left open").Value;
            AutoDoor.Delay = Config.Bind("Doors", "AutoCloseDelay", 5f, "seconds a door stays open before closing").Value;
            AutoDoor.Clearance = Config.Bind("Doors", "AutoCloseClearance", 1.2f, "don't close while a player/villager is within this many metres").Value;
            // The door closer lives on the plugin's own GameObject, so it gets Unity updates for
            // as long as the plugin is loaded.
            gameObject.AddComponent<AutoDoor>();
            // The cost is kept as a single comma-separated Name:count string, such as
            // Wood:10,Stone:5, and ExpeditionPortal interprets it.
            ExpeditionPortal.Cost = Config.Bind("Expedition", "Cost", "Wood:10,Stone:5",
                "TEMPORARY cheap test cost (workbench + wood/stone). Vanilla-portal parity: FineWood:20,GreydwarfEye:10,SurtlingCore:2").Value;
            ExpeditionPortal.TripSeconds = Config.Bind("Expedition", "TripSeconds", 120f, "how long a villager is away").Value;
            ExpeditionPortal.CooldownSeconds = Config.Bind("Expedition", "VillagerCooldownSeconds", 120f, "per-villager rest after a trip, real seconds (saved on the villager)").Value;
            ExpeditionPortal.MaxAway = Config.Bind("Expedition", "MaxAway", 1, "max villagers away at once (default 1); 0 = half the villagers, min 1").Value;
            ExpeditionPortal.AutoTrips = Config.Bind("Expedition", "AutoTrips", true, "send an idle villager automatically when a Job Board item is below its min").Value;
            ExpeditionPortal.InjuryChance = Config.Bind("Expedition", "InjuryChance", 0.20f).Value;
            ExpeditionPortal.GearLossChance = Config.Bind("Expedition", "GearLossChance", 0.10f).Value;
            // Ticks expeditions from the plugin's GameObject, the same way as AutoDoor.
            gameObject.AddComponent<ExpeditionTicker>();
            Crafting.Enabled = Config.Bind("Crafting", "Enabled", false,
                "villagers craft tools/gear sets from village stock at workbenches (Job Board gear rows). Off: crafting is left to the player; villagers still equip better gear found in chests").Value;
            // The stroll radius is clamped to 5..200 m, so 300 becomes 200 and 2 becomes 5.
            VillagerBrain.RoamRadius = Mathf.Clamp(Config.Bind("Idle", "RoamRadius", 35f, "idle stroll radius around the Village Stone (m), clamped to the village radius").Value, 5f, 200f);
            Farming.Enabled = Config.Bind("Farming", "Enabled", true,
                "villagers harvest ripe crops whose pickable is removed when picked (carrot, turnip, onion, barley, flax, magecap, jotun puffs...) inside the village and replant the same seed at the same spot from storage. Regrowing plants (berries, mushrooms, thistle, dandelion, PlantEverything bushes) are never touched").Value;
            // Only the exact string SeedStock turns FreeSeed off. FreeSeed, and any other value
            // that gets past the acceptable-value list, leaves FreeSeed true.
            Farming.FreeSeed = Config.Bind("Farming", "ReplantMode", "FreeSeed",
                new ConfigDescription("FreeSeed: a villager who harvests a crop gets one free replant item (CarrotSeeds for a carrot plant, a Carrot for a seed carrot, Barley/Flax for barley/flax) and replants the same crop on the spot; the whole harvest goes to storage. Players are unaffected. SeedStock: the seed-stock loop (uses SeedStock below)",
                    new AcceptableValueList<string>("FreeSeed", "SeedStock"))).Value != "SeedStock";
            // Clamped to 0..100, so -3 spare seeds becomes 0 and 500 becomes 100.
            Farming.SpareSeeds = Mathf.Clamp(Config.Bind("Farming", "SpareSeeds", 1,
                "FreeSeed mode: extra replant items (the plot's own planting item) a villager gets per harvest, on top of the one used to replant. They go to the villager's pack and then to storage").Value, 0, 100);
            Farming.SeedStock = Mathf.Clamp(Config.Bind("Farming", "SeedStock", 10,
                "SeedStock mode only: when a crop's seed stock (pack + village storage) is below this, the plot is replanted with that crop's seed plant (e.g. a Carrot planted to grow CarrotSeeds) instead of food, and seeds are never spent on food. A Job Board Min for the seed item overrides this").Value, 0, 1000);
            Firekeeping.Enabled = Config.Bind("Firekeeping", "Enabled", true,
                "villagers top up campfires, hearths, torches, sconces and braziers inside the village that are below Threshold, using each fire's own fuel item (Wood, Resin, Guck...) from village storage. Also needs the Job Board 'Refuel fires' toggle on (default on). Fires a player switched off are left alone").Value;
            // Clamp01 keeps the threshold a fraction: 1.5 becomes 1 (refuel whenever a fire isn't
            // full) and -0.2 becomes 0.
            Firekeeping.Threshold = Mathf.Clamp01(Config.Bind("Firekeeping", "Threshold", 0.5f, "refuel fires below this fraction of their max fuel").Value);
            // Assigning through the indexer adds the key when it is not already in Caps.
            VillagerBrain.Caps["Firekeeping"] = Mathf.Clamp(Config.Bind("Firekeeping", "MaxFirekeepers", 1, "how many villagers may refuel fires at once").Value, 0, 5);
            VillagerBrain.Caps["Farming"] = Mathf.Clamp(Config.Bind("Farming", "MaxFarmers", 1, "how many villagers may farm at once").Value, 0, 10);
            VillagerBrain.IdleFurniture = Config.Bind("Idle", "UseFurniture", true, "idle villagers sit on free chairs/benches/thrones and warm up by lit fires (never inside them)").Value;
            VillageStone.BuildingEnabled = Config.Bind("Building", "Enabled", false, "villagers place/build structures (huts, blueprints). Off by default").Value;
            VillagerBrain.SleepAt = Config.Bind("Sleep", "SleepAtDayFraction", 0.78f, "Day fraction when villagers go to bed (0=midnight, 0.25~dawn, 0.5=noon, 0.75~dusk)").Value;
            VillagerBrain.WakeAt = Config.Bind("Sleep", "WakeAtDayFraction", 0.24f, "Day fraction when villagers wake").Value;
            // ToList takes a snapshot of the keys, so Caps can be assigned inside the loop without
            // breaking the enumeration. Every key present at this point gets its own JobCaps
            // config entry with a default of 2.
            foreach (var k in VillagerBrain.Caps.Keys.ToList())
                VillagerBrain.Caps[k] = Config.Bind("JobCaps", k, 2, "Max villagers per village doing " + k + " at once (Defense/Sleep/Rest exempt; a full-load haul is always allowed)").Value;
            VillagerBrain.DefaultStoneTarget = Config.Bind("Mining", "DefaultStoneTarget", 50, "Mine when village Stone is below this (Job Board Stone min overrides when higher)").Value;
            // AddContent removes itself from this event when it first runs, so the prefab
            // registration happens once even if Jotunn raises the event again.
            PrefabManager.OnVanillaPrefabsAvailable += AddContent;
            PrefabManager.OnVanillaPrefabsAvailable += ExpeditionPortal.AddContent;
            // PatchAll with no argument applies every Harmony patch class in this assembly under
            // this Harmony id.
            new Harmony("milano.villagers.core").PatchAll();
            // This must run before any console command calls Send, because Send uses the _admin
            // RPC object created here.
            InitAdmin();
            RosterBoard.InitRpc();
            MapPins.Init(gameObject);
            // MobCmd and MobAlias share one Run method, so vv_spawncreature and vv_mob behave
            // identically.
            CommandManager.Instance.AddConsoleCommand(new SpawnCmd());
            CommandManager.Instance.AddConsoleCommand(new ExpCmd());
            CommandManager.Instance.AddConsoleCommand(new CensusCmd());
            CommandManager.Instance.AddConsoleCommand(new StoneCmd());
            CommandManager.Instance.AddConsoleCommand(new ClearCmd());
            CommandManager.Instance.AddConsoleCommand(new StatusCmd());
            CommandManager.Instance.AddConsoleCommand(new BedsCmd());
            CommandManager.Instance.AddConsoleCommand(new GiveCmd());
            CommandManager.Instance.AddConsoleCommand(new GraveCmd());
            CommandManager.Instance.AddConsoleCommand(new ResetCmd());
            CommandManager.Instance.AddConsoleCommand(new MobCmd());
            CommandManager.Instance.AddConsoleCommand(new MobAlias());
            CommandManager.Instance.AddConsoleCommand(new WakeCmd());
            CommandManager.Instance.AddConsoleCommand(new SleepCmd());
            Logger.LogInfo($"Villagers.Core loaded; hut pieces={Hut?.Pieces.Count ?? 0}");
        }
        // dedicated-server test hooks: vv_wake.flag / vv_sleep.flag containing seconds (e.g. 240)
        void CheckTestFlags()
        {
            // The array order matters when both files are present: wake is applied first, then
            // sleep overwrites it, so the sleep override wins.
            foreach (var name in new[] { "vv_wake.flag", "vv_sleep.flag" })
            {
                var f = System.IO.Path.Combine(Paths.ConfigPath, name);
                if (!System.IO.File.Exists(f)) continue;
                // The flag file's text is the duration. For example, 240 gives 240 s. Unparsable
                // text such as abc makes TryParse set secs to 0, and -5 stays negative, so both
                // fall back to 120 s.
                float secs = 120f; float.TryParse(System.IO.File.ReadAllText(f).Trim(), out secs); if (secs <= 0) secs = 120f;
                // The file is deleted after reading, so each dropped flag triggers exactly once.
                System.IO.File.Delete(f);
                // Setting one deadline always zeroes the other, so wake and sleep overrides never
                // hold at the same time. Sleep also increments SleepEpoch, the same as the
                // vv_sleep admin command.
                if (name == "vv_wake.flag") { VillagerBrain.ForceWakeUntil = Time.time + secs; VillagerBrain.ForceSleepUntil = 0; }
                else { VillagerBrain.ForceSleepUntil = Time.time + secs; VillagerBrain.ForceWakeUntil = 0; VillagerBrain.SleepEpoch++; }
                ZLog.Log($"[Villagers] test flag {name}: forcing {(name == "vv_wake.flag" ? "wake" : "sleep")} for {secs:0} s");
            }
        }

        /// <summary>
        /// _quitting stops a second shutdown once one has started. _flagT is a countdown in seconds
        /// and starts at 0, so the first check happens on the first eligible frame.
        /// </summary>
        bool _quitting; float _flagT;
        void CheckShutdownFlag()
        {
            // Flag polling, including the test flags, happens only on a dedicated server.
            if (_quitting || ZNet.instance == null || !ZNet.instance.IsDedicated()) return;
            // Subtracts frame time until the countdown runs out, then resets it to 2. With 60 fps
            // that means one file check roughly every 120 frames instead of every frame.
            if ((_flagT -= Time.deltaTime) > 0f) return; _flagT = 2f;
            CheckTestFlags();
            var f = System.IO.Path.Combine(Paths.ConfigPath, "vv_shutdown.flag");
            if (!System.IO.File.Exists(f)) return;
            _quitting = true;
            System.IO.File.Delete(f);
            ZLog.Log("[Villagers] shutdown flag found: saving world, then quitting");
            // SaveWorld is found by reflection because it is not public. Its parameter count
            // decides the arguments: one parameter gets true, zero gets an empty array, and more
            // get nulls. A failed lookup throws inside the try, so it is logged and the game still
            // quits.
            var save = AccessTools.Method(typeof(ZNet), "SaveWorld");
            try { var ps = save.GetParameters(); save.Invoke(ZNet.instance, ps.Length == 1 ? new object[] { true } : new object[ps.Length]); ZLog.Log("[Villagers] world saved (sync) for shutdown"); }
            catch (System.Exception e) { ZLog.LogError("[Villagers] shutdown save failed: " + e); }
            // Quit runs whether or not the save succeeded, so a failed save is only visible in the
            // log.
            Application.Quit();
        }

        /// <summary>
        /// Set as soon as the server is ready, whether or not the marker exists, so the marker file
        /// is checked once per process.
        /// </summary>
        bool _purged;
        void Update()
        {
            CheckShutdownFlag();
            // ClearAll needs both ZDOMan and ZNetScene, so the purge waits until the server has
            // both and runs on the server only.
            if (_purged || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null) return;
            _purged = true;
            var f = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "vv_purged_v2.flag");
            // The marker file in the config folder makes the purge a one-time action. Once it
            // exists, later starts skip the purge. The file records when the purge ran and how
            // many villager objects ClearAll removed.
            if (System.IO.File.Exists(f)) return;
            int n = ClearAll();
            System.IO.File.WriteAllText(f, System.DateTime.Now.ToString() + " removed " + n);
            Logger.LogInfo($"One-time purge of legacy villagers: {n}");
        }

        /// <summary>
        /// Holds the prefab names whose registration got through. AddContent checks OurPrefabs
        /// against this set to decide which ones need an inert fallback prefab.
        /// </summary>
        static readonly HashSet<string> _registered = new HashSet<string>();
        public static void Registered(string name) { _registered.Add(name); }
        /// <summary>
        /// Only these names get an inert fallback prefab when their registration does not happen.
        /// </summary>
        static readonly string[] OurPrefabs = new[] { "vv_villager", "vv_village_stone", "vv_job_board", "vv_summon_altar", "vv_storage_box" };

        static readonly string[] Names = new[] { "Astrid", "Bjorn", "Sigrun", "Leif", "Ingrid", "Ulf" };

        /// <summary>
        /// Removes itself from the event first, then registers content. If AddContentInner throws,
        /// the exception is logged and the fallback pass still runs. For example, a failure while
        /// cloning the stone happens before any Registered call, so all five names in OurPrefabs
        /// get inert fallbacks.
        /// </summary>
        void AddContent()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddContent;
            try { AddContentInner(); }
            catch (Exception e) { Logger.LogError($"FATAL: Villagers content registration failed: {e}"); }
            // SAFETY: any prefab not registered above would otherwise LOAD from disk as a
            // MissingPrefabComponent cube and ZNetScene's fallback would DESTROY every saved
            // object of that name in the world DB. Register inert placeholders so saved
            // objects survive; the bad build is loud about needing a redeploy.
            foreach (var p in OurPrefabs)
            {
                if (_registered.Contains(p)) continue;
                try
                {
                    // The second argument asks Jotunn to add a ZNetView. That view is made
                    // persistent so objects saved under this name keep their ZDOs in the world
                    // save.
                    var go = PrefabManager.Instance.CreateEmptyPrefab(p, true);
                    var znv = go.GetComponent<ZNetView>();
                    if (znv) { znv.m_persistent = true; znv.m_type = ZDO.ObjectType.Default; }
                    // Strips every collider, including inactive ones, so the inert object has no
                    // physical presence in the world.
                    foreach (var c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
                    PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
                    Logger.LogError($"FATAL: prefab {p} did not register - inert PLACEHOLDER registered so saved {p} objects are NOT destroyed. Do not play; deploy a fixed build.");
                    ZLog.LogError($"[Villagers] FATAL: placeholder prefab for {p} (saved objects preserved)");
                }
                catch (Exception e) { Logger.LogError($"FATAL: could not even register placeholder for {p}: {e}"); }
            }
        }

        /// <summary>
        /// Each piece follows the same steps: clone a vanilla prefab, swap its behaviour component
        /// for a mod component, clear the vanilla piece's station and costs, then register it
        /// through Jotunn with its own PieceConfig. The altar and storage box steps are wrapped in
        /// their own try blocks, so a failure in either leaves only that name without a
        /// registration.
        /// </summary>
        void AddContentInner()
        {
            // Village Stone: vanilla guard stone clone (model), private zone off, hammer-buildable
            var stone = PrefabManager.Instance.CreateClonedPrefab("vv_village_stone", "guard_stone");
            // DestroyImmediate removes the ward behaviour from the template right away, before
            // VillageStone is added and the piece is registered. A deferred Destroy would still
            // leave it on the prefab at that point.
            UnityEngine.Object.DestroyImmediate(stone.GetComponent<PrivateArea>());
            stone.AddComponent<VillageStone>();
            var sp = stone.GetComponent<Piece>();
            if (sp)
            {
                // Clearing the vanilla station and costs leaves the PieceConfig below as the only
                // source of crafting requirements. In each RequirementConfig, the trailing true
                // marks the material as refunded on deconstruction.
                sp.m_craftingStation = null;
                sp.m_resources = new Piece.Requirement[0];
            }
            Registered("vv_village_stone");
            PieceManager.Instance.AddPiece(new CustomPiece(stone, true, new PieceConfig
            {
                Name = "Village Stone", PieceTable = "Hammer", Category = "Village", CraftingStation = "piece_workbench",
                Requirements = new[] { new RequirementConfig("Stone", 20, 0, true), new RequirementConfig("Wood", 10, 0, true) }
            }));

            // Job Board: a reskinned sign
            var board = PrefabManager.Instance.CreateClonedPrefab("vv_job_board", "sign");
            // Removing Sign stops the clone from acting as an editable text sign. JobBoard takes
            // over its interaction.
            UnityEngine.Object.DestroyImmediate(board.GetComponent<Sign>());
            board.AddComponent<JobBoard>();
            var bp = board.GetComponent<Piece>();
            if (bp)
            {
                bp.m_craftingStation = null;
                bp.m_resources = new Piece.Requirement[0];
            }
            Registered("vv_job_board");
            PieceManager.Instance.AddPiece(new CustomPiece(board, true, new PieceConfig
            {
                Name = "Village Job Board", Description = "Set village stock targets", PieceTable = "Hammer", Category = "Village", CraftingStation = "piece_workbench",
                Requirements = new[] { new RequirementConfig("Wood", 6, 0, true) }
            }));

            // Roster board
            var roster = PrefabManager.Instance.CreateClonedPrefab("vv_roster_board", "sign");
            // Same reskin as the job board: the sign behaviour is removed and RosterBoard is
            // added.
            UnityEngine.Object.DestroyImmediate(roster.GetComponent<Sign>());
            roster.AddComponent<RosterBoard>();
            var rp = roster.GetComponent<Piece>();
            if (rp) { rp.m_craftingStation = null; rp.m_resources = new Piece.Requirement[0]; }
            Registered("vv_roster_board");
            PieceManager.Instance.AddPiece(new CustomPiece(roster, true, new PieceConfig
            {
                Name = "Village Roster", Description = "See every villager: task, health, gear and what they carry", PieceTable = "Hammer", Category = "Village", CraftingStation = "piece_workbench",
                Requirements = new[] { new RequirementConfig("Wood", 6, 0, true), new RequirementConfig("Stone", 2, 0, true), new RequirementConfig("Resin", 1, 0, true) }
            }));

            // Summoning Altar
            try { Recruitment.AddContent(); Registered("vv_summon_altar"); }
            catch (Exception e) { Logger.LogError($"FATAL: altar: {e}"); }

            // Villager
            var body = HumanBody.Build(PrefabManager.Instance.CreateClonedPrefab("vv_villager", "Player"));
            body.AddComponent<VillagerBrain>();
            CreatureManager.Instance.AddCreature(new CustomCreature(body, true, new CreatureConfig { Name = "Villager", Faction = Character.Faction.Players }));
            Registered("vv_villager");

            // Storage box
            try { StorageBox.AddContent(); Registered("vv_storage_box"); }
            catch (Exception e) { Logger.LogError($"Storage box failed to load (villagers unaffected): {e}"); }
            try
            {
                // The compat patches use a Harmony id separate from the main one, and any error is
                // logged without affecting the content registered above.
                CraftyBoxesCompat.Init(new Harmony("milano.villagers.core.crafty"));
            }
            catch (System.Exception e) { Logger.LogError($"CraftyBoxes compat failed: {e}"); }
        }

        static Jotunn.Entities.CustomRPC _admin;

        /// <summary>
        /// One RPC carries traffic both ways: client to server it carries a command package handled
        /// by OnServerAdmin, and server to client it carries a single reply string handled by
        /// OnClientAdmin.
        /// </summary>
        internal static void InitAdmin()
        {
            _admin = NetworkManager.Instance.AddRPC("vv_admin",
                OnServerAdmin, OnClientAdmin);
        }

        /// <summary>
        /// Every console command funnels through here. The package layout is a string, two ints and
        /// the caller's position, and it must match the read order in HandleAdmin. Nothing is sent
        /// without a local player or when the server peer id is 0.
        /// </summary>
        static void Send(string cmd, int a, int b)
        {
            var p = Player.m_localPlayer; if (!p) { Console.instance.Print("[Villagers] join a world first"); return; }
            // The caller's position lets the server find the nearest Village Stone and place items
            // or creatures near the caller.
            var pkg = new ZPackage(); pkg.Write(cmd); pkg.Write(a); pkg.Write(b); pkg.Write(p.transform.position);
            long host = VillagersApi.ServerPeerId();
            if (host == 0) { Console.instance.Print("[Villagers] not connected to a server"); return; }
            Console.instance.Print("[Villagers] " + cmd + " sent to server...");
            _admin.SendPackage(host, pkg);
        }

        /// <summary>
        /// Jotunn RPC handlers are coroutines. Any exception from HandleAdmin becomes an ERROR
        /// reply, so the caller always gets an answer, and every result is logged with the sender
        /// id.
        /// </summary>
        static System.Collections.IEnumerator OnServerAdmin(long sender, ZPackage pkg)
        {
            string msg;
            try { msg = HandleAdmin(sender, pkg); }
            catch (Exception e) { msg = "ERROR on server: " + e.Message; UnityEngine.Debug.LogError(e); }
            ZLog.Log($"[Villagers] admin cmd from {sender}: {msg}");
            var r = new ZPackage(); r.Write(msg); _admin.SendPackage(sender, r);
            yield break;
        }

        /// <summary>
        /// Dispatches on the command string. Exact names come first and prefixed forms like give:,
        /// mob:, reset: and grave: carry their argument after the colon. The two ints mean
        /// different things per command, and the position is the caller's. Every branch returns the
        /// text that goes back to the client.
        /// </summary>
        static string HandleAdmin(long sender, ZPackage pkg)
        {
            // The read order is the same as the write order in Send. Reading in any other order
            // would misread the package.
            string cmd = pkg.ReadString(); int a = pkg.ReadInt(); int b = pkg.ReadInt(); Vector3 ppos = pkg.ReadVector3();
            var peer = ZNet.instance.GetPeer(sender);
            // A peer counts as admin when its socket host name is on the server admin list. A
            // listen-server host is also allowed, because its own session id equals the sender.
            bool isAdmin = peer != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
            bool isLocalHost = !ZNet.instance.IsDedicated() && sender == ZDOMan.GetSessionID();
            if (!isAdmin && !isLocalHost)
                return "DENIED: you are not on the server adminlist (id " + peer?.m_socket.GetHostName() + ")";
            if (cmd == "exp_send" || cmd == "exp_recall")
            {
                // The client sends the lower-case stable hash of the name instead of the name. Any
                // capitalisation of a villager's name therefore matches, and the first villager
                // whose hash matches is used. b carries the trip seconds.
                var v = VillagersApi.AllVillagers().FirstOrDefault(x => x && x.Npc.ToLowerInvariant().GetStableHashCode() == a);
                return v ? ExpeditionTicker.Command(cmd == "exp_send" ? "send" : "recall", v.Npc, b) : "no villager with that name on the server";
            }
            if (cmd == "spawn")
            {
                var st = VillageStone.Nearest(ppos);
                if (!st) return "No Village Stone loaded within ~60 m on the server (server anchor: " + (VillageAnchor.Anchor?.ToString() ?? "none") + "). Build one, or wait 10 s and retry.";
                var names = new List<string>();
                // Count is clamped to 1..10 and tier to 1..7. Villagers are placed 3 m along z
                // from the stone, stepping 2 m along x: i=0 at -2, i=1 at 0, i=2 at +2.
                int count = Mathf.Clamp(a, 1, 10);
                for (int i = 0; i < count; i++)
                {
                    var v = Recruitment.Spawn(st, st.transform.position + new Vector3(i * 2 - 2, 0, 3), Mathf.Clamp(b, 1, 7));
                    names.Add(v.Npc + (v.Trait > 0 ? $" ({v.TraitName})" : ""));
                }
                return $"Spawned {count} tier-{b} villager(s): {string.Join(", ", names)}";
            }
            if (cmd == "clear")
            {
                int n = ClearAll();
                return $"Removed {n} villager(s)";
            }
            if (cmd == "status")
            {
                var vs = VillagersApi.AllVillagers();
                string txt = vs.Length > 0 ? string.Join("\n", vs.Select(v => v.Status())) : "No villagers loaded on server (anchor " + (VillageAnchor.Anchor?.ToString() ?? "none") + ")";
                var st = VillageStone.Nearest(ppos);
                if (st)
                    txt += $"\nVillage: beds {Recruitment.Beds(st)}, chests {st.Chests().Count()}, stock " +
                           string.Join(" ", new[] { "Wood", "Stone", "Flint", "CopperOre", "TinOre", "Resin" }.Select(i => $"{i}={JobBoard.StockOf(st, i)}")) +
                           ", jobs " + string.Join(" ", VillagerBrain.JobCounts(st).Select(k => $"{k.Key}={k.Value}/{VillagerBrain.Caps[k.Key]}")) + $", hut {st.BuildProgress()}, day {EnvMan.instance?.GetDayFraction():0.00} ({(VillagerBrain.IsSleepTime() ? "night: sleeping" : "day: working")})" + Crafting.StatusLine(st) + Firekeeping.Status(st) +
                           string.Join("", st.Graves().Select(g => $"\n  grave: {g.name} returns in {Math.Max(0, (g.due - ZNet.instance.GetTimeSeconds()) / 60):0} min"));
                return txt;
            }
            if (cmd == "census")
            {
                // Census.Keeper chooses the stone used for reconciling. Without one, only the
                // world-wide dump is returned.
                var st = Census.Keeper();
                var r = Census.Dump() + (st ? "\n" + Census.Reconcile(st, true) : "");
                ZLog.Log("[Villagers][census] vv_census:\n" + r);
                return r;
            }
            if (cmd == "beds") { var st = VillageStone.Nearest(ppos); var r = st ? st.BedsReport() : "No Village Stone near you"; ZLog.Log("[Villagers][beds] vv_beds:\n" + r); return r; }
            if (cmd.StartsWith("reset:"))
            {
                // The caller's player name is passed along, with the raw sender id as a fallback
                // when the peer has no name.
                var caller = ZNet.instance.GetPeer(sender)?.m_playerName ?? sender.ToString();
                return VillagerBrain.ResetByName(cmd.Substring(6), caller);
            }
            if (cmd.StartsWith("grave:"))
            {
                // The name is trimmed, so an input of spaces alone counts as empty and returns
                // usage. A name that matches a pending grave or a living villager exactly is
                // refused, so the same villager is never queued twice.
                var st = VillageStone.Nearest(ppos); string nm = cmd.Substring(6).Trim();
                if (!st) return "No Village Stone near you";
                if (nm.Length == 0) return "usage: vv_grave <Name> [minutes=30] [f|m]";
                if (st.Graves().Any(g => g.name == nm) || VillagersApi.AllVillagers().Any(v => v.Npc == nm))
                    return nm + " is already alive or pending";
                // b is 1 only when the client's third argument started with f. The grave gets a
                // fixed default look. Due is now plus at least one minute: a=0 gives 60 s and a=30
                // gives 1800 s.
                bool f = b == 1;
                st.AddGrave(new Death.Grave { name = nm, female = f ? 1 : 0, hair = f ? "Hair10" : "Hair3", beard = f ? "BeardNone" : "Beard5",
                    haircol = new Vector3(0.6f, 0.45f, 0.3f), skin = Vector3.one * 0.85f, tier = 1, trait = 0, starter = 1,
                    due = ZNet.instance.GetTimeSeconds() + Mathf.Max(1, a) * 60d });
                Census.Remember(st.Graves().Last());
                string msg = $"Re-created pending respawn: {nm} ({(f ? "female" : "male")}, tier 1, default look) back in {Mathf.Max(1, a)} min";
                ZLog.Log("[Villagers] " + msg);
                return msg;
            }
            if (cmd == "wake" || cmd == "sleep")
            {
                // 0 or less means 120 s, and the result is clamped to 10..3600, so 5 becomes 10
                // and 7200 becomes 3600. The deadlines work the same way as the flag files.
                float secs = Mathf.Clamp(a <= 0 ? 120 : a, 10, 3600);
                if (cmd == "wake") { VillagerBrain.ForceWakeUntil = UnityEngine.Time.time + secs; VillagerBrain.ForceSleepUntil = 0f; }
                else { VillagerBrain.ForceSleepUntil = UnityEngine.Time.time + secs; VillagerBrain.ForceWakeUntil = 0f; VillagerBrain.SleepEpoch++; }
                string m = $"Forcing villagers to {cmd} for {secs:0} s"; ZLog.Log("[Villagers] " + m); return m;
            }
            if (cmd.StartsWith("give:"))
            {
                string want = cmd.Substring(5);
                // An exact ObjectDB lookup comes first, then a case-insensitive scan, so wood
                // still finds the Wood prefab.
                var p = ObjectDB.instance.GetItemPrefab(want)
                    ?? ObjectDB.instance.m_items.FirstOrDefault(g => g && string.Equals(g.name, want, StringComparison.OrdinalIgnoreCase));
                var itd = p ? p.GetComponent<ItemDrop>() : null;
                if (!itd) return "No item prefab named '" + want + "' (use the internal name, e.g. Wood, AxeBronze, PickaxeAntler)";
                // The request is split into stacks no bigger than the item's max stack. For
                // example, 250 with a cap of 50 spawns five drops of 50, and 120 with a cap of 100
                // spawns 100 and then 20. Count is clamped to 1..999, and cap is at least 1 so the
                // loop always makes progress.
                int count = Mathf.Clamp(a, 1, 999), left = count, cap = Mathf.Max(1, itd.m_itemData.m_shared.m_maxStackSize);
                while (left > 0)
                {
                    int k = Mathf.Min(left, cap);
                    // Each stack drops 0.5 m above the caller with up to 0.3 m of random offset,
                    // so the stacks don't spawn inside each other.
                    UnityEngine.Object.Instantiate(p, ppos + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity)
                        .GetComponent<ItemDrop>().SetStack(k);
                    left -= k;
                }
                return $"Spawned {count}x {p.name} at your feet";
            }
            if (cmd.StartsWith("mob:"))
            {
                string want = cmd.Substring(4);
                var p = ZNetScene.instance.GetPrefab(want)
                    ?? ZNetScene.instance.m_prefabs.FirstOrDefault(g => g && string.Equals(g.name, want, StringComparison.OrdinalIgnoreCase));
                // Only prefabs with a Character component qualify. The villager and Player prefabs
                // are refused on the next line, so villagers come only from the altar.
                if (!p || !p.GetComponent<Character>()) return "No creature prefab named '" + want + "' (internal name, e.g. Boar, Greydwarf, Troll, Skeleton)";
                if (p.name == "vv_villager" || p.name == "Player") return "Not allowed: use the Summoning Altar for villagers";
                int n = Mathf.Clamp(a, 1, 10);
                int lvl = Mathf.Clamp(b, 1, 10);
                // Facing comes from the caller's character instance on the server. The direction
                // is flattened to horizontal, and a nearly vertical or missing facing falls back
                // to world forward.
                var pr = peer != null ? ZNetScene.instance.FindInstance(peer.m_characterID) : null;
                var fwd = pr ? pr.transform.forward : Vector3.forward; fwd.y = 0; if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward; fwd.Normalize();
                for (int i = 0; i < n; i++)
                {
                    // 4 m ahead of the caller, nothing lands on top of the player
                    var pos = ppos + fwd * 4f + new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), 0.5f, UnityEngine.Random.Range(-1.5f, 1.5f));
                    // When solid ground is found, the creature is set 0.3 m above it. Otherwise it
                    // keeps the caller's height plus 0.5 m. LookRotation(-fwd) turns each creature
                    // to face the caller.
                    if (ZoneSystem.instance && ZoneSystem.instance.GetSolidHeight(pos, out float gy, 1000)) pos.y = gy + 0.3f;
                    var c = UnityEngine.Object.Instantiate(p, pos, Quaternion.LookRotation(-fwd)).GetComponent<Character>();
                    if (c && lvl > 1) c.SetLevel(lvl);
                }
                // Level 1 is the base level, so stars are level minus one: level 2 reads 1 star
                // and level 3 reads 2 stars.
                string msg = $"Spawned {n}x {p.name}{(lvl > 1 ? $" level {lvl} ({lvl - 1} star{(lvl == 2 ? "" : "s")})" : "")} in front of you";
                ZLog.Log($"[Villagers] vv_mob: {msg} @{ppos:F0}");
                return msg;
            }
            if (cmd == "stone")
            {
                // reply path is client-side; piggyback via text
                return "OKSTONE:" + Mathf.Clamp(a, 1, 7);
            }
            return "unknown command";
        }

        /// <summary>
        /// Prints every server reply to the console and the top-left HUD. An OKSTONE: reply is
        /// turned into a Seidr Stone added to the local inventory, with the tier read after the
        /// 8-character prefix and used as the index into Recruitment.StoneIds.
        /// </summary>
        static System.Collections.IEnumerator OnClientAdmin(long sender, ZPackage pkg)
        {
            string msg = pkg.ReadString();
            if (msg.StartsWith("OKSTONE:"))
            {
                int tier = int.Parse(msg.Substring(8));
                Player.m_localPlayer?.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(Recruitment.StoneIds[tier]), 1);
                msg = $"Added 1 Seidr Stone (tier {tier}) to your inventory";
            }
            Console.instance?.Print("[Villagers] " + msg);
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, msg);
            yield break;
        }

        /// <summary>
        /// Collects every vv_villager ZDO in the world, including ones in unloaded areas, and
        /// destroys each one. A loaded villager goes through its ZNetView after this peer claims
        /// ownership. An unloaded villager's ZDO is handed to this session and then destroyed
        /// directly. Returns how many ZDOs were found.
        /// </summary>
        public static int ClearAll()
        {
            // persisted villagers (incl. dead villagers working their death respawn timer): destroy their ZDOs outright
            var zdos = new List<ZDO>(); int start = 0;
            // The iterative query fills zdos one batch per call and moves start forward. It
            // returns true once the whole store has been scanned, so the empty loop just repeats
            // it until then.
            do { } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("vv_villager", zdos, ref start));
            foreach (var z in zdos)
            {
                var live = ZNetScene.instance.FindInstance(z);
                if (live) { var v = live.GetComponent<ZNetView>(); v.ClaimOwnership(); v.Destroy(); continue; }
                // Ownership is given to this session before DestroyZDO, the same as the claim made
                // for loaded villagers above.
                z.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(z);
            }
            Census.ForgetAll(); // village pages go with their people: next vv_spawn is a clean pilot
            ZLog.Log($"[Villagers] vv_clear removed {zdos.Count} (village census forgotten too)");
            return zdos.Count;
        }

        /// <summary>
        /// Each command class below only parses its arguments and calls Send. Any admin check and
        /// clamping happens on the server in HandleAdmin.
        /// </summary>
        class ClearCmd : ConsoleCommand
        {
            public override string Name => "vv_clear";
            public override string Help => "remove ALL villagers (server admin)";
            public override void Run(string[] a) { Send("clear", 0, 0); }
        }

        class GiveCmd : ConsoleCommand
        {
            public override string Name => "vv_give";
            public override string Help => "<PrefabName> [count=1] spawn an item at your feet (server admin)";
            /// <summary>
            /// The count defaults to 1 when it is missing or not a number, and the server clamps it
            /// to 1..999.
            /// </summary>
            public override void Run(string[] a) { if (a.Length < 1) { Console.instance.Print("usage: vv_give <PrefabName> [count]"); return; } Send("give:" + a[0], a.Length > 1 && int.TryParse(a[1], out int n) ? n : 1, 0); }
        }

        class ResetCmd : ConsoleCommand
        {
            public override string Name => "vv_reset";
            public override string Help => "<Name> move a stuck villager to the Village Stone and clear its job (keeps gear/bed) (server admin)";
            /// <summary>
            /// All arguments are joined with spaces, so a villager name containing spaces reaches
            /// the server whole.
            /// </summary>
            public override void Run(string[] a) { if (a.Length < 1) { Console.instance.Print("usage: vv_reset <Name>"); return; } Send("reset:" + string.Join(" ", a), 0, 0); }
        }

        class MobCmd : ConsoleCommand
        {
            public override string Name => "vv_spawncreature";
            public override string Help => "<Prefab> [count=1, max 10] [level=1] spawn a creature a few m in front of you (server admin)";
            /// <summary>
            /// Count and level default to 1 when absent or unparsable. The server clamps both to
            /// 1..10.
            /// </summary>
            public override void Run(string[] a) { if (a.Length < 1) { Console.instance.Print("usage: vv_spawncreature <Prefab> [count] [level]"); return; } Send("mob:" + a[0], a.Length > 1 && int.TryParse(a[1], out int n) ? n : 1, a.Length > 2 && int.TryParse(a[2], out int l) ? l : 1); }
        }

        /// <summary>
        /// Inherits Help and Run from MobCmd, so vv_mob is the same command under a shorter name.
        /// </summary>
        class MobAlias : MobCmd { public override string Name => "vv_mob"; }

        class GraveCmd : ConsoleCommand
        {
            public override string Name => "vv_grave";
            public override string Help => "<Name> [minutes=30] [f|m] re-create a lost pending respawn at the nearest Village Stone (server admin)";
            /// <summary>
            /// Minutes default to 30. The sex flag is 1 only when the third argument starts with a
            /// lowercase f, so female gives 1 while Female or m gives 0.
            /// </summary>
            public override void Run(string[] a) { if (a.Length < 1) { Console.instance.Print("usage: vv_grave <Name> [minutes=30] [f|m]"); return; } Send("grave:" + a[0], a.Length > 1 && int.TryParse(a[1], out int m) ? m : 30, a.Length > 2 && a[2].StartsWith("f") ? 1 : 0); }
        }

        class WakeCmd : ConsoleCommand
        {
            public override string Name => "vv_wake";
            public override string Help => "[seconds=120] force villagers awake (test, server admin)";
            /// <summary>
            /// Defaults to 120 s. The server then clamps the value to 10..3600.
            /// </summary>
            public override void Run(string[] a) { Send("wake", a.Length > 0 && int.TryParse(a[0], out int n) ? n : 120, 0); }
        }

        class SleepCmd : ConsoleCommand
        {
            public override string Name => "vv_sleep";
            public override string Help => "[seconds=120] force villagers to bed (test, server admin)";
            public override void Run(string[] a) { Send("sleep", a.Length > 0 && int.TryParse(a[0], out int n) ? n : 120, 0); }
        }

        class CensusCmd : ConsoleCommand
        {
            public override string Name => "vv_census";
            public override string Help => "list ALL villager ZDOs world-wide and re-queue any known villager with no body (server admin)";
            public override void Run(string[] a) { Send("census", 0, 0); }
        }

        class BedsCmd : ConsoleCommand
        {
            public override string Name => "vv_beds";
            public override string Help => "list which villager owns which bed (server admin)";
            public override void Run(string[] a) { Send("beds", 0, 0); }
        }

        class StatusCmd : ConsoleCommand
        {
            public override string Name => "vv_status";
            public override string Help => "print each villager's state/target/gear (server admin)";
            public override void Run(string[] a) { Send("status", 0, 0); }
        }

        class ExpCmd : ConsoleCommand
        {
            public override string Name => "vv_expedition";
            public override string Help => "send <Name> [seconds] | recall <Name> - force an expedition trip (test, server admin)";
            public override void Run(string[] a)
            {
                if (a.Length < 2 || (a[0] != "send" && a[0] != "recall")) { Console.instance.Print("usage: vv_expedition send <Name> [seconds] | recall <Name>"); return; }
                // The name goes as the lower-case stable hash the server compares against. The
                // seconds default to 0 when not given.
                Send(a[0] == "send" ? "exp_send" : "exp_recall", a[1].ToLowerInvariant().GetStableHashCode(), a.Length > 2 && int.TryParse(a[2], out int s) ? s : 0);
            }
        }

        class SpawnCmd : ConsoleCommand
        {
            public override string Name => "vv_spawn";
            public override string Help => "[count=3] [tier=1] spawn villagers at nearest Village Stone (server admin)";
            public override void Run(string[] args)
            {
                // Count is clamped here to 1..10 and defaults to 3. The tier is passed through as
                // typed and clamped on the server.
                int n = args.Length > 0 && int.TryParse(args[0], out int c) ? Mathf.Clamp(c, 1, 10) : 3;
                int t = args.Length > 1 && int.TryParse(args[1], out int tt) ? tt : 1;
                Send("spawn", n, t);
            }
        }
        class StoneCmd : ConsoleCommand
        {
            public override string Name => "vv_stone";
            public override string Help => "[tier 1-7] give a Seidr Stone (server admin)";
            public override void Run(string[] args)
            {
                // The tier defaults to 1 and is clamped on the server before it comes back in the
                // OKSTONE reply.
                Send("stone", args.Length > 0 && int.TryParse(args[0], out int t) ? t : 1, 0);
            }
        }
    }
}
