using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Villagers.Net
{
    /// Talk to the game: the helper's always-open mic (transcribed with local Whisper), or -- when
    /// no helper answers -- the game's own mic: clips captured inside Valheim are sent to the server
    /// over RPC and transcribed with the server's desk Whisper. Accepted text goes out as chat.
    public static class MicIn
    {
        /// <summary>
        /// Config entries stay null until Bind runs; Pump checks CfgOn for that, while the rest of
        /// the class reads the other entries directly, so Bind must come first.
        /// </summary>
        public static ConfigEntry<bool> CfgOn;
        public static ConfigEntry<bool> CfgStartOn;
        public static ConfigEntry<bool> CfgUseServer;
        public static ConfigEntry<bool> CfgServe;
        public static ConfigEntry<bool> CfgMuteDuring;
        public static ConfigEntry<KeyboardShortcut> CfgKey;
        public static ConfigEntry<string> CfgLocalWhisper;
        public static ConfigEntry<string> CfgServerWhisper;
        public static ConfigEntry<int> CfgMinWords;
        public static ConfigEntry<int> CfgMinChars;
        public static ConfigEntry<int> CfgPerMin;
        public static ConfigEntry<int> CfgServePerMin;
        public static ConfigEntry<float> CfgServerCooldown;
        public static ConfigEntry<float> CfgVadLevel;
        public static ConfigEntry<bool> CfgBuiltIn;
        public static ConfigEntry<string> CfgDevice;

        /// <summary>
        /// Binds every entry under the OpenMic section; the word, character and per-minute limits
        /// read here are raised to at least 1 where they are used, and the sensitivity is clamped
        /// when the game mic starts.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            CfgOn = c.Bind("OpenMic", "Enabled", true, "Client: open-mic voice input (always listening with voice activity detection, no push-to-talk). Uses a local helper if one runs, else the built-in game mic ([OpenMic] BuiltInMic). Off = never touches the mic.");
            CfgStartOn = c.Bind("OpenMic", "StartListening", true, "Client: mic is live when you load in. The hotkey toggles it.");
            CfgKey = c.Bind("OpenMic", "ToggleKey", new KeyboardShortcut(KeyCode.Insert), "Client: mic on/off hotkey.");
            CfgLocalWhisper = c.Bind("OpenMic", "LocalWhisperUrl", "", "Client: KoboldCpp-style /api/extra/transcribe on THIS PC, used when the helper has no local Whisper. Empty = ask the server.");
            CfgUseServer = c.Bind("OpenMic", "UseServerWhisper", true, "Client: when neither the helper nor LocalWhisperUrl can transcribe, send the clip to the server (desk Whisper).");
            CfgMinWords = c.Bind("OpenMic", "MinWords", 2, "Client: ignore transcripts with fewer words (fragments, 'uh', 'yeah').");
            CfgMinChars = c.Bind("OpenMic", "MinChars", 6, "Client: ignore transcripts shorter than this.");
            CfgMuteDuring = c.Bind("OpenMic", "MuteDuringPlayback", false, "Mute the mic while our voice lines play and drop clips that overlap them. Only needed with speakers; with a headset it deafens the mic for most of a talkative boss fight. Text that repeats a line we just showed is always dropped.");
            CfgPerMin = c.Bind("OpenMic", "MaxPerMinute", 6, "Client: max voice messages sent per minute.");
            CfgBuiltIn = c.Bind("OpenMic", "BuiltInMic", true, "Client: when no local helper answers, capture the mic inside the game (open mic with voice activity detection, no push-to-talk) and send short 16 kHz clips to the server for transcription. Off = open mic only through a local helper.");
            CfgDevice = c.Bind("OpenMic", "BuiltInMicDevice", "", "Client: microphone name for the built-in mic (empty = system default). Names are listed in the log when the mic starts.");
            CfgVadLevel = c.Bind("OpenMic", "BuiltInMicSensitivity", 0.012f, "Client: built-in mic speech level (RMS 0..1). Lower = picks up quieter speech (and more noise).");
            CfgServerWhisper = c.Bind("OpenMic", "ServerWhisperUrl", "http://127.0.0.1:5013/api/extra/transcribe", "Server: desk Whisper (KoboldCpp) used to transcribe client clips.");
            CfgServe = c.Bind("OpenMic", "ServeClients", true, "Server: transcribe clips for clients.");
            CfgServePerMin = c.Bind("OpenMic", "ServePerMinutePerPlayer", 24, "Server: max clips transcribed per player per minute.");
            CfgServerCooldown = c.Bind("OpenMic", "ReplyCooldownSeconds", 4f, "Server: min seconds between voice messages from one player that get answered.");
        }

        // ---- client state ----
        private static readonly MicVad _vad = new MicVad();
        /// <summary>
        /// Helper base URL with trailing slashes removed, refreshed by Pump every frame; volatile
        /// because Worker and thread-pool callbacks read it, and empty means no helper is
        /// configured.
        /// </summary>
        private static volatile string _helperUrl = "";
        /// <summary>
        /// The Unity AudioClip kept as a plain object, because its type is only reached through
        /// reflection in M.
        /// </summary>
        private static object _clip;
        /// <summary>
        /// Chosen device name, or null for the system default.
        /// </summary>
        private static string _dev;
        /// <summary>
        /// Sample-frame index in the looping clip up to which audio has been consumed; _devRate is
        /// the clip's actual frequency, and _phase carries the resampling position between calls to
        /// MicVad.To16k.
        /// </summary>
        private static int _lastPos;
        private static int _devRate;
        private static double _phase;
        /// <summary>
        /// True between StartBuiltin and StopBuiltin; _noMicUntil is a realtimeSinceStartup
        /// deadline before which the game mic is not tried again after a failure.
        /// </summary>
        private static bool _builtinLive;
        private static float _noMicUntil;
        /// <summary>
        /// Set once the first helper mic on/off call has finished either way, so the game mic does
        /// not start while that first check is still pending.
        /// </summary>
        private static volatile bool _helperChecked;
        /// <summary>
        /// Number of game-mic clips currently being handled on the thread pool, capped at 2 in
        /// ReadBuiltin.
        /// </summary>
        private static int _clipsInFlight;
        /// <summary>
        /// Actions queued for the Unity main thread; Pump drains it, and RunMain, HandleClip and
        /// the server relay feed it.
        /// </summary>
        private static readonly System.Collections.Generic.Queue<Action> _main = new System.Collections.Generic.Queue<Action>();
        // Our own voice playback windows.
        private static readonly System.Collections.Generic.List<double[]> _play = new System.Collections.Generic.List<double[]>();
        // Text we recently showed in the chat; a clip that transcribes to the same words is the
        // echo of our voice, not the player.
        private static readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<double, string>> _heard = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<double, string>>();

        public static void NotePlayback(float sec)
        {
            // Records a playback window [now, now + sec] and prunes windows that ended more than
            // 30 s ago. Example: sec 2.5 at t = 100 adds [100, 102.5].
            double t = Now();
            lock (_play)
            {
                _play.Add(new[] { t, t + sec });
                _play.RemoveAll(w => w[1] < t - 30);
            }
            // Tell the helper too: it mutes the mic while our voice plays on speakers.
            string u = _helperUrl;
            // The helper is only told to mute when MuteDuringPlayback is on, listening is wanted
            // and the helper is the active mic; the mute covers the line plus 400 ms (2.5 s gives
            // 2900 ms), and any failure of that call is ignored.
            if (CfgMuteDuring.Value && _want && _helperMic && u.Length > 0)
            {
                int ms = (int)(sec * 1000f) + 400;
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { Voice.Http(u + "/mic/mute?ms=" + ms, new byte[0], "text/plain", 1500); }
                    catch { }
                });
            }
        }

        /// <summary>Remember text we put in the chat, for echo filtering.</summary>
        public static void NoteHeard(string text)
        {
            // Null or empty text is not stored; entries older than 45 s are pruned on each add, so
            // the echo filter only compares against recent lines.
            if (string.IsNullOrEmpty(text)) return;
            double t = Now();
            lock (_heard)
            {
                _heard.Add(new System.Collections.Generic.KeyValuePair<double, string>(t, text));
                _heard.RemoveAll(h => h.Key < t - 45);
            }
        }

        /// Open-mic control: the hotkey flips it, the mic follows the local player (off on death
        /// and while paused). Main thread.
        private static volatile bool _want;
        /// <summary>
        /// True after the helper last answered a mic on/off call, false after one failed; _live is
        /// the user's toggle, _assertAt is when the mic state is next re-sent, and _toggleMsgAt
        /// throttles the helper warning.
        /// </summary>
        private static volatile bool _helperMic;
        private static bool _live;
        private static float _assertAt;
        private static float _toggleMsgAt;

        /// <summary>
        /// Runs once per frame on the main thread: executes up to 8 queued actions, handles the
        /// toggle key, works out whether the mic should listen, re-sends that to the helper, and
        /// starts, stops or reads the game mic accordingly.
        /// </summary>
        public static void Pump()
        {
            // Always drain what background threads queued, so the queue does not grow without end.
            for (int i = 0; i < 8; i++)
            {
                // The lock only covers the dequeue; the action runs outside it so background
                // threads can keep queueing while it runs, and an exception in one action is
                // logged without stopping the drain.
                Action a;
                lock (_main)
                    if (_main.Count == 0) break;
                    else a = _main.Dequeue();
                try { a(); }
                catch (Exception e) { UnityEngine.Debug.LogWarning("[ValheimNet] mic main: " + e.Message); }
            }
            // Nothing below runs before Bind has created the config entries.
            if (CfgOn == null) return;
            Player p = Player.m_localPlayer;
            if (CfgOn.Value && p)
            {
                // The toggle only counts while a local player exists and no chat, console, text
                // input, menu or inventory is open; _assertAt = 0 forces the new state to be sent
                // to the helper on this frame.
                if (CfgKey.Value.IsDown() && !Typing())
                {
                    _live = !_live;
                    if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, _live ? "Open mic: ON" : "Open mic: OFF");
                    UnityEngine.Debug.Log("[ValheimNet] " + DateTime.Now.ToString("HH:mm:ss.fff") + " open mic " + (_live ? "on" : "off") + " (frame " + Time.frameCount + ")");
                    _assertAt = 0f;
                }
            }
            // Listening requires the toggle on, a living local player, a running network instance
            // and an unpaused game, so death or the pause menu turn the mic off without changing
            // the toggle.
            bool want = CfgOn.Value && _live && p && !p.IsDead()
                        && ZNet.instance && !Game.IsPaused();
            // Trailing slashes are trimmed so the '/mic/...' paths can be appended directly.
            _helperUrl = (Voice.CfgHelper.Value ?? "").TrimEnd('/');
            // The state is sent when it changes and otherwise re-sent every 10 s, which is also
            // how a helper that starts or stops later gets noticed.
            if (want != _want || Time.realtimeSinceStartup > _assertAt)
            {
                _want = want;
                _assertAt = Time.realtimeSinceStartup + 10f;
                string url = _helperUrl, w = want ? "on" : "off";
                if (url.Length > 0)
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        // Any successful reply marks the helper as the active mic; an exception
                        // switches to the game mic on a later frame. The warning only fires when a
                        // previously answering helper stops, at most once every 300 s.
                        try { Voice.Http(url + (w == "on" ? "/mic/on" : "/mic/off"), new byte[0], "text/plain", 1500); _helperMic = true; _helperChecked = true; }
                        catch
                        {
                            // No helper answering: fall back to the built-in game mic.
                            if (_helperMic && want && Time.realtimeSinceStartup > _toggleMsgAt)
                            {
                                _toggleMsgAt = Time.realtimeSinceStartup + 300f;
                                UnityEngine.Debug.LogWarning("[ValheimNet] open mic: helper not answering");
                            }
                            _helperMic = false;
                            _helperChecked = true;
                        }
                    });
            }
            // Built-in game mic, used when no local helper is driving the mic:
            // capture with voice activity detection and send short 16 kHz clips over RPC.
            bool builtinWant = want && CfgBuiltIn.Value && !_helperMic
                               && (_helperUrl.Length == 0 || _helperChecked)
                               && !MenuBadge.Headless && Time.realtimeSinceStartup > _noMicUntil;
            // The game mic runs only while listening is wanted, BuiltInMic is on, no helper is
            // answering, the helper check has completed if a helper URL is set, MenuBadge.Headless
            // is false and any retry back-off has expired; losing any of these stops it.
            if (builtinWant && !_builtinLive) StartBuiltin();
            else if (!builtinWant && _builtinLive) StopBuiltin();
            if (_builtinLive)
            {
                // A read failure stops the game mic and blocks restarts for 30 s, so a broken
                // device is not reopened every frame.
                try { ReadBuiltin(); }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning("[ValheimNet] game mic read: " + e.Message);
                    StopBuiltin();
                    _noMicUntil = Time.realtimeSinceStartup + 30f;
                }
            }
        }

        // ---- built-in game mic (Unity's microphone API through reflection: no compile-
        // time reference to UnityEngine.AudioModule; it resolves at runtime) ----

        private static void StartBuiltin()
        {
            try
            {
                // If the microphone API cannot be resolved, _noMicUntil becomes MaxValue and the
                // game mic is never tried again this session; with no devices it retries after 60
                // s.
                if (!M.Ok()) { _noMicUntil = float.MaxValue; return; }
                string[] devs = M.Devices();
                if (devs == null || devs.Length == 0)
                {
                    UnityEngine.Debug.LogWarning("[ValheimNet] open mic: no microphone found (retry in 60 s)");
                    _noMicUntil = Time.realtimeSinceStartup + 60f;
                    return;
                }
                string want = (CfgDevice.Value ?? "").Trim();
                // A configured device name is used only when it exactly matches a listed name;
                // otherwise null selects the system default.
                _dev = want.Length > 0 && devs.Contains(want) ? want : null;
                M.Caps(_dev, out int mn, out int mx);
                // Caps of 0/0 mean any rate, so Rate is used; a range containing Rate uses Rate; a
                // range wholly above Rate uses its minimum, and one wholly below uses its maximum.
                // With a 16 kHz Rate, a device reporting 44100..48000 records at 44100 and one
                // reporting 8000..8000 at 8000; To16k converts later.
                int rate = (mx == 0 && mn == 0) ? MicVad.Rate
                    : (mn <= MicVad.Rate && mx >= MicVad.Rate) ? MicVad.Rate
                    : (mx >= MicVad.Rate ? mn : mx);
                // Asks for a looping 10 s clip, so the recording position wraps around a ring
                // holding 10 s of sample frames.
                _clip = M.Start(_dev, rate);
                if (_clip == null)
                {
                    _noMicUntil = Time.realtimeSinceStartup + 60f;
                    UnityEngine.Debug.LogWarning("[ValheimNet] open mic: game mic failed to start");
                    return;
                }
                // The clip's own frequency is read back, and ReadBuiltin resamples from that value
                // rather than from the requested rate.
                _devRate = M.Int(_clip, "frequency");
                _lastPos = 0;
                _phase = 0;
                _vad.Reset();
                // Sensitivity is clamped to 0.002..0.2 RMS, so a config of 0 or 1 still gives a
                // usable threshold.
                _vad.MinRms = Mathf.Clamp(CfgVadLevel.Value, 0.002f, 0.2f);
                _builtinLive = true;
                UnityEngine.Debug.Log("[ValheimNet] open mic: game mic ON (" + (_dev ?? "default: " + devs[0])
                    + ", " + _devRate + " Hz; devices: " + string.Join(" | ", devs) + ")");
                if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "Open mic: listening (Insert toggles)");
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[ValheimNet] open mic: game mic start failed: " + e.Message);
                _noMicUntil = Time.realtimeSinceStartup + 60f;
            }
        }

        private static void StopBuiltin()
        {
            // Cleared first so Pump stops reading even if ending the device throws; the VAD is
            // reset here as well as in StartBuiltin.
            _builtinLive = false;
            try { M.End(_dev); } catch { }
            _clip = null;
            _vad.Reset();
            UnityEngine.Debug.Log("[ValheimNet] open mic: game mic off");
        }

        /// <summary>Feed new mic samples to the VAD; clips go off to the server in the background.</summary>
        private static void ReadBuiltin()
        {
            // A missing clip marks the game mic as stopped, so Pump starts it again if it is still
            // wanted.
            if (_clip == null) { _builtinLive = false; return; }
            int pos = M.Pos(_dev);
            // A negative position is skipped and read again on a later frame.
            if (pos < 0) return;
            int samples = M.Int(_clip, "samples");
            int ch = Math.Max(1, M.Int(_clip, "channels"));
            // New sample frames since _lastPos, wrapping around the ring. Example: at 48000 Hz the
            // 10 s clip holds 480000 frames; _lastPos 479000 and pos 1000 give n = -478000 +
            // 480000 = 2000.
            int n = pos - _lastPos;
            if (n < 0) n += samples;
            if (n <= 0) return;
            // More than 2 s of backlog keeps only the newest 2 s (96000 frames at 48000 Hz), and
            // _lastPos jumps forward to where they start.
            if (n > _devRate * 2) { _lastPos = (pos - _devRate * 2 + samples) % samples; n = _devRate * 2; } // fell behind
            var mono = new float[n * ch];
            // The read is split at the end of the ring: first takes frames up to the buffer end,
            // the rest comes from index 0. In the example, first = min(2000, 480000 - 479000) =
            // 1000 frames from 479000, then 1000 from 0. Buffers are sized n * ch because GetData
            // returns interleaved channels.
            int first = Math.Min(n, samples - _lastPos);
            var a = new float[first * ch];
            M.GetData(_clip, a, _lastPos);
            Array.Copy(a, mono, a.Length);
            if (first < n)
            {
                var b = new float[(n - first) * ch];
                M.GetData(_clip, b, 0);
                Array.Copy(b, 0, mono, a.Length, b.Length);
            }
            _lastPos = pos;
            float[] m = mono;
            // Multi-channel audio is averaged frame by frame into mono; with one channel the
            // buffer is already mono and is used as is.
            if (ch > 1)
            {
                m = new float[n];
                for (int i = 0; i < n; i++)
                {
                    float s = 0;
                    for (int c = 0; c < ch; c++) s += mono[i * ch + c];
                    m[i] = s / ch;
                }
            }
            // Resamples to Rate, carrying the fractional position in _phase across frames; Feed
            // yields zero or more finished speech segments as byte arrays.
            float[] s16 = MicVad.To16k(m, n, _devRate, ref _phase);
            foreach (var seg in _vad.Feed(s16, 0, s16.Length))
            {
                // The clip is stamped as ending now, with its start derived from its length by
                // taking the bytes after a 44-byte WAV header as 2 bytes per sample at Rate.
                // Example: 32044 bytes at 16000 Hz gives 32000 / 2 / 16000 = 1 s, so t0 = t1 - 1.
                double t1 = Now(), t0 = t1 - (seg.Length - 44) / 2.0 / MicVad.Rate;
                // At most 2 clips may be in progress at once; a third undoes its increment, is
                // counted as dropped and skipped, so speech during a slow round trip does not pile
                // up.
                if (Interlocked.Increment(ref _clipsInFlight) > 2)
                {
                    Interlocked.Decrement(ref _clipsInFlight);
                    Interlocked.Increment(ref CDropped);
                    UnityEngine.Debug.Log("[ValheimNet] mic: dropped (2 clips already waiting)");
                    continue;
                }
                // Encoded to base64 because HandleClip takes clips in the same string form the
                // helper sends.
                string b64 = Convert.ToBase64String(seg);
                // Pump runs on the main thread: the clip goes off in the background so
                // the frame is never blocked by transcription or the network.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    // The finally releases the in-flight slot whether the clip is sent to chat,
                    // filtered or throws.
                    try { HandleClip(t0, t1, null, b64); }
                    catch (Exception e) { UnityEngine.Debug.LogWarning("[ValheimNet] mic clip: " + e.Message); }
                    finally { Interlocked.Decrement(ref _clipsInFlight); }
                });
            }
        }

        private static bool Typing()
        {
            // Any game panel open (console, chat, text input, menus, inventory): the hotkey must not
            // toggle the open mic while you are typing somewhere.
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            return Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible();
        }

        /// Called on disconnect / plugin unload: don't leave the game mic open after us.
        public static void Shutdown()
        {
            // Ends the game mic device without touching the other state, and tells the helper to
            // switch off with an 800 ms timeout; failures in either are ignored.
            if (_builtinLive) { try { M.End(_dev); } catch { } }
            string url = _helperUrl;
            if (url.Length > 0)
                try { Voice.Http(url + "/mic/off", new byte[0], "text/plain", 800); } catch { }
        }

        /// <summary>
        /// Guards Worker so repeated Init calls start only one polling thread.
        /// </summary>
        private static bool _started;

        /// <summary>
        /// Every 400 ms, while listening is wanted and the helper is the active mic, fetches the
        /// helper's pending segments from /mic/next and hands each to Handle. The loop never exits,
        /// and as a background thread it does not keep the process alive; after an error it waits
        /// an extra 3 s and only logs while listening is wanted.
        /// </summary>
        private static void Worker()
        {
            while (true)
            {
                Thread.Sleep(400);
                try
                {
                    string u = _helperUrl;
                    if (!_want || !_helperMic || u.Length == 0) continue;
                    foreach (string seg in MicText.Segments(
                        Encoding.UTF8.GetString(Voice.Http(u + "/mic/next", null, null, 1500))))
                        Handle(seg);
                }
                catch (Exception e)
                {
                    if (_want) UnityEngine.Debug.LogWarning("[ValheimNet] mic poll: " + e.Message);
                    Thread.Sleep(3000);
                }
            }
        }

        private static void Handle(string seg)
        {
            // Each helper segment is a JSON object; t0 and t1 default to 0 when missing, and
            // finished text, when present, takes precedence over the base64 WAV in HandleClip.
            HandleClip(MicText.JsonNum(seg, "t0", 0), MicText.JsonNum(seg, "t1", 0),
                TextUtil.JsonString(seg, "text"), TextUtil.JsonString(seg, "wav"));
        }

        /// <summary>One clip, end to end: playback overlap check, transcription when it comes as a
        /// clip, echo/noise filter, rate limit, then the chat box.</summary>
        private static void HandleClip(double t0, double t1, string text, string b64)
        {
            // Playback windows are copied under the lock so the overlap test runs without holding
            // it; the test only applies with MuteDuringPlayback on.
            List<double[]> wins;
            lock (_play) wins = _play.ToList();
            if (CfgMuteDuring.Value && MicText.OverlapsPlayback(t0, t1, wins, 0.4))
            {
                UnityEngine.Debug.Log("[ValheimNet] mic: dropped (during our playback)");
                return;
            }
            // Segments that already carry text skip transcription; a clip with neither text nor
            // audio is silently ignored, and a null from Transcribe means the loss was already
            // logged there.
            if (text == null)
            {
                if (string.IsNullOrEmpty(b64)) return;
                text = Transcribe(b64);
                if (text == null) return;
            }
            // An empty or whitespace transcript counts as empty rather than dropped; the local and
            // listen-host paths turn a reply without a text field into "", so it lands here too.
            if (text.Trim().Length == 0) { Lost("whisper heard nothing", ref CEmpty); return; }
            List<string> heard;
            lock (_heard) heard = _heard.Select(h => h.Value).ToList();
            // MicText.Accept returns the message to send, or null with a reason in why, comparing
            // against text recently shown in chat; minimums below 1 are raised to 1.
            string msg = MicText.Accept(text, heard, Math.Max(1, CfgMinWords.Value),
                Math.Max(1, CfgMinChars.Value), out string why);
            if (msg == null)
            {
                Interlocked.Increment(ref CDropped);
                UnityEngine.Debug.Log("[ValheimNet] mic: dropped '" + Short(text) + "' (" + why + ")");
                return;
            }
            // The limiter's rate is re-read from config on every clip, so a changed MaxPerMinute
            // takes effect at once; only clips that pass every filter use up a slot.
            _send.PerMinute = Math.Max(1, CfgPerMin.Value);
            if (!_send.TryTake(DateTime.UtcNow))
            {
                Interlocked.Increment(ref CDropped);
                UnityEngine.Debug.Log("[ValheimNet] mic: dropped (client rate limit, MaxPerMinute)");
                return;
            }
            Interlocked.Increment(ref COk);
            // Chat is touched only on the main thread, so the message goes through the queue Pump
            // drains.
            lock (_main) _main.Enqueue(() => Say(msg));
        }

        /// <summary>
        /// Cuts text to 60 characters plus '...' for log lines.
        /// </summary>
        private static string Short(string s) => s.Length <= 60 ? s : s.Substring(0, 60) + "...";

        private static void Say(string text)
        {
            var chat = Chat.instance;
            // Gate: only while we intend to hear (stale background messages must not leak into the game).
            if (chat == null || Player.m_localPlayer == null || !_want) return;
            UnityEngine.Debug.Log("[ValheimNet] mic: '" + text + "'");
            // Send through the normal chat path, marked as our own voice message.
            Sending = true;
            // Sending is reset in finally, so a throwing SendText cannot leave later typed chat
            // marked as voice.
            try { chat.SendText(Talker.Type.Normal, text); }
            finally { Sending = false; }
        }

        // ---- transcription ----

        /// <summary>KoboldCpp /api/extra/transcribe body for one WAV.</summary>
        public static string WhisperJson(string b64) => "{\"audio_data\":\"data:audio/wav;base64," + b64
            + "\",\"prompt\":\"\",\"suppress_non_speech\":true,\"langcode\":\"en\"}";

        /// <summary>
        /// Tries, in order, the configured local endpoint, the listen host's own endpoint when this
        /// process is the server, then an RPC to the server. Returns the text, "" for a reply
        /// without text, or null when the clip is lost. It can block for about 20 s and waits on
        /// Pump through RunMain, so it is only called off the main thread.
        /// </summary>
        private static string Transcribe(string b64)
        {
            string local = CfgLocalWhisper.Value;
            if (!string.IsNullOrEmpty(local))
                try
                {
                    // A failing local endpoint is logged and the next path is tried.
                    return TextUtil.JsonString(Encoding.UTF8.GetString(Voice.Http(
                        local, Encoding.UTF8.GetBytes(WhisperJson(b64)), "application/json", 15000)), "text") ?? "";
                }
                catch (Exception e) { UnityEngine.Debug.LogWarning("[ValheimNet] local Whisper: " + e.Message); }

            bool isServer = false;
            // ZNet is read on the main thread through RunMain; if Pump does not run within 5 s,
            // isServer stays false and the RPC path is taken.
            RunMain(() => { isServer = ZNet.instance != null && ZNet.instance.IsServer(); });

            // Listen host: its own desk Whisper. It must not send an RPC to itself.
            if (isServer)
            {
                try
                {
                    return TextUtil.JsonString(Encoding.UTF8.GetString(Voice.Http(
                        CfgServerWhisper.Value, Encoding.UTF8.GetBytes(WhisperJson(b64)), "application/json", 15000)), "text") ?? "";
                }
                catch (Exception e) { UnityEngine.Debug.LogWarning("[ValheimNet] desk Whisper: " + e.Message); return null; }
            }

            // With server transcription turned off and no local result, the clip is counted as
            // lost for lack of a server.
            if (!CfgUseServer.Value)
            {
                Lost("UseServerWhisper=false and no local Whisper", ref CNoServer);
                return null;
            }
            // Helper clips arrive as base64; a string that fails to decode counts as refused.
            byte[] wav;
            try { wav = Convert.FromBase64String(b64); }
            catch { Lost("bad clip from helper", ref CRefused); return null; }
            // CSent counts only clips about to be sent to the server, after all local checks.
            Interlocked.Increment(ref CSent);

            // The Wait is registered under a fresh id before sending, so OnData can match the
            // reply to this request.
            var w = new Wait();
            int id = Interlocked.Increment(ref _seq);
            lock (_pending) _pending[id] = w;
            bool noServer = false;
            RunMain(() =>
            {
                // Packet layout is int 1, int request id, byte[] WAV, read by OnReq in the same
                // order; with no server peer the wait is released at once.
                long peer = VillagersApi.ServerPeerId();
                if (peer == 0) { noServer = true; w.ev.Set(); return; }
                var pkg = new ZPackage();
                pkg.Write(1);
                pkg.Write(id);
                pkg.Write(wav);
                _req.SendPackage(peer, pkg);
            });
            // Waits up to 20 s for OnData; the pending entry is removed either way, so a reply
            // arriving later finds nothing and is ignored. A server refusal arrives as null text.
            bool got = w.ev.WaitOne(20000);
            lock (_pending) _pending.Remove(id);
            if (noServer) { Lost("not connected to a server", ref CNoServer); return null; }
            if (!got) { Lost("no answer from server in 20 s", ref CTimeout); return null; }
            if (w.text == null) { Lost("server refused or Whisper failed - see server log", ref CRefused); return null; }
            return w.text;
        }

        /// <summary>
        /// OnData writes text before setting ev, and Transcribe reads it only after WaitOne
        /// returns.
        /// </summary>
        private class Wait { public string text; public ManualResetEvent ev = new ManualResetEvent(false); }
        /// <summary>
        /// Maps request id to its Wait; shared under its own lock between the waiting thread and
        /// the RPC handler.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Wait> _pending = new System.Collections.Generic.Dictionary<int, Wait>();

        // Run a closure on the Unity main thread (drained by Pump) and wait for it.
        private static void RunMain(Action a)
        {
            // Queues the closure for Pump and waits up to 5 s; ev is set in finally so an
            // exception in the closure does not hold the caller for the full timeout. Called from
            // the main thread it would wait those 5 s, as only Pump drains the queue.
            var ev = new ManualResetEvent(false);
            lock (_main) _main.Enqueue(() => { try { a(); } finally { ev.Set(); } });
            ev.WaitOne(5000);
        }

        // RPCs, client rate limit and server-side relay state.
        static Jotunn.Entities.CustomRPC _req, _data;
        /// <summary>
        /// The client's own limiter; its PerMinute is overwritten from MaxPerMinute before each
        /// use.
        /// </summary>
        static readonly RateLimiter _send = new RateLimiter(6);
        /// <summary>
        /// Server state: one limiter per sending peer id, created on its first request, and, next
        /// line, the last answered voice time per player name for AllowReply.
        /// </summary>
        static readonly Dictionary<long, RateLimiter> _peerLimit = new Dictionary<long, RateLimiter>();
        static readonly Dictionary<string, float> _lastVoice = new Dictionary<string, float>();
        /// <summary>
        /// Request ids come from Interlocked.Increment, so concurrent clips get distinct ids.
        /// </summary>
        static int _seq;

        // Counters: sent = clips forwarded to the server, ok = transcripts accepted, empty = Whisper
        // returned nothing, refused = server said no / corrupt clip, timeout = no answer in 20 s,
        // noserver = no server peer, dropped = filtered or rate-limited.
        public static int CSent, COk, CEmpty, CRefused, CTimeout, CNoServer, CDropped;
        /// <summary>
        /// Server relay counters: SOk transcripts returned, SFail endpoint errors or replies
        /// without text, SRate per-player limit hits, SOff refusals while ServeClients is off, SBad
        /// malformed clips.
        /// </summary>
        public static int SOk, SFail, SRate, SOff, SBad;

        /// <summary>True while our own chat.SendText call is on the stack (a captured voice message),
        /// so the capture hook doesn't feed the voice back into itself.</summary>
        public static volatile bool Sending;

        /// <summary>One-line descriptions for the console screen.</summary>
        public static string ClientStatus() => "open mic (this client): " + (_live ? "ON" : "OFF")
            + " via=" + (_helperMic ? "helper" : (_builtinLive ? "game mic" : "none"))
            + " sent=" + CSent + " ok=" + COk + " empty=" + CEmpty + " refused=" + CRefused
            + " timeout=" + CTimeout + " noserver=" + CNoServer + " dropped=" + CDropped;
        public static string ServerStatus() => "open mic relay (server): ok=" + SOk
            + " whisperfail=" + SFail + " ratelimited=" + SRate + " disabled=" + SOff + " badclip=" + SBad;

        /// <summary>
        /// Counts a lost clip atomically in the given counter and logs the reason with the full
        /// client status.
        /// </summary>
        private static void Lost(string why, ref int counter)
        {
            Interlocked.Increment(ref counter);
            UnityEngine.Debug.LogWarning("[ValheimNet] mic: clip lost (" + why + ") - " + ClientStatus());
        }

        /// <summary>
        /// Seconds since the Unix epoch in UTC as a double; playback windows, heard text and
        /// game-mic clip times all use this clock.
        /// </summary>
        private static double Now() => (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

        public static void Init()
        {
            // Registers both RPCs through Jotunn: vn_sttreq is handled on the server and
            // vn_sttdata on the client, with Noop on the other side.
            NetworkManager nm = NetworkManager.Instance;
            _req = nm.AddRPC("vn_sttreq", OnReq, Noop);
            _data = nm.AddRPC("vn_sttdata", Noop, OnData);
            // Each Init resets the toggle to StartListening; the polling thread starts only on the
            // first call.
            _live = CfgStartOn.Value;
            if (!_started) { _started = true; new Thread(Worker) { IsBackground = true, Name = "vn_mic" }.Start(); }
        }

        /// <summary>
        /// Receive handler that does nothing, for the side of each RPC that does not handle it.
        /// </summary>
        private static System.Collections.IEnumerator Noop(long s, ZPackage p) { yield break; }

        /// Client -> server: WAV bytes out, transcript (or null) back. The server relays to its
        /// local Whisper.
        private static System.Collections.IEnumerator OnReq(long sender, ZPackage pkg)
        {
            // Starts at 0 so the outer catch can still reply if the packet fails before the id is
            // read.
            int id = 0;
            try
            {
                // The leading int is the packet version, written as 1 by the client; it is read
                // and not checked.
                pkg.ReadInt();
                id = pkg.ReadInt();
                byte[] wav = pkg.ReadByteArray();
                // A limiter per sender is created on first sight, and its rate is re-read from
                // ServePerMinutePerPlayer on every request.
                if (!_peerLimit.TryGetValue(sender, out var lim)) _peerLimit[sender] = lim = new RateLimiter(1);
                lim.PerMinute = Math.Max(1, CfgServePerMin.Value);
                // Checks in order: serving enabled, then a plausible WAV (more than the 44-byte
                // header, at most 1,000,000 bytes, starting with the 'RI' of a RIFF header), then
                // the per-player limit, so disabled or malformed requests never take a rate slot.
                string bad = !CfgServe.Value ? "ServeClients=false"
                    : (wav == null || wav.Length <= 44 || wav.Length > 1000000 || wav[0] != 'R' || wav[1] != 'I' ? "bad clip"
                    : (lim.TryTake(DateTime.UtcNow) ? null : "rate limit " + lim.PerMinute + "/min"));
                if (bad != null)
                {
                    // The first letter of the reason picks the counter: 'S' for disabled, 'b' for
                    // a bad clip, anything else for the rate limit.
                    if (bad[0] == 'S') Interlocked.Increment(ref SOff);
                    else if (bad[0] == 'b') Interlocked.Increment(ref SBad);
                    else Interlocked.Increment(ref SRate);
                    UnityEngine.Debug.LogWarning("[ValheimNet] mic relay: refused clip from " + sender + " (" + bad + ") - " + ServerStatus());
                    // Refusals are answered at once with null text, so the client stops waiting
                    // instead of timing out after 20 s.
                    Reply(sender, id, null);
                    yield break;
                }
                // The endpoint call runs on the thread pool with id and sender copied into locals
                // for the closure, and the answer is queued to the main thread for Reply.
                byte[] body = Encoding.UTF8.GetBytes(WhisperJson(Convert.ToBase64String(wav)));
                string url = CfgServerWhisper.Value;
                int rid = id; long to = sender;
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    string t = null;
                    try
                    {
                        t = TextUtil.JsonString(Encoding.UTF8.GetString(Voice.Http(url, body, "application/json", 15000)), "text");
                        // A reply without a text field counts as a failure and the client gets
                        // null; an empty transcript is passed back as empty text.
                        if (t == null) throw new Exception("no text in Whisper reply");
                        Interlocked.Increment(ref SOk);
                    }
                    catch (Exception e)
                    {
                        Interlocked.Increment(ref SFail);
                        UnityEngine.Debug.LogWarning("[ValheimNet] relay Whisper: " + e.Message + " - " + ServerStatus());
                    }
                    lock (_main) _main.Enqueue(() => Reply(to, rid, t));
                });
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[ValheimNet] bad vn_sttreq: " + e.Message); Reply(sender, id, null); }
            yield break;
        }

        /// <summary>Answer the pending wait for request id; main thread only (SendPackage).</summary>
        private static void Reply(long to, int id, string t)
        {
            // Packet layout is int 1, int id, bool ok, string text ("" when null); the ok flag
            // lets the client tell a refusal from an empty transcript.
            var r = new ZPackage();
            r.Write(1);
            r.Write(id);
            r.Write(t != null);
            r.Write(t ?? "");
            _data.SendPackage(to, r);
        }

        private static System.Collections.IEnumerator OnData(long sender, ZPackage pkg)
        {
            try
            {
                // Fields are read in Reply's order; an id with no pending Wait, because it timed
                // out or was already removed, is ignored.
                pkg.ReadInt();
                int id = pkg.ReadInt();
                bool ok = pkg.ReadBool();
                string t = pkg.ReadString();
                Wait w;
                lock (_pending) { _pending.TryGetValue(id, out w); }
                if (w != null) { w.text = ok ? t : null; w.ev.Set(); }
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[ValheimNet] bad vn_sttdata: " + e.Message); }
            yield break;
        }

        /// <summary>Server: min gap between the player's voice messages that get answered.</summary>
        public static bool AllowReply(string player)
        {
            // Refused calls do not update the timestamp, so the gap is measured from the last
            // allowed message. Example with ReplyCooldownSeconds 4: allowed at 10 s, refused at 12
            // s, allowed at 14.5 s. A null name shares the "" entry.
            float now = Time.time;
            if (_lastVoice.TryGetValue(player ?? "", out float last) && now - last < CfgServerCooldown.Value)
                return false;
            _lastVoice[player ?? ""] = now;
            return true;
        }

        // ---- microphone calls through reflection, without a compile-time reference to UnityEngine.AudioModule ----
        private static class M
        {
            /// <summary>
            /// Microphone and AudioClip types resolved by assembly-qualified name; _tried makes the
            /// lookup happen once, with the outcome cached in _ok.
            /// </summary>
            private static Type _mic, _clipT;
            private static bool _ok, _tried;
            public static bool Ok()
            {
                if (_tried) return _ok;
                _tried = true;
                try
                {
                    _mic = Type.GetType("UnityEngine.Microphone, UnityEngine.AudioModule");
                    _clipT = Type.GetType("UnityEngine.AudioClip, UnityEngine.AudioModule");
                    _ok = _mic != null && _clipT != null;
                }
                catch { _ok = false; }
                // Logged only on the first failed lookup, since later calls return the cached
                // result.
                if (!_ok) UnityEngine.Debug.LogWarning("[ValheimNet] open mic: Unity microphone API not found - game mic off");
                return _ok;
            }
            public static string[] Devices() => (string[])_mic.GetProperty("devices").GetValue(null, null);
            public static void Caps(string d, out int min, out int max)
            {
                // GetDeviceCaps returns its range through out parameters, which reflection writes
                // back into the args array read afterwards.
                var a = new object[] { d, 0, 0 };
                _mic.GetMethod("GetDeviceCaps").Invoke(null, a);
                min = (int)a[1]; max = (int)a[2];
            }
            /// <summary>
            /// Arguments are device, loop = true, 10 seconds, rate; the returned AudioClip is kept
            /// as an object.
            /// </summary>
            public static object Start(string d, int rate) =>
                _mic.GetMethod("Start", new[] { typeof(string), typeof(bool), typeof(int), typeof(int) })
                    .Invoke(null, new object[] { d, true, 10, rate });
            /// <summary>
            /// Does nothing when the types were never resolved, so Shutdown and StopBuiltin can
            /// call it before Ok has succeeded.
            /// </summary>
            public static void End(string d) { if (_mic != null) _mic.GetMethod("End", new[] { typeof(string) }).Invoke(null, new object[] { d }); }
            /// <summary>
            /// Current recording position, in sample frames, within the looping clip.
            /// </summary>
            public static int Pos(string d) => (int)_mic.GetMethod("GetPosition", new[] { typeof(string) }).Invoke(null, new object[] { d });
            /// <summary>
            /// Reads an int property of the clip, such as frequency, samples or channels.
            /// </summary>
            public static int Int(object clip, string prop) => (int)_clipT.GetProperty(prop).GetValue(clip, null);
            /// <summary>
            /// Fills buf with interleaved samples starting at the given frame offset.
            /// </summary>
            public static void GetData(object clip, float[] buf, int off) =>
                _clipT.GetMethod("GetData", new[] { typeof(float[]), typeof(int) }).Invoke(clip, new object[] { buf, off });
        }
    }
}
