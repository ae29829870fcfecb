using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Villagers.Net
{
    /// <summary>Small text helpers: cleaning model output and reading/writing JSON strings by hand.</summary>
    public static class TextUtil
    {
        /// <summary>
        /// Makes a model reply fit to say: its first non-empty line, without a leading
        /// "Speaker:" label, surrounding quotes, *stage directions* or &lt;tags&gt;, cut to
        /// maxWords words and maxChars characters (at a word break). Null when nothing with a
        /// letter is left.
        /// </summary>
        public static string Sanitize(string text, string speaker, int maxWords, int maxChars)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            string s = Regex.Replace(text, "<[^>]*>", " ");
            s = s.Replace("\r", "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
            s = Regex.Replace(s, @"\*[^*]*\*", " ");
            s = Regex.Replace(s, @"\s+", " ").Trim();
            if (!string.IsNullOrEmpty(speaker) && s.StartsWith(speaker + ":", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(speaker.Length + 1).Trim();
            s = s.Trim('"', '\'', '“', '”', ' ');
            string[] words = s.Split(' ');
            if (maxWords > 0 && words.Length > maxWords) s = string.Join(" ", words.Take(maxWords));
            if (maxChars > 0 && s.Length > maxChars)
            {
                int cut = s.LastIndexOf(' ', maxChars);
                s = s.Substring(0, cut > 0 ? cut : maxChars);
            }
            s = s.Trim();
            return s.Any(char.IsLetter) ? s : null;
        }

        /// <summary>The string value of the first "key": "..." in json, unescaped; null when
        /// the key is absent or its value is not a string.</summary>
        public static string JsonString(string json, string key)
        {
            if (json == null) return null;
            string k = "\"" + key + "\"";
            for (int at = json.IndexOf(k, StringComparison.Ordinal); at >= 0; at = json.IndexOf(k, at + 1, StringComparison.Ordinal))
            {
                int i = Skip(json, at + k.Length);
                if (i >= json.Length || json[i] != ':') continue;
                i = Skip(json, i + 1);
                if (i >= json.Length || json[i] != '"') return null;
                var sb = new StringBuilder();
                for (i++; i < json.Length && json[i] != '"'; i++)
                {
                    char c = json[i];
                    if (c != '\\' || i + 1 >= json.Length) { sb.Append(c); continue; }
                    c = json[++i];
                    switch (c)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            if (i + 4 < json.Length && int.TryParse(json.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int u))
                            { sb.Append((char)u); i += 4; }
                            break;
                        default: sb.Append(c); break;
                    }
                }
                return sb.ToString();
            }
            return null;
        }

        static int Skip(string s, int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            return i;
        }

        /// <summary>s as a quoted JSON string literal (null gives "").</summary>
        public static string Json(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
