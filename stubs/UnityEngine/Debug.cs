// Stand-in for UnityEngine.Debug and Application: log lines go to Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        private static void Emit(object m, LogType t) => Application.Emit(m?.ToString() ?? "Null", t);
        public static void Log(object m) => Emit(m, LogType.Log);
        public static void Log(object m, Object ctx) => Emit(m, LogType.Log);
        public static void LogWarning(object m) => Emit(m, LogType.Warning);
        public static void LogWarning(object m, Object ctx) => Emit(m, LogType.Warning);
        public static void LogError(object m) => Emit(m, LogType.Error);
        public static void LogError(object m, Object ctx) => Emit(m, LogType.Error);
        public static void LogException(Exception e) => Application.Emit(e.ToString(), LogType.Exception);
        public static void LogFormat(string f, params object[] a) => Log(string.Format(f, a));
        public static void LogWarningFormat(string f, params object[] a) => LogWarning(string.Format(f, a));
        public static void LogErrorFormat(string f, params object[] a) => LogError(string.Format(f, a));
        public static void DrawLine(Vector3 a, Vector3 b) { }
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d = 0f) { }
        public static void DrawRay(Vector3 a, Vector3 b, Color c, float d = 0f) { }
    }

    public enum RuntimePlatform { WindowsPlayer, LinuxPlayer, OSXPlayer, WindowsServer, LinuxServer }
    public enum SystemLanguage { English }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>
        /// The stack trace handed to listeners is always empty here, whereas Unity passes one for
        /// errors and exceptions.
        /// </summary>
        internal static void Emit(string m, LogType t) => logMessageReceived?.Invoke(m, "", t);

        public static bool isPlaying => true;
        public static bool isBatchMode { get; set; }
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string version => "0.0.0";
        public static string unityVersion => "stand-in";
        public static string productName => "Game";
        public static string dataPath => AppContext.BaseDirectory;
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "game-data");
        public static string streamingAssetsPath => dataPath;
        /// <summary>
        /// Any system that is not Windows, macOS included, reports LinuxPlayer in this stub.
        /// </summary>
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static bool quitting { get; private set; }
        public static event Action quittingEvent;
        /// <summary>
        /// Quit only sets the flag and raises quittingEvent, and the process keeps running; Unity
        /// ends the player, and Quit(int) also sets its exit code, which is ignored here.
        /// </summary>
        public static void Quit() { quitting = true; quittingEvent?.Invoke(); }
        public static void Quit(int code) => Quit();
        public static void OpenURL(string url) { }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
    }
}
