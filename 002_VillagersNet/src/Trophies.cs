/*
 * Tracks item stands holding boss trophies and makes them speak through NetMsg.Say. Tick drives
 * everything: it runs due entries from _later, rescans stands every 3 seconds, then lets trophies
 * near a player either banter as a pair or mutter one idle line. A global gap since the last
 * spoken line limits how often any trophy talks. Scan keeps _t and _known in step with the world
 * and calls Placed when a stand's item changes. OnPlayerChat and OnRespawn answer outside events
 * from the same _t. Lines come from the LLM when enabled and accepted, otherwise from canned
 * "trophy.<key>.<event>" entries with a generic fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Jotunn.Utils;

namespace Villagers.Net
{
    // ===== Item-stand trophies: mounted bosses banter =====
    public static class Trophies
    {
        /// <summary>
        /// One tracked trophy: its stand, the ZDO id used as speaker, kind key, display name, last
        /// position, and per-trophy times for the next idle line and next chat reply.
        /// </summary>
        sealed class T
        {
            public ItemStand S;
            public ZDOID Id;
            public string Key, Name;
            public Vector3 Pos;
            public float NextIdle, NextReply, LastSeen;
        }

        /// <summary>
        /// Keyed by stand instance id. A stand is only present while its attached item resolves to
        /// a trophy key.
        /// </summary>
        static readonly Dictionary<int, T> _t = new Dictionary<int, T>();
        /// <summary>
        /// Also records stands holding nothing (item 0), so a later change to a trophy counts as a
        /// placement.
        /// </summary>
        static readonly Dictionary<int, int> _known = new Dictionary<int, int>();      // stand -> last item in it
        static readonly Dictionary<int, string> _hashToKey = new Dictionary<int, string>();
        static readonly AccessTools.FieldRef<ItemStand, ZNetView> _nv = AccessTools.FieldRefAccess<ItemStand, ZNetView>("m_nview");

        /// <summary>
        /// Display names by key; a key not listed here is shown as the key itself.
        /// </summary>
        public static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            { "eikthyr", "Eikthyr" }, { "elder", "The Elder" }, { "bonemass", "Bonemass" }, { "moder", "Moder" },
            { "yagluth", "Yagluth" }, { "queen", "The Queen" }, { "fader", "Fader" }, { "kall", "Kall" }, { "generic", "Trophy" },
        };

        /// <summary>
        /// Parses "Prefab=key" pairs separated by commas. For example, " TrophyX = Moder " maps the
        /// stable hash of "TrophyX" to "moder". Malformed parts are skipped, and the map is cleared
        /// first so each call replaces the previous one.
        /// </summary>
        public static void ParseMap(string s)
        {
            _hashToKey.Clear();
            foreach (var part in (s ?? "").Split(','))
            {
                var kv = part.Split('=');
                if (kv.Length == 2 && kv[0].Trim().Length > 0)
                    _hashToKey[kv[0].Trim().GetStableHashCode()] = kv[1].Trim().ToLowerInvariant();
            }
        }

        /// <summary>
        /// Prefab names are only a fallback: a name starting with "trophy" that contains "kall" or
        /// "fimbul" maps to "kall". Anything else yields null and leaves the stand untracked.
        /// </summary>
        static string KeyOf(int hash)
        {
            if (_hashToKey.TryGetValue(hash, out var k)) return k;       // authoritative server map (new prefabs)
            var go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;   // fallback: prefab name
            if (!go) return null;
            var n = go.name.ToLowerInvariant();
            if (!n.StartsWith("trophy")) return null;
            if (n.Contains("kall") || n.Contains("fimbul")) return "kall";
            return null;
        }

        // distance from a point to the nearest player
        static float Near(Vector3 at, List<Vector3> ps) { float m = float.MaxValue; foreach (var p in ps) m = Mathf.Min(m, Vector3.Distance(p, at)); return m; }

        // ---- per tick ----
        public static void Tick()
        {
            // Clearing _t stops all speech, and Scan refills it once the option is turned back on.
            if (!NetPlugin.CfgTrophies.Value) { _t.Clear(); return; }       // disabled: forget every trophy
            float now = Time.time;
            // delayed follow-ups
            for (int i = _later.Count - 1; i >= 0; i--)
                if (now >= _later[i].Key)
                {
                    // The entry is removed before it runs, and the loop walks backwards. Actions
                    // appended while running land above i and wait for a later tick.
                    var a = _later[i].Value; _later.RemoveAt(i);
                    try { a(); } catch (Exception e) { Debug.LogWarning("[ValheimNet] trophy: " + e.Message); }
                }

            if (now >= _scanT) { _scanT = now + 3f; Scan(now); }

            var players = Villages.PlayerPositions();
            if (players.Count == 0) return;
            float range = NetPlugin.CfgTrophyRange.Value;
            var cand = _t.Values.Where(t => t.S && Near(t.Pos, players) < range).ToList();
            if (cand.Count == 0) return;
            // The gap is shared by all trophies: any line blocks every trophy's idle and banter
            // lines for CfgTrophyGap seconds.
            if (now - _lastLine < NetPlugin.CfgTrophyGap.Value) return;

            // banter between two different kinds hanging close together
            if (now >= _nextBanter && cand.Count >= 2)
            {
                // Jitter of 0.7–1.3 times the setting: 120 gives 84 to 156 seconds. The timer is
                // reset even when no partner is found.
                _nextBanter = now + NetPlugin.CfgTrophyBanter.Value * (0.7f + (float)NetPlugin.Rng.NextDouble() * 0.6f);
                var a = cand[NetPlugin.Rng.Next(cand.Count)];
                // A partner must be a different kind and hang within the group distance of the
                // first speaker.
                var pool = cand.Where(x => x != a && x.Key != a.Key && Vector3.Distance(x.Pos, a.Pos) < NetPlugin.CfgTrophyGroup.Value).ToList();
                if (pool.Count > 0)
                {
                    var b = pool[NetPlugin.Rng.Next(pool.Count)];
                    Banter(a, b);
                    return;
                }
            }

            // otherwise one of them mutters to the trees
            foreach (var t in cand)
                if (now >= t.NextIdle)
                {
                    // Only the first trophy whose idle time has come speaks in a tick; the others
                    // wait.
                    t.NextIdle = now + NetPlugin.CfgTrophyIdle.Value * (0.7f + (float)NetPlugin.Rng.NextDouble() * 0.6f);
                    Say(t, Line(t.Key, "idle"));
                    return;
                }
        }

        static float _scanT;
        static float _nextBanter;

        // stands are keyed by instance id; an attachment that changed since the last scan counts as freshly placed
        static void Scan(float now)
        {
            var seen = new HashSet<int>();
            foreach (var st in UnityEngine.Object.FindObjectsByType<ItemStand>(FindObjectsSortMode.None))
            {
                var nview = st ? _nv(st) : null;
                if (!nview || !nview.IsValid()) continue;
                int id = st.GetInstanceID();
                seen.Add(id);
                // An empty stand is recorded as item 0.
                int item = st.HaveAttachment() ? st.GetAttachedItem() : 0;
                bool had = _known.TryGetValue(id, out int prev);
                _known[id] = item;
                var key = item == 0 ? null : KeyOf(item);
                if (key == null) { _t.Remove(id); continue; }
                if (!_t.TryGetValue(id, out var t)) _t[id] = t = new T { S = st, Id = nview.GetZDO().m_uid, Key = key, Name = Names.ContainsKey(key) ? Names[key] : key, NextIdle = now + 30f + (float)NetPlugin.Rng.NextDouble() * 60f };
                t.S = st; t.Key = key; t.Pos = st.transform.position; t.LastSeen = now;
                // A stand first seen already holding a trophy, such as one loaded with the area,
                // is not treated as a placement.
                if (had && prev != item) Placed(t);             // actually mounted NOW => their "new guy" moment
            }
            // trophy moved out / stand destroyed
            foreach (int k in _known.Keys.Where(x => !seen.Contains(x)).ToList()) { _known.Remove(k); _t.Remove(k); }
        }

        // mounted now: it bellows, and a different kind nearby greets the newcomer a moment later
        static void Placed(T t)
        {
            ZLog.Log("[ValheimNet] trophy placed: " + t.Name + " @" + t.Pos.ToString("F0"));
            Say(t, Line(t.Key, "placed"), true);
            // A random nearby trophy of another kind greets the newcomer 4 seconds later, using
            // the newcomer's name as "other".
            var other = _t.Values.Where(x => x != t && x.S && x.Key != t.Key && Vector3.Distance(x.Pos, t.Pos) < NetPlugin.CfgTrophyGroup.Value)
                          .OrderBy(_ => NetPlugin.Rng.Next()).FirstOrDefault();
            if (other != null)
                _later.Add(new KeyValuePair<float, Action>(Time.time + 4f, () => Say(other, Line(other.Key, "newcomer", null, t.Name), true)));
        }

        /// <summary>
        /// Delayed actions as pairs of due time and action, run and removed by Tick.
        /// </summary>
        static readonly List<KeyValuePair<float, Action>> _later = new List<KeyValuePair<float, Action>>();

        /// <summary>
        /// The first trophy jabs, from the LLM or canned. The jab then schedules the second
        /// trophy's retort 4.5 seconds later, which uses the same LLM-or-canned choice. When
        /// Llm.Ask returns false, the canned line is spoken at once.
        /// </summary>
        static void Banter(T a, T b)
        {
            Action<string> jab = line =>
            {
                Say(a, line, true);
                _later.Add(new KeyValuePair<float, Action>(Time.time + 4.5f, () =>
                {
                    string canned = Line(b.Key, "retort", null, a.Name);
                    // An LLM reply that Sanitize rejects falls back to the canned retort.
                    if (!NetPlugin.CfgTrophyLlm.Value || !Llm.Ask("t:" + b.Key, Prompts.Trophy(b.Name, Persona(b.Key), a.Name + " (another mounted boss head next to you) just said: \"" + line.Replace("\"","'") + "\". Snap back at them."), 0.95f,
                        txt => Say(b, TextUtil.Sanitize(txt, b.Name, 16, 120) ?? canned, true))) Say(b, canned, true);
                }));
            };
            string cannedJab = Line(a.Key, "jab", null, b.Name);
            if (!NetPlugin.CfgTrophyLlm.Value || !Llm.Ask("t:" + a.Key, Prompts.Trophy(a.Name, Persona(a.Key), "Mock " + b.Name + ", whose head hangs next to yours because they lost to the same Vikings."), 0.95f,
                txt => jab(TextUtil.Sanitize(txt, a.Name, 16, 120) ?? cannedJab))) jab(cannedJab);
        }

        /// <summary>
        /// Keys without their own persona use the generic one.
        /// </summary>
        static string Persona(string key) => Bosses.Persona.TryGetValue(key, out var p) ? p : Bosses.Persona["generic"];

        // ---- voice + chat: a player talking near a trophy gets an answer ----
        // returns true if a trophy is within earshot (so the caller can skip its own villager's reply)
        public static bool OnPlayerChat(string player, Vector3 pos, string text)
        {
            if (!NetPlugin.CfgTrophies.Value) return false;
            T best = null; float bd = NetPlugin.CfgTrophyChat.Value;
            // Picks the nearest trophy inside the chat radius whose stand still exists.
            foreach (var c in _t.Values) { float d = Vector3.Distance(c.Pos, pos); if (c.S && d < bd) { best = c; bd = d; } }
            // Returns true while the nearest trophy is on cooldown too, so the caller still skips
            // its villager's reply.
            if (best == null || Time.time < best.NextReply) return best != null;
            // Each trophy answers chat at most once per 10 seconds.
            best.NextReply = Time.time + 10f;
            var t = best;
            string canned = Line(t.Key, "reply", player);
            if (!NetPlugin.CfgTrophyLlm.Value || !Llm.Ask("t:" + t.Key, Prompts.Trophy(t.Name, Persona(t.Key), player + " says to you: \"" + text.Replace("\"","'") + "\". Answer them."), 0.95f,
                txt => Say(t, TextUtil.Sanitize(txt, t.Name, 16, 120) ?? canned, true))) Say(t, canned, true);
            return true;
        }

        // ---- respawn-welcome (up to two mounted heads answer; the second only half the time) ----
        public static void OnRespawn(string player, Vector3 pos)
        {
            if (!NetPlugin.CfgTrophies.Value) return;
            // The search radius is at least 25 even when the range setting is smaller. Up to two
            // trophies are picked at random.
            var pool = _t.Values.Where(t => t.S && Vector3.Distance(t.Pos, pos) < Mathf.Max(25f, NetPlugin.CfgTrophyRange.Value)).OrderBy(_ => NetPlugin.Rng.Next()).Take(2).ToList();
            for (int i = 0; i < pool.Count; i++)
            {
                var t = pool[i];
                string line = Line(t.Key, "respawn", player);
                if (i == 0) Say(t, line, true);
                else if (NetPlugin.Rng.NextDouble() < 0.5) _later.Add(new KeyValuePair<float, Action>(Time.time + 4f, () => Say(t, line, true)));
            }
        }

        static string Line(string key, string ev, string player = null, string other = null)
        {
            // Placeholders are name/value pairs, with a missing player shown as "Viking" and a
            // missing other as "you". If the generic pool is empty too, the result is null and Say
            // ignores it.
            string l = NetPlugin.Lines.Pick(NetPlugin.Rng, "trophy." + key + "." + ev, new[] { "player", player ?? "Viking", "other", other ?? "you" });
            if (l == null) l = NetPlugin.Lines.Pick(NetPlugin.Rng, "trophy.generic." + ev, new[] { "player", player ?? "Viking", "other", other ?? "you" });
            return l;
        }

        static float _lastLine;

        /// <summary>
        /// Every spoken line resets _lastLine, which feeds the gap check in Tick, and is sent with
        /// the voice "boss:&lt;key&gt;".
        /// </summary>
        static void Say(T t, string line, bool force = false)
        {
            if (line == null || t == null) return;
            _lastLine = Time.time;
            NetMsg.Say(2, t.Id, t.Name, line, t.Pos, "boss:" + t.Key, t.Key);
            ZLog.Log("[ValheimNet] " + t.Name + " (trophy): " + line);
        }

        /// <summary>
        /// The header checks all tracked trophies, but only those whose stand still exists are
        /// listed.
        /// </summary>
        public static string Status() => _t.Count == 0 ? "trophies: none loaded"
            : "trophies:\n" + string.Join("\n", _t.Values.Where(t => t.S).Select(t => "  " + t.Name + " [" + t.Key + "] @" + t.Pos.ToString("F0")).ToArray());
    }
}
