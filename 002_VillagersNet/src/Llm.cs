using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Villagers.Net
{
    /// <summary>
    /// Server-side client for an OpenAI-style chat-completions endpoint. Requests are queued and
    /// sent one at a time on a worker thread; callbacks are delivered on the main thread by Pump.
    /// Limit caps requests per minute; after a failed request the client backs off for 60 s
    /// (Available is false) and callers use canned lines.
    /// </summary>
    public static class Llm
    {
        public static bool Enabled;
        public static string Url = "";
        public static int TimeoutMs = 8000;
        public static RateLimiter Limit = new RateLimiter(4);
        public static int Ok, Failed, Limited;
        public static string LastError = "";
        public static DateTime DownUntil = DateTime.MinValue;
        public const int BackoffSeconds = 60;
        public const int MaxTokens = 80;

        public static bool Available => DateTime.UtcNow >= DownUntil;

        class Job { public string key, prompt; public float temperature; public Action<string> cb; }

        static readonly Queue<Job> _queue = new Queue<Job>();
        static readonly HashSet<string> _busy = new HashSet<string>();
        static readonly Queue<Action> _done = new Queue<Action>();
        static Thread _worker;

        /// <summary>
        /// Queues a prompt. False means nothing was queued (off, backing off, this key already
        /// waiting, or rate limited) and cb will not be called. Otherwise cb gets the reply, or
        /// null on failure, on the main thread.
        /// </summary>
        public static bool Ask(string key, string prompt, float temperature, Action<string> cb)
        {
            if (!Enabled || string.IsNullOrEmpty(Url) || !Available) return false;
            lock (_queue)
            {
                if (_busy.Contains(key)) return false;
                if (!Limit.TryTake(DateTime.UtcNow)) { Limited++; return false; }
                _busy.Add(key);
                _queue.Enqueue(new Job { key = key, prompt = prompt, temperature = temperature, cb = cb });
                if (_worker == null)
                {
                    _worker = new Thread(Work) { IsBackground = true, Name = "ValheimNet LLM" };
                    _worker.Start();
                }
                Monitor.Pulse(_queue);
            }
            return true;
        }

        /// <summary>Main thread: runs the callbacks of finished requests.</summary>
        public static void Pump()
        {
            while (true)
            {
                Action a;
                lock (_done) { if (_done.Count == 0) return; a = _done.Dequeue(); }
                try { a(); } catch (Exception e) { UnityEngine.Debug.LogError("[ValheimNet] LLM callback: " + e); }
            }
        }

        static void Work()
        {
            while (true)
            {
                Job j;
                lock (_queue)
                {
                    while (_queue.Count == 0) Monitor.Wait(_queue);
                    j = _queue.Dequeue();
                }
                string reply = null;
                // A request queued before a failure is not sent while the backoff lasts.
                if (Available)
                {
                    try
                    {
                        reply = TextUtil.JsonString(Post(Body(j.prompt, j.temperature)), "content");
                        if (reply == null) throw new InvalidDataException("no message content in the answer");
                        Interlocked.Increment(ref Ok);
                    }
                    catch (Exception e)
                    {
                        reply = null;
                        Interlocked.Increment(ref Failed);
                        LastError = e.Message ?? e.GetType().Name;
                        DownUntil = DateTime.UtcNow.AddSeconds(BackoffSeconds);
                    }
                }
                lock (_queue) _busy.Remove(j.key);
                string r = reply;
                lock (_done) _done.Enqueue(() => j.cb(r));
            }
        }

        public static string Body(string prompt, float temperature)
        {
            return "{\"model\":\"local\",\"messages\":[{\"role\":\"user\",\"content\":" + TextUtil.Json(prompt) + "}],"
                 + "\"temperature\":" + temperature.ToString("0.###", CultureInfo.InvariantCulture)
                 + ",\"max_tokens\":" + MaxTokens + ",\"stream\":false}";
        }

        static string Post(string body)
        {
            var r = (HttpWebRequest)WebRequest.Create(Url);
            r.Method = "POST";
            r.ContentType = "application/json";
            r.Timeout = TimeoutMs;
            r.ReadWriteTimeout = TimeoutMs;
            r.Proxy = null;
            byte[] b = Encoding.UTF8.GetBytes(body);
            r.ContentLength = b.Length;
            using (var s = r.GetRequestStream()) s.Write(b, 0, b.Length);
            using (var resp = (HttpWebResponse)r.GetResponse())
            using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return rd.ReadToEnd();
        }
    }
}
