/*
 * Drives villager speech and daily moods. Tick visits each villager this client owns: it makes
 * sure a persona, voice and the day's mood are stored on the ZDO, then compares the current state
 * and health with the villager's Track from the last tick to catch night waking, finished
 * harvests, heavy damage and task changes. These triggers, the ambient timer and the death, boss
 * and chat hooks all lead into Speak, which asks Llm for a line and falls back to a canned line
 * from NetPlugin.Lines. Emit stores the line in the villager's short history and broadcasts it
 * with NetMsg.Say. Cooldowns live in the static _t dictionary and in _lastLine.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Villagers.Net
{
    /// Villager chat: ambient remarks from their personality, reactions to what they do,
    /// and replies to players standing next to them.
    public static class Villages
    {
        /// <summary>
        /// In-memory state for one villager, kept in _t under its ZDOID. None of it is written to
        /// the ZDO, so cooldowns and previous values start over whenever a Track is created again.
        /// </summary>
        sealed class Track
        {
            /// <summary>
            /// State seen on the last tick. Tick compares it with the current state to detect
            /// transitions.
            /// </summary>
            public State Prev;
            public string PrevGroup;
            /// <summary>
            /// Time.time before which a non-priority Speak is refused. Each Speak that goes ahead
            /// sets it to now plus CfgVillagerCd.
            /// </summary>
            public float NextSpeak;
            /// <summary>
            /// Reply cooldown. OnPlayerChat sets it 12 seconds ahead.
            /// </summary>
            public float NextReply;
            public float NextEvent;   // cooldown for bad-mood triggers
            /// <summary>
            /// Stops the harvest cheer from repeating. EnsureMood clears it when a new day's mood
            /// is rolled.
            /// </summary>
            public bool HarvestCheered;
            /// <summary>
            /// Health as a fraction from 0 to 1. Tick uses it to detect a drop below 0.4.
            /// </summary>
            public float PrevHp = 1f;
            /// <summary>
            /// The last three lines this villager said. They are joined with " / " and passed into
            /// the prompt.
            /// </summary>
            public readonly List<string> Recent = new List<string>();
        }
        static readonly Dictionary<ZDOID, Track> _t = new Dictionary<ZDOID, Track>();
        /// <summary>
        /// Time.time of the next ambient remark, shared by all villagers.
        /// </summary>
        static float _nextAmbient;
        /// <summary>
        /// Time of the last line any villager started. Non-priority lines must wait at least
        /// CfgMinGap after it.
        /// </summary>
        static float _lastLine;

        /// <summary>
        /// Returns null when the brain, its net view or the view's ZDO is unusable. Every accessor
        /// below reads through this, so a gone villager reads as empty strings.
        /// </summary>
        static ZDO Z(VillagerBrain b) =>
            b != null && b.NView && b.NView.IsValid() ? b.NView.GetZDO() : null;
        static bool Owned(VillagerBrain b) => Z(b) != null && b.NView.IsOwner();
        public static string Name(VillagerBrain b)
        {
            ZDO z = Z(b);
            string n = z != null ? z.GetString("vv_name", "") : "";
            // With no stored name this falls back to the brain's Npc value, or "?" when there is
            // no brain.
            return n.Length > 0 ? n : (b != null ? b.Npc : "?");
        }
        /// <summary>
        /// Day 0 when there is no environment manager.
        /// </summary>
        public static int Today => EnvMan.instance ? EnvMan.instance.GetDay() : 0;
        /// <summary>
        /// True from the start of the day fraction up to VillagerBrain.WakeAt.
        /// </summary>
        static bool AfterMidnightBeforeWake =>
            EnvMan.instance && EnvMan.instance.GetDayFraction() < VillagerBrain.WakeAt;

        // ---------- persona ----------

        public static void EnsurePersona(VillagerBrain b)
        {
            if (!Owned(b)) return;
            ZDO z = Z(b);
            string name = Name(b);
            // Only a villager with a stored real name gets a persona, because the persona is saved
            // in the registry under that name.
            if (string.IsNullOrEmpty(name) || name == "Villager" || z.GetString("vv_name", "").Length == 0) return;
            string pers = z.GetString("vn_pers", "");
            string voice = z.GetString("vn_voice", "");
            // A persona already on the ZDO is kept; otherwise the registry restores the one
            // saved under this name.
            if (Personas.IsValid(pers) && voice.Length > 0) { Registry.Put(name, pers, voice); return; }
            if (Registry.TryGet(name, out string standing, out string standingVoice))
            {
                pers = standing; voice = standingVoice;
                ZLog.Log($"[ValheimNet] {name}: restored personality {pers}, voice {voice}");
            }
            else
            {
                // A new villager gets a random persona. The voice is rolled for its sex and
                // persona, leaving out voices that other names already hold.
                pers = Personas.All[NetPlugin.Rng.Next(Personas.All.Length)].Key;
                voice = Personas.RollVoice(NetPlugin.Rng, z.GetInt("vv_female", 0) != 0,
                    pers, Registry.VoicesExcept(name));
                ZLog.Log($"[ValheimNet] {name}: personality {pers}, voice {voice}");
            }
            z.Set("vn_pers", pers);
            z.Set("vn_voice", voice);
            Registry.Put(name, pers, voice);
        }

        /// <summary>
        /// Replaces the persona and voice whatever they were. The current mood is not changed.
        /// </summary>
        public static void Reroll(VillagerBrain b)
        {
            ZDO z = Z(b);
            if (z == null || !Owned(b)) return;
            string name = Name(b);
            var p = Personas.All[NetPlugin.Rng.Next(Personas.All.Length)];
            string voice = Personas.RollVoice(NetPlugin.Rng, z.GetInt("vv_female", 0) != 0,
                p.Key, Registry.VoicesExcept(name));
            z.Set("vn_pers", p.Key);
            z.Set("vn_voice", voice);
            Registry.Put(name, p.Key, voice);
        }
        public static string Pers(VillagerBrain b) => Z(b)?.GetString("vn_pers", "") ?? "";
        public static string Mood(VillagerBrain b)
        {
            string m = Z(b)?.GetString("vn_mood", "") ?? "";
            // A missing or unknown stored mood reads as "content".
            return Moods.IsValid(m) ? m : "content";
        }
        public static string Why(VillagerBrain b) => Z(b)?.GetString("vn_mood_why", "") ?? "";
        public static string Voice(VillagerBrain b) => Z(b)?.GetString("vn_voice", "") ?? "";

        /// Rolls the day's mood once per day.
        static void EnsureMood(VillagerBrain b)
        {
            ZDO z = Z(b);
            if (z == null || !Owned(b)) return;
            if (!Personas.IsValid(Pers(b))) return;
            // -1 means no mood has been rolled yet.
            int day = z.GetInt("vn_mood_day", -1);
            if (day == Today && Moods.IsValid(z.GetString("vn_mood", ""))) return;
            // During sleep time a mood that was already rolled stays until they wake up.
            if (VillagerBrain.IsSleepTime() && day >= 0) return;
            // The pending flag comes from a night disturbance before midnight and is passed to
            // Roll. It is cleared once this roll has used it.
            string roll = Moods.Roll(NetPlugin.Rng, Pers(b), z.GetInt("vn_mood_pend", 0) != 0,
                out string why);
            // Without a bed of their own a content villager wakes up gloomy.
            if (roll == "content" && b.Homeless) { roll = "gloomy"; why = "I have no bed of my own"; }
            z.Set("vn_mood", roll);
            z.Set("vn_mood_why", why);
            z.Set("vn_mood_day", Today);
            z.Set("vn_mood_pend", 0);
            // The harvest count and HarvestCheered reset together, so the harvest cheer can happen
            // once per day.
            z.Set("vn_harvest", 0);
            if (_t.TryGetValue(z.m_uid, out Track t)) t.HarvestCheered = false;
            ZLog.Log($"[ValheimNet] {Name(b)} wakes up {roll}" + (why.Length > 0 ? $" ({why})" : ""));
        }

        /// On the same day a mood only replaces one of lower or equal rank, unless forced.
        public static bool SetMood(VillagerBrain b, string mood, string why, bool force)
        {
            ZDO z = Z(b);
            if (z == null || !Owned(b) || !Moods.IsValid(mood)) return false;
            string cur = z.GetString("vn_mood", "content");
            bool fresh = z.GetInt("vn_mood_day", -1) == Today;
            // A mood stored on an earlier day is not fresh, so any valid mood replaces it. On the
            // same day, a lower-ranked mood is refused unless force is set.
            if (!force && fresh && Moods.Rank(mood) < Moods.Rank(cur)) return false;
            z.Set("vn_mood", mood);
            z.Set("vn_mood_why", why ?? "");
            z.Set("vn_mood_day", Today);
            return true;
        }

        static bool Away(VillagerBrain b)
        {
            ZDO z = Z(b);
            // A nonzero vv_exp_state counts as away.
            return z != null && z.GetInt("vv_exp_state", 0) != 0;
        }

        // ---------- ticking ----------

        public static List<Vector3> PlayerPositions()
        {
            var list = new List<Vector3>();
            // Collects the local player, if any, and each ready peer's reference position.
            if (Player.m_localPlayer) list.Add(Player.m_localPlayer.transform.position);
            if (ZNet.instance)
                foreach (var peer in ZNet.instance.GetPeers())
                    if (peer != null && peer.IsReady()) list.Add(peer.GetRefPos());
            return list;
        }
        static float NearestPlayer(Vector3 at, List<Vector3> ps)
        {
            // An empty list gives float.MaxValue, so every range check fails when no players are
            // present.
            float best = float.MaxValue;
            foreach (var p in ps) best = Mathf.Min(best, Vector3.Distance(p, at));
            return best;
        }

        /// Owner-only per villager.
        public static void Tick()
        {
            var villagers = VillagersApi.AllVillagers();
            var ps = PlayerPositions();
            float now = Time.time;

            foreach (var b in villagers)
            {
                // Each villager is handled only by the client that owns its ZDO.
                if (!Owned(b)) continue;
                ZDO z = Z(b);
                EnsurePersona(b);
                EnsureMood(b);
                // The first tick only seeds the Track and runs no triggers. NextSpeak set 30 s
                // ahead delays the first ambient line.
                if (!_t.TryGetValue(z.m_uid, out Track t))
                {
                    t = new Track
                    {
                        Prev = b.St, PrevGroup = VillagerBrain.GroupOf(b.St),
                        NextSpeak = now + 30f, PrevHp = Hp(b),
                    };
                    _t[z.m_uid] = t;
                    continue;
                }
                State s = b.St;
                string group = VillagerBrain.GroupOf(s);

                // Woken by danger in the night: they sleep badly and may grumble about it.
                if (t.Prev == State.Sleep && (s == State.Addon || s == State.Dodge) &&
                    VillagerBrain.IsSleepTime())
                {
                    SetMood(b, "cranky", "woken by danger in the night", false);
                    // A disturbance before midnight sets the pending flag, which the next
                    // morning's mood roll uses. After midnight the flag is not set.
                    if (!AfterMidnightBeforeWake) z.Set("vn_mood_pend", 1);
                    // The 50% chance and the 90 s NextEvent cooldown are shared with the hurt
                    // trigger below.
                    if (now >= t.NextEvent && NetPlugin.Rng.NextDouble() < 0.5)
                    {
                        t.NextEvent = now + 90;
                        Speak(b, t, "Something just woke you up in the middle of the night.",
                            "villager.event.woken", true);
                    }
                }

                // Finished a harvesting stint and moved on.
                if (t.Prev == State.Farm && s != State.Farm)
                {
                    // Each exit from Farm counts as one stint. The cheer fires once, when the
                    // day's total reaches 6.
                    int total = z.GetInt("vn_harvest", 0) + 1;
                    z.Set("vn_harvest", total);
                    if (total >= 6 && !t.HarvestCheered)
                    {
                        t.HarvestCheered = true;
                        // The villager only speaks if the happy mood was actually accepted.
                        if (SetMood(b, "happy", "a good harvest today", false))
                            Speak(b, t, "You just finished a good harvest.", "villager.event.harvest", false);
                    }
                }

                float hp = Hp(b);
                // Fires only when health crosses the 0.4 line. For example, 0.5 then 0.3 triggers,
                // but 0.3 then 0.2 does not, since PrevHp was already below. Zero health is left
                // out.
                if (hp < 0.4f && t.PrevHp >= 0.4f && hp > 0f)
                {
                    SetMood(b, "hurt", "got hurt today", false);
                    if (now >= t.NextEvent)
                    {
                        t.NextEvent = now + 90;
                        Speak(b, t, "You just got badly hurt.", "villager.event.hurt", true);
                    }
                }
                t.PrevHp = hp;

                // Occasional remark about the new task, only if someone's around to hear it.
                if (group != null && group != t.PrevGroup &&
                    NetPlugin.Rng.NextDouble() < NetPlugin.CfgEventChance.Value &&
                    NearestPlayer(b.transform.position, ps) < NetPlugin.CfgPlayerRange.Value)
                {
                    Speak(b, t, "You are just starting a new task: " + TaskText(s) + ". Comment on it.",
                        "villager.task." + group, false);
                }
                // Updated after all the checks, so the next tick compares against this tick.
                t.Prev = s; t.PrevGroup = group;
            }

            // Ambient one-liners at a steady trickle.
            if (NetPlugin.CfgChatter.Value && now >= _nextAmbient)
            {
                // The wait is 0.7 to 1.3 times CfgInterval, so an interval of 60 gives 42 to 78 s.
                // The timer moves on even if nobody is eligible.
                _nextAmbient = now + NetPlugin.CfgInterval.Value * (0.7f + (float)NetPlugin.Rng.NextDouble() * 0.6f);
                var eligible = new List<VillagerBrain>();
                foreach (var b in villagers)
                {
                    if (!Owned(b) || b.St == State.Sleep || b.St == State.Rest || b.St == State.Addon) continue;
                    if (Away(b)) continue;   // off on an expedition
                    if (NearestPlayer(b.transform.position, ps) >= NetPlugin.CfgPlayerRange.Value) continue;
                    ZDO z = Z(b);
                    if (_t.TryGetValue(z.m_uid, out Track t) && now >= t.NextSpeak) eligible.Add(b);
                }
                if (eligible.Count > 0)
                {
                    var b = eligible[NetPlugin.Rng.Next(eligible.Count)];
                    // A non-priority call, so the global minimum gap can still block it.
                    Speak(b, _t[Z(b).m_uid], "Say something to yourself or a passer-by about your day, your work or the village.", null, false);
                }
            }
        }

        static float Hp(VillagerBrain b)
        {
            // No body, or a max health of zero, counts as full health, so the hurt trigger cannot
            // fire.
            if (!b.Body || b.Body.GetMaxHealth() <= 0f) return 1f;
            return b.Body.GetHealth() / b.Body.GetMaxHealth();
        }

        /// <summary>
        /// Gives the task phrase used in the prompt. Any state not listed is described as
        /// wandering.
        /// </summary>
        public static string TaskText(State s)
        {
            switch (s)
            {
                case State.Chop:
                case State.GoTree: return "chopping trees";
                case State.Mine:
                case State.GoRock: return "mining rock";
                case State.Stump: return "clearing stumps";
                case State.Haul: return "hauling goods to the storage boxes";
                case State.Collect: return "picking up wood and loose items";
                case State.Build: return "building";
                case State.Farm: return "harvesting crops";
                case State.Smelt: return "tending the smelter";
                case State.Craft: return "crafting at the workbench";
                case State.Forage: return "foraging";
                case State.Repair: return "repairing buildings";
                case State.Loot: return "sorting loot into chests";
                case State.Rest: return "resting";
                case State.Sleep: return "heading to bed";
                case State.Dodge: return "jumping clear of a falling tree";
                case State.Addon: return "defending the village";
                default: return "taking a break, wandering around the village";
            }
        }

        static string TimeOfDay()
        {
            // With no environment manager the fraction is 0.5, which gives "midday". Night covers
            // both ends of the day fraction.
            float f = EnvMan.instance ? EnvMan.instance.GetDayFraction() : 0.5f;
            if (f < 0.24f) return "night";
            if (f < 0.45f) return "morning";
            if (f < 0.62f) return "midday";
            if (f < 0.78f) return "evening";
            return "night";
        }

        /// Ask the LLM about their day; falls back to a canned line from the line banks if it gives nothing usable.
        public static void Speak(VillagerBrain b, string situation, string bank, bool priority, string boss = null)
        {
            ZDO z = Z(b); if (z == null) return;
            // Hooks can fire before Tick has seen a villager, so a Track is made here on demand.
            // Its NextSpeak of 0 imposes no cooldown.
            if (!_t.TryGetValue(z.m_uid, out Track t)) { t = new Track { Prev = b.St, PrevHp = Hp(b) }; _t[z.m_uid] = t; }
            Speak(b, t, situation, bank, priority, boss);
        }
        static void Speak(VillagerBrain b, Track t, string situation, string bank, bool priority, string boss = null)
        {
            float now = Time.time;
            // Priority lines skip both the per-villager cooldown and the global gap, but they
            // still reset both below.
            if (!priority && (now < t.NextSpeak || (now - _lastLine) < NetPlugin.CfgMinGap.Value)) return;
            // The cooldowns are stamped before the request, so they apply even if the answer comes
            // late or never.
            t.NextSpeak = now + NetPlugin.CfgVillagerCd.Value;
            _lastLine = now;

            ZDO z = Z(b);
            // Id, name and voice are captured now, so the later callback uses the values from when
            // the line was asked for.
            ZDOID id = z.m_uid;
            string name = Name(b);
            string persona = Pers(b);
            string mood = Mood(b);
            string why = Why(b);
            string voice = Voice(b);
            string friend = z.GetString("vn_friend", "");
            if (friend.Length == 0) friend = "my friend";
            string group = VillagerBrain.GroupOf(b.St);

            // Fallback order: the given bank, then the task bank on a 50% chance, then the mood
            // bank, then the content bank. If all of them return null, nothing is said.
            void Canned()
            {
                string pick = null;
                if (bank != null)
                    pick = NetPlugin.Lines.Pick(NetPlugin.Rng, bank, "name", name, "friend", friend, "boss", boss ?? "boss");
                if (pick == null && group != null && NetPlugin.Rng.NextDouble() < 0.5)
                    pick = NetPlugin.Lines.Pick(NetPlugin.Rng, "villager.task." + group, "name", name);
                if (pick == null)
                    pick = NetPlugin.Lines.Pick(NetPlugin.Rng, "villager." + mood, "name", name, "friend", friend)
                        ?? NetPlugin.Lines.Pick(NetPlugin.Rng, "villager.content", "name", name);
                if (pick != null) Emit(b, id, name, pick, voice, t);
            }

            string prompt = Prompts.Villager(name, persona, mood, why, TaskText(b.St), TimeOfDay(),
                situation, string.Join(" / ", t.Recent.ToArray()));
            // If Ask returns false, the canned line is used at once. Otherwise the callback runs
            // later, and text rejected by Sanitize also falls back to a canned line.
            if (!Llm.Ask("v:" + name, prompt, 0.9f, (string txt) =>
            {
                string clean = TextUtil.Sanitize(txt, name, NetPlugin.CfgMaxWords.Value, 140);
                if (clean == null) { Canned(); return; }
                Emit(b, id, name, clean, voice, t);
            }))
                Canned();
        }

        static void Emit(VillagerBrain b, ZDOID id, string name, string line, string voice, Track t)
        {
            t.Recent.Add(line);
            // Keeps only the three newest lines by dropping the oldest.
            if (t.Recent.Count > 3) t.Recent.RemoveAt(0);
            // The brain may be gone by the time the callback runs. Unity's null check then sends
            // the line at the origin.
            Vector3 pos = b ? b.transform.position : Vector3.zero;
            NetMsg.Say(0, id, name, line, pos, voice, "none");
            ZLog.Log($"[ValheimNet] {name}: {line}");
        }

        // ---------- event hooks ----------

        public static void OnVillagerDied(VillagerBrain dead)
        {
            string fallen = Name(dead);
            Vector3 at = dead.transform.position;
            // Only other villagers this client owns are affected.
            var others = VillagersApi.AllVillagers().Where(v => v && v != dead && Owned(v)).ToList();
            foreach (var v in others)
                if (SetMood(v, "grieving", fallen + " died", false))
                    Z(v).Set("vn_friend", fallen);
            var closest = others.OrderBy(v => Vector3.Distance(v.transform.position, at)).FirstOrDefault();
            if (closest)
            {
                // The nearest villager always gets the friend name and a priority reaction, even
                // if its mood was not changed.
                Z(closest).Set("vn_friend", fallen);
                Speak(closest, "Your fellow villager " + fallen + " just died. React.",
                    "villager.event.friend_died", true);
            }
        }

        public static void OnBossKilled(string bossName)
        {
            var villagers = VillagersApi.AllVillagers().Where(Owned).ToList();
            foreach (var v in villagers) SetMood(v, "happy", "the " + bossName + " was slain", false);
            // Only the ones close enough to have heard it.
            var ps = PlayerPositions();
            // Hearing range is twice the player range and sleepers are left out. Ordering by a
            // random key picks one hearer at random.
            var hearer = villagers.Where(v => v.St != State.Sleep && NearestPlayer(v.transform.position, ps) < NetPlugin.CfgPlayerRange.Value * 2f)
                .OrderBy(_ => NetPlugin.Rng.Next()).FirstOrDefault();
            if (hearer)
                Speak(hearer, "The players just killed the boss " + bossName + ". Celebrate.",
                    "villager.event.boss_dead", true, bossName);
        }

        /// Answer a player who is standing next to a villager and just spoke.
        public static void OnPlayerChat(string player, Vector3 pos, string text)
        {
            if (!NetPlugin.CfgReplies.Value) return;
            // The best distance starts at the reply range, so only villagers strictly inside it
            // qualify, and the nearest one wins.
            VillagerBrain best = null; float bestD = NetPlugin.CfgReplyRange.Value;
            foreach (var b in VillagersApi.AllVillagers())
            {
                if (!Owned(b) || b.St == State.Sleep || Away(b)) continue;
                float d = Vector3.Distance(b.transform.position, pos);
                if (d < bestD) { bestD = d; best = b; }
            }
            if (!best) return;
            // A villager not yet seen by Tick has no Track and does not reply.
            if (!_t.TryGetValue(Z(best).m_uid, out Track t)) return;
            if (Time.time < t.NextReply) return;
            // The 12 s reply cooldown is stamped before speaking, so a burst of chat gets at most
            // one answer per villager.
            t.NextReply = Time.time + 12f;
            // Skip the cooldown and the min-gap for a reply — they spoke to us.
            Speak(best, t, player + " (a player standing next to you) says: \"" + text.Replace("\"", "'") + "\". Answer them.", null, true);
        }
    }
}
