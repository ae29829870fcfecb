using System;
using System.Collections.Generic;
using System.Linq;

namespace Villagers.Net
{
    /// <summary>
    /// Canned lines by key. The text format is one line per entry, <c>key|line</c>; blank lines
    /// and lines starting with '#' are skipped. Keys are matched without regard to case. A line
    /// may hold slots like {player} that Pick fills.
    /// </summary>
    public class LineBank
    {
        readonly Dictionary<string, List<string>> _lines = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Number of lines over all keys.</summary>
        public int Count => _lines.Values.Sum(l => l.Count);

        /// <summary>Replaces the bank's content with the lines parsed from text.</summary>
        public void Load(string text)
        {
            var parsed = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string l = raw.Trim();
                int bar = l.IndexOf('|');
                if (l.Length == 0 || l[0] == '#' || bar <= 0) continue;
                string key = l.Substring(0, bar).Trim(), line = l.Substring(bar + 1).Trim();
                if (key.Length == 0 || line.Length == 0) continue;
                if (!parsed.TryGetValue(key, out var list)) parsed[key] = list = new List<string>();
                list.Add(line);
            }
            _lines.Clear();
            foreach (var kv in parsed) _lines[kv.Key] = kv.Value;
        }

        /// <summary>Each key that other holds replaces this bank's lines for that key; other keys stay.</summary>
        public void Merge(LineBank other)
        {
            foreach (var kv in other._lines) _lines[kv.Key] = new List<string>(kv.Value);
        }

        /// <summary>
        /// A random line of the key with its slots filled from name/value pairs
        /// ("player", "Bjorn" fills {player}); null when the key has no lines.
        /// </summary>
        public string Pick(Random rng, string key, params string[] kv)
        {
            if (key == null || !_lines.TryGetValue(key, out var list) || list.Count == 0) return null;
            string line = list[rng.Next(list.Count)];
            for (int i = 0; kv != null && i + 1 < kv.Length; i += 2)
                line = line.Replace("{" + kv[i] + "}", kv[i + 1] ?? "");
            return line;
        }
    }
}
