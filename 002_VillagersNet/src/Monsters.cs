/*
 * Tracks hostile humanoid creatures near players on the host and has them speak to those players.
 * Tick scans the ZDOs in each player's zone and the zones around it. It keeps a Mob per creature
 * whose prefab maps to a family, and turns changes in alert state, health and distance into aggro,
 * low-health, flee and death lines. OnHit, OnKill, OnDeathReport and OnPlayerChat come from
 * outside Tick, so each refreshes the player snapshot before calling Talk. Talk gates each line on
 * players in range, the per-creature cooldown and a shared per-player gap. It then sends either an
 * LLM line or a canned line through NetMsg.Say.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace Villagers.Net
{
    // Monsters: humanoid creatures (greydwarfs, skeletons, trolls, draugr, fulings, dvergr, cultists,
    // seekers, charred) trash-talk players. The host tracks them from their ZDOs around the players
    // and speaks for them.
    public static class Monsters
    {
        /// <summary>
        /// These stay null until Bind runs; every public entry point that can start speech checks
        /// CfgOn for null first and does nothing before binding.
        /// </summary>
        public static ConfigEntry<bool> CfgOn, CfgLlm;
        public static ConfigEntry<float> CfgRange, CfgGap, CfgCd;
        public static ConfigEntry<string> CfgMap;
        /// <summary>
        /// ParseMap always parses this default string first, followed by the user's FamilyMap
        /// value, so a user entry is added on top of these defaults rather than replacing them.
        /// </summary>
        public const string DefaultMap = "Skeleton_Hildir=brenna,Fenring_Cultist_Hildir=geirrhafa,GoblinShaman_Hildir=zil,GoblinBrute_Hildir=thungr,GoblinBruteBros=thungr,JotunWarrior=jotun,JotunWitch=jotun,Jotun=jotun,TrollFrost=troll,FrostTroll=troll,TrollUndead=troll,Troll_Summoned=-,Troll=troll,Greydwarf=greydwarf,Greyling=greydwarf,Skeleton_Friendly=-,Skeleton_Pet=-,Skeleton=skeleton,Draugr=draugr,GoblinKing=-,Goblin=fuling,Dverger=dverger,Fenring_Cultist=cultist,Cultist=cultist,SeekerBrood=-,SeekerQueen=-,Seeker=seeker,Charred=charred";
        public static ConfigEntry<float> CfgReplyRange, CfgReplyCd;
        public static ConfigEntry<bool> CfgReplyLlm, CfgProfanity;
        /// <summary>
        /// Set by the first Tick that finds a ZNetScene, so the prefab audit is logged once per
        /// session.
        /// </summary>
        private static bool _audited;

        /// <summary>
        /// Must run before Tick or any event handler. It creates every entry those methods read and
        /// builds the initial family map.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            CfgOn = c.Bind("Monsters", "Enabled", true, "Humanoid monsters (greydwarfs, trolls, skeletons, draugr, fulings, dvergr, cultists, seekers, charred, Deep North) trash-talk players.");
            CfgRange = c.Bind("Monsters", "Range", 25f, "Only creatures this close to a player talk; clients show/voice monster lines within this range.");
            CfgGap = c.Bind("Monsters", "GlobalGapSeconds", 8f, "At most one monster line per this many seconds around any one player.");
            CfgCd = c.Bind("Monsters", "PerCreatureCooldown", 25f, "Seconds before the same creature talks again (kills and deaths ignore this).");
            CfgLlm = c.Bind("Monsters", "UseLlm", false, "Let the LLM write kill/death lines (canned lines otherwise or when rate limited).");
            CfgReplyRange = c.Bind("Monsters", "ReplyRange", 15f, "A fighting monster this close to a player answers what they say in chat or open mic.");
            CfgReplyLlm = c.Bind("Monsters", "AiReplies", true, "Monster replies to what players say are written by the LLM (in character per family), independent of UseLlm. Canned retorts are the fallback when the LLM is slow, down or rate limited.");
            CfgProfanity = c.Bind("Monsters", "AllowProfanity", true, "Monsters cuss at players (AI prompt + vulgar canned lines). Never slurs or hate speech. false = clean lines only.");
            CfgReplyCd = c.Bind("Monsters", "PlayerReplyCooldown", 12f, "Seconds before monsters answer the same player again.");
            CfgMap = c.Bind("Monsters", "FamilyMap", DefaultMap, "prefabPrefix=family, first match wins (longest prefixes first). family '-' = never talks.");
            ParseMap(CfgMap.Value);
        }
        /// <summary>
        /// Clearing the prefab cache and the tracked creatures is required because both hold
        /// families computed from the previous map; tracking restarts on the next Tick.
        /// </summary>
        public static void ParseMap(string s) { MonsterRules.ParseMap(DefaultMap + "," + s); _proto.Clear(); _m.Clear(); }
        public static string FamilyOf(string prefab) { return MonsterRules.FamilyOf(prefab); }

        // Family personas for LLM lines (things the static canned lines can't do: react to WHAT they said).
        public static readonly string[] Families = { "greydwarf", "troll", "skeleton", "draugr", "fuling", "dverger", "cultist", "seeker", "charred", "jotun", "brenna", "geirrhafa", "zil", "thungr" };
        /// <summary>
        /// These match the ev strings Talk receives and the last part of the canned line keys
        /// "monster.&lt;family&gt;.&lt;event&gt;".
        /// </summary>
        public static readonly string[] Events = { "aggro", "hit", "kill", "lowhp", "death", "flee", "reply" };
        // The Hildir's-quest foes: Zil and Thungr bicker by name while fighting.
        public static readonly Dictionary<string, string> Persona = new Dictionary<string, string>
        {
            { "brenna", "Brenna, a burning skeleton warrior-woman in a Black Forest crypt (Hildir's quest): she stole one of the trader Hildir's chests and guards it in her smoky tomb, swings a flaming sword, wreathed in fire; vain, theatrical, fiery-tempered, jokes about burning, smoke, ash and kindling, calls the Viking a little thief sent by Hildir, never gives the chest back" },
            { "geirrhafa", "Geirrhafa, the high Fenring cultist of a frozen Mountain cave (Hildir's quest): he stole one of the trader Hildir's chests, wields ice and frost magic, serves the moon and the wolf pack; cold, grand, cruel and poetic, speaks of frost, howling and frozen bones, sneers that the Viking will freeze solid for a merchant's trinket" },
            { "zil", "Zil, the Fuling shaman brother of Thungr on the Plains (Hildir's quest, they stole Hildir's chest together): small, clever, cackling, shields and heals his big brother, bossy and smug, constantly bickers with and insults Thungr (calls him dumb, slow, ugly) while mocking the Viking; mention Thungr by name often" },
            { "thungr", "Thungr, the Fuling brute brother of Zil on the Plains (Hildir's quest, they stole Hildir's chest together): huge, loud, simple and proud of his muscles and his club, gets bossed around by his little shaman brother Zil and grumbles back at him, bickers with Zil while smashing the Viking; mention Zil by name often" },

            { "greydwarf", "a Greydwarf of the Black Forest: a twig-and-moss forest spirit born from the greyling seeds, guardian of the trees and servant of The Elder; shrill, spiteful and petty, throws rocks, hates Vikings for chopping trees, mining copper and burning the forest, calls them tree-killers and stinking smelters" },
            { "troll", "a Troll of the Black Forest: a huge, slow, blue-skinned cave brute with a tree-trunk club, who argues exactly like a cranky five-year-old: playground comebacks (No, YOU are!, I know you are but what am I, I am rubber you are glue, your face is a butt, poopy-head, I am telling, nuh-uh, takes one to know one), sulks and whines, repeats the Viking's own insult straight back at them, calls itself Troll, still proud of being big and of its troll hide that Vikings keep stealing" },
            { "skeleton", "a Skeleton of the Burial Chambers: the bones of a forgotten warrior animated by old magic; dry, mocking, morbid humour, rattles, knows every Viking ends up bones like it, sneers at the living and their soft flesh, guards crypts and their rusty treasure" },
            { "draugr", "a Draugr of the Swamp: a rotting undead Viking warrior who failed the trials and rose from the bog; bitter, grim, speaks like a fallen old Norse warrior, envies the living, mocks Odin's newest chosen as doomed to rot in the swamp like it, knows Bonemass and the sunken crypts" },
            { "fuling", "a Fuling (goblin) of the Plains: a warlike tribal goblin of the Plains villages, worshipper of Yagluth's remains and lover of fire, black metal and stolen gold; brash, cackling, broken boastful speech, calls Vikings weak tall-folk and thieves of its black metal" },
            { "dverger", "a Dvergr of the Mistlands: a small, proud, precise dwarf-mage of an ancient craft culture; haughty, scholarly, sneers at clumsy human smithing and barbarian manners, guards its rigs, lanterns and Yggdrasil sap" },
            { "cultist", "a Fenring Cultist of the Mountains: a hooded wolf-cult fanatic of the frost caves who serves the moon and the dragon Moder; zealous, howling, speaks of the moon, the pack and cold fire, calls Vikings unworthy intruders in the sacred caves" },
            { "seeker", "a Seeker of the Mistlands: an insectoid hive soldier serving The Queen; clicking, alien, hungry, sees Vikings as meat for the hive and the brood, talks of the swarm and the mist" },
            { "charred", "a Charred of the Ashlands: a burnt undead soldier of the fallen Ashlands empire, raised by and devoted to Fader; crackling, furious, militaristic, tells Vikings they will burn like the empire did" },
            { "jotun", "a Jotun of the Deep North: an ancient frost giant who remembers the world before the gods; towering, cold, slow and contemptuous, sees Vikings as small warm short-lived things, speaks of ice, ages and Odin's broken promises" }
        };

        /// <summary>
        /// Per-creature state, kept only while the creature is within talk range plus 15 m of some
        /// player and was found in the last scan.
        /// </summary>
        sealed class Mob
        {
            /// <summary>
            /// Fam and Name are copied from the cached Proto when the Mob is created.
            /// </summary>
            public string Fam, Name;
            public Vector3 Pos;
            /// <summary>
            /// Next is the earliest time of the creature's next routine line, and LowAt is when it
            /// first dropped to 30% health or less.
            /// </summary>
            public float Next, LowAt;
            /// <summary>
            /// Alert mirrors the ZDO alert flag from the previous scan, so a false-to-true change
            /// can trigger aggro. Low, Fled and Dead each latch once, so the creature does not
            /// repeat those lines.
            /// </summary>
            public bool Alert, Low, Fled, Dead;
            public float FleeD0;               // nearest-player distance when Low
            public float Seen;                 // Time.time of last sighting this session
            public float Pct = 1f;             // last seen health fraction
        }
        /// <summary>
        /// Skip is also cached, so prefabs that never talk are rejected by one dictionary lookup
        /// per scan.
        /// </summary>
        sealed class Proto { public string Fam, Name; public bool Skip; }   // cached per prefab hash

        /// <summary>
        /// Keyed by the creature's ZDOID, which is also the id used for its speech and its LLM
        /// request key.
        /// </summary>
        static readonly Dictionary<ZDOID, Mob> _m = new Dictionary<ZDOID, Mob>();
        /// <summary>
        /// Player name mapped to the Time.time of the last monster line sent while that player was
        /// in range; this drives the global gap.
        /// </summary>
        static readonly Dictionary<string, float> _gap = new Dictionary<string, float>();
        /// <summary>
        /// A snapshot of player names and positions, replaced by Tick and by each event entry point
        /// before speaking. GapLeft, Talk and Nearest read it.
        /// </summary>
        static List<KeyValuePair<string, Vector3>> _players = new List<KeyValuePair<string, Vector3>>();
        /// <summary>
        /// Cache from prefab hash to family and display name, including negative results.
        /// </summary>
        static readonly Dictionary<int, Proto> _proto = new Dictionary<int, Proto>();
        /// <summary>
        /// A reusable buffer for FindSectorObjects; it is cleared before each zone query.
        /// </summary>
        static readonly List<ZDO> _zl = new List<ZDO>();
        // A monster that heard a player while another line was recent waits for a free gap instead of
        // ignoring them; the reply is dropped when it waits too long or the monster dies.
        sealed class Pending { public ZDOID Id; public string Player, Text; public float At, Until; }
        /// <summary>
        /// Keyed by player name (or "Viking"), so each player has at most one waiting reply, and a
        /// newer message replaces the older one.
        /// </summary>
        static readonly Dictionary<string, Pending> _queued = new Dictionary<string, Pending>();
        /// <summary>
        /// Player name mapped to the time before which monsters stay silent toward that player.
        /// </summary>
        static readonly Dictionary<string, float> _replyAt = new Dictionary<string, float>();

        public static int Tracked { get { return _m.Count; } }

        /// <summary>
        /// Returns the longest remaining gap among players within talk range of the creature. For
        /// example, with an 8 s gap, a line at 100 s and now at 103 s, the result is 5. A result of
        /// 0 means no nearby player heard a line recently.
        /// </summary>
        static float GapLeft(Mob m, float now)
        {
            float left = 0f, range = CfgRange.Value;
            foreach (KeyValuePair<string, Vector3> pl in _players)
            {
                if (Vector3.Distance(pl.Value, m.Pos) > range) continue;
                float at;
                if (_gap.TryGetValue(pl.Key, out at)) left = Mathf.Max(left, at + CfgGap.Value - now);
            }
            return left;
        }

        /// <summary>
        /// Called at the end of each Tick. It delivers waiting replies whose time has come, re-arms
        /// those still blocked by the gap, and drops those past their deadline or whose creature is
        /// gone.
        /// </summary>
        static void RunQueued(float now)
        {
            if (_queued.Count == 0) return;
            // Iterates over a copy of the keys because entries are removed inside the loop.
            foreach (string name in _queued.Keys.ToList())
            {
                Pending q = _queued[name];
                if (now < q.At) continue;
                Mob m;
                // A creature that Tick has already dropped is not found in _m, so it counts as not
                // alive.
                bool alive = _m.TryGetValue(q.Id, out m) && !m.Dead;
                if (now > q.Until || !alive)
                { // slept too long, or died before answering: drop
                    _queued.Remove(name);
                    ZLog.Log("[ValheimNet] queued reply to " + name + " dropped (" + (alive ? "too late" : "monster gone") + ")");
                }
                else if (GapLeft(m, now) > 0f)
                    q.At = now + GapLeft(m, now); // somebody else spoke meanwhile: wait again
                else
                {
                    _queued.Remove(name);
                    // Delivered as a normal reply, so Talk can still refuse it, for example when
                    // no player remains in range.
                    Talk(q.Id, m, "reply", q.Player, false, q.Text);
                }
            }
        }

        // A player said something in chat: if a live awake monster is close, it answers what they
        // said. Returns whether one answered (then delivery suppresses the static late echo).
        public static bool OnPlayerChat(string player, Vector3 pos, string text)
        {
            // Returns false, leaving the chat line to the caller, whenever monsters are off or the
            // text is empty.
            if (CfgOn == null || !CfgOn.Value || string.IsNullOrEmpty(text)) return false;
            // nearest awake live monster to the player
            Mob best = null; ZDOID bestId = ZDOID.None;
            // Starting bestD at ReplyRange means only creatures at or inside that distance
            // qualify, and each closer one replaces the previous pick.
            float bestD = CfgReplyRange.Value;
            foreach (KeyValuePair<ZDOID, Mob> kv in _m)
            {
                Mob m = kv.Value;
                if (m.Dead || !m.Alert) continue;
                float d = Vector3.Distance(m.Pos, pos);
                if (d <= bestD) { bestD = d; best = m; bestId = kv.Key; }
            }
            if (best == null) return false;
            float now = Time.time;
            // A null player name shares one cooldown slot under "Viking" with every other unnamed
            // player.
            string who = player ?? "Viking";
            float lastReply;
            if (_replyAt.TryGetValue(who, out lastReply) && now < lastReply)
            { // same player asked again too soon: stay quiet so it doesn't spam back
                ZLog.Log("[ValheimNet] " + best.Name + " not answering " + who + " (reply cooldown " + (lastReply - now).ToString("0") + " s)");
                return true; // swallow the static line; the monster is also busy chewing on them
            }
            // Refreshed here because chat can arrive between Ticks, and GapLeft and Talk measure
            // against these positions.
            _players = Players();
            if (GapLeft(best, now) > 0f)
            { // busy talking to someone else: answer shortly instead of ignoring them
                // The reply may wait until the gap clears, but is dropped if it is still blocked
                // 12 s after the player spoke.
                _queued[who] = new Pending { Id = bestId, Player = player, Text = text, At = now + GapLeft(best, now), Until = now + 12f };
                ZLog.Log("[ValheimNet] " + best.Name + " will answer " + who + " in " + GapLeft(best, now).ToString("0.0") + " s (global gap)");
                // The cooldown starts when the reply is queued, not when it is delivered, so a
                // follow-up message during the wait is swallowed.
                _replyAt[who] = now + CfgReplyCd.Value;
                return true; // swallow the vanilla/static line: it says nothing about what was said
            }
            // The cooldown is set only when Talk reports a line was produced; a refusal returns
            // false so the caller's own line still shows.
            if (!Talk(bestId, best, "reply", player, false, text)) return false; // Next-timer busy: not answering this
            _replyAt[who] = now + CfgReplyCd.Value;
            return true;
        }

        // Diagnostic: every character prefab the family map covers and which family it maps to.
        public static string Audit()
        {
            // Lists each non-player character prefab as name=family, with "-" for unmapped,
            // "/boss" for bosses and "/nohead" when NetMsg.HasHead is false. It is sorted with
            // ordinal comparison so output is stable.
            if (ZNetScene.instance == null) return "no ZNetScene";
            List<string> parts = new List<string>();
            foreach (GameObject pr in ZNetScene.instance.m_prefabs)
            {
                if (!pr) continue;
                Character c = pr.GetComponent<Character>();
                if (!c || c.IsPlayer()) continue;
                parts.Add(pr.name + "=" + (FamilyOf(pr.name) ?? "-") + (c.IsBoss() ? "/boss" : "") + (NetMsg.HasHead(c) ? "" : "/nohead"));
            }
            parts.Sort(StringComparer.Ordinal);
            return parts.Count + " character prefabs: " + string.Join(" ", parts.ToArray());
        }

        // host only
        public static void Tick()
        {
            // Runs the audit inside try/catch so a failure only logs a warning and scanning still
            // proceeds.
            if (!_audited && ZNetScene.instance != null)
            {
                _audited = true;
                try { ZLog.Log("[ValheimNet] monster audit: " + Audit()); }
                catch (Exception e) { ZLog.LogWarning("[ValheimNet] audit failed: " + e.Message); }
            }
            // Turning monsters off drops all tracked creatures and pending replies at once, so
            // nothing stale speaks after re-enabling.
            if (CfgOn == null || !CfgOn.Value) { _m.Clear(); _queued.Clear(); return; }
            if (ZDOMan.instance == null || ZNetScene.instance == null) return;
            // Player positions are taken once per Tick and shared by every distance check below.
            _players = Players();
            float now = Time.time, range = CfgRange.Value;
            // Overlapping zones and sector searches can return the same ZDO more than once. This
            // set keeps it to one update per Tick and marks which creatures to keep afterwards.
            HashSet<ZDOID> seen = new HashSet<ZDOID>();

            // Zones around players: each player's zone and the ring of zones around it.
            HashSet<Vector2s> zones = new HashSet<Vector2s>();
            foreach (KeyValuePair<string, Vector3> pl in _players)
            {
                Vector2s zc = ZoneSystem.GetZone(pl.Value);
                // A 3x3 block of zones per player; the HashSet merges blocks shared by nearby
                // players.
                for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) zones.Add(new Vector2s(zc.x + dx, zc.y + dy));
            }
            foreach (Vector2s zone in zones)
            {
                _zl.Clear();
                ZDOMan.instance.FindSectorObjects(zone, ZNet.instance.GetSyncedSimulationDistance(), _zl, null);
                foreach (ZDO z in _zl)
                {
                    // Skip ZDOs that became invalid mid-flight.
                    if (z == null || !z.IsValid()) continue;
                    ZDOID id = z.m_uid;
                    if (seen.Contains(id)) continue;
                    Proto pt = ProtoOf(z.GetPrefab());
                    // Tamed creatures are skipped even when their prefab maps to a family.
                    if (pt.Skip || z.GetBool(ZDOVars.s_tamed, false)) continue;
                    Vector3 p = z.GetPosition();
                    // With no players, Nearest returns float.MaxValue, so the range check below
                    // skips every ZDO.
                    string who; float d = Nearest(p, out who);
                    // 15 m past the talk range: creatures just out of earshot stay tracked.
                    if (d > range + 15f) continue;
                    Mob m;
                    // A new creature takes its current alert flag without an aggro line, so one
                    // already alert when first seen stays quiet. Next is pushed 3 s ahead.
                    if (!_m.TryGetValue(id, out m)) { m = new Mob { Fam = pt.Fam, Name = pt.Name, Alert = z.GetBool(ZDOVars.s_alert, false), Next = now + 3f }; _m[id] = m; }
                    seen.Add(id);
                    m.Pos = p; m.Seen = now;
                    // A missing health value defaults to max, and a zero max gives 100%, so ZDOs
                    // without health data never look dying.
                    float max = z.GetFloat(ZDOVars.s_maxHealth, 0f), hp = z.GetFloat(ZDOVars.s_health, max);
                    float pct = max > 0f ? Mathf.Clamp01(hp / max) : 1f;
                    m.Pct = pct;
                    if (d > range)
                    { // walked out of earshot: no reactions, but keep tracking silently so a return kill still counts
                        // The alert flag is still updated out of range, so returning alert does
                        // not fire a stale aggro line.
                        m.Alert = z.GetBool(ZDOVars.s_alert, false);
                    }
                    else if (max > 0f && hp <= 0f) Died(id, m, who); // dead: caught before the ZDO disappeared
                    else
                    {
                        bool alert = z.GetBool(ZDOVars.s_alert, false);
                        if (alert && !m.Alert) Talk(id, m, "aggro", who);
                        m.Alert = alert;
                        // The first scan at 30% health or less latches Low, records the time and
                        // the current nearest-player distance, and sends lowhp. Because of the
                        // else-if chain, flee can only fire on a later scan.
                        if (!m.Low && pct <= 0.30f) { m.Low = true; m.LowAt = now; m.FleeD0 = d; Talk(id, m, "lowhp", who); }
                        else if (m.Low && !m.Fled && alert && now - m.LowAt < 20f && d - m.FleeD0 > 5f) { m.Fled = true; Talk(id, m, "flee", who); }
                        else if (m.Low && d < m.FleeD0) m.FleeD0 = d;
                    }
                }
            }
            RunQueued(now);
            // creatures no longer seen: a nearly dead one seen a moment ago died, the rest are just dropped
            foreach (ZDOID id in _m.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                Mob m = _m[id];
                if (!m.Dead && m.Pct <= 0.15f && now - m.Seen < 2f) { string w; Nearest(m.Pos, out w); Died(id, m, w); } // a dying monster can be a few hp at its last ZDO update
                _m.Remove(id);
            }
        }

        /// <summary>
        /// The Dead flag makes repeated calls from Tick, the unseen sweep and death reports produce
        /// one death line. Death is important, so it does not wait for the per-creature timer.
        /// </summary>
        static void Died(ZDOID id, Mob m, string who)
        { // once per monster: stop tracking it and let it speak its last words
            if (m.Dead) return;
            m.Dead = true; _m.Remove(id);
            Talk(id, m, "death", who, true);
        }

        // display name: localized name token, else the prefab name
        static string Display(Character c, string pf)
        {
            string n = c.m_name;
            // An unlocalized name keeps its leading "$", and that case falls back to the prefab
            // name as well.
            if (Localization.instance != null && n != null) n = Localization.instance.Localize(n);
            if (!string.IsNullOrEmpty(n) && !n.StartsWith("$")) return n;
            return pf;
        }

        static bool Allowed(float now, float next, bool important, IEnumerable<float> last, float gap)
        { return MonsterRules.Allowed(now, next, important, last, gap); }

        // Returns whether a line was actually produced (chat replies must suppress the static line when
        // the monster had its say).
        static bool Talk(ZDOID id, Mob m, string ev, string player, bool important = false, string said = null)
        {
            // Returns false without touching any timer when no player is within talk range or the
            // rules refuse the line.
            float now = Time.time, range = CfgRange.Value;
            List<string> inRange = _players.Where(p => Vector3.Distance(p.Value, m.Pos) <= range).Select(p => p.Key).ToList();
            if (inRange.Count == 0) return false;
            // a reply TO what was just said is the conversation; only the routine hit chatter stays cooldown-bound
            if (!Allowed(now, ev == "reply" ? 0f : m.Next, important, inRange.Select(n => { float t; return _gap.TryGetValue(n, out t) ? t : -999f; }), CfgGap.Value)) return false;
            // The creature's cooldown and every in-range player's gap are consumed before the text
            // exists, so a slow or failed LLM request still counts as having spoken.
            m.Next = now + CfgCd.Value;
            foreach (string n in inRange) _gap[n] = now;

            // Replies use the LLM when AiReplies is on; other events only kill/death lines, behind UseLlm.
            if ((ev == "reply") ? CfgReplyLlm.Value : (CfgLlm.Value && (ev == "kill" || ev == "death")))
            {
                string persona;
                // A family with no persona gets a generic one, so the request is still made.
                if (!Persona.TryGetValue(m.Fam, out persona)) persona = "a hostile monster";
                string ask = ev == "kill" ? "You just killed the Viking " + (player ?? "Viking") + ". Gloat."
                           : ev == "reply" ? "You are fighting the Viking " + (player ?? "Viking") + ", who just shouted at you: \"" + MonsterRules.Quote(said) + "\". Answer their exact words first (turn their insult back on them), then insult them in your own voice. Do not start with Shut."
                           : "You are dying, slain by Vikings. Last words.";
                // Position, name and family are copied before the asynchronous request because the
                // Mob may be removed before the callback runs.
                Vector3 pos = m.Pos; string name = m.Name, f = m.Fam;
                // The request key is "m:" plus the ZDOID. When Ask returns false, execution falls
                // through to the canned line below.
                if (Llm.Ask("m:" + id, Prompts.Monster(persona, ask, CfgProfanity.Value), 1.0f, txt =>
                {
                    string say = MonsterRules.Clean(TextUtil.Sanitize(txt, name, 14, 100), CfgProfanity.Value);
                    // An LLM answer that the cleaning steps turn into null is replaced by a canned
                    // line of the same event; if none exists, nothing is said.
                    if (say == null) say = Line(f, ev, player);
                    if (say == null) return;
                    NetMsg.Say(3, id, name, say, pos, "monster:" + f, "m_" + f);
                    ZLog.Log("[ValheimNet] " + name + " (" + ev + "): " + say);
                }))
                    return true; // reply in flight; callback owns delivery
            }

            // Canned path, used when the LLM is off for this event or the request was not
            // accepted; a missing line makes Talk return false.
            string line = Line(m.Fam, ev, player);
            if (line == null) return false;
            NetMsg.Say(3, id, m.Name, line, m.Pos, "monster:" + m.Fam, "m_" + m.Fam);
            ZLog.Log("[ValheimNet] " + m.Name + " (" + ev + "): " + line);
            return true;
        }

        // canned line; with profanity allowed, the vulgar variant is tried first 60% of the time
        static string Line(string fam, string ev, string player)
        {
            // The 60% roll only happens with profanity allowed. A missing vulgar line falls back
            // to the clean key, so enabling profanity never loses a line.
            string vulgar = null;
            if (CfgProfanity != null && CfgProfanity.Value && NetPlugin.Rng.NextDouble() < 0.6)
                vulgar = NetPlugin.Lines.Pick(NetPlugin.Rng, "monster." + fam + "." + ev + ".vulgar", new[] { "player", player ?? "Viking" });
            return vulgar ?? NetPlugin.Lines.Pick(NetPlugin.Rng, "monster." + fam + "." + ev, new[] { "player", player ?? "Viking" });
        }

        // player-reported attacker "userid:id", else the nearest tracked monster within 6 m
        static Mob Find(string zdoid, Vector3 pos, out ZDOID id)
        {
            // Stays ZDOID.None when nothing is found, and callers then see a null Mob.
            id = ZDOID.None;
            string[] p = (zdoid ?? "").Split(':');
            long u; uint it;
            // Only an exact "number:number" form is tried as an id. A parsed id that is not
            // tracked falls back to the nearest creature search.
            if (p.Length == 2 && long.TryParse(p[0], out u) && uint.TryParse(p[1], out it))
            {
                ZDOID k = new ZDOID(u, it); Mob m;
                if (_m.TryGetValue(k, out m)) { id = k; return m; }
            }
            Mob best = null;
            // Strictly under 6 m of the reported position; the nearest tracked creature wins.
            float bestD = 6f;
            foreach (KeyValuePair<ZDOID, Mob> kv in _m)
            {
                float d = Vector3.Distance(kv.Value.Pos, pos);
                if (d < bestD) { bestD = d; best = kv.Value; id = kv.Key; }
            }
            return best;
        }

        public static void OnHit(string player, Vector3 pos, string attacker)
        {
            if (CfgOn == null || !CfgOn.Value) return;
            ZDOID id; Mob m = Find(attacker, pos, out id);
            if (m == null) return;
            // Hit events arrive outside Tick, so positions are refreshed before Talk filters
            // players by range.
            _players = Players();
            Talk(id, m, "hit", player, false);
        }

        public static void OnKill(string player, Vector3 pos, string attacker)
        {
            if (CfgOn == null || !CfgOn.Value) return;
            ZDOID id; Mob m = Find(attacker, pos, out id);
            if (m == null) return;
            _players = Players();
            // Marked important because the kill line should not wait for the creature's routine
            // cooldown.
            Talk(id, m, "kill", player, true);
        }

        // a player reported a monster's death: it speaks its last words to the nearest player
        public static void OnDeathReport(Vector3 pos, string zdoid)
        {
            if (CfgOn == null || !CfgOn.Value) return;
            ZDOID id; Mob m = Find(zdoid, pos, out id);
            if (m == null) return;
            // a well-formed id that is no longer tracked was already handled: no nearby stand-in
            string[] p = (zdoid ?? "").Split(':'); long u; uint it;
            // When the fallback picked a different creature than a well-formed id names, the
            // report is ignored. A malformed id still lets the nearest creature within 6 m die.
            if (p.Length == 2 && long.TryParse(p[0], out u) && uint.TryParse(p[1], out it) && !new ZDOID(u, it).Equals(id)) return;
            _players = Players();
            string near; Nearest(m.Pos, out near);
            Died(id, m, near);
        }

        static List<KeyValuePair<string, Vector3>> Players()
        {
            List<KeyValuePair<string, Vector3>> list = new List<KeyValuePair<string, Vector3>>();
            // The host's own character is included when it exists, and peers are included only
            // once ready. Two players with the same name share one gap and reply cooldown entry.
            if (Player.m_localPlayer) list.Add(new KeyValuePair<string, Vector3>(Player.m_localPlayer.GetPlayerName(), Player.m_localPlayer.transform.position));
            if (ZNet.instance)
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                    if (peer != null && peer.IsReady()) list.Add(new KeyValuePair<string, Vector3>(string.IsNullOrEmpty(peer.m_playerName) ? "Viking" : peer.m_playerName, peer.GetRefPos()));
            return list;
        }

        /// <summary>
        /// Returns float.MaxValue with who left null when there are no players.
        /// </summary>
        static float Nearest(Vector3 pos, out string who)
        {
            who = null;
            float best = float.MaxValue;
            foreach (KeyValuePair<string, Vector3> pl in _players)
            {
                float d = Vector3.Distance(pl.Value, pos);
                if (d < best) { best = d; who = pl.Key; }
            }
            return best;
        }

        static Proto ProtoOf(int hash)
        {
            Proto p;
            if (_proto.TryGetValue(hash, out p)) return p;
            // Starts as skipped, so missing prefabs, non-characters, players, bosses, villagers
            // and unmapped names are all cached as never talking.
            p = new Proto { Skip = true };
            GameObject go = ZNetScene.instance ? ZNetScene.instance.GetPrefab(hash) : null;
            if (go)
            {
                Character c = go.GetComponent<Character>();
                string fam = (c && !c.IsPlayer() && !c.IsBoss() && !go.GetComponent<VillagerBrain>()) ? FamilyOf(go.name) : null;
                if (fam != null) { p.Skip = false; p.Fam = fam; p.Name = Display(c, go.name); }
            }
            _proto[hash] = p;
            return p;
        }

        public static string Status()
        {
            string pq = _queued.Count > 0 ? "monster replies queued: " + _queued.Count + "\n" : "";
            // Groups tracked creatures by family for a compact count, listing pending replies
            // first when there are any.
            return pq + (_m.Count == 0 ? "monsters: none tracked" : "monsters (" + _m.Count + "): " + string.Join(", ", _m.Values.GroupBy(m => m.Fam).Select(g => g.Key + " x" + g.Count()).ToArray()));
        }

        /// <summary>
        /// Uses "Viking" as the player name, and reports the missing key instead of returning null.
        /// </summary>
        public static string Preview(string fam, string ev) { return Line(fam, ev, "Viking") ?? ("(no line for monster." + fam + "." + ev + ")"); }
    }
}
