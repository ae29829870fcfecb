/*
 * Registers console commands that, on the client, only pack the typed line with the player's
 * position and name and send it upward through NetMsg.Up. RunServer is the server side: it parses
 * that line, checks admin rights for the restricted commands and returns the text answer. vn_spawn
 * differs: it runs locally and hands a resolved name to the vv_mob command. Admin rights come from
 * the game's admin list, read through reflection on private ZNet members.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Villagers;

namespace Villagers.Net
{
    /// <summary>
    /// Console commands: Jotunn ConsoleCommand wrappers that forward to the server.
    /// Admin check = vanilla adminlist.txt.
    /// </summary>
    public static class Cmds
    {
        public static void Init()
        {
            // Restricted commands are marked [admin] in their help text, but the check happens in
            // RunServer through AdminOnly.
            Add("vn_mtaunt", "preview a monster line: vn_mtaunt <family> <event>");
            Add("vn_status", "ValheimNet: personalities, moods, voices, LLM + boss status");
            Add("vn_chatter", "vn_chatter <Name> : make that villager say a line now");
            Add("vn_mood", "[admin] vn_mood <Name> <content|happy|cranky|gloomy|tired|scared|restless|hurt|grieving> [why...]");
            Add("vn_reroll", "[admin] vn_reroll <Name> : new random personality + voice");
            Add("vn_taunt", "[admin] vn_taunt <eikthyr|elder|bonemass|moder|yagluth|queen|fader|kall> <spawn|hp75|hp50|hp25|pdeath|death|idle|reply> : show a canned taunt");
            Add("vn_llm", "[admin] vn_llm <text> : test the desk LLM round trip from the server");
            // Creature spawns go through an existing debug spawn command.
            CommandManager.Instance.AddConsoleCommand(new SpawnCmd());
            Add("vn_reload", "[admin] reload lines.txt and the config on the server");
        }

        /// <summary>
        /// Each name added here goes through Fwd, so the client does nothing beyond sending.
        /// </summary>
        private static void Add(string n, string h) { CommandManager.Instance.AddConsoleCommand(new Fwd(n, h)); }

        public static void Print(string s)
        {
            // Each line is printed separately to the in-game console when one exists, while the
            // whole text goes to the log once.
            foreach (var l in (s ?? "").Split('\n')) if (Console.instance) Console.instance.Print(l);
            Debug.Log("[ValheimNet] " + s);
        }

        public static bool IsAdmin(long sender)
        {
            // Checks in order: id 0, the host's own id, a connected peer with a socket, then the
            // admin list lookup by the socket's host name. A missing reflection member or any
            // exception answers false.
            try
            {
                if (sender == 0) return true;
                if (sender == ZNet.GetUID()) return true; // the host themself
                var peer = ZNet.instance.GetPeer(sender); if (peer == null || peer.m_socket == null) return false;
                if (_adminList == null || _contains == null) { Debug.LogWarning("[ValheimNet] admin check unavailable (game changed) - refusing"); return false; }
                return (bool)_contains.Invoke(ZNet.instance, new[] { _adminList.GetValue(ZNet.instance), peer.m_socket.GetHostName() });
            }
            catch (Exception e) { Debug.LogWarning("[ValheimNet] admin check failed: " + e.Message); return false; }
        }

        private static VillagerBrain Find(string name)
        {
            // First villager whose name matches ignoring case; destroyed entries are skipped, and
            // null means none is loaded.
            return VillagersApi.AllVillagers().FirstOrDefault(v => v && string.Equals(Villages.Name(v), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only these need admin; vn_status, vn_chatter and vn_mtaunt run for anyone.
        /// </summary>
        private static readonly string[] AdminOnly = { "vn_mood", "vn_reroll", "vn_taunt", "vn_llm", "vn_reload" };

        public static string RunServer(string line, string by, long sender)
        {
            // Splits on spaces with empties removed, so "vn_mood  Name  happy" yields three parts.
            var p = (line ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) return "?";
            // IsAdmin runs outside the try, but it catches its own errors and answers false.
            if (Array.IndexOf(AdminOnly, p[0]) >= 0 && !IsAdmin(sender)) return p[0] + ": admin only (add your ID to the server's adminlist.txt)";
            try
            {
                switch (p[0])
                {
                    case "vn_status":
                        {
                            // Header with day and LLM counters, then each loaded villager with a
                            // valid network view sorted by name, then the boss, trophy, monster
                            // and mic summaries.
                            var sb = new System.Text.StringBuilder("ValheimNet 0.6.3 | day " + Villages.Today + " | LLM " + (Llm.Enabled ? (Llm.Available ? "up" : "backing off") : "off") + " ok=" + Llm.Ok + " fail=" + Llm.Failed + " limited=" + Llm.Limited + (Llm.LastError.Length > 0 ? " last error: " + Llm.LastError : "") + "\n");
                            foreach (var v in VillagersApi.AllVillagers().Where(x => x && x.NView && x.NView.IsValid()).OrderBy(Villages.Name))
                            {
                                string why = Villages.Why(v);
                                sb.Append("  " + Villages.Name(v) + ": " + Villages.Pers(v) + ", mood " + Villages.Mood(v) + (why.Length > 0 ? " (" + why + ")" : "")
                                    + ", voice " + Villages.Voice(v) + ", " + v.St + "\n");
                            }
                            return sb.Append(Bosses.Status()).Append("\n").Append(Trophies.Status()).Append("\n").Append(Monsters.Status()).Append("\n").Append(MicIn.ServerStatus()).ToString();
                        }
                    // Asks the villager to speak at once; the returned text only confirms the
                    // request.
                    case "vn_chatter": { if (p.Length < 2) return "usage: vn_chatter <Name>"; var v = Find(p[1]); if (!v) return p[1] + " is not loaded"; Villages.Speak(v, "Say something about your day.", null, true); return "asked " + Villages.Name(v) + " to speak"; }
                    case "vn_mood":
                        {
                            if (p.Length < 3) return "usage: vn_mood <Name> <mood> [why]";
                            var v = Find(p[1]); if (!v) return p[1] + " is not loaded";
                            string m = p[2].ToLowerInvariant(); if (!Moods.IsValid(m)) return "moods: " + string.Join(", ", Moods.Keys);
                            // Words after the mood form the reason, e.g. "vn_mood Name cranky no
                            // mead" gives "no mead"; without them the reason names the caller.
                            string why = p.Length > 3 ? string.Join(" ", p, 3, p.Length - 3) : "set by " + by;
                            return Villages.SetMood(v, m, why, true) ? Villages.Name(v) + " is now " + m + " (" + why + ")" : "could not set (villager not owned by the server?)";
                        }
                    case "vn_reroll": { if (p.Length < 2) return "usage: vn_reroll <Name>"; var v = Find(p[1]); if (!v) return p[1] + " is not loaded"; Villages.Reroll(v); return Villages.Name(v) + ": " + Villages.Pers(v) + ", voice " + Villages.Voice(v); }
                    case "vn_taunt":
                        {
                            if (p.Length < 3) return "usage: vn_taunt <boss> <event>   bosses: " + string.Join(", ", Bosses.KnownKeys) + "   events: " + string.Join(", ", Bosses.Events);
                            // Key and event are lowercased but not checked against the lists;
                            // Preview reports a missing line instead.
                            string key = p[1].ToLowerInvariant(), ev = p[2].ToLowerInvariant();
                            return "[" + p[1] + " " + p[2] + "] " + Bosses.Preview(key, ev);
                        }
                    case "vn_mtaunt":
                        {
                            if (p.Length < 3) return "usage: vn_mtaunt <family> <event>   families: " + string.Join(", ", Monsters.Families) + "   events: " + string.Join(", ", Monsters.Events);
                            string key = p[1].ToLowerInvariant(), ev = p[2].ToLowerInvariant();
                            return "[" + p[1] + " " + p[2] + "] " + Monsters.Preview(key, ev);
                        }
                    case "vn_llm":
                        {
                            string text = p.Length > 1 ? string.Join(" ", p, 1, p.Length - 1) : "Say hello like a Viking villager.";
                            // t0 is captured so the callback can report the round trip in
                            // milliseconds; the answer goes back to the sender only, and a null
                            // answer shows the last LLM error.
                            var t0 = DateTime.UtcNow;
                            bool ok = Llm.Ask("test", text + "\nReply in one short line.", 0.7f, txt => NetMsg.Reply(sender,
                                "[vn_llm] " + (DateTime.UtcNow - t0).TotalMilliseconds.ToString("0") + " ms: " + (txt ?? ("(failed: " + Llm.LastError + ")"))));
                            // This immediate return only tells whether Ask accepted the request.
                            return ok ? "sent to " + Llm.Url + " - answer follows in a few seconds" : "not sent: LLM off, backing off after an error, or rate limited";
                        }
                    case "vn_reload":
                        // Config is reloaded and applied before the lines are loaded again.
                        NetPlugin.I.Config.Reload(); NetPlugin.ApplyConfig(); NetPlugin.LoadLines();
                        // Setting DownUntil to the minimum puts any back-off deadline in the past.
                        Llm.DownUntil = DateTime.MinValue;
                        return "reloaded: " + NetPlugin.Lines.Count + " lines";
                    default: return "unknown command";
                }
            }
            catch (Exception e) { return p[0] + " error: " + e.Message; }
        }

        // ZNet.m_adminList / ListContainsId are Valheim private members.
        private static readonly FieldInfo _adminList = AccessTools.Field(typeof(ZNet), "m_adminList");
        /// <summary>
        /// If either member is not found, IsAdmin refuses every sender except id 0 and the host.
        /// </summary>
        private static readonly MethodInfo _contains = AccessTools.Method(typeof(ZNet), "ListContainsId");

        private class Fwd : ConsoleCommand
        {
            private readonly string _n, _h;
            public Fwd(string n, string h) { _n = n; _h = h; }
            public override string Name { get { return _n; } }
            public override string Help { get { return _h; } }
            public override void Run(string[] args)
            {
                // vn_status prints the client mic status locally before the request goes up; the
                // server's answer carries its own mic status.
                if (_n == "vn_status") Print(MicIn.ClientStatus());
                var p = Player.m_localPlayer;
                // Without a local player the position is zero and the name "?"; the arguments are
                // joined back with single spaces.
                NetMsg.Up("cmd", p ? p.transform.position : Vector3.zero, p ? p.GetPlayerName() : "?", _n + (args.Length > 0 ? " " + string.Join(" ", args) : ""));
            }
        }

        /// <summary>
        /// `vn_spawn <name> [count]`: a friendly alias over the `vv_mob` command. Resolves
        /// friendly names, boss keys and prefabs, then dispatches to vv_mob, which spawns
        /// in front of the camera.
        /// </summary>
        private class SpawnCmd : ConsoleCommand
        {
            public override string Name { get { return "vn_spawn"; } }
            public override string Help
            {
                get { return "<name|Prefab> [count=1, max 10] spawn creatures in front of you (server admin). Names: " + string.Join(", ", SpawnNames.Names); }
            }
            public override void Run(string[] args)
            {
                if (args.Length < 1)
                {
                    Cmds.Print("usage: vn_spawn <name|Prefab> [count]   names: " + string.Join(", ", SpawnNames.Names));
                    return;
                }
                int count = 1;
                int last = args.Length;
                // A trailing number counts only when there are at least two arguments, so a name
                // alone is never mistaken for a count. For example "vn_spawn troll 3" gives count
                // 3 and name "troll".
                if (last > 1 && int.TryParse(args[last - 1], out int maybeCount)) { count = maybeCount; last--; } else count = 1;
                // The remaining words are joined back into one name, so multi-word names work, and
                // SpawnNames.Resolve maps it before dispatch.
                string resolved = SpawnNames.Resolve(string.Join(" ", args, 0, last));
                // Count is clamped to 1..10 in both the message and the command, so 0 gives 1 and
                // 50 gives 10.
                Cmds.Print("vn_spawn: " + resolved + " x" + Mathf.Clamp(count, 1, 10));
                Console.instance.TryRunCommand("vv_mob " + resolved + " " + Mathf.Clamp(count, 1, 10));
            }
        }
    }
}
