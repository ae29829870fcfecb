using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Villagers.Net
{
    /// <summary>Open-mic text rules: reading the helper's segment list, dropping clips heard
    /// during our own playback, and accepting or dropping transcripts.</summary>
    public static class MicText
    {
        /// <summary>Each JSON object that is an element of an array in json (the helper's
        /// segments: [{"t0":..,"t1":..,"text":..,"wav":..}, ...], bare or inside an object).</summary>
        public static IEnumerable<string> Segments(string json)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(json)) return list;
            var stack = new Stack<char>();
            bool inString = false;
            int start = -1, depth = 0;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (inString) { if (c == '\\') i++; else if (c == '"') inString = false; continue; }
                if (c == '"') inString = true;
                else if (c == '[') stack.Push('[');
                else if (c == '{')
                {
                    // An object directly in an array starts a segment, unless one is already open.
                    if (start < 0 && stack.Count > 0 && stack.Peek() == '[') { start = i; depth = stack.Count; }
                    stack.Push('{');
                }
                else if ((c == ']' || c == '}') && stack.Count > 0)
                {
                    stack.Pop();
                    if (c == '}' && start >= 0 && stack.Count == depth)
                    {
                        list.Add(json.Substring(start, i - start + 1));
                        start = -1;
                    }
                }
            }
            return list;
        }

        /// <summary>The number value of "key" in json, or def.</summary>
        public static double JsonNum(string json, string key, double def)
        {
            if (json == null) return def;
            var m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(-?[0-9][0-9.eE+-]*)");
            return m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : def;
        }

        /// <summary>Does the clip [t0, t1] overlap a playback window [start, end] widened by
        /// margin seconds on both sides?</summary>
        public static bool OverlapsPlayback(double t0, double t1, List<double[]> windows, double margin)
        {
            if (windows == null) return false;
            return windows.Any(w => w != null && w.Length >= 2 && t0 < w[1] + margin && t1 > w[0] - margin);
        }

        /// <summary>
        /// The transcript to send as chat, or null with the reason in why: Whisper's bracketed
        /// noise tags are removed, then a text shorter than minChars, with fewer than minWords
        /// words, or repeating a line we recently showed (an echo of our own speakers) is dropped.
        /// </summary>
        public static string Accept(string text, List<string> recentlyHeard, int minWords, int minChars, out string why)
        {
            why = "";
            string s = Regex.Replace(text ?? "", @"\[[^\]]*\]|\([^)]*\)", " ");
            s = Regex.Replace(s, @"\s+", " ").Trim();
            if (s.Length < minChars) { why = "too short"; return null; }
            string[] words = Words(s);
            if (words.Length < minWords) { why = "too few words"; return null; }
            string norm = string.Join(" ", words);
            foreach (string h in recentlyHeard ?? new List<string>())
            {
                string[] hw = Words(h ?? "");
                if (hw.Length == 0) continue;
                string hn = string.Join(" ", hw);
                // Echo: the transcript is inside a recent line, or most of its words are.
                int shared = words.Count(w => hw.Contains(w));
                if (hn.Contains(norm) || shared >= Math.Ceiling(words.Length * 0.8))
                { why = "echo of a recent line"; return null; }
            }
            return s;
        }

        static string[] Words(string s) => Regex.Matches(s.ToLowerInvariant(), "[\\p{L}\\p{N}']+")
            .Cast<Match>().Select(m => m.Value).ToArray();
    }
}
