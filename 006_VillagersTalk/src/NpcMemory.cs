/*
 * Keeps each villager's history as an append-only file per world, one timestamped line per
 * exchange, and recalls a mix of speaker-related and newest lines, with one lock serializing file
 * access across worker threads.
 */
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace Villagers.Talk
{
    /// <summary>Per-villager memory: recent-local + deterministic recall.</summary>
    public static class NpcMemory
    {
        private static readonly object _lock = new object();

        static string Dir()
        {
            string world = ZNet.instance ? ZNet.instance.GetWorldName() : "default";
            string d = Path.Combine(Paths.ConfigPath, "VillagersMemory", world);
            Directory.CreateDirectory(d);
            return d;
        }

        static string FileFor(string npc)
        {
            // Strips characters not allowed in file names, so ids differing only in those
            // characters share one file.
            npc = string.Concat(npc.Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(Dir(), npc + ".log");
        }

        public static void Remember(string npc, string line)
        {
            lock (_lock)
                File.AppendAllText(FileFor(npc), string.Format("[{0:yyyy-MM-dd HH:mm}] {1}\n",
                    System.DateTime.Now, line.Replace('\n', ' ')));
        }

        public static string Recall(string npc, string speaker, int n)
        {
            string[] all;
            lock (_lock) { var f = FileFor(npc); if (!File.Exists(f)) return "(none yet)"; all = File.ReadAllLines(f); }
            // With n = 12, this takes up to 6 newest lines containing the speaker, then the 12
            // newest lines. Duplicates are removed, the first 12 are kept and the order is
            // reversed, so newest lines come first and speaker lines last, each in file order.
            var fromSpeaker = all.Where(l => l.Contains(speaker)).Reverse().Take(n / 2);
            var recent = all.Reverse().Take(n);
            return string.Join("\n", fromSpeaker.Concat(recent).Distinct().Take(n).Reverse());
        }
    }
}
