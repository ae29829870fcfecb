using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Villagers.Net
{
    /// <summary>The rules behind monster talk: which prefab is which family, when a line may be
    /// said, and what a line or a player's words may contain.</summary>
    public static class MonsterRules
    {
        // prefab prefix -> family ("-" = never talks), longest prefix first.
        static List<KeyValuePair<string, string>> _map = new List<KeyValuePair<string, string>>();

        static readonly string[] Swears = { "fuck", "fucking", "shit", "shitty", "bitch", "bastard", "ass", "arse", "asshole", "damn", "crap", "piss", "dick", "bollocks" };

        /// <summary>"Prefix=family,Prefix2=family2" (commas or semicolons). A later entry for the
        /// same prefix replaces the earlier one, so user entries after the defaults win.</summary>
        public static void ParseMap(string s)
        {
            var d = new Dictionary<string, string>();
            foreach (string part in (s ?? "").Split(',', ';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                string prefix = part.Substring(0, eq).Trim(), fam = part.Substring(eq + 1).Trim().ToLowerInvariant();
                if (prefix.Length > 0 && fam.Length > 0) d[prefix] = fam;
            }
            _map = d.OrderByDescending(kv => kv.Key.Length).ToList();
        }

        /// <summary>The family of the longest mapped prefix of the prefab name; null when none
        /// matches or the family is "-".</summary>
        public static string FamilyOf(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            foreach (var kv in _map)
                if (prefab.StartsWith(kv.Key, StringComparison.Ordinal))
                    return kv.Value == "-" ? null : kv.Value;
            return null;
        }

        /// <summary>
        /// May a creature speak now? Important lines (kills, deaths) always may. Others wait for
        /// the creature's own cooldown (next) and for every listener's last line to be at least
        /// gap seconds old.
        /// </summary>
        public static bool Allowed(float now, float next, bool important, IEnumerable<float> lastPerListener, float gap)
        {
            if (important) return true;
            if (now < next) return false;
            return lastPerListener == null || lastPerListener.All(t => now - t >= gap);
        }

        /// <summary>A player's words made safe to quote inside a prompt: one line, no double
        /// quotes, at most 120 characters.</summary>
        public static string Quote(string said)
        {
            if (string.IsNullOrEmpty(said)) return "";
            string s = Regex.Replace(said.Replace('"', '\''), @"\s+", " ").Trim();
            return s.Length <= 120 ? s : s.Substring(0, 117).TrimEnd() + "...";
        }

        /// <summary>A monster line fit to show: null for nothing to say, or for a line with
        /// swearing when profanity is off.</summary>
        public static string Clean(string text, bool profanity)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            string s = text.Trim();
            if (!profanity)
                foreach (Match w in Regex.Matches(s.ToLowerInvariant(), "[a-z]+"))
                    if (Swears.Contains(w.Value)) return null;
            return s;
        }
    }
}
