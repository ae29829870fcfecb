/*
 * BepInEx plugin entry point that binds every setting, loads the canned line bank, registers the
 * RPCs and patches, then drives the mod each frame. Awake binds the sub-module settings before
 * ApplyConfig, because ApplyConfig reads Monsters.CfgMap and pushes values into Llm, Bosses,
 * Trophies and Monsters. Update pumps voice, helper setup and microphone input on every instance,
 * and refreshes the menu badge once per real second. Only on the server does it also pump Llm, run
 * the Trophies, Bosses and Monsters ticks every half game-second, and run Villages every second.
 * Each tick and pump sits in its own try/catch, so one failure doesn't stop the rest.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Villagers.Net
{
    /// <summary>
    /// Bosses, trophies, monsters and villager chatter and replies.
    ///
    /// LLM lines are requested by the server only. Every other line is canned, so
    /// the game is just as alive with the LLM disabled.
    /// </summary>
    [BepInPlugin(Guid, "Villagers.Net (ValheimNet)", Version)]
    [BepInDependency("milano.villagers.core")]
    [BepInDependency("com.jotunn.jotunn")]
    public class NetPlugin : BaseUnityPlugin
    {
        public const string Guid = "valheimnet.villagers.net";
        public const string Version = "0.6.3";
        /// <summary>
        /// Assigned in Awake, giving static code access to the plugin instance.
        /// </summary>
        public static NetPlugin I;

        public static ConfigEntry<bool> CfgLlm, CfgChatter, CfgReplies, CfgBoss, CfgBossLlm, CfgChatLog,
            CfgTrophies, CfgTrophyLlm;
        public static ConfigEntry<string> CfgUrl, CfgBossMap, CfgTrophyMap;
        public static ConfigEntry<int> CfgPerMin, CfgTimeout, CfgMaxWords;
        public static ConfigEntry<float> CfgInterval, CfgVillagerCd, CfgMinGap, CfgPlayerRange,
            CfgReplyRange, CfgEventChance, CfgIdleTaunt, CfgBossReplyCd,
            CfgVillagerShowRange, CfgBossShowRange,
            CfgTrophyRange, CfgTrophyChat, CfgTrophyGroup, CfgTrophyIdle, CfgTrophyBanter, CfgTrophyGap;

        /// <summary>
        /// Shared canned-line bank, filled by LoadLines from the embedded defaults plus the local
        /// file.
        /// </summary>
        public static readonly LineBank Lines = new LineBank();
        public static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Game time (Time.time) at which the next server tick may run.
        /// </summary>
        private float _tick;
        /// <summary>
        /// Server tick counter; Villages runs on every second tick.
        /// </summary>
        private int _n;
        /// <summary>
        /// Real time at which the menu badge is next refreshed.
        /// </summary>
        private float _menuAt;

        /// <summary>
        /// Runs before any plugin instance exists, so the copied file is in place by the time
        /// Config entries are bound in Awake.
        /// </summary>
        static NetPlugin()
        {
            // One-time migration of this mod's config from its old GUID to its new one.
            try
            {
                string cfgDir = BepInEx.Paths.ConfigPath;
                string oldCfg = System.IO.Path.Combine(cfgDir, "bramevan.villagers.net.cfg");
                string newCfg = System.IO.Path.Combine(cfgDir, "valheimnet.villagers.net.cfg");
                // Copies only when the source exists and the target does not, so an existing
                // target is never overwritten; any IO error is ignored.
                if (System.IO.File.Exists(oldCfg) && !System.IO.File.Exists(newCfg))
                    System.IO.File.Copy(oldCfg, newCfg);
            }
            catch (Exception) { }
        }

        /// <summary>Fixed path under the BepInEx config folder.</summary>
        public static string ConfigDir
        { get { return System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "ValheimNet"); } }

        private void Awake()
        {
            I = this;
            // Config.Bind returns the value already saved in the config file when the entry exists
            // there, else the given default.
            CfgLlm = Config.Bind("LLM", "Enabled", true, "Use the desk LLM for lines. Off = canned lines only.");
            CfgUrl = Config.Bind("LLM", "Url", "http://127.0.0.1:5001/v1/chat/completions",
                "OpenAI-compatible chat endpoint (KoboldCpp on the desk). Called by the SERVER only.");
            CfgPerMin = Config.Bind("LLM", "MaxPerMinute", 4,
                "Max LLM requests per minute from ValheimNet (separate from Villagers.Talk's own 6/min).");
            CfgTimeout = Config.Bind("LLM", "TimeoutMs", 8000,
                "Request timeout. After a failure ValheimNet uses canned lines for 60 s.");
            CfgMaxWords = Config.Bind("LLM", "MaxWords", 18, "Hard cap on words per generated villager line.");

            CfgChatter = Config.Bind("Chatter", "Enabled", true, "Villagers say idle lines now and then.");
            CfgInterval = Config.Bind("Chatter", "IntervalSeconds", 75f,
                "Average seconds between ambient lines (one villager per interval, only near players).");
            CfgVillagerCd = Config.Bind("Chatter", "PerVillagerCooldown", 240f,
                "Seconds before the same villager speaks ambiently again.");
            CfgMinGap = Config.Bind("Chatter", "MinGapSeconds", 15f,
                "Minimum seconds between two ambient/task lines (events and replies ignore this).");
            CfgPlayerRange = Config.Bind("Chatter", "PlayerRange", 40f,
                "Villagers only chatter when a player is within this many meters.");
            CfgEventChance = Config.Bind("Chatter", "TaskChangeChance", 0.12f,
                "Chance a villager comments when switching to a new kind of work.");
            CfgReplies = Config.Bind("Chatter", "ReplyToPlayers", true,
                "Nearest villager answers when a player says something in normal chat nearby.");
            CfgReplyRange = Config.Bind("Chatter", "ReplyRange", 8f,
                "Meters: how close a player must be for a villager to answer their chat.");

            CfgBoss = Config.Bind("Bosses", "Taunts", true,
                "Bosses taunt on engage, 75/50/25% HP, player death, their own death, and every so often mid-fight.");
            CfgIdleTaunt = Config.Bind("Bosses", "IdleTauntSeconds", 35f, "Average seconds between mid-fight taunts.");
            CfgBossLlm = Config.Bind("Bosses", "LlmReplies", true,
                "Boss answers what players say in chat during the fight (LLM; canned when unavailable).");
            CfgBossReplyCd = Config.Bind("Bosses", "ReplyCooldown", 10f, "Seconds between boss replies to chat.");
            CfgBossMap = Config.Bind("Bosses", "PrefabMap",
                "Eikthyr=eikthyr,gd_king=elder,Bonemass=bonemass,Dragon=moder,GoblinKing=yagluth,SeekerQueen=queen,Fader=fader",
                "prefab=bossKey list. Unlisted bosses whose prefab or name contains 'kall' or 'fimbul' use kall; any other boss uses 'generic'. Add the Deep North prefab (e.g. MyPrefab=kall) once known; the server log prints 'boss seen: <prefab> -> <key>'.");

            CfgTrophies = Config.Bind("Trophies", "Enabled", true,
                "Boss trophies on Sacrificial Stones / item stands talk: idle remarks, chat replies, respawn roasts, reactions to new heads, banter between heads.");
            CfgTrophyRange = Config.Bind("Trophies", "Range", 15f, "Heads only talk when a player is within this many meters.");
            CfgTrophyChat = Config.Bind("Trophies", "ChatRange", 10f,
                "Normal chat within this many meters of a head gets a reply (10 s cooldown per head).");
            CfgTrophyGroup = Config.Bind("Trophies", "GroupRange", 15f,
                "Heads within this distance of each other bicker and react to newcomers.");
            CfgTrophyIdle = Config.Bind("Trophies", "IdleSeconds", 120f, "Average seconds between idle remarks per head.");
            CfgTrophyBanter = Config.Bind("Trophies", "BanterSeconds", 200f, "Average seconds between head-vs-head exchanges.");
            CfgTrophyGap = Config.Bind("Trophies", "MinGapSeconds", 12f,
                "Minimum seconds between any two idle/banter trophy lines (replies, roasts and placements ignore this).");
            CfgTrophyLlm = Config.Bind("Trophies", "UseLlm", true,
                "Use the LLM for chat replies and banter (canned when unavailable or rate limited).");
            CfgTrophyMap = Config.Bind("Trophies", "TrophyMap",
                "TrophyEikthyr=eikthyr,TrophyTheElder=elder,TrophyBonemass=bonemass,TrophyDragonQueen=moder,TrophyGoblinKing=yagluth,TrophySeekerQueen=queen,TrophyFader=fader",
                "trophy prefab=bossKey. Trophies with 'kall'/'fimbul' in the prefab name map to kall (Kall currently drops no trophy).");

            CfgChatLog = Config.Bind("Display", "ShowInChat", true, "Client: also write lines into the chat window.");
            CfgVillagerShowRange = Config.Bind("Display", "VillagerRange", 30f,
                "Client: show villager lines within this many meters.");
            CfgBossShowRange = Config.Bind("Display", "BossRange", 120f,
                "Client: show boss lines within this many meters.");
            // Sub-module bindings must come before ApplyConfig, which reads Monsters.CfgMap.
            Monsters.Bind(Config);
            MenuBadge.Bind(Config);
            Voice.Bind(Config);
            MicIn.Bind(Config);
            HelperSetup.Bind(Config);
            ApplyConfig();
            LoadLines();
            // Registers the RPCs; the Harmony patches are applied last, after every system has
            // been initialised.
            NetMsg.Init();
            Voice.Init();
            MicIn.Init();
            HelperSetup.Init();
            Cmds.Init();
            Patches.Apply(new Harmony(Guid));
            Logger.LogInfo("Villagers.Net " + Version + " loaded (" + Lines.Count + " canned lines)");
        }

        public static void ApplyConfig()
        {
            Llm.Enabled = CfgLlm.Value;
            Llm.Url = CfgUrl.Value;
            // Negative per-minute values become 0, and the timeout is clamped to 1 to 30 s: 500 ms
            // becomes 1000 and 60000 becomes 30000.
            Llm.Limit.PerMinute = Mathf.Max(0, CfgPerMin.Value);
            Llm.TimeoutMs = Mathf.Clamp(CfgTimeout.Value, 1000, 30000);
            // The boss, trophy and monster maps are reparsed from their strings on every call.
            Bosses.ParseMap(CfgBossMap.Value);
            Trophies.ParseMap(CfgTrophyMap.Value);
            Monsters.ParseMap(Monsters.CfgMap.Value);
        }

        /// <summary>Install lines.txt from the bundled defaults when missing. The bundled
        /// lines are always loaded in memory first and the local file is merged over them.</summary>
        public static void LoadLines()
        {
            try
            {
                Directory.CreateDirectory(ConfigDir);
                string localPath = Path.Combine(ConfigDir, "lines.txt");
                // On first run the embedded defaults are written out as lines.txt; an existing
                // file is left as it is, so local edits survive.
                if (!File.Exists(localPath))
                {
                    using (Stream s = typeof(NetPlugin).Assembly.GetManifestResourceStream("Villagers.Net.lines_default.txt"))
                    using (var reader = new StreamReader(s))
                        File.WriteAllText(localPath, reader.ReadToEnd());
                }
                // The embedded defaults are read again whether or not the file was just written,
                // to form the base bank.
                string src;
                using (Stream s = typeof(NetPlugin).Assembly.GetManifestResourceStream("Villagers.Net.lines_default.txt"))
                using (var reader = new StreamReader(s))
                    src = reader.ReadToEnd();

                // The local file is parsed into its own bank so it can be merged over the
                // defaults.
                var banks = new LineBank();
                banks.Load(File.ReadAllText(localPath));

                // Defaults are loaded first and the local entries merged on top. An exception at
                // any step is only logged, and loading stops at that step.
                Lines.Load(src);
                Lines.Merge(banks);
            }
            catch (Exception e) { Debug.LogError("[ValheimNet] could not load lines.txt: " + e.Message); }
        }

        private void OnApplicationQuit()
        {
            MicIn.Shutdown();
            HelperSetup.Shutdown();
        }

        /// <summary>Draws the helper-setup panel; OnGUI is a MonoBehaviour message
        /// (discovered like Update).</summary>
        private void OnGUI()
        {
            // GUI exceptions are swallowed without logging, unlike the pumps in Update.
            try { HelperSetup.OnGUI(); }
            catch { }
        }

        private void Update()
        {
            // These pumps run every frame on every instance, client or server.
            try { Voice.Pump(); }
            catch (Exception e) { Debug.LogError("[ValheimNet] voice pump: " + e); }
            try { HelperSetup.Pump(); }
            catch (Exception e) { Debug.LogError("[ValheimNet] helper setup: " + e); }
            try { MicIn.Pump(); }
            catch (Exception e) { Debug.LogError("[ValheimNet] mic pump: " + e); }
            // Uses unscaled real time, so the badge is checked at most once per second regardless
            // of game time.
            if (Time.realtimeSinceStartup > _menuAt)
            {
                _menuAt = Time.realtimeSinceStartup + 1f;
                if (FejdStartup.instance) MenuBadge.OnMenu(FejdStartup.instance);
            }
            // Clients stop here; everything below runs only on the server.
            if (!ZNet.instance || !ZNet.instance.IsServer()) return;
            // Llm.Pump runs every server frame, ahead of the half-second gate.
            Llm.Pump();
            if (Time.time < _tick) return;
            _tick = Time.time + 0.5f;
            try { Trophies.Tick(); } catch (Exception e) { Debug.LogError("[ValheimNet] trophy tick: " + e); }
            try { Bosses.Tick(); } catch (Exception e) { Debug.LogError("[ValheimNet] boss tick: " + e); }
            try { Monsters.Tick(); } catch (Exception e) { Debug.LogError("[ValheimNet] monster tick: " + e); }
            // _n grows by one per tick, and Villages.Tick runs when it is even, that is on every
            // second tick, once per game second.
            if ((++_n & 1) == 0) try { Villages.Tick(); } catch (Exception e) { Debug.LogError("[ValheimNet] villager tick: " + e); }
        }
    }
}
