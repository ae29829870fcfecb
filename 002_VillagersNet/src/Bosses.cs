/*
 * Tracks boss fights on the server by reading health from the networked objects of boss prefabs
 * found in the zones around players. It turns spawn, health-band, idle, player-death and death
 * events into lines spoken in the boss's name. Tick drives it: each call collects the bosses in
 * view, creates or updates a Fight per object id in _f, and retires fights no longer seen. The
 * death-report, player-death and chat handlers share the same _f table and pick the nearest
 * tracked fight to a position. Text comes from the line table through Line, falling back from the
 * boss's key to generic, and a chat can instead ask the LLM for a reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using Villagers;

namespace Villagers.Net
{
    /// <summary>
    /// Server-side boss banter. Watches the map for boss Characters nearby, detects HP
    /// thresholds / spawn / death from ZDO health, and walks catchphrases into the boss's
    /// bubble. A boss kill is reported to the villages.
    /// </summary>
    public static class Bosses
    {
        /// <summary>
        /// Per-boss state. Fired is a bit mask of health bands already taunted (1 for 75%, 2 for
        /// 50%, 4 for 25%), and NextIdle and NextReply are Time.time deadlines. Pos and LastPct
        /// keep the last scanned values, which the other handlers and the lost-fight sweep use once
        /// the boss is out of view.
        /// </summary>
        private sealed class Fight { public string Key, Name; public int Fired = 0; public bool Engaged; public float NextIdle, NextReply; public Vector3 Pos; public float LastPct = 1f; }
        /// <summary>
        /// Tracked fights keyed by the boss object's id; entries are created in Tick and removed
        /// there or in Died.
        /// </summary>
        private static readonly Dictionary<ZDOID, Fight> _f = new Dictionary<ZDOID, Fight>();
        /// <summary>
        /// Prefab name to boss key overrides filled by ParseMap; lookups ignore case.
        /// </summary>
        private static readonly Dictionary<string, string> _map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Character descriptions fed into the LLM prompt for chat replies; a key missing here
        /// falls back to the generic entry in OnPlayerChat.
        /// </summary>
        public static readonly Dictionary<string, string> Persona = new Dictionary<string, string>
        {
            { "eikthyr", "Eikthyr, the thunder stag of the Meadows; proud, wild, mocks weak first-timers." },
            { "elder", "The Elder, an ancient tree giant of the Black Forest; slow, patient, deep, speaks of roots and rot." },
            { "bonemass", "Bonemass, a gurgling swamp slime-skeleton; gleeful, gross, calls people maggot." },
            { "moder", "Moder, the ice dragon mother of the Mountains; cold, sinister, hisses her S sounds." },
            { "yagluth", "Yagluth, the dead goblin king of the Plains, a giant burning skeleton; arrogant, regal, demands kneeling." },
            { "queen", "The Seeker Queen of the Mistlands hive; posh, snobby, sinister, calls people darling and food." },
            { "fader", "Fader, the fire warlord of the Ashlands; furious, thunderous, enraged at being bothered." },
            { "kall", "Kall Fimbulbringer, a Jotun frost giant just freed from ages in chains; vengeful, booming, promises endless winter." },
            { "generic", "an ancient hostile boss; arrogant and cruel." },
        };
        /// <summary>
        /// These two arrays feed the vn_taunt usage text; Preview and Line accept any key and event
        /// and fall back when no line exists.
        /// </summary>
        public static readonly string[] KnownKeys = { "eikthyr", "elder", "bonemass", "moder", "yagluth", "queen", "fader", "kall", "generic" };
        public static readonly string[] Events = { "spawn", "hp75", "hp50", "hp25", "pdeath", "death", "idle", "reply" };

        /// <summary>
        /// Buffer reused for one sector's results: cleared before each FindSectorObjects call and
        /// copied out right after.
        /// </summary>
        private static readonly List<ZDO> _zl = new List<ZDO>();
        /// <summary>
        /// Cache of prefab hash to boss prototype; unknown and non-boss hashes are stored as null,
        /// so each hash costs one prefab lookup.
        /// </summary>
        private static readonly Dictionary<int, Character> _proto = new Dictionary<int, Character>();

        public static void ParseMap(string s)
        {
            // Input is comma-separated prefab=key pairs, e.g. "MyBoss=Kall" maps MyBoss to kall.
            // Pieces without exactly one '=' or with a blank name are skipped, and a repeated name
            // keeps its last key.
            _map.Clear();
            foreach (string p in (s ?? "").Split(','))
            {
                var c = p.Split('=');
                if (c.Length == 2 && c[0].Trim().Length > 0) _map[c[0].Trim()] = c[1].Trim().ToLowerInvariant();
            }
        }

        public static string KeyFor(Character c)
        {
            // Order: explicit map entry by prefab name, then a kall/fimbul substring check on
            // prefab and display names, then generic; no other key is derived from names here.
            string pf = Utils.GetPrefabName(c.gameObject);
            if (_map.TryGetValue(pf, out string k)) return k;
            string nl = (c.m_name ?? "").ToLowerInvariant(), pl = pf.ToLowerInvariant();
            if (pl.Contains("kall") || pl.Contains("fimbul") || nl.Contains("kall") || nl.Contains("fimbul")) return "kall";
            return "generic";
        }

        private static string Display(Character c)
        {
            // Falls back to the prefab name when the name is empty or still an untranslated $
            // token, such as when no Localization instance exists.
            string n = c.m_name;
            if (Localization.instance != null && n != null) n = Localization.instance.Localize(n);
            return (!string.IsNullOrEmpty(n) && !n.StartsWith("$")) ? n : Utils.GetPrefabName(c.gameObject);
        }

        private static Character ProtoOf(int hash)
        {
            if (_proto.TryGetValue(hash, out var p)) return p;
            var pf = ZNetScene.instance.GetPrefab(hash);
            p = pf ? pf.GetComponent<Character>() : null;
            // A prefab without a Character component, or with a non-boss one, caches null.
            if (p && !p.IsBoss()) p = null;
            _proto[hash] = p;
            return p;
        }

        public static void Tick()
        {
            // Turning the feature off drops every tracked fight, so re-enabling starts with no
            // thresholds or engagement carried over.
            if (!NetPlugin.CfgBoss.Value) { _f.Clear(); return; }
            var players = Villages.PlayerPositions();
            float now = Time.time;
            // seen holds each boss id found this tick; it skips duplicates from overlapping player
            // areas and decides which fights were lost afterwards.
            var seen = new HashSet<ZDOID>();
            if (ZDOMan.instance == null || ZNetScene.instance == null) return;
            // Scan 5x5 zones around each player.
            var sectors = new HashSet<Vector2s>();
            // Nearby players give overlapping 5x5 blocks; the HashSet keeps each zone once.
            foreach (var pos in players)
            {
                Vector2s z = ZoneSystem.GetZone(pos);
                for (int dx = -2; dx <= 2; dx++)
                for (int dz = -2; dz <= 2; dz++)
                    sectors.Add(new Vector2s(z.x + dx, z.y + dz));
            }
            var objs = new List<ZDO>();
            foreach (var s in sectors) { _zl.Clear(); ZDOMan.instance.FindSectorObjects(s, ZNet.instance.GetSyncedSimulationDistance(), _zl, null); objs.AddRange(_zl); }
            foreach (ZDO z in objs)
            {
                if (z == null || !z.IsValid()) continue;
                ZDOID id = z.m_uid;
                if (seen.Contains(id)) continue;
                // Only boss prefabs pass; the id is marked seen after this check.
                Character proto = ProtoOf(z.GetPrefab());
                if (!proto) continue;
                seen.Add(id);
                float max = z.GetFloat(ZDOVars.s_maxHealth, 0f);
                // Health defaults to max when unset, and a zero max reads as 100%. Example: 600 of
                // 2400 gives 0.25, which lands in the 25% band.
                float hp = z.GetFloat(ZDOVars.s_health, max);
                float pct = max > 0f ? Mathf.Clamp01(hp / max) : 1f;
                if (!_f.TryGetValue(id, out var f))
                {
                    // A newly seen boss pre-marks every band it is already below, so one found at
                    // 60% never plays hp75.
                    f = new Fight { Key = KeyFor(proto), Name = Display(proto), LastPct = pct };
                    if (pct < 0.75f) f.Fired |= 1; if (pct < 0.50f) f.Fired |= 2; if (pct < 0.25f) f.Fired |= 4;
                    // Late discovery (joined late / plugin added to an existing world / the boss
                    // already hurt): mark engaged directly.
                    if (pct < 0.98f) { f.Engaged = true; f.NextIdle = now + 20f; }
                    _f[id] = f;
                    ZLog.Log("[ValheimNet] boss seen: " + Utils.GetPrefabName(proto.gameObject) + " -> " + f.Key + " (" + Mathf.RoundToInt(pct * 100f) + "%)");
                }
                f.Pos = z.GetPosition();
                float d = float.MaxValue; foreach (var pp in players) d = Mathf.Min(d, Vector3.Distance(pp, f.Pos));
                // Zero health with a known max counts as dead; the fight is retired before any
                // other taunt this tick.
                if (max > 0f && hp <= 0f) { Died(id, f); continue; }
                if (!f.Engaged)
                {
                    // Fresh spawn: taunt once close by the lair.
                    if (d < 40f) { f.Engaged = true; f.NextIdle = now + 20f; Taunt(id, f, "spawn"); }
                }
                else
                {
                    // Bands use <= while discovery uses <, so a boss found at exactly 75% gets
                    // hp75 on its first tick. A drop from 90% straight to 40% picks band 2 and
                    // plays only hp50.
                    int band = pct <= 0.25f ? 4 : pct <= 0.5f ? 2 : pct <= 0.75f ? 1 : 0;
                    if (band != 0 && (f.Fired & band) == 0)
                    {
                        f.Fired |= band | (band - 1); // crossing a band marks that band (others already implied by the current one)
                        f.NextIdle = now + 15f;
                        Taunt(id, f, band == 4 ? "hp25" : band == 2 ? "hp50" : "hp75");
                    }
                    else if (now >= f.NextIdle && d < 60f)
                    {
                        // The configured interval is scaled by a random factor from 0.7 to 1.3;
                        // with 60 the next idle taunt lands between 42 and 78 seconds.
                        f.NextIdle = now + NetPlugin.CfgIdleTaunt.Value * (0.7f + (float)NetPlugin.Rng.NextDouble() * 0.6f);
                        Taunt(id, f, "idle");
                    }
                }
                // LastPct feeds the lost-fight sweep below and Status.
                f.LastPct = pct;
            }
            // Engaged fights that dropped out of the scanned zones at low health are
            // presumed dead; otherwise just lose track and reset thresholds if it returns.
            foreach (var id in _f.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                // Iterating a ToList copy lets Died and Remove change _f inside this loop.
                var f = _f[id];
                if (f.Engaged && f.LastPct <= 0.15f) Died(id, f);
                else _f.Remove(id);
            }
        }

        private static void Died(ZDOID id, Fight f)
        {
            // Removing first means a later position report near the same spot no longer matches
            // this entry.
            _f.Remove(id);
            Taunt(id, f, "death");
            Villages.OnBossKilled(f.Name);
        }

        private static string Line(string key, string ev, string player = null)
        {
            // The pair {"player", name} goes to both Pick calls, with Viking when no player is
            // given; a missing boss-specific line falls back to the generic event, and null from
            // both means no line.
            var who = new[] { "player", player ?? "Viking" };
            return NetPlugin.Lines.Pick(NetPlugin.Rng, "boss." + key + "." + ev, who)
                ?? NetPlugin.Lines.Pick(NetPlugin.Rng, "boss.generic." + ev, who);
        }

        private static void Taunt(ZDOID id, Fight f, string ev, string player = null)
        {
            string line = Line(f.Key, ev, player);
            // With no line for the key or generic, the boss stays silent: nothing is sent or
            // logged.
            if (line == null) return;
            NetMsg.Say(1, id, f.Name, line, f.Pos, "boss:" + f.Key, f.Key);
            ZLog.Log("[ValheimNet] " + f.Name + " (" + ev + "): " + line);
        }

        public static void OnBossDiedReport(Vector3 pos)
        {
            // Takes the nearest tracked fight within 30 m of the reported spot, engaged or not;
            // with none in range the report changes nothing.
            Fight best = null; ZDOID bestId = ZDOID.None; float bd = 30f;
            foreach (var kv in _f) { float d = Vector3.Distance(kv.Value.Pos, pos); if (d < bd) { bd = d; best = kv.Value; bestId = kv.Key; } }
            if (best != null) Died(bestId, best);
        }

        public static void OnPlayerDied(string player, Vector3 pos)
        {
            // Only engaged fights within 100 m qualify; the nearest one mocks the dead player and
            // its next idle taunt waits 15 s.
            Fight best = null; ZDOID bestId = ZDOID.None; float bd = 100f;
            foreach (var kv in _f) { float d = Vector3.Distance(kv.Value.Pos, pos); if (kv.Value.Engaged && d < bd) { bd = d; best = kv.Value; bestId = kv.Key; } }
            if (best != null) { best.NextIdle = Time.time + 15f; Taunt(bestId, best, "pdeath", player); }
        }

        public static bool OnPlayerChat(string player, Vector3 pos, string text)
        {
            Fight best = null; ZDOID bestId = ZDOID.None; float bd = 80f;    // taunts earshot
            foreach (var kv in _f) { float d = Vector3.Distance(kv.Value.Pos, pos); if (kv.Value.Engaged && d < bd) { bd = d; best = kv.Value; bestId = kv.Key; } }
            // Returns false only when no engaged boss is within 80 m; once one is, true comes back
            // whether or not the boss answers.
            if (best == null) return false;
            if (!NetPlugin.CfgBossLlm.Value || Time.time < best.NextReply) return true; // no line either: the boss ignores chatter
            // The cooldown starts when the request is made, not when the answer arrives.
            best.NextReply = Time.time + NetPlugin.CfgBossReplyCd.Value;
            string pers = Persona.TryGetValue(best.Key, out var p) ? p : Persona["generic"];
            // Double quotes in the chat text become single quotes before it goes into the prompt.
            string prompt = Prompts.Boss(best.Name, pers, player, text.Replace("\"", "'"));
            // If Ask refuses the request or the answer sanitizes to null, a canned reply line is
            // used. The callback holds the fight captured here, so it speaks at the last known
            // position even if the fight was retired meanwhile.
            if (!Llm.Ask("b:" + best.Key, prompt, 0.95f, txt => {
                string say = TextUtil.Sanitize(txt, best.Name, 16, 120);
                if (say == null) { Taunt(bestId, best, "reply", player); return; }
                NetMsg.Say(1, bestId, best.Name, say, best.Pos, "boss:" + best.Key, best.Key);
                ZLog.Log("[ValheimNet] " + best.Name + " (reply to " + player + "): " + say);
            })) Taunt(bestId, best, "reply", player);
            return true;
        }

        public static string Status()
        {
            if (_f.Count == 0) return "bosses: none tracked";
            // One line per fight, with the last seen health rounded to a whole percent.
            return "bosses:\n" + string.Join("\n", _f.Values.Select(f => "  " + f.Name + " [" + f.Key + "] " + Mathf.RoundToInt(f.LastPct * 100f) + "% engaged=" + f.Engaged).ToArray());
        }

        /// <summary>
        /// Uses Viking as the player; a missing line returns the key that was looked for.
        /// </summary>
        public static string Preview(string key, string ev) { return Line(key, ev, "Viking") ?? "(no line for boss." + key + "." + ev + ")"; }
    }
}
