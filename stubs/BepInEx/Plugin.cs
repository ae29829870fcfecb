// Stand-in for the BepInEx plug-in base class, its attributes, PluginInfo and Paths.
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        /// <summary>
        /// The minimum version is dropped here, while BepInEx keeps it and does not load the
        /// plug-in against an older dependency.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        internal Type Type;
        internal BepInDependency[] Dependencies;
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string CachePath { get; private set; }

        /// <summary>Host side: roots the loader's folders (config, plugins, cache) at a directory.</summary>
        public static void SetRoot(string root, string pluginPath)
        {
            BepInExRootPath = root;
            ConfigPath = System.IO.Path.Combine(root, "config");
            CachePath = System.IO.Path.Combine(root, "cache");
            PluginPath = pluginPath;
            System.IO.Directory.CreateDirectory(ConfigPath);
            System.IO.Directory.CreateDirectory(CachePath);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // The chainloader sets this before the component is added, so Awake sees its Info.
        [ThreadStatic] internal static PluginInfo Loading;

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Info = Loading ?? new PluginInfo { Metadata = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false)[0], Location = GetType().Assembly.Location };
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(Info.Metadata.Name);
            Config = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), true);
        }
    }
}
