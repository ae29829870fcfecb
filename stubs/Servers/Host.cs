// Stand-in for the outside HTTP servers: one loopback listener that routes each request to its endpoint.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Servers
{
    /// <summary>
    /// Loopback HTTP server on a free port. Endpoints:
    /// POST /api/v1/generate (text generation), POST /v1/chat/completions (chat completions),
    /// POST /v1/audio/speech (text to speech, WAV), POST /api/extra/transcribe (speech to text).
    /// </summary>
    public sealed class Host
    {
        public string BaseUrl { get; private set; }
        public int Port { get; private set; }
        public string GenerateUrl => BaseUrl + "api/v1/generate";
        public string ChatUrl => BaseUrl + "v1/chat/completions";
        public string SpeechUrl => BaseUrl + "v1/audio/speech";
        public string TranscribeUrl => BaseUrl + "api/extra/transcribe";
        /// <summary>Requests answered so far, all endpoints.</summary>
        public int Served => _served;
        /// <summary>The body of the last request answered, so a caller can see what was asked.</summary>
        public string LastRequest => _lastRequest;

        /// <summary>Requests answered so far at one endpoint (its URL), and the body of the last one there:
        /// the plug-ins share this one server.</summary>
        public int ServedAt(string url) { lock (_byPath) return _byPath.TryGetValue(PathOf(url), out var n) ? n : 0; }
        public string LastRequestAt(string url) { lock (_byPath) return _lastByPath.TryGetValue(PathOf(url), out var b) ? b : null; }

        private HttpListener _http;
        private int _served;
        private volatile string _lastRequest;
        private readonly System.Collections.Generic.Dictionary<string, int> _byPath = new System.Collections.Generic.Dictionary<string, int>();
        private readonly System.Collections.Generic.Dictionary<string, string> _lastByPath = new System.Collections.Generic.Dictionary<string, string>();

        static string PathOf(string url) => new Uri(url).AbsolutePath.TrimEnd('/');

        public static Host Start(int port = 0)
        {
            for (int attempt = 0; ; attempt++)
            {
                int p = port != 0 ? port : FreePort();
                var l = new HttpListener();
                l.Prefixes.Add("http://127.0.0.1:" + p + "/");
                try { l.Start(); }
                catch (HttpListenerException) when (port == 0 && attempt < 5) { l.Close(); continue; }
                var h = new Host { _http = l, Port = p, BaseUrl = "http://127.0.0.1:" + p + "/" };
                new Thread(h.Loop) { IsBackground = true, Name = "Servers" }.Start();
                return h;
            }
        }

        public void Stop()
        {
            try { _http.Stop(); _http.Close(); } catch (ObjectDisposedException) { }
        }

        static int FreePort()
        {
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int p = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            return p;
        }

        void Loop()
        {
            while (_http.IsListening)
            {
                HttpListenerContext c;
                try { c = _http.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(c));
            }
        }

        void Serve(HttpListenerContext c)
        {
            int status = 200;
            string type = "application/json";
            byte[] answer;
            string path = "";
            try
            {
                byte[] body;
                using (var ms = new MemoryStream()) { c.Request.InputStream.CopyTo(ms); body = ms.ToArray(); }
                path = c.Request.Url.AbsolutePath.TrimEnd('/');
                _lastRequest = Encoding.UTF8.GetString(body);
                lock (_byPath) _lastByPath[path] = _lastRequest;
                if (c.Request.HttpMethod != "POST") { status = 405; answer = Encoding.UTF8.GetBytes("{\"error\":\"POST only\"}"); }
                else if (path == "/api/v1/generate") answer = Encoding.UTF8.GetBytes(Replies.Generate(Encoding.UTF8.GetString(body)));
                else if (path == "/v1/chat/completions") answer = Encoding.UTF8.GetBytes(Replies.Chat(Encoding.UTF8.GetString(body)));
                else if (path == "/v1/audio/speech") { answer = Speech.Synthesize(Encoding.UTF8.GetString(body)); type = "audio/wav"; }
                else if (path == "/api/extra/transcribe") answer = Encoding.UTF8.GetBytes(Speech.Transcribe(Encoding.UTF8.GetString(body)));
                else { status = 404; answer = Encoding.UTF8.GetBytes("{\"error\":\"no such endpoint: " + path + "\"}"); }
            }
            catch (Exception e)
            {
                status = 400;
                answer = Encoding.UTF8.GetBytes("{\"error\":" + Replies.Quote(e.Message) + "}");
            }
            try
            {
                c.Response.StatusCode = status;
                c.Response.ContentType = type;
                c.Response.ContentLength64 = answer.Length;
                c.Response.OutputStream.Write(answer, 0, answer.Length);
                c.Response.Close();
            }
            catch (Exception) { }
            Interlocked.Increment(ref _served);
            lock (_byPath) _byPath[path] = (_byPath.TryGetValue(path, out var n) ? n : 0) + 1;
        }
    }
}
