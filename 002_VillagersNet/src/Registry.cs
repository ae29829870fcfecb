using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Villagers.Net
{
    // ===== The registry: villager name -> locked persona + voice, stored per world =====
    public static class Registry
    {
        // name -> "pers|voice"
        static readonly Dictionary<string, string> _d = new Dictionary<string, string>();
        /// <summary>
        /// Name of the world whose file is loaded in _d. When the world changes, the cache is
        /// reloaded.
        /// </summary>
        static string _world;
        /// <summary>
        /// True when the current world's file exists but could not be read, so the cache must not
        /// be written back over it.
        /// </summary>
        static bool _readFailed;

        static string FilePath() => Path.Combine(NetPlugin.ConfigDir, Clean(_world), "personas.txt");
        /// <summary>
        /// Strips characters that are not allowed in file names, so any world name can serve as a
        /// folder name. A null name becomes "default".
        /// </summary>
        static string Clean(string s)
        {
            return string.Concat((s ?? "default").Split(Path.GetInvalidFileNameChars()));
        }

        static void EnsureLoaded()
        {
            string w = ZNet.instance ? ZNet.instance.GetWorldName() : "default";
            if (w == _world) return;
            _world = w; _d.Clear(); _readFailed = false;
            try
            {
                string p = FilePath();
                if (File.Exists(p))
                    foreach (var ln in File.ReadAllLines(p))
                    {
                        var f = ln.Split('|');
                        // Lines that do not have exactly three fields, or that have an empty name,
                        // are skipped. For a repeated name, the last line wins.
                        if (f.Length == 3 && f[0].Length > 0) _d[f[0]] = f[1] + "|" + f[2];
                    }
            }
            catch (Exception e) { _readFailed = true; Debug.LogWarning("[ValheimNet] personas.txt: " + e.Message); }
        }

        public static bool TryGet(string name, out string pers, out string voice)
        {
            EnsureLoaded();
            pers = voice = null;
            if (!_d.TryGetValue(name, out var v)) return false;
            var f = v.Split('|');
            // Stored values always contain exactly one '|', because both the loader and Put build
            // them that way, so f[1] always exists.
            pers = f[0]; voice = f[1];
            return Personas.IsValid(pers) && voice.Length > 0;   // an invalid stored entry is treated as "assign"
        }

        public static List<string> VoicesExcept(string name)
        {
            EnsureLoaded();
            // Voices already taken by other villagers, so the caller can avoid giving out a
            // duplicate. Duplicate voices are kept in the list.
            return _d.Where(kv => kv.Key != name).Select(kv => kv.Value.Split('|')[1]).ToList();
        }

        // stores the entry and rewrites the world's file when it changed
        public static void Put(string name, string pers, string voice)
        {
            EnsureLoaded();
            string v = pers + "|" + voice;
            // Writing the same value again does nothing, which saves a file rewrite on every
            // lookup.
            if (_d.TryGetValue(name, out var old) && old == v) return;
            _d[name] = v;
            if (_readFailed) return;   // the file could not be read, so keep the entry in memory only
            try
            {
                string p = FilePath();
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                // Rewrites the whole file from the cache. A failed write is only logged, and the
                // in-memory entry stays.
                File.WriteAllLines(p, _d.Select(kv => kv.Key + "|" + kv.Value).ToArray());
            }
            catch (Exception e) { Debug.LogWarning("[ValheimNet] personas.txt write: " + e.Message); }
        }
    }
}
