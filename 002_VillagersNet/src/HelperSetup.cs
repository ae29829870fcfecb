/*
 * Starts an optional local voice helper on Windows clients. A background check asks the configured
 * helper URL for health, and a hidden Python process is launched only when nothing answers and a
 * packaged copy exists. The helper folder is looked for in the BepInEx cache first, then beside
 * the plugin, and the launch port is taken from the configured helper URL. Shutdown acts only
 * after this class started a process, stopping it plus pythonw or ffmpeg processes running from
 * that folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Villagers.Net
{
    /// <summary>
    /// Client-side voice helper: if a packaged copy sits next to the plugin (plugin folder/vh,
    /// or BepInEx/cache/ValheimNet/vh) it starts hidden (pythonw, no console)
    /// and stops when the game closes. Without one nothing happens and voices come
    /// finished from the server.
    /// </summary>
    public static class HelperSetup
    {
        /// <summary>
        /// Bound by Bind; Init and Shutdown treat a null entry as disabled.
        /// </summary>
        public static ConfigEntry<bool> CfgEnabled, CfgStopOnExit;
        /// <summary>
        /// Set only when Process.Start returned a process; Shutdown does nothing without it.
        /// </summary>
        private static bool _started;

        public static void Bind(ConfigFile c)
        {
            CfgEnabled = c.Bind("VoiceHelper", "Enabled", true, "Client: start an already-installed local voice helper (BepInEx/cache/ValheimNet/vh) hidden when the game starts. Not included in the package; voices work through the server without it.");
            CfgStopOnExit = c.Bind("VoiceHelper", "StopOnExit", true, "Client: stop the helper when the game closes (only a copy this mod started).");
        }

        private static string PluginDir { get { return Path.Combine(Path.GetDirectoryName(typeof(HelperSetup).Assembly.Location) ?? "", "vh"); } }
        private static string CacheDir { get { return Path.Combine(Path.Combine(Paths.CachePath, "ValheimNet"), "vh"); } }
        /// <summary>
        /// A folder counts only if it holds both py/pythonw.exe and the helper script.
        /// </summary>
        private static bool Has(string d) { return File.Exists(Path.Combine(Path.Combine(d, "py"), "pythonw.exe")) && File.Exists(Path.Combine(d, "vn_tts_helper.py")); }
        /// <summary>
        /// Prefers the cache copy, then the plugin folder; when neither is complete, or a path
        /// check throws, the cache path is returned anyway and Bundled then reports false.
        /// </summary>
        public static string Dir { get { try { if (Has(CacheDir)) return CacheDir; if (Has(PluginDir)) return PluginDir; } catch { } return CacheDir; } }
        private static string Pyw { get { return Path.Combine(Path.Combine(Dir, "py"), "pythonw.exe"); } }
        private static bool Windows { get { return Application.platform == RuntimePlatform.WindowsPlayer; } }
        private static bool Bundled { get { return Has(Dir); } }

        private static int Port
        {
            get
            {
                // A parse failure or a non-positive port gives 5014; an http URL without a port
                // still yields 80.
                try { var u = new Uri(Voice.CfgHelper.Value); return u.Port > 0 ? u.Port : 5014; } catch { return 5014; }
            }
        }

        private static bool Running()
        {
            string b = Voice.CfgHelper != null ? (Voice.CfgHelper.Value ?? "") : "";
            if (b.Length == 0) return false;
            // True only if the /health body contains the quoted text ok; an empty URL, an error or
            // a timeout (1500 is passed to Voice.Http) counts as not running.
            try { return Encoding.UTF8.GetString(Voice.Http((b.TrimEnd('/')) + "/health", null, null, 1500)).Contains("\"ok\""); } catch { return false; }
        }

        public static void Init()
        {
            // Skipped when headless, off Windows, disabled, or with no helper URL to check
            // against.
            if (MenuBadge.Headless || !Windows || CfgEnabled == null || !CfgEnabled.Value) return;
            if (Voice.CfgHelper == null || string.IsNullOrEmpty(Voice.CfgHelper.Value)) return;
            // Off the main thread: the running-check can block for the HTTP timeout.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => {
            try
            {
                if (Running()) { Debug.Log("[ValheimNet] voice helper already running, using it"); return; }
                if (!Bundled) { Debug.LogWarning("[ValheimNet] no local voice helper (optional) - voices come finished from the server"); return; }
                StartHidden();
            }
            catch (Exception e) { Debug.LogWarning("[ValheimNet] voice helper check: " + e.Message); }
            });
        }

        private static void StartHidden()
        {
            try
            {
                string ffmpeg = Path.Combine(Dir, "ffmpeg.exe");
                // Script and ffmpeg paths are quoted against spaces; --ffmpeg is added only when
                // ffmpeg.exe sits in the helper folder.
                var args = "\"" + Path.Combine(Dir, "vn_tts_helper.py") + "\" --port " + Port + (File.Exists(ffmpeg) ? " --ffmpeg \"" + ffmpeg + "\"" : "");
                var psi = new ProcessStartInfo(Pyw, args)
                {
                    UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Dir,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // Stops Python from writing bytecode cache files into the helper folder.
                psi.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"] = "1";
                var p = Process.Start(psi);
                // The pid is kept so Shutdown can stop this exact process.
                if (p != null) { _startedPid = p.Id; _started = true; }
                Debug.Log("[ValheimNet] voice helper started (hidden) from " + Dir);
            }
            catch (Exception e) { Debug.LogWarning("[ValheimNet] voice helper start failed, using built-in voices: " + e.Message); }
        }

        public static void Pump() { }
        public static void OnGUI() { }

        public static void Shutdown()
        {
            // Stops the started process plus any pythonw/ffmpeg running from the helper
            // folder: only what we own, never the OS python.
            if (!_started || CfgStopOnExit == null || !CfgStopOnExit.Value) return;
            try
            {
                if (_startedPid > 0)
                {
                    try { var p = Process.GetProcessById(_startedPid); if (!p.HasExited) p.Kill(); } catch { }
                }
                foreach (var name in new[] { "pythonw", "ffmpeg" })
                {
                    foreach (var p in Process.GetProcessesByName(name))
                    {
                        // Reading MainModule can throw for processes that cannot be inspected;
                        // those are skipped silently.
                        try { if (p.MainModule.FileName.StartsWith(Dir, StringComparison.OrdinalIgnoreCase)) p.Kill(); } catch { }
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// -1 means no process was started.
        /// </summary>
        private static int _startedPid = -1;
    }
}
