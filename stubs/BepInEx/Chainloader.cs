// Stand-in for BepInEx.Bootstrap.Chainloader: finds [BepInPlugin] classes in the plug-in DLLs, orders them by [BepInDependency] and starts each on a GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }
        private static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        /// <summary>Loads every plug-in found in the given DLL files (or Paths.PluginPath when none are given).</summary>
        public static void Start(IEnumerable<string> dlls = null)
        {
            dlls ??= Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories);
            var found = new Dictionary<string, PluginInfo>();
            foreach (var dll in dlls)
            {
                Assembly asm;
                try { asm = Assembly.LoadFrom(Path.GetFullPath(dll)); }
                catch (Exception) { continue; }
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                {
                    if (t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    // A repeated GUID keeps the first type found, in file order, without any
                    // message; BepInEx keeps the highest version of such a plug-in and warns about
                    // each copy it skips.
                    if (meta == null || found.ContainsKey(meta.GUID) || PluginInfos.ContainsKey(meta.GUID)) continue;
                    found[meta.GUID] = new PluginInfo
                    {
                        Metadata = meta, Type = t, Location = asm.Location,
                        Dependencies = t.GetCustomAttributes<BepInDependency>().ToArray(),
                    };
                }
            }

            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            foreach (var info in Order(found))
            {
                // This checks only that a hard dependency is present. Its minimum version and the
                // BepInIncompatibility and BepInProcess attributes are not read, whereas BepInEx
                // also refuses plug-ins on those grounds.
                var missing = info.Dependencies.FirstOrDefault(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null)
                {
                    Log.LogError($"Could not load [{info}] because it has missing dependencies: {missing.DependencyGUID}");
                    continue;
                }
                Log.LogInfo($"Loading [{info}]");
                PluginInfos[info.Metadata.GUID] = info;
                try
                {
                    BaseUnityPlugin.Loading = info;
                    ManagerObject.AddComponent(info.Type);
                }
                catch (Exception e) { Log.LogError($"Error loading [{info}]: {e}"); PluginInfos.Remove(info.Metadata.GUID); }
                finally { BaseUnityPlugin.Loading = null; }
            }
        }

        // Dependencies first; otherwise by GUID, so the order does not depend on the file system.
        private static List<PluginInfo> Order(Dictionary<string, PluginInfo> found)
        {
            var done = new List<PluginInfo>();
            var seen = new HashSet<string>();
            void Visit(PluginInfo p)
            {
                if (!seen.Add(p.Metadata.GUID)) return;
                foreach (var d in p.Dependencies)
                    if (found.TryGetValue(d.DependencyGUID, out var dep)) Visit(dep);
                done.Add(p);
            }
            foreach (var p in found.Values.OrderBy(p => p.Metadata.GUID, StringComparer.Ordinal)) Visit(p);
            return done;
        }
    }
}
