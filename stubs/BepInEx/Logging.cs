// Stand-in for BepInEx.Logging: log sources write "[Level:Source] message" through the engine's log.
namespace BepInEx.Logging
{
    [System.Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        /// <summary>
        /// Writes straight to Unity's log, whereas BepInEx raises the source's LogEvent for
        /// whatever log listeners are registered.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            if ((level & (LogLevel.Error | LogLevel.Fatal)) != 0) UnityEngine.Debug.LogError(line);
            else if (level == LogLevel.Warning) UnityEngine.Debug.LogWarning(line);
            else UnityEngine.Debug.Log(line);
        }
        public void LogFatal(object d) => Log(LogLevel.Fatal, d);
        public void LogError(object d) => Log(LogLevel.Error, d);
        public void LogWarning(object d) => Log(LogLevel.Warning, d);
        public void LogMessage(object d) => Log(LogLevel.Message, d);
        public void LogInfo(object d) => Log(LogLevel.Info, d);
        public void LogDebug(object d) => Log(LogLevel.Debug, d);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
    }
}
