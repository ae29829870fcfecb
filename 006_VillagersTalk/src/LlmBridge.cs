/*
 * Sends a player's line to a local text-generation HTTP endpoint on a thread-pool worker, then
 * hands the villager's reply back to the Unity main thread. Ask checks a per-minute cap and a
 * one-request-per-villager flag. It builds a prompt from NpcMemory.Recall, posts it, parses the
 * reply, stores the exchange with NpcMemory.Remember and queues the callback. Pump must be called
 * on the main thread to run those callbacks, and any refusal or failure yields a random canned
 * line instead.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Villagers.Talk
{
    /// <summary>Server-side worker. KoboldCpp + per-villager memory. Canned-line fallback.</summary>
    public static class LlmBridge
    {
        public static string KoboldUrl = "http://127.0.0.1:5001/api/v1/generate";
        public static string MemoryUrl = "http://127.0.0.1:5020";
        public static int MaxPerMinute = 6;

        /// <summary>
        /// Callbacks made on worker threads wait here until Pump runs them.
        /// </summary>
        private static readonly ConcurrentQueue<Action> _results = new ConcurrentQueue<Action>();
        /// <summary>
        /// A key present means that villager id already has a request running.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _inFlight = new ConcurrentDictionary<string, bool>();
        private static int _sentThisMinute; private static DateTime _window = DateTime.UtcNow;
        private static readonly string[] Canned = {
            "Skål, friend.", "Busy day, the wood won't chop itself.",
            "Odin watches over us.", "Mind the greylings near the treeline.",
        };

        public static void Pump()
        {
            // If one callback throws, the error is logged and the remaining callbacks still run.
            while (_results.TryDequeue(out var a)) { try { a(); } catch (Exception e) { Debug.LogError(e); } }
        }

        public static bool Ask(string npcId, string npcName, string persona,
            string speaker, string text, Action<string> onReply)
        {
            // The window is fixed, not sliding: once more than 60 seconds have passed since it
            // started, the count restarts at zero.
            if ((DateTime.UtcNow - _window).TotalSeconds > 60) { _window = DateTime.UtcNow; _sentThisMinute = 0; }
            // When over the cap or busy with this villager, the caller gets a canned line at once
            // on the calling thread, plus false.
            if (_sentThisMinute >= MaxPerMinute || !_inFlight.TryAdd(npcId, true))
            { onReply(Fallback()); return false; }
            _sentThisMinute++;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                string reply;
                try
                {
                    // 1. recall relevant memories
                    var mem = NpcMemory.Recall(npcId, speaker, 12);
                    string prompt = $"You are {npcName}, a Viking villager. {persona}\n" +
                                    $"Memories: {Trim(mem, 1200)}\n{speaker}: {text}\n{npcName}:";
                    // 2. generate (whole reply)
                    string body = $"{{\"prompt\":{Json(prompt)},\"max_length\":80,\"temperature\":0.8,\"stop_sequence\":[\"\\n\"]}}";
                    // Extract returns null when there is no text field or the text is blank, which
                    // falls back to a canned line.
                    reply = Extract(Post(KoboldUrl, body, 20000)) ?? Fallback();
                    // 3. remember
                    NpcMemory.Remember(npcId, speaker + " said: " + text + " | I replied: " + reply);
                }
                catch (Exception e) { Debug.LogWarning("[Villagers] LLM: " + e.Message); reply = Fallback(); }
                finally { _inFlight.TryRemove(npcId, out bool _); }
                _results.Enqueue(() => onReply(reply));
            });
            return true;
        }

        private static readonly System.Random _rng = new System.Random();
        /// <summary>
        /// The lock guards the shared Random, which can be reached from worker threads and the
        /// caller's thread at the same time.
        /// </summary>
        static string Fallback() { lock (_rng) return Canned[_rng.Next(Canned.Length)]; }
        static string Trim(string s, int n) => s == null ? "" : s.Length <= n ? s : s.Substring(0, n);
        static string Get(string url) { try { using var c = new WebClient(); return c.DownloadString(url); } catch { return ""; } }

        static string Post(string url, string json, int timeout)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = timeout;
            var b = Encoding.UTF8.GetBytes(json);
            using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            // GetResponse throws on an error status or once the given timeout passes, and Ask
            // catches that.
            using (var r = new StreamReader(req.GetResponse().GetResponseStream())) return r.ReadToEnd();
        }

        /// <summary>
        /// Reads the first "text" string value by hand: it skips to the opening quote and copies up
        /// to the next unescaped quote. A \n escape becomes a space and any other escaped character
        /// is kept as is, then the result is trimmed.
        /// </summary>
        static string Extract(string res)
        {
            int i = res.IndexOf("\"text\":"); if (i < 0) return null;
            i = res.IndexOf('"', i + 7) + 1;
            var sb = new StringBuilder();
            for (; i < res.Length && res[i] != '"'; i++)
                if (res[i] == '\\' && i + 1 < res.Length) { i++; sb.Append(res[i] == 'n' ? ' ' : res[i]); }
                else sb.Append(res[i]);
            var t = sb.ToString().Trim();
            return t.Length > 0 ? t : null;
        }

        /// <summary>
        /// Backslashes are escaped first so that the ones added for quotes and newlines are not
        /// doubled; carriage returns are dropped.
        /// </summary>
        public static string Json(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"")
            .Replace("\n", "\\n").Replace("\r", "") + "\"";
    }
}
