/*
 * Turns incoming text lines into positioned 3D speech. On the main thread, Speak maps a line to a
 * Req through Describe, hashes a cache key, and either plays a cached WAV or queues a Job for two
 * background workers. Each worker gets raw Kokoro speech from a local URL, from the desk Kokoro
 * when this process is the server, or from the vn_ttsreq/vn_ttsdata relay. It then applies effects
 * through an FX helper or VoiceDsp, writes the result to the cache and queues it as ready. Pump
 * runs on the main thread: it executes the actions workers post with RunMain, polls helper health,
 * and plays ready lines on one reflected AudioSource per speaker. On the server, OnTtsReq answers
 * relay requests only for text recently recorded by NoteSaid, limited per peer, and does the HTTP
 * work on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Villagers.Net
{
    // Client-side voices. Raw speech comes from a Kokoro on this PC (config), from the desk Kokoro
    // when this is the server, or from the server's relay (vn_ttsreq/vn_ttsdata). Effects come from
    // the server's FX helper (audio arrives already processed), the local FX helper
    // (vn_tts_helper.py, localhost:5014), or the built-in C# chain (pitch + echo + loudness).
    // Everything is cached on disk under BepInEx/cache/ValheimNet/tts keyed by voice+fx+text.
    public static class Voice
    {
        // What a boss voice is: Kokoro voice, pace, and the FX recipe (mirrors vn_voices.json).
        public class BossV
        {
            /// <summary>
            /// speed is the Kokoro pace and pitch a pitch factor. rubber is true only when the mode
            /// field is exactly "rb". lufs is the loudness target, and each echo entry is a {delay,
            /// gain} pair.
            /// </summary>
            public string voice; public double speed; public double pitch;
            public bool rubber; public double lufs;
            public List<double[]> echo = new List<double[]>();
        }

        /// <summary>
        /// Keyed by preset name, boss keys and "m_" monster keys alike. ParseBosses rebuilds it,
        /// and Describe looks it up by the fx key.
        /// </summary>
        public static readonly Dictionary<string, BossV> Bosses = new Dictionary<string, BossV>();
        // Boss voices the helper can perform with its own scripts.
        public static readonly HashSet<string> Scripted = new HashSet<string> { "eikthyr", "elder", "bonemass", "moder", "yagluth", "queen", "fader", "kall" };
        /// <summary>
        /// Each entry reads key=voice:speed:pitch:mode:LUFS, optionally followed by :delay/gain,...
        /// For eikthyr that gives voice am_onyx, speed 1.15, pitch 0.72, resample mode, -16 LUFS
        /// and one echo pair 0.2/0.15.
        /// </summary>
        private const string DefaultBossVoices = "eikthyr=am_onyx:1.15:0.72:r:-16:0.2/0.15;elder=bm_lewis:1.2:0.70:r:-16:0.035/0.18,0.07/0.1,0.18/0.12;bonemass=am_onyx:1.2:0.705:r:-16:0.022/0.15;moder=af_nicole:1.0:0.84:r:-16:0.04/0.14,0.11/0.07;yagluth=am_fenrir:1.2376:0.62:r:-16:0.035/0.14,0.15/0.07;queen=bf_emma:1.15:0.84:r:-16:0.041/0.14,0.103/0.08;fader=am_adam:0.85:0.80:rb:-16:0.037/0.16,0.089/0.09;kall=bm_daniel:1.0:0.68:rb:-12:0.053/0.18,0.127/0.12;generic=bm_george:1.1:0.82:r:-16:0.12/0.12";
        public const string DefaultMonsterVoices = "m_greydwarf=bm_fable:1.15:1.18:r:-16:0.04/0.2;m_troll=am_michael:0.8:0.66:rb:-16:0.07/0.18;m_skeleton=bm_george:1.1:0.95:r:-16:0.025/0.35;m_draugr=am_echo:0.95:0.78:r:-16:0.15/0.25;m_fuling=am_puck:1.2:1.12:r:-16:0.03/0.15;m_dverger=bm_lewis:1.05:1.08:r:-16;m_cultist=am_fenrir:1.0:0.8:r:-16:0.3/0.2,0.6/0.1;m_seeker=bf_emma:1.15:0.9:r:-16:0.02/0.3;m_charred=am_michael:0.95:0.72:r:-16:0.07/0.2;m_jotun=bm_daniel:0.9:0.66:r:-16:0.18/0.25;m_brenna=bf_isabella:1.05:0.9:r:-16:0.025/0.3;m_geirrhafa=am_fenrir:0.95:0.76:r:-16:0.3/0.22,0.6/0.12;m_zil=am_puck:1.25:1.2:r:-16:0.03/0.15;m_thungr=am_puck:1.0:0.92:r:-16:0.04/0.15";

        // ---- config ----
        public static ConfigEntry<bool> CfgMonsters;
        /// <summary>
        /// Monster presets are stored in the same Bosses table as the boss presets.
        /// </summary>
        public static ConfigEntry<string> CfgMonsterVoices;
        /// <summary>
        /// Master switch: Speak returns early and Pump clears queued audio while this is off.
        /// </summary>
        public static ConfigEntry<bool> CfgOn;
        /// <summary>
        /// CfgUseServer and CfgServe gate the two ends of the relay. The other three filter Speak
        /// by line kind.
        /// </summary>
        public static ConfigEntry<bool> CfgVillagers, CfgBosses, CfgTrophies, CfgUseServer, CfgServe;
        /// <summary>
        /// CfgLocalKokoro, CfgHelper and CfgServerHelper are tried in GetRaw, Worker and OnTtsReq
        /// respectively.
        /// </summary>
        public static ConfigEntry<string> CfgLocalKokoro, CfgHelper, CfgServerTts, CfgBossVoices, CfgServerHelper;
        /// <summary>
        /// CfgMaxDelay sets both the HTTP and relay wait in GetRaw and the late-drop limit in Pump.
        /// </summary>
        public static ConfigEntry<float> CfgVolume, CfgMaxDelay;
        /// <summary>
        /// CfgCacheMB is read only by TrimCache. CfgServePerMin sizes each peer's RateLimiter when
        /// that limiter is first created.
        /// </summary>
        public static ConfigEntry<int> CfgCacheMB, CfgServePerMin;

        /// <summary>
        /// Registers every entry, then fills the voice table from the boss and monster strings. The
        /// table only reflects the config as it was at bind time.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            CfgOn = c.Bind("Voice", "Enabled", true, "Client: speak lines out loud (3D, from the speaker). Off = text only.");
            CfgVillagers = c.Bind("Voice", "Villagers", true, "Client: voice villager lines.");
            CfgBosses = c.Bind("Voice", "Bosses", true, "Client: voice boss lines.");
            CfgTrophies = c.Bind("Voice", "Trophies", true, "Client: voice trophy heads.");
            CfgVolume = c.Bind("Voice", "Volume", 1.0f, "Client: voice volume 0..1 (also follows the game's master volume).");
            CfgMaxDelay = c.Bind("Voice", "MaxDelaySeconds", 6f, "Client: drop the audio if it isn't ready this many seconds after the text appeared.");
            CfgLocalKokoro = c.Bind("Voice", "LocalKokoroUrl", "", "Client: OpenAI-style /v1/audio/speech of a Kokoro on THIS PC (e.g. http://127.0.0.1:8880/v1/audio/speech). Empty = ask the server.");
            CfgUseServer = c.Bind("Voice", "UseServerTts", true, "Client: when no local Kokoro is set, ask the server for raw speech (it relays the desk Kokoro).");
            CfgHelper = c.Bind("Voice", "HelperUrl", "http://127.0.0.1:5014", "Client: local FX helper (vn_tts_helper.py). Empty or not running = built-in FX.");
            CfgCacheMB = c.Bind("Voice", "CacheMB", 300, "Client: disk cache for finished lines (BepInEx/cache/ValheimNet/tts).");
            CfgServerTts = c.Bind("Voice", "ServerTtsUrl", "http://127.0.0.1:5013/v1/audio/speech",
                "Server: desk Kokoro endpoint used to answer client requests.");
            CfgServerHelper = c.Bind("Voice", "ServerHelperUrl", "http://127.0.0.1:5014",
                "Server: FX helper on the server PC. When it answers, relayed lines get the full boss/villager effects before they are sent (clients then play them as-is). Empty or down = send plain speech (clients add built-in FX).");
            CfgServe = c.Bind("Voice", "ServeClients", true, "Server: relay raw speech to clients (only for lines the server said in the last 2 minutes).");
            CfgServePerMin = c.Bind("Voice", "ServePerMinutePerPlayer", 30, "Server: max speech requests per player per minute.");
            CfgBossVoices = c.Bind("Voice", "BossVoices", DefaultBossVoices,
                "key=kokoroVoice:speed:pitch:r|rb:LUFS:echoDelay/gain,... (r = resample pitch, rb = rubberband in the helper). Must match vn_voices.json.");
            CfgMonsters = c.Bind("Voice", "Monsters", true, "Client: voice monster trash talk.");
            CfgMonsterVoices = c.Bind("Voice", "MonsterVoices", DefaultMonsterVoices, "Monster family presets, same format as BossVoices (keys m_<family>). Must match vn_voices.json.");
            // Both lists are joined with ';' and parsed in one pass. Monster entries come last, so
            // a key that appears in both lists ends up with the monster recipe.
            ParseBosses(CfgBossVoices.Value + ";" + CfgMonsterVoices.Value);
        }

        /// <summary>
        /// Clears the table, then adds one BossV per valid entry. A null or empty string leaves the
        /// table empty. Entries with the wrong shape are skipped silently, while entries with
        /// unparsable numbers are logged and skipped.
        /// </summary>
        public static void ParseBosses(string s)
        {
            Bosses.Clear();
            foreach (string part in (s ?? "").Split(';'))
            {
                string[] kv = part.Split('=');
                // Entries without exactly one '=' are ignored. For example, "a=b=c" splits into
                // three pieces.
                if (kv.Length != 2) continue;
                string[] f = kv[1].Split(':');
                // Voice, speed, pitch, mode and LUFS are required; the echo list is optional.
                if (f.Length < 5) continue;
                try
                {
                    // Any mode other than "rb", including "r", means resample mode. D throws on a
                    // bad number, and that throw discards the whole entry through the catch below.
                    var b = new BossV { voice = f[0], speed = D(f[1]), pitch = D(f[2]), rubber = f[3] == "rb", lufs = D(f[4]) };
                    if (f.Length > 5)
                        foreach (string e in f[5].Split(','))
                        {
                            string[] de = e.Split('/');
                            // An echo piece without exactly one '/' is dropped on its own. A bad
                            // number inside a well-formed pair throws and loses the whole entry.
                            if (de.Length == 2) b.echo.Add(new[] { D(de[0]), D(de[1]) });
                        }
                    // The key is trimmed, and a later entry with the same key replaces an earlier
                    // one.
                    Bosses[kv[0].Trim()] = b;
                }
                catch (Exception e) { Debug.LogWarning("[ValheimNet] BossVoices entry '" + part + "': " + e.Message); }
            }
        }

        /// <summary>
        /// Invariant culture keeps "1.15" parsing the same on PCs whose locale uses a decimal
        /// comma.
        /// </summary>
        static double D(string s) { return double.Parse(s.Trim(), CultureInfo.InvariantCulture); }

        // A request in kokoro terms, whatever the source voice: a "kokoro:" line or an fx key (boss).
        // Anything else isn't voiced.
        public class Req { public string kokoro; public double kspeed, pitch, lufs; public bool rubber; public List<double[]> echo; }

        // What a voice line really is, in terms the clients, the relay and the FX helper can use.
        // helperRubberband: the helper knows rubberband, and it's on the PITCH side - pitch
        // becomes a rubber resample and speed is sent as-is. Otherwise speed_out = speed/pitch.
        public static Req Describe(string voice, string fx, bool helperRubberband, bool helperScripted = false)
        {
            // scripted boss voices (helper has them): Kokoro pace stays neutral and the scripts
            // do the performance - a recognisable register change.
            if (helperScripted && !string.IsNullOrEmpty(fx) && fx != "none" && Bosses.TryGetValue(fx, out var s) && Scripted.Contains(fx))
                return new Req { kokoro = s.voice, kspeed = 1.0, pitch = s.pitch, lufs = s.lufs, rubber = true, echo = s.echo };

            // A known fx key always wins over the voice string, so a boss line ignores any
            // "kokoro:" voice it also carries.
            BossV b;
            if (!string.IsNullOrEmpty(fx) && fx != "none" && Bosses.TryGetValue(fx, out b))
            {
                // Rubberband is used only when both the preset asks for it and the helper reports
                // support for it.
                bool rub = b.rubber && helperRubberband;
                // For fader (speed 0.85, pitch 0.80, rb) without helper rubberband, kspeed is
                // 0.85/0.80 = 1.0625; with it, kspeed stays 0.85 and rubber is true. Presets in
                // "r" mode keep their speed unchanged.
                double kr = b.rubber ? (rub ? b.speed : b.speed / b.pitch) : b.speed; // resample pitch is folded into kspeed
                return new Req { kokoro = b.voice, kspeed = Clamp(kr), pitch = b.pitch, lufs = b.lufs, rubber = rub, echo = b.echo };
            }
            // Plain voices have the form "kokoro:NAME@p<pitch>,s<speed>". Anything without the
            // "kokoro:" prefix is not voiced.
            if (string.IsNullOrEmpty(voice) || !voice.StartsWith("kokoro:")) return null;
            int at = voice.IndexOf('@');
            string k = at > 0 ? voice.Substring(7, at - 7) : voice.Substring(7);
            double pit = 1.0, pac = 1.0;
            if (at > 0)
                foreach (string p in voice.Substring(at + 1).Split(','))
                {
                    double v;
                    // Parameters with unknown letters or numbers that don't parse are ignored. A
                    // repeated letter keeps its last value.
                    if (p.Length > 1 && double.TryParse(p.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    {
                        if (p[0] == 'p') pit = v; else if (p[0] == 's') pac = v;
                    }
                }
            // Pitch outside 0.5..2 falls back to 1. Pace is not checked here, but Clamp bounds the
            // final kspeed.
            if (pit < 0.5 || pit > 2.0) pit = 1.0;
            // Example: p1.2 and s1.1 give kspeed 1.1/1.2 ≈ 0.917. Plain voices get -16 LUFS, no
            // echo and never rubberband.
            return new Req { kokoro = k, kspeed = Clamp(pac / pit), pitch = pit, lufs = -16, rubber = false, echo = new List<double[]>() };
        }

        /// <summary>
        /// Bounds a Kokoro speed to [0.5, 2.0]: 2.5 becomes 2.0 and 0.3 becomes 0.5.
        /// </summary>
        static double Clamp(double k) { return Math.Max(0.5, Math.Min(2.0, k)); }

        // Cache key: depends on EVERYTHING that changes the audio (route, boss voice, text).
        public static string Key(string voice, string fx, string text, bool helper)
        {
            // SHA-1 over a "v3" tag, the route letter (h = helper, b = built-in), fx, voice, text
            // and the whole BossVoices string. The result is 40 lowercase hex characters, and
            // editing the boss presets makes old files unreachable.
            using (var md = SHA1.Create())
                return BitConverter.ToString(md.ComputeHash(Encoding.UTF8.GetBytes("v3|" + (helper ? "h" : "b") + "|" + fx + "|" + voice + "|" + text + "|" + (CfgBossVoices?.Value)))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Builds the speech request body with WAV output. Speed is written with at most three
        /// decimals in invariant culture, so 0.91666 becomes "0.917".
        /// </summary>
        public static string KokoroJson(string text, string voice, double speed)
        {
            return "{\"model\":\"kokoro\",\"input\":" + TextUtil.Json(text) + ",\"voice\":" + TextUtil.Json(voice)
                 + ",\"response_format\":\"wav\",\"speed\":" + speed.ToString("0.###", CultureInfo.InvariantCulture) + "}";
        }

        // ---- network ----
        static CustomRPC _ttsReq, _ttsData;

        // Both sides of the protocol.
        public static void Init()
        {
            // In Jotunn's AddRPC the first handler runs on the server and the second on clients.
            // So requests are handled only by the server and replies only by clients.
            _ttsReq = NetworkManager.Instance.AddRPC("vn_ttsreq", OnTtsReq, Noop);
            _ttsData = NetworkManager.Instance.AddRPC("vn_ttsdata", Noop, OnTtsData);
            // Cached files are named <key>.wav in this folder.
            _cacheDir = System.IO.Path.Combine(Paths.CachePath, "ValheimNet/tts");
            // The size cap is applied only here, once per Init. Files written later are not
            // trimmed until the next call.
            try { System.IO.Directory.CreateDirectory(_cacheDir); TrimCache(); }
            catch (Exception e) { Debug.LogWarning("[ValheimNet] voice cache: " + e.Message); }
            // Repeated Init calls re-register the RPCs but never start more workers, so at most
            // two lines are fetched or processed at once.
            if (!_started)
            {
                _started = true;
                for (int i = 0; i < 2; i++)
                {
                    var t = new Thread(Worker) { IsBackground = true, Name = "vn_voice" + i };
                    t.Start();
                }
            }
        }

        /// <summary>
        /// Handler for the side of each RPC that must ignore the message.
        /// </summary>
        static System.Collections.IEnumerator Noop(long s, ZPackage p) { yield break; }

        // ---- what the server said recently (the only text we relay raw) ----
        static readonly Dictionary<string, float> _recent = new Dictionary<string, float>();
        /// <summary>
        /// Records on the server when each text was last said, so OnTtsReq relays only text seen
        /// within 120 s. Pruning happens only above 400 entries and removes entries older than 120
        /// s, so a burst of recent lines can keep the table above 400.
        /// </summary>
        public static void NoteSaid(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            float now = Time.time;
            _recent[text] = now;
            if (_recent.Count > 400)
                foreach (string k in _recent.Where(kv => now - kv.Value > 120).Select(kv => kv.Key).ToList()) _recent.Remove(k);
        }

        // ---- client playback ----
        static readonly Queue<Job> _jobs = new Queue<Job>();
        /// <summary>
        /// Filled by Speak on cache hits and by workers when audio is finished. Pump moves it into
        /// _waiting.
        /// </summary>
        static readonly Queue<Ready> _ready = new Queue<Ready>();
        /// <summary>
        /// Actions that must run on the Unity main thread, such as RPC sends and ZNet reads. Pump
        /// runs them.
        /// </summary>
        static readonly Queue<Action> _main = new Queue<Action>();
        /// <summary>
        /// Touched only on the main thread, so it needs no lock.
        /// </summary>
        static readonly List<Ready> _waiting = new List<Ready>();
        /// <summary>
        /// Relay request id mapped to the waiting worker's RawWait. OnTtsData fills the entry, and
        /// GetRaw removes it after waiting.
        /// </summary>
        static readonly Dictionary<int, RawWait> _pending = new Dictionary<int, RawWait>();
        /// <summary>
        /// Server side: one RateLimiter per requesting peer, created on that peer's first request.
        /// </summary>
        static readonly Dictionary<long, RateLimiter> _peerLimit = new Dictionary<long, RateLimiter>();
        /// <summary>
        /// Keys that a worker is building right now, so two workers never build the same line at
        /// once.
        /// </summary>
        static readonly HashSet<string> _inflight = new HashSet<string>();
        static readonly Dictionary<ZDOID, Component> _src = new Dictionary<ZDOID, Component>(); // one voice source per speaker
        static string _cacheDir;
        /// <summary>
        /// Written by the thread-pool health checks and the worker fallbacks, and read by workers
        /// and the main thread; volatile keeps those reads current.
        /// </summary>
        static volatile bool _helperUp, _helperRb, _helperScripted, _srvHelperUp, _srvHelperRb, _srvHelperScripted;
        /// <summary>
        /// Realtime at which the next server-helper health check is due.
        /// </summary>
        static float _srvHelperCheckAt;
        /// <summary>
        /// Realtime at which the next local-helper health check is due.
        /// </summary>
        static float _helperCheckAt;
        /// <summary>
        /// Advanced with Interlocked.Increment, so concurrent workers get distinct request ids.
        /// </summary>
        static int _reqSeq;
        /// <summary>
        /// Realtime until which relay requests are skipped after repeated failures. _serverFails
        /// counts consecutive failures.
        /// </summary>
        static float _serverFailUntil;
        static int _serverFails;

        /// <summary>
        /// kind is 0 villager, 1 boss, 2 trophy, 3 monster. t0 is Time.time when the text appeared.
        /// helper is the route at queue time and is cleared if the helper fails. processed is set
        /// when the server returned audio that already has effects.
        /// </summary>
        private class Job { public int kind; public ZDOID id; public string text, voice, fx; public Vector3 pos; public float t0; public string key; public bool helper, processed; public Req req; }
        /// <summary>
        /// held is set once Pump has seen the speaker busy. A held line is exempt from the MaxDelay
        /// drop but not from the hard limit.
        /// </summary>
        private class Ready { public Job job; public VoiceDsp.Pcm pcm; public bool held; }
        /// <summary>
        /// The worker blocks on ev until OnTtsData stores the reply, or until the wait times out.
        /// </summary>
        private class RawWait { public byte[] data; public bool processed; public ManualResetEvent ev = new ManualResetEvent(false); }
        static bool _started;

        // Called on the MAIN thread when a text lands. NEVER blocks the game.
        public static void Speak(int kind, ZDOID id, string text, Vector3 pos, string voice, string fx)
        {
            try
            {
                // CfgOn is null until Bind has run, so calls made before then do nothing.
                if (CfgOn == null || !CfgOn.Value || !Player.m_localPlayer || string.IsNullOrEmpty(text)) return;
                if ((kind == 0 && !CfgVillagers.Value) || (kind == 1 && !CfgBosses.Value) || (kind == 2 && !CfgTrophies.Value) || (kind == 3 && !CfgMonsters.Value)) return;
                // Uses the local helper's current capabilities. A null result means neither a
                // known fx key nor a "kokoro:" voice, so the line stays text only.
                Req rq = Describe(voice, fx, _helperRb, _helperUp && _helperScripted);
                if (rq == null) return;
                // A snapshot of the route goes into the key, so the same text is cached separately
                // for the helper and built-in routes.
                bool helper = _helperUp;
                string key = Key(voice, fx, text, helper);
                var job = new Job { kind = kind, id = id, text = text, voice = voice, fx = fx, pos = pos,
                                    t0 = Time.time, key = key, helper = helper, req = rq };
                string file = System.IO.Path.Combine(_cacheDir, key + ".wav");
                // A cache hit is decoded right here on the main thread and goes straight to the
                // ready queue, skipping the workers.
                if (System.IO.File.Exists(file))
                {
                    // A file that fails to read or decode is deleted, so the next request for that
                    // line rebuilds it.
                    try
                    {
                        System.IO.File.SetLastWriteTimeUtc(file, DateTime.UtcNow); // LRU touch so trim keeps lines in use
                        lock (_ready) _ready.Enqueue(new Ready { job = job, pcm = VoiceDsp.ReadWav(System.IO.File.ReadAllBytes(file)) });
                        return;
                    }
                    catch { try { System.IO.File.Delete(file); } catch { } }
                }
                lock (_jobs)
                {
                    // With more than six jobs waiting, new lines are dropped rather than queued.
                    if (_jobs.Count > 6) return; // busy - skip the voice, the text is already there
                    _jobs.Enqueue(job);
                    // Wakes one worker blocked in Monitor.Wait.
                    System.Threading.Monitor.Pulse(_jobs);
                }
            }
            catch (Exception e) { Debug.LogWarning("[ValheimNet] voice: " + e.Message); }
        }

        /// <summary>
        /// Background thread loop that never exits. It takes jobs one at a time and turns each into
        /// playable PCM.
        /// </summary>
        static void Worker()
        {
            while (true)
            {
                Job j;
                lock (_jobs)
                {
                    while (_jobs.Count == 0) System.Threading.Monitor.Wait(_jobs);
                    // The lock is released before any slow work, so Speak can keep queuing while
                    // this job runs.
                    j = _jobs.Dequeue();
                }
                bool claimed = false;
                try
                {
                    // If another worker holds the same key, this duplicate job ends here and only
                    // the first one reaches the ready queue.
                    lock (_inflight) claimed = _inflight.Add(j.key);
                    // continue inside try still runs finally, but with claimed false nothing is
                    // removed from _inflight.
                    if (!claimed) continue;
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    byte[] raw = GetRaw(j);
                    // Null means no route produced speech, so the line stays text only.
                    if (raw == null) continue;
                    long rawMs = sw.ElapsedMilliseconds;
                    VoiceDsp.Pcm pcm = null;
                    // Audio from the server already has its effects and is only decoded.
                    if (j.processed)
                    {
                        try { pcm = VoiceDsp.ReadWav(raw); }
                        catch (Exception e) { Debug.LogWarning("[ValheimNet] server FX audio unreadable: " + e.Message); continue; }
                    }
                    else if (j.helper)
                    {
                        // POSTs the raw WAV to the local helper's /fx with fx and voice as query
                        // parameters and an 8 s timeout. On failure _helperUp goes false until the
                        // next health check.
                        try { pcm = VoiceDsp.ReadWav(Http(CfgHelper.Value.TrimEnd('/') + "/fx?fx=" + Uri.EscapeDataString(j.fx ?? "none")
                                                          + "&voice=" + Uri.EscapeDataString(j.voice ?? ""), raw, "audio/wav", 8000)); }
                        catch (Exception e) { _helperUp = false; Debug.LogWarning("[ValheimNet] voice helper failed, using built-in FX: " + e.Message); }
                    }
                    // Reached when the helper is off or failed. The built-in chain gets the
                    // request's pitch, echo list and loudness target.
                    if (pcm == null)
                    {
                        j.helper = false; // the cache key reads j.helper, so it must reflect what was used
                        pcm = VoiceDsp.Process(VoiceDsp.ReadWav(raw), j.req.pitch, j.req.echo, j.req.lufs, -2.0);
                    }
                    try
                    {
                        // The key is recomputed after j.helper may have changed, so a built-in
                        // fallback is stored under the built-in key rather than the helper key
                        // Speak looked up. Write errors are ignored.
                        System.IO.File.WriteAllBytes(System.IO.Path.Combine(_cacheDir, Key(j.voice, j.fx, j.text, j.helper) + ".wav"), VoiceDsp.WriteWav(pcm));
                    }
                    catch { }
                    // Logs which stage applied the effects, the fetch time, the total time and the
                    // clip length in seconds.
                    Debug.Log(string.Format("[ValheimNet] voice ready ({0} fx, raw {1} ms, total {2} ms, {3:F1}s)",
                        j.processed ? "server" : (j.helper ? "helper" : "built-in"), rawMs, sw.ElapsedMilliseconds, pcm.x.Length / (float)pcm.rate));
                    lock (_ready) _ready.Enqueue(new Ready { job = j, pcm = pcm });
                }
                catch (Exception e) { Debug.LogWarning("[ValheimNet] voice job: " + e.Message); }
                finally
                {
                    // Always releases the claim, even on exceptions, so the same line can be built
                    // again later.
                    if (claimed) lock (_inflight) _inflight.Remove(j.key);
                }
            }
        }

        // Raw speech (the ORIGINAL Kokoro sentence) for a job:
        // 1) local Kokoro in the config (cheap, no server load), 2) on the server itself: the desk Kokoro,
        // 3) server relay (vn_ttsreq).
        static byte[] GetRaw(Job j)
        {
            // Uses the Req's Kokoro voice and speed, so pitch folded into kspeed by Describe
            // reaches Kokoro here.
            string body = KokoroJson(j.text, j.req.kokoro, j.req.kspeed);
            // MaxDelay in milliseconds, so 6 s gives 6000 ms. It is used as each HTTP timeout and
            // as the relay wait.
            int wait = (int)(CfgMaxDelay.Value * 1000f);
            // A local Kokoro failure is logged and falls through to the server routes.
            if (!string.IsNullOrEmpty(CfgLocalKokoro.Value))
                try { return Http(CfgLocalKokoro.Value, Encoding.UTF8.GetBytes(body), "application/json", wait); }
                catch (Exception e) { Debug.LogWarning("[ValheimNet] local Kokoro: " + e.Message); }
            bool isServer = false;
            // ZNet is read on the main thread through RunMain. If Pump doesn't run the action
            // within 5 s, isServer stays false.
            RunMain(() => { isServer = ZNet.instance && ZNet.instance.IsServer(); });
            // On the server, a desk Kokoro failure returns null without trying the relay.
            if (isServer)
                try { return Http(CfgServerTts.Value, Encoding.UTF8.GetBytes(body), "application/json", wait); }
                catch (Exception e) { Debug.LogWarning("[ValheimNet] desk Kokoro: " + e.Message); return null; }
            // The relay is skipped when it is disabled or during the 60 s pause after repeated
            // failures.
            if (!CfgUseServer.Value || Time.realtimeSinceStartup < _serverFailUntil) return null; // server died - don't spam it
            var w = new RawWait();
            // Unique id that OnTtsData uses to find this request's RawWait.
            int id = Interlocked.Increment(ref _reqSeq);
            lock (_pending) _pending[id] = w;
            RunMain(() =>
            {
                long peer = VillagersApi.ServerPeerId();
                // With no server peer, the event is set at once, so the worker doesn't wait the
                // full timeout. The empty result counts as a failure.
                if (peer == 0) { w.ev.Set(); return; }
                // version 2: send the sentence AND the client's own voice recipe so the
                // server can build it with its helper if it can.
                ZPackage p = new ZPackage(); p.Write(2); p.Write(id); p.Write(j.req.kokoro); p.Write((float)j.req.kspeed); p.Write(j.text);
                p.Write(j.helper ? "" : (j.voice ?? "")); p.Write(j.helper ? "" : (j.fx ?? ""));
                _ttsReq.SendPackage(peer, p);
            });
            // Returns when the reply arrives or after MaxDelay. A reply that arrives later finds
            // no entry and is ignored.
            bool done = w.ev.WaitOne(wait);
            lock (_pending) _pending.Remove(id);
            // Replies shorter than a 44-byte WAV header count as failures. That includes the empty
            // array the server sends when it refuses.
            if (!done || w.data == null || w.data.Length < 44)
            {
                // Three failures in a row pause the relay for 60 s and reset the count. A single
                // success resets the count to zero.
                if (++_serverFails >= 3) { _serverFailUntil = Time.realtimeSinceStartup + 60f; _serverFails = 0; }
                return null;
            }
            _serverFails = 0;
            // Tells Worker to skip local effects when the server already applied them.
            j.processed = w.processed;
            return w.data;
        }

        /// <summary>
        /// Blocks the calling worker until Pump runs the action, for at most 5 s. After a timeout
        /// the action stays queued and can still run later. Called from the main thread, it would
        /// always wait the full 5 s, because Pump can't run meanwhile.
        /// </summary>
        static void RunMain(Action a)
        {
            var ev = new ManualResetEvent(false);
            lock (_main) _main.Enqueue(() => { try { a(); } finally { ev.Set(); } });
            ev.WaitOne(5000);
        }

        // Tiny HTTP helper: POST body (or GET when body==null), raw response bytes.
        public static byte[] Http(string url, byte[] body, string ctype, int timeoutMs)
        {
            // Errors and HTTP failure statuses surface as exceptions from GetResponse. Every
            // caller catches them.
            var r = (HttpWebRequest)WebRequest.Create(url);
            r.Method = body == null ? "GET" : "POST";
            // Timeout covers getting the response. ReadWriteTimeout covers the body streams.
            r.Timeout = timeoutMs;
            r.ReadWriteTimeout = timeoutMs;
            r.Proxy = null; // localhost helpers: never let a system proxy eat them
            if (body != null)
            {
                r.ContentType = ctype;
                r.ContentLength = body.Length;
                using (var rs = r.GetRequestStream()) rs.Write(body, 0, body.Length);
            }
            using (var resp = (HttpWebResponse)r.GetResponse())
            using (var s = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        // ---- server side ----
        static System.Collections.IEnumerator OnTtsReq(long sender, ZPackage pkg)
        {
            // Stays 0 if the header can't be read, so a malformed request is answered with id 0.
            int id = 0;
            try
            {
                int ver = pkg.ReadInt(); id = pkg.ReadInt();
                string voice = pkg.ReadString(); float speed = pkg.ReadSingle(); string text = pkg.ReadString();
                string cv = "", cfx = "";
                // Version 1 requests carry no client recipe and always get plain speech.
                if (ver >= 2) { cv = pkg.ReadString(); cfx = pkg.ReadString(); }
                RateLimiter lim;
                // The limiter allows the configured number of requests per minute, with a minimum
                // of 1.
                if (!_peerLimit.TryGetValue(sender, out lim)) _peerLimit[sender] = lim = new RateLimiter(Math.Max(1, CfgServePerMin.Value));
                float when;
                // Refuses when relaying is off, the text is over 300 characters or wasn't said by
                // this server in the last 120 s, the voice name is 40+ characters, or the peer is
                // over its rate. The empty reply lets the client stop waiting.
                if (!CfgServe.Value || text.Length > 300 || !_recent.TryGetValue(text, out when) || Time.time - when >= 120f
                    || voice.Length >= 40 || !lim.TryTake(DateTime.UtcNow))
                {
                    SendData(sender, id, null);
                    yield break;
                }
                // Copies for the thread-pool closure, so it doesn't depend on packet state.
                string url = CfgServerTts.Value; int rid = id; long to = sender; int rver = ver;
                // Server-side effects only for version 2 requests, while the server helper is up,
                // with an fx key or "kokoro:" voice within the length limits.
                bool fx = ver >= 2 && _srvHelperUp && (cfx.Length > 0 || cv.StartsWith("kokoro:")) && cv.Length < 80 && cfx.Length < 40;
                // Rebuilt with the server helper's capabilities. A null result falls back to plain
                // speech.
                Req vr = fx ? Describe(cv, cfx, _srvHelperRb, _srvHelperScripted) : null;
                if (vr == null) fx = false;
                // With effects, Kokoro gets the server's recipe voice and speed. Otherwise it gets
                // the client's voice and clamped speed.
                byte[] body = Encoding.UTF8.GetBytes(fx ? KokoroJson(text, vr.kokoro, vr.kspeed) : KokoroJson(text, voice, Clamp(speed)));
                string helperUrl = CfgServerHelper.Value;
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    byte[] d = null;
                    bool done = false;
                    // A Kokoro failure leaves d null, which SendData sends as an empty array.
                    try { d = Http(url, body, "application/json", 10000); }
                    catch (Exception e) { Debug.LogWarning("[ValheimNet] relay Kokoro: " + e.Message); }
                    if (fx && d != null)
                    {
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        try
                        {
                            // fx is "none" when the client sent only a "kokoro:" voice.
                            byte[] withFx = Http(helperUrl.TrimEnd('/') + "/fx?fx=" + Uri.EscapeDataString(cfx.Length > 0 ? cfx : "none")
                                             + "&voice=" + Uri.EscapeDataString(cv), d, "audio/wav", 8000);
                            // A helper reply under 44 bytes keeps the raw speech, and done stays
                            // false.
                            if (withFx != null && withFx.Length >= 44)
                            {
                                Debug.Log("[ValheimNet] relay fx " + (cfx.Length > 0 ? cfx : cv) + ": raw " + d.Length + "B -> fx " + withFx.Length + "B in " + sw.ElapsedMilliseconds + " ms");
                                d = withFx;
                                done = true;
                            }
                        }
                        catch (Exception e)
                        {
                            _srvHelperUp = false; // fall back to plain speech; the health check brings it back
                            Debug.LogWarning("[ValheimNet] server FX helper failed, sending plain speech: " + e.Message);
                            // Re-requests speech with the client's own voice and speed, because
                            // the raw audio above used the server's recipe. The client then
                            // applies its built-in effects to what it asked for.
                            try { d = Http(url, Encoding.UTF8.GetBytes(KokoroJson(text, voice, Clamp(speed))), "application/json", 10000); }
                            catch { d = null; }
                        }
                    }
                    // The reply is sent from the main thread via Pump. done tells the client
                    // whether effects were already applied.
                    lock (_main) _main.Enqueue(() => SendData(to, rid, d, rver, done));
                });
            }
            catch (Exception e) { Debug.LogWarning("[ValheimNet] bad vn_ttsreq: " + e.Message); SendData(sender, id, null); }
            yield break;
        }

        /// <summary>
        /// Version 2 replies insert the processed flag before the audio bytes. Null audio goes out
        /// as an empty array, which clients treat as failure.
        /// </summary>
        static void SendData(long to, int id, byte[] d, int ver = 1, bool processed = false)
        {
            var p = new ZPackage(); p.Write(ver >= 2 ? 2 : 1); p.Write(id); if (ver >= 2) p.Write(processed); p.Write(d ?? new byte[0]);
            _ttsData.SendPackage(to, p);
        }

        static System.Collections.IEnumerator OnTtsData(long sender, ZPackage pkg)
        {
            try
            {
                // The field order must match SendData. Replies whose id is no longer pending are
                // ignored.
                int ver = pkg.ReadInt(); int id = pkg.ReadInt(); bool proc = ver >= 2 && pkg.ReadBool(); byte[] d = pkg.ReadByteArray();
                RawWait w;
                lock (_pending) _pending.TryGetValue(id, out w);
                if (w != null) { w.data = d; w.processed = proc; w.ev.Set(); }
            }
            catch (Exception e) { Debug.LogWarning("[ValheimNet] bad vn_ttsdata: " + e.Message); }
            yield break;
        }

        // ---- main-thread pump ----
        public static void Pump()
        {
            // run what the workers need done on the main thread
            for (int i = 0; i < 8; i++)
            {
                // At most eight actions per call, so a burst doesn't stall a frame.
                Action a;
                lock (_main)
                {
                    if (_main.Count == 0) break;
                    a = _main.Dequeue();
                }
                try { a(); } catch (Exception e) { Debug.LogWarning("[ValheimNet] voice main: " + e.Message); }
            }
            // re-check the server's helper from time to time (only the real server talks to it)
            if (Time.realtimeSinceStartup > _srvHelperCheckAt && ZNet.instance && ZNet.instance.IsServer())
            {
                // Checked every 20 s of real time, only when this process is the server.
                _srvHelperCheckAt = Time.realtimeSinceStartup + 20f;
                string url = CfgServerHelper == null ? "" : CfgServerHelper.Value;
                if (string.IsNullOrEmpty(url)) _srvHelperUp = false;
                else System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    bool was = _srvHelperUp;
                    try
                    {
                        // The health body is matched by substring. "ok" means up, a true
                        // "rubberband" value enables rubberband, and any "scripted" key enables
                        // scripts.
                        string health = Encoding.UTF8.GetString(Http(url.TrimEnd('/') + "/health", null, null, 1500));
                        _srvHelperRb = health.Contains("\"rubberband\": true") || health.Contains("\"rubberband\":true");
                        _srvHelperScripted = health.Contains("\"scripted\"");
                        _srvHelperUp = health.Contains("\"ok\"");
                    }
                    catch { _srvHelperUp = false; }
                    // Logs only changes between up and down.
                    if (was != _srvHelperUp) Debug.Log("[ValheimNet] server FX helper " + (_srvHelperUp ? "up at " + url : "down, relaying plain speech"));
                });
            }
            // With voice off, everything ready is discarded on every call.
            if (CfgOn == null || !CfgOn.Value) { lock (_ready) _ready.Clear(); _waiting.Clear(); return; }
            // re-check the local FX helper every 30 s
            if (Time.realtimeSinceStartup > _helperCheckAt)
            {
                // A failed request or an empty URL marks the local helper down until a later check
                // succeeds.
                _helperCheckAt = Time.realtimeSinceStartup + 30f;
                string url = CfgHelper.Value;
                if (!string.IsNullOrEmpty(url)) System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { string health = Encoding.UTF8.GetString(Http(url.TrimEnd('/') + "/health", null, null, 1500)); _helperRb = health.Contains("\"rubberband\": true") || health.Contains("\"rubberband\":true"); _helperUp = health.Contains("\"ok\""); _helperScripted = health.Contains("\"scripted\""); }
                    catch { _helperUp = false; }
                });
                else _helperUp = false;
            }
            // Moves finished lines onto the main-thread-only list.
            lock (_ready) while (_ready.Count > 0) _waiting.Add(_ready.Dequeue());
            // Iterates backwards, so RemoveAt doesn't skip entries.
            for (int i = _waiting.Count - 1; i >= 0; i--)
            {
                Ready r = _waiting[i];
                // Hard limit: with MaxDelay 6, a line is dropped 14 s after its text, held or not.
                if (Time.time - r.job.t0 > CfgMaxDelay.Value + 8f) { _waiting.RemoveAt(i); continue; } // nobody played it
                if (!Player.m_localPlayer) { _waiting.RemoveAt(i); continue; }
                // A null source means audio is unavailable, and the line is dropped.
                Component src = SourceFor(r.job, out bool notBusyWait);
                if (src == null) { _waiting.RemoveAt(i); continue; }
                if (A.Playing(src)) { r.held = true; continue; } // this speaker is talking: hold the text until ITS voice ends - no duplicate voices on top of the current one
                // With MaxDelay 6, a line that never waited for its speaker and is ready 7 s after
                // the text is dropped.
                if (!r.held && Time.time - r.job.t0 > CfgMaxDelay.Value) { _waiting.RemoveAt(i); Debug.Log("[ValheimNet] voice dropped (late)"); continue; }
                _waiting.RemoveAt(i);
                Play(src, r);
            }
        }

        // One audio source per speaker: a new line waits until the current one has ended - no two
        // voices over each other. notBusyWait is false when the line had to wait for the speaker.
        static Component SourceFor(Job j, out bool notBusyWait)
        {
            // Defaults to true, so a freshly created source reports no wait.
            notBusyWait = true;
            // If the audio types are missing, the result is always null and Pump drops every line.
            if (!A.Ok()) return null;
            Component src;
            // Reuses the speaker's cached source if the Unity object still exists.
            if (!j.id.IsNone() && _src.TryGetValue(j.id, out src) && src)
            {
                notBusyWait = !A.Playing(src);
                return src;
            }
            // The speaker's networked instance, if it is loaded in the scene.
            var glob = !j.id.IsNone() && ZNetScene.instance ? ZNetScene.instance.FindInstance(j.id) : null;
            float maxD = NetMsg.Range(j.kind);
            var go = new GameObject("vn_voice");
            // Parented to the speaker, so the voice follows it as it moves.
            if (glob)
            {
                go.transform.SetParent(glob.transform, false);
                // sound comes out of the HEAD (so you can hear where it's coming from)
                var ch = glob.GetComponent<Character>();
                // Uses the character's head if there is one. Trophies play 0.9 above the line's
                // position, and other objects 1.6 above their root.
                go.transform.position = ch ? NetMsg.HeadPos(ch) : (j.kind == 2 ? j.pos + Vector3.up * 0.9f : glob.transform.position + Vector3.up * 1.6f);
            }
            else { go.transform.position = j.pos; UnityEngine.Object.Destroy(go, 30f); }
            src = A.Add(go);
            // Bosses are full volume up to 12 m, others up to 3 m. The far limit is at least min +
            // 5, so a boss range of 10 becomes 17.
            float minD = j.kind == 1 ? 12f : 3f;
            A.Setup(src, minD, Mathf.Max(maxD, minD + 5));
            if (!j.id.IsNone() && glob) _src[j.id] = src;
            // Above 64 entries, sources whose objects were destroyed are removed.
            if (_src.Count > 64)
                foreach (ZDOID k in _src.Where(kv => !kv.Value).Select(kv => kv.Key).ToList()) _src.Remove(k);
            return src;
        }

        static void Play(Component s, Ready r)
        {
            // Volume is clamped to 0..1.
            A.Play(s, r.pcm.x, r.pcm.rate, Mathf.Clamp01(CfgVolume.Value));
            // Reports the clip length in seconds: 48000 samples at 24000 Hz is 2 s.
            MicIn.NotePlayback((float)r.pcm.x.Length / r.pcm.rate);
        }

        static void TrimCache()
        {
            // Newest first by write time; Speak refreshes that time on each cache hit.
            var files = new DirectoryInfo(_cacheDir).GetFiles("*.wav").OrderByDescending(f => f.LastWriteTimeUtc).ToList();
            // The cap is at least 10 MB. 300 MB shifted left by 20 gives 314,572,800 bytes.
            long total = 0, max = (long)Math.Max(10, CfgCacheMB.Value) << 20;
            foreach (FileInfo f in files)
            { total += f.Length; if (total > max) { try { f.Delete(); } catch { } } }
        }

        // AudioSource/AudioClip through reflection (the audio module isn't referenced at build time).
        private static class A
        {
            /// <summary>
            /// Types looked up once by Ok and reused by the other members.
            /// </summary>
            static Type _src, _clip, _roll;
            static bool _ok, _tried;

            public static bool Ok()
            {
                // The lookup runs only once, and its result is remembered.
                if (_tried) return _ok;
                _tried = true;
                try
                {
                    // Assembly-qualified names, so the types load from Unity's audio module at
                    // runtime.
                    _src = Type.GetType("UnityEngine.AudioSource, UnityEngine.AudioModule");
                    _clip = Type.GetType("UnityEngine.AudioClip, UnityEngine.AudioModule");
                    _roll = Type.GetType("UnityEngine.AudioRolloffMode, UnityEngine.AudioModule");
                    _ok = _src != null && _clip != null && _roll != null;
                }
                catch { _ok = false; }
                if (!_ok) Debug.LogWarning("[ValheimNet] audio types not found - voices off (text only)");
                return _ok;
            }

            public static Component Add(GameObject go) { return go.AddComponent(_src); }

            public static void Set(object o, string prop, object v) { o.GetType().GetProperty(prop).SetValue(o, v, null); }

            public static object Get(object o, string prop) { return o.GetType().GetProperty(prop).GetValue(o, null); }

            /// <summary>
            /// False for a missing or destroyed source.
            /// </summary>
            public static bool Playing(Component s) { return s && (bool)Get(s, "isPlaying"); }

            /// <summary>
            /// Fully 3D with linear rolloff from min to max distance, no doppler, and playback
            /// started only by Play.
            /// </summary>
            public static void Setup(Component s, float min, float max)
            {
                Set(s, "playOnAwake", false);
                Set(s, "spatialBlend", 1f);
                // Enum.Parse is needed because the enum type is known only at runtime.
                Set(s, "rolloffMode", Enum.Parse(_roll, "Linear"));
                Set(s, "minDistance", min);
                Set(s, "maxDistance", max);
                Set(s, "dopplerLevel", 0f);
                Set(s, "spread", 30f);
                Set(s, "reverbZoneMix", 1f);
                Set(s, "priority", 64);
            }

            public static void Play(Component s, float[] x, int rate, float vol)
            {
                // One channel, not streamed, one sample per array element at the given rate.
                object clip = _clip.GetMethod("Create", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool) })
                                   .Invoke(null, new object[] { "vn_line", x.Length, 1, rate, false });
                _clip.GetMethod("SetData", new[] { typeof(float[]), typeof(int) }).Invoke(clip, new object[] { x, 0 });
                // Destroys the source's previous clip, so replaced clips don't pile up.
                var old = Get(s, "clip") as UnityEngine.Object;
                if (old) UnityEngine.Object.Destroy(old);
                Set(s, "clip", clip);
                Set(s, "volume", vol);
                // Picks the parameterless Play overload.
                _src.GetMethod("Play", Type.EmptyTypes).Invoke(s, null);
            }
        }
    }
}
