/*
 * Starts the plugin and keeps its config current. Awake stores the logger, binds the config,
 * patches each type in the assembly, and starts a file watcher. The watcher's events only set a
 * flag, and Update, on the main thread, acts on it by reloading the config and passing the change
 * on. OnDestroy stops the watcher and removes this plugin's patches.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.IO;

namespace Villagers
{
    /// <summary>
    /// Plugin entry point: binds the config, applies every Harmony patch in the
    /// assembly, and reloads the config whenever its file changes.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim_server.exe")]
    public class VillagersPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "velsavik.valheim.villagers";
        public const string PluginName = "Villagers-Velsavik";
        public const string PluginVersion = "0.24.0";

        internal static ManualLogSource Log { get; private set; }

        internal static void LogActivity(string message)
        {
            // Until the VerboseLog entry exists, activity messages are dropped rather than logged.
            if (ModConfig.VerboseLog != null && ModConfig.VerboseLog.Value)
                Log.LogInfo(message);
        }

        private Harmony _harmony;
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Volatile because the watcher raises its events on another thread while Update reads this
        /// flag on the main thread.
        /// </summary>
        private volatile bool _configChanged;

        private void Awake()
        {
            Log = Logger;
            ModConfig.Bind(Config);
            _harmony = new Harmony(PluginGuid);
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(VillagersPlugin).Assembly))
            {
                try
                {
                    // Each type is patched on its own, so a failure is logged with that type's
                    // name and the remaining types are still patched.
                    _harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception exception)
                {
                    Log.LogError("Patch " + type.Name + " failed: " + exception.Message);
                }
            }
            WatchConfigFile();
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        private void WatchConfigFile()
        {
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(Config.ConfigFilePath), Path.GetFileName(Config.ConfigFilePath))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
                IncludeSubdirectories = false
            };
            _watcher.Changed += (_, __) => _configChanged = true;
            _watcher.Created += (_, __) => _configChanged = true;
            _watcher.Renamed += (_, __) => _configChanged = true;
            _watcher.EnableRaisingEvents = true;
        }

        private void Update()
        {
            if (!_configChanged)
                return;
            // Cleared before the reload, so a change that arrives during it is picked up on a
            // later frame.
            _configChanged = false;
            try
            {
                Config.Reload();
                Log.LogInfo("Config reloaded.");
                ConfigSync.Reapply();
                ConfigSync.ServerConfigChanged();
                VillagePieces.TryFinalize();
            }
            catch (IOException)
            {
                // An IOException, such as a file still being written, sets the flag again so the
                // reload is retried next frame.
                _configChanged = true;
            }
        }

        private void OnDestroy()
        {
            _watcher?.Dispose();
            // Passing this Harmony's Id removes only the patches made under this plugin's GUID.
            _harmony?.UnpatchAll(_harmony.Id);
        }
    }
}
