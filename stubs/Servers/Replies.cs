// Stand-in for a language model server: text generation and chat completions answered from the prompt's last line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Servers
{
    public static class Replies
    {
        /// <summary>Text generation: {"prompt":..,"max_length":..} -> {"results":[{"text":..}]}.</summary>
        public static string Generate(string body)
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            string prompt = root.GetProperty("prompt").GetString() ?? "";
            int max = root.TryGetProperty("max_length", out var m) && m.TryGetInt32(out int n) ? n : 80;
            return "{\"results\":[{\"text\":" + Quote(" " + Reply(prompt, max)) + "}]}";
        }

        /// <summary>Chat completions: {"model":..,"messages":[{"role":..,"content":..}],"max_tokens":..}
        /// -> {"choices":[{"index":0,"message":{"role":"assistant","content":..},"finish_reason":"stop"}]}.</summary>
        public static string Chat(string body)
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            string prompt = "";
            foreach (var msg in root.GetProperty("messages").EnumerateArray())
                if (msg.TryGetProperty("role", out var r) && r.GetString() == "user")
                    prompt = msg.GetProperty("content").GetString() ?? "";
            int max = root.TryGetProperty("max_tokens", out var m) && m.TryGetInt32(out int n) ? n : 80;
            string model = root.TryGetProperty("model", out var md) ? md.GetString() ?? "" : "";
            return "{\"object\":\"chat.completion\",\"model\":" + Quote(model) + ",\"choices\":[{\"index\":0,\"message\":{\"role\":\"assistant\",\"content\":"
                + Quote(Reply(prompt, max)) + "},\"finish_reason\":\"stop\"}]}";
        }

        /// <summary>
        /// The reply to a prompt: the last line that is not a bare "Name:" cue, nor a closing
        /// "Reply ..." instruction after the text, is what was said;
        /// its last quoted passage, else the text after a "Speaker:" label, else the whole line, is
        /// echoed back as a question with its last word repeated. Capped at maxWords words.
        /// </summary>
        public static string Reply(string prompt, int maxWords)
        {
            var lines = prompt.Replace("\r", "").Split('\n').Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.EndsWith(":")).ToList();
            // A closing instruction to the model ("Reply in one short line.") is not what was said.
            if (lines.Count > 1 && lines[lines.Count - 1].StartsWith("Reply", StringComparison.Ordinal)) lines.RemoveAt(lines.Count - 1);
            string said = lines.Count > 0 ? lines[lines.Count - 1] : "";
            int q1 = said.LastIndexOf('"'), q0 = q1 > 0 ? said.LastIndexOf('"', q1 - 1) : -1;
            if (q0 >= 0) said = said.Substring(q0 + 1, q1 - q0 - 1);
            else
            {
                int colon = said.IndexOf(": ", StringComparison.Ordinal);
                if (colon > 0 && colon <= 40) said = said.Substring(colon + 2);
            }
            string[] words = said.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "Hm?";
            string last = words[words.Length - 1].Trim('.', ',', '!', '?', ';', '\'');
            var reply = new List<string> { "You", "said:" };
            reply.AddRange(words.Select(w => w.Trim('?', '!')));
            reply[reply.Count - 1] = reply[reply.Count - 1].TrimEnd('.') + "?";
            reply.AddRange(new[] { "Aye,", (last.Length > 0 ? last : "that"), "indeed." });
            return string.Join(" ", reply.Take(Math.Max(1, maxWords)));
        }

        public static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
