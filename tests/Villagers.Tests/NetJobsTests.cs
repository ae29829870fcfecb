/*
 * Tests of the networked talk plug-in, run inside one booted game process. Each test places a
 * village or creatures far from the spawn point. It then drives the game through typed console
 * commands, chat and direct health changes, and checks the log lines the plug-in writes. Remote
 * players are faked as ZNetPeer entries: Up sends their messages to the server through the
 * registered vn_up RPC, and Receive replays the routed calls queued for them. Each test puts back
 * the player position, sweeps what it placed and restores the settings it changed in a finally
 * block, so the next test finds the same world.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Villagers.Example;
using Villagers.Net;
using Xunit;

namespace Villagers.Tests
{
    public class NetJobsTests
    {
        // A remote player: a peer whose end of the wire is played by this process.
        private sealed class Link : ISocket
        {
            /// <summary>
            /// GetHostName returns this value, so it is also the key the admin test adds to the
            /// server's admin list.
            /// </summary>
            public string Host;
            public string GetHostName() => Host;
        }

        /// <summary>
        /// Each peer's uid is the local uid plus 1000 plus the current peer count. With local uid U
        /// and an empty list, the first join gets U+1000 and the second U+1001, so two joins in one
        /// test differ. The peer is only added to ZNet's list, and callers remove it in their
        /// finally blocks.
        /// </summary>
        private static ZNetPeer Join(string name, Vector3 at)
        {
            long uid = ZNet.GetUID() + 1000 + ZNet.instance.m_peers.Count;
            // The reference position is also what Up sends as the player's position.
            var peer = new ZNetPeer { m_uid = uid, m_playerName = name, m_socket = new Link { Host = "host-" + uid }, m_refPos = at };
            ZNet.instance.m_peers.Add(peer);
            return peer;
        }

        // What the peer's copy of the plug-in sends up (NetMsg.Up: kind, position, name, text).
        private static void Up(ZNetPeer peer, string kind, string text = "")
        {
            var pkg = new ZPackage();
            // Write order must match the NetMsg.Up layout named above: kind, position, name, text.
            pkg.Write(kind); pkg.Write(peer.m_refPos); pkg.Write(peer.m_playerName); pkg.Write(text);
            // The vn_up RPC is taken from the network manager's private list by reflection; Single
            // throws unless exactly one is registered under that name.
            var up = ((IEnumerable<CustomRPC>)World.Get(NetworkManager.Instance, "_rpcs")).Single(r => r.Name == "vn_up");
            // The sender uid is switched to the peer's so the server sees the call as coming from
            // the remote player; the finally resets it to 0 even if the send throws.
            ZRoutedRpc.instance.SetUID(peer.m_uid);
            try { up.SendPackage(ZRoutedRpc.instance.GetServerPeerID(), pkg); }
            finally { ZRoutedRpc.instance.SetUID(0); }
            // Two frames let the server handle the call before the peer's queued calls are read.
            Session.Step(2);
            Receive(peer);
        }

        // The peer's end gets what the server sent it: its copy of the plug-in handles the vn_say and vn_cmdreply calls.
        private static void Receive(ZNetPeer peer)
        {
            // Only say and command-reply calls are kept; the Clear below drops any other calls
            // queued for the peer.
            var calls = peer.m_routed.Where(c => c.method.EndsWith("_vn_say") || c.method.EndsWith("_vn_cmdreply")).ToList();
            // Clearing before replaying means calls queued while handling stay for the next
            // Receive.
            peer.m_routed.Clear();
            // Each call is handled under the local uid, with this process playing the peer's
            // client.
            foreach (var c in calls) ZRoutedRpc.instance.HandleRoutedRPC(ZNet.GetUID(), c.method, c.args);
            Session.Step(2);
        }

        /// <summary>
        /// A snapshot of live network views; Sweep compares against it to find what a test added.
        /// </summary>
        private static HashSet<ZNetView> Objects() => new HashSet<ZNetView>(UnityEngine.Object.FindObjectsOfType<ZNetView>());

        // Takes away what the test placed (stones, villagers, creatures, stands), so other tests find the world as it was.
        private static void Sweep(HashSet<ZNetView> had)
        {
            // The o check skips views already destroyed, and players are never swept, so the local
            // player survives.
            foreach (var nv in Objects().Where(o => o && !had.Contains(o) && !o.GetComponent<Player>())) nv.Destroy();
            // One frame lets the destroyed objects go before the next test looks.
            Session.Step();
        }

        // Steps frames until done; answers from the servers stand-in come in real time, so after the
        // frames are used up it keeps stepping, more slowly, for up to 20 s.
        private static bool StepUntil(Func<bool> done, int frames = 200)
        {
            var until = DateTime.UtcNow.AddSeconds(20);
            // The loop stops once done holds, or once both the frame budget is spent and 20 s have
            // passed. With frames = 200 it always runs up to 200 quick frames, then 20 ms frames
            // until the deadline.
            for (int i = 0; !done() && (i < frames || DateTime.UtcNow < until); i++)
            {
                if (i >= frames) System.Threading.Thread.Sleep(20);
                Session.Step();
            }
            // Checked again so the result holds on the final state, also when the loop ended by
            // time.
            return done();
        }

        /// <summary>
        /// Counts over the whole log, unlike Logged and Said, so callers compare a count taken
        /// before an action with one taken after.
        /// </summary>
        private static int Count(string text) { lock (Session.Lines) return Session.Lines.Count(l => l.Contains(text)); }

        // What the speaker said last since its village was placed (an earlier villager may have had the same name).
        private static int _from;

        /// <summary>
        /// Only lines after _from count, so a line from an earlier test or village can't satisfy a
        /// check.
        /// </summary>
        private static bool Logged(string text) { lock (Session.Lines) return Session.Lines.Skip(_from).Any(l => l.Contains(text)); }

        private static string Said(string speaker)
        {
            // The Substring skips 15 characters plus the speaker's name: 13 for "[ValheimNet] "
            // and 2 for ": ". For speaker Bo it skips 17. Restored-personality notices are passed
            // over, and the result is null when the speaker has said nothing since _from.
            lock (Session.Lines)
                return Session.Lines.Skip(_from).Where(l => l.StartsWith("[ValheimNet] " + speaker + ": ")).Select(l => l.Substring(15 + speaker.Length))
                    .LastOrDefault(l => !l.Contains("personality "));
        }

        // Stands the player at a spot of its own and places a Village Stone with villagers there.
        private static VillagerBrain[] Village(Vector3 at, int count)
        {
            // The spawn commands below are typed with the player standing here.
            Player.m_localPlayer.transform.position = at;
            // _from is set before spawning, so the new villagers' own lines count.
            lock (Session.Lines) _from = Session.Lines.Count;
            var before = VillagersApi.AllVillagers();
            Session.Type("spawn vv_village_stone");
            Session.Type("vv_spawn " + count);
            Session.Step(40);
            // The new brains are those absent before; the 40 frames let them appear first.
            return VillagersApi.AllVillagers().Except(before).ToArray();
        }

        private static void Hurt(Character c, float damage, Character by = null)
        {
            // The attacker is set only when one is given, so a hit without by carries plain damage
            // and no attacker.
            var hit = new HitData { m_damage = new DamageTypes { m_damage = damage } };
            if (by) hit.SetAttacker(by);
            c.Damage(hit);
        }

        /// <summary>
        /// First throws when no object of that prefab exists.
        /// </summary>
        private static T Nearest<T>(string prefab) where T : Component =>
            UnityEngine.Object.FindObjectsOfType<T>().Where(c => Utils.GetPrefabName(c.gameObject) == prefab)
                .OrderBy(c => Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position)).First();

        // More LLM requests than the default four a minute, for a test that asks several in a row.
        private static void Limit(int perMinute)
        {
            // ApplyConfig follows the change, as it does after the other settings changed in these
            // tests.
            NetPlugin.CfgPerMin.Value = perMinute;
            NetPlugin.ApplyConfig();
        }

        // Whether the line is one of the line bank's for the key, with its slots filled.
        private static bool FromBank(string line, string keyPrefix, params string[] fills)
        {
            // Only bank lines starting with the key prefix are tried, so "villager." matches every
            // villager key.
            foreach (var l in File.ReadAllLines(Path.Combine(NetPlugin.ConfigDir, "lines.txt")).Where(l => l.StartsWith(keyPrefix)))
            {
                // The template is the text after the first '|'; with no '|', IndexOf gives -1 and
                // the whole line is used.
                string t = l.Substring(l.IndexOf('|') + 1).Trim();
                // fills are name/value pairs: ("name", "Bo", "friend", "Ari") puts Bo in {name}
                // and Ari in {friend}, and an odd last entry is ignored.
                for (int i = 0; i + 1 < fills.Length; i += 2) t = t.Replace("{" + fills[i] + "}", fills[i + 1]);
                // A line counts only if it equals a filled template exactly.
                if (t == line) return true;
            }
            return false;
        }

        [Fact]
        public void CommandsRunOnTheServerAndAdminOnesRefuseOthers()
        {
            World.Boot();
            var home = Player.m_localPlayer.transform.position;
            var had = Objects();
            ZNetPeer peer = null;
            // Several LLM requests follow in a row; the finally sets the limit back to 4.
            Limit(30);
            try
            {
                var v = Village(new Vector3(400f, 0f, 0f), 1).Single();
                string name = Villages.Name(v);

                Session.Type("vn_status");
                // Status lists each villager on a line indented by two spaces, with persona and
                // mood.
                Assert.True(Logged("  " + name + ": " + Villages.Pers(v) + ", mood " + Villages.Mood(v)));
                // The words after the mood become the reason, which the log shows in parentheses.
                Session.Type("vn_mood " + name + " gloomy rain all day");
                Assert.Equal("gloomy", Villages.Mood(v));
                Assert.True(Logged(name + " is now gloomy (rain all day)"));
                Session.Type("vn_reroll " + name);
                Assert.True(Logged(name + ": " + Villages.Pers(v) + ", voice " + Villages.Voice(v)));
                Session.Type("vn_taunt eikthyr hp50");
                Session.Type("vn_mtaunt troll kill");
                Assert.True(Logged("[eikthyr hp50] ") && Logged("[troll kill] "));
                // Both taunt keys must have lines in the bank.
                Assert.False(Logged("(no line for"));
                Session.Type("vn_chatter " + name);
                Assert.True(Logged("asked " + name + " to speak"));
                Assert.True(StepUntil(() => Said(name) == "You said: Say something about your day? Aye, day indeed."));
                Session.Type("vn_llm Greet the jarl");
                // vn_llm sends its own text as the prompt, so the echo repeats it with its last
                // word.
                Assert.True(StepUntil(() => Logged(" ms: You said: Greet the jarl? Aye, jarl indeed.")));
                Session.Type("vn_llm How deep is the fjord");
                Assert.True(StepUntil(() => Logged(" ms: You said: How deep is the fjord? Aye, fjord indeed.")));

                // A remote player sends the same lines up over vn_up; the answers come back over vn_cmdreply.
                peer = Join("Astrid", v.transform.position);
                // Without admin rights the mood command is refused and the mood stays gloomy.
                Up(peer, "cmd", "vn_mood " + name + " happy");
                Assert.True(Logged("vn_mood: admin only"));
                Assert.Equal("gloomy", Villages.Mood(v));
                // A non-admin command still runs for the peer.
                Up(peer, "cmd", "vn_mtaunt greydwarf aggro");
                Assert.True(Logged("[greydwarf aggro] "));
                // The admin list is a private field read by reflection; the finally takes the host
                // out again even if Up fails.
                var admins = (List<string>)World.Get(ZNet.instance, "m_adminList");
                admins.Add(peer.m_socket.GetHostName());
                try { Up(peer, "cmd", "vn_mood " + name + " happy"); }
                finally { admins.Remove(peer.m_socket.GetHostName()); }
                Assert.Equal("happy", Villages.Mood(v));
                // A mood set over the wire names the sender as its reason.
                Assert.True(Logged(name + " is now happy (set by Astrid)"));

                // The creature alias resolves a friendly name and spawns through vv_mob.
                var trolls = Objects().Count(o => Utils.GetPrefabName(o.gameObject) == "Troll");
                Session.Type("vn_spawn troll 2");
                Assert.True(Logged("vn_spawn: Troll x2"));
                // Spawning takes frames, so the test waits for exactly two trolls more than
                // before.
                Assert.True(StepUntil(() => Objects().Count(o => Utils.GetPrefabName(o.gameObject) == "Troll") == trolls + 2));
            }
            finally
            {
                // The fake peer is taken off the list so later tests see no extra player.
                if (peer != null) ZNet.instance.m_peers.Remove(peer);
                Limit(4);
                Player.m_localPlayer.transform.position = home;
                Sweep(had);
            }
        }

        [Fact]
        public void VillagersGetPersonasMoodsChatterAndReplies()
        {
            World.Boot();
            var home = Player.m_localPlayer.transform.position;
            var had = Objects();
            float interval = NetPlugin.CfgInterval.Value;
            // The old chatter interval is kept above so the finally can restore it.
            Limit(30);
            try
            {
                var vs = Village(new Vector3(0f, 0f, 400f), 2);
                VillagerBrain a = vs[0], b = vs[1];
                string an = Villages.Name(a), bn = Villages.Name(b);
                var za = a.NView.GetZDO();

                // A persona and voice, kept in personas.txt and restored by name.
                string pers = Villages.Pers(a), voice = Villages.Voice(a);
                Assert.True(Personas.IsValid(pers));
                Assert.StartsWith("kokoro:", voice);
                // Stored personas live in a personas.txt per world, one name|persona|voice line
                // each.
                Assert.Contains(an + "|" + pers + "|" + voice, File.ReadAllLines(Path.Combine(NetPlugin.ConfigDir, ZNet.instance.GetWorldName(), "personas.txt")));
                // With the ZDO fields emptied, the plug-in must fill them again from the file by
                // the villager's name.
                za.Set("vn_pers", ""); za.Set("vn_voice", "");
                Session.Step(30);
                Assert.Equal(pers, Villages.Pers(a));
                Assert.Equal(voice, Villages.Voice(a));
                Assert.True(Logged(an + ": restored personality " + pers));
                // personas.txt locked while it is read: a later entry is kept in memory and the stored ones stay.
                var world = typeof(Registry).GetField("_world", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                string file = Path.Combine(NetPlugin.ConfigDir, ZNet.instance.GetWorldName(), "personas.txt");
                world.SetValue(null, null);
                // The stream with FileShare.None holds personas.txt while TryGet tries to read it.
                using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) Registry.TryGet(an, out _, out _);
                Registry.Put("Newcomer", pers, voice);
                // The earlier villager's stored line must still be in the file after the Put made
                // once the lock was released.
                Assert.Contains(an + "|" + pers + "|" + voice, File.ReadAllLines(file));
                world.SetValue(null, null);
                // The day's mood.
                Assert.True(Logged(an + " wakes up "));
                // The mood roll records which day it was made for.
                Assert.Equal(Villages.Today, za.GetInt("vn_mood_day", -1));

                // Ambient chatter near the player, written by the LLM.
                NetPlugin.CfgInterval.Value = 1f;
                Assert.True(StepUntil(() => Said(an) != null || Said(bn) != null, 3000));
                Assert.StartsWith("You said: Say something to yourself", Said(an) ?? Said(bn));
                NetPlugin.CfgInterval.Value = interval;

                // Chat within 8 m: the nearest villager answers.
                Player.m_localPlayer.transform.position = b.transform.position;
                Chat.instance.SendText(Talker.Type.Normal, "how goes the work");
                Assert.True(StepUntil(() => Said(bn) == "You said: how goes the work? Aye, work indeed."));

                // Events: a boss killed, a villager badly hurt, a friend died.
                Session.Type("vn_mood " + an + " content");
                // Both moods are set to content so each event's change is visible.
                Session.Type("vn_mood " + bn + " content");
                Session.Type("vv_mob Eikthyr");
                Hurt(Nearest<Character>("Eikthyr"), 100000f, Player.m_localPlayer);
                Session.Step(5);
                Assert.Equal("happy", Villages.Mood(a));
                // The boss kill also gives b a reason, naming the boss.
                Assert.Equal("the Eikthyr was slain", Villages.Why(b));
                Assert.True(StepUntil(() => Logged(": You said: The players just killed the boss Eikthyr. Celebrate? Aye, Celebrate indeed.")));
                // Badly hurt: from full health to below 40%.
                b.Body.SetHealth(b.Body.GetMaxHealth());
                Session.Step(25);
                // 30% of maximum is under the 40% threshold.
                b.Body.SetHealth(b.Body.GetMaxHealth() * 0.3f);
                Assert.True(StepUntil(() => Said(bn) == "You said: You just got badly hurt? Aye, hurt indeed."));
                Assert.Equal("hurt", Villages.Mood(b));
                // A killing hit with no attacker for a, which b should grieve.
                Hurt(a.Body, 100000f);
                Assert.True(StepUntil(() => Said(bn) == "You said: Your fellow villager " + an + " just died. React? Aye, React indeed."));
                Assert.Equal("grieving", Villages.Mood(b));
                Assert.Equal(an + " died", Villages.Why(b));

                // With the LLM off, and when it fails, the line comes from the line bank.
                NetPlugin.CfgLlm.Value = false;
                NetPlugin.ApplyConfig();
                Session.Type("vn_chatter " + bn);
                // The bank line is filled with b's name and a's as the friend, because a died.
                Assert.True(FromBank(Said(bn), "villager.", "name", bn, "friend", an), Said(bn));
                int said = Count("[ValheimNet] " + bn + ": ");
                NetPlugin.CfgLlm.Value = true;
                // Nothing listens on loopback port 1, so the request fails and Llm.Failed rises.
                NetPlugin.CfgUrl.Value = "http://127.0.0.1:1/v1/chat/completions";
                NetPlugin.ApplyConfig();
                int failed = Llm.Failed;
                Session.Type("vn_chatter " + bn);
                // A new line from b is said despite the failure, and it comes from the bank.
                Assert.True(StepUntil(() => Llm.Failed > failed && Count("[ValheimNet] " + bn + ": ") > said));
                Assert.True(FromBank(Said(bn), "villager.", "name", bn, "friend", an));
            }
            finally
            {
                NetPlugin.CfgInterval.Value = interval;
                NetPlugin.CfgLlm.Value = true;
                NetPlugin.CfgUrl.Value = Session.Servers.ChatUrl;
                Limit(4);
                // DownUntil is cleared to DateTime.MinValue so later tests start without it.
                Llm.DownUntil = DateTime.MinValue;
                Player.m_localPlayer.transform.position = home;
                Sweep(had);
            }
        }

        [Fact]
        public void VillagersWokenByDangerAtNightAreCrankyAndAGoodHarvestCheers()
        {
            World.Boot();
            var home = Player.m_localPlayer.transform.position;
            var had = Objects();
            // The forced wake and sleep times are static and shared, so they are saved here and
            // restored in the finally.
            float wakeUntil = VillagerBrain.ForceWakeUntil, sleepUntil = VillagerBrain.ForceSleepUntil;
            try
            {
                // One housed villager: the homeless ones never go to bed.
                var at = new Vector3(-400f, 0f, 400f);
                Player.m_localPlayer.transform.rotation = Quaternion.identity;
                var v = Village(at, 1).Single();
                string name = Villages.Name(v);
                // The bed goes 5 m along x from the stone.
                Player.m_localPlayer.transform.position = at + new Vector3(5f, 0f, 0f);
                Session.Type("spawn bed");

                // Asleep at night, then a greyling comes near: Defense takes the villager over and wakes it.
                Session.Type("vn_mood " + name + " content");
                // vv_sleep 600 forces the sleep the next step waits for.
                Session.Type("vv_sleep 600");
                Assert.True(StepUntil(() => v.St == State.Sleep));
                Session.Step(30);
                Session.Type("vv_spawncreature Greyling");
                // On failure, the villager's status is shown.
                Assert.True(StepUntil(() => Villages.Mood(v) == "cranky"), v.Status());
                Assert.Equal("woken by danger in the night", Villages.Why(v));
                Assert.True(World.Logged(v.Npc + " woken by danger"));
                // The greylings are removed so no danger remains for the daytime part.
                foreach (var g in Character.GetAllCharacters().Where(c => c.m_name == "$enemy_greyling").ToList()) g.GetNView().Destroy();

                // By day, the sixth harvesting stint of the day (a crop picked and replanted) cheers it up.
                Session.Type("vv_wake 3600");
                // The day is held at noon, so no new day's mood roll resets the count on the way.
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
                Session.Step(30);
                Session.Type("vn_mood " + name + " content");
                // The count is set to 5 so the next stint is the sixth, which the check below
                // expects.
                v.NView.GetZDO().Set("vn_harvest", 5);
                // The carrot is spawned 12 m along z from the stone, where the player now stands.
                Player.m_localPlayer.transform.position = at + new Vector3(0f, 0f, 12f);
                Session.Type("spawn Pickable_Carrot");
                Assert.True(StepUntil(() => Villages.Mood(v) == "happy", 2000), v.Status());
                Assert.Equal("a good harvest today", Villages.Why(v));
                Assert.True(World.Logged(v.Npc + " harvested "));
                // The count went from 5 to 6 with one stint.
                Assert.Equal(6, v.NView.GetZDO().GetInt("vn_harvest", 0));
            }
            finally
            {
                // The statics go back even when an assertion failed.
                VillagerBrain.ForceWakeUntil = wakeUntil; VillagerBrain.ForceSleepUntil = sleepUntil;
                EnvMan.instance.m_debugTimeOfDay = false;
                Player.m_localPlayer.transform.position = home;
                Sweep(had);
            }
        }

        // The last line a trophy head said that is one of the bank's lines for the event.
        private static string Trophy(string ev)
        {
            // Scans the whole log, not only since _from, for the last trophy line that matches an
            // eikthyr, elder or generic bank line for the event, filled with the player Astrid.
            lock (Session.Lines)
                return Session.Lines.Where(l => l.StartsWith("[ValheimNet] ") && l.Contains(" (trophy): ")).Select(l => l.Substring(l.IndexOf(" (trophy): ") + 11))
                    .LastOrDefault(l => new[] { "eikthyr", "elder", "generic" }.Any(k => FromBank(l, "trophy." + k + "." + ev, "player", "Astrid")));
        }

        [Fact]
        public void BossesTrophiesAndMonstersTalk()
        {
            World.Boot();
            var home = Player.m_localPlayer.transform.position;
            var had = Objects();
            var at = new Vector3(0f, 0f, -400f);
            // No Village call here, so _from is set directly.
            lock (Session.Lines) _from = Session.Lines.Count;
            ZNetPeer peer = null;
            Limit(30);
            try
            {
                // A boss: taunts on spawn, at a health step, on a player's death, answers chat, and dies.
                Player.m_localPlayer.transform.position = at;
                peer = Join("Astrid", at);
                Session.Type("vv_mob Eikthyr");
                Assert.True(Logged("Eikthyr (spawn): "));
                var boss = Nearest<Character>("Eikthyr");
                // 55% damage takes the boss below half health, which should trigger the hp50
                // taunt.
                Hurt(boss, boss.GetMaxHealth() * 0.55f, Player.m_localPlayer);
                Assert.True(StepUntil(() => Logged("Eikthyr (hp50): ")));
                Up(peer, "pdeath");
                Assert.True(Logged("Eikthyr (pdeath): "));
                Chat.instance.SendText(Talker.Type.Normal, "you are small");
                Assert.True(StepUntil(() => Logged("Eikthyr (reply to Player): You said: you are small? Aye, small indeed.")));
                // The boss's chat answer is written by the LLM, so no canned reply is logged.
                Assert.False(Logged("Eikthyr (reply): "));
                // With the LLM off, chat past the reply cooldown gets a canned reply.
                NetPlugin.CfgLlm.Value = false;
                NetPlugin.ApplyConfig();
                // 210 frames pass the reply cooldown before chat is sent again.
                Session.Step(210);
                Chat.instance.SendText(Talker.Type.Normal, "you are small");
                Assert.True(Logged("Eikthyr (reply): "));
                NetPlugin.CfgLlm.Value = true;
                NetPlugin.ApplyConfig();
                Hurt(boss, 100000f, Player.m_localPlayer);
                Session.Step(2);
                Assert.True(Logged("Eikthyr (death): "));

                // Trophy heads on item stands: a newcomer is greeted, heads bicker, roast a respawn, answer chat.
                Session.Type("spawn itemstand 2");
                var stands = UnityEngine.Object.FindObjectsOfType<ItemStand>().OrderBy(s => Vector3.Distance(s.transform.position, at)).Take(2).ToArray();
                ((ZNetView)World.Get(stands[0], "m_nview")).GetZDO().Set("item", "TrophyEikthyr");
                Session.Step(80);
                ((ZNetView)World.Get(stands[1], "m_nview")).GetZDO().Set("item", "TrophyTheElder");
                Assert.True(StepUntil(() => Logged("trophy placed: The Elder")));
                Assert.True(StepUntil(() => Logged("Eikthyr (trophy): ")));
                // One head's prompt ends with a "Mock ..." line; the next check expects the other
                // head to echo that reply, hence "You said: You said: Mock".
                Assert.True(StepUntil(() => Logged("(trophy): You said: Mock "), 400));
                Assert.True(StepUntil(() => Logged("(trophy): You said: You said: Mock "), 200));
                // Idle bickering comes rarely, so up to 2400 frames are allowed.
                Assert.True(StepUntil(() => Trophy("idle") != null, 2400));
                Up(peer, "respawn");
                Assert.Contains("Astrid", Trophy("respawn"));
                Chat.instance.SendText(Talker.Type.Normal, "nice antlers");
                Assert.True(StepUntil(() => Logged("(trophy): You said: nice antlers? Aye, antlers indeed.")));

                // Monsters: aggro, hitting the player, low health, answering chat, a kill and a death.
                at += new Vector3(60f, 0f, 0f);
                // Player and peer stand at one spot, the peer's position being what Up sends.
                Player.m_localPlayer.transform.position = peer.m_refPos = at;
                Session.Type("vv_mob Greydwarf 3");
                // Only greydwarfs within 10 m of the spot are taken, in their found order.
                var gs = UnityEngine.Object.FindObjectsOfType<Character>().Where(c => Utils.GetPrefabName(c.gameObject) == "Greydwarf" && Vector3.Distance(c.transform.position, at) < 10f).ToArray();
                Session.Step(80);
                // Setting the alert flag on the ZDO is what puts the first greydwarf into aggro
                // here.
                gs[0].GetNView().GetZDO().Set(ZDOVars.s_alert, true);
                Assert.True(StepUntil(() => Logged("Greydwarf (aggro): ")));
                Session.Step(170);
                Hurt(Player.m_localPlayer, 1f, gs[1]);
                Assert.True(Logged("Greydwarf (hit): "));
                Session.Step(170);
                // 80% damage leaves the third greydwarf at low health.
                Hurt(gs[2], gs[2].GetMaxHealth() * 0.8f, Player.m_localPlayer);
                Assert.True(StepUntil(() => Logged("Greydwarf (lowhp): ")));
                Chat.instance.SendText(Talker.Type.Normal, "your mother was a stump");
                Assert.True(StepUntil(() => Logged("Greydwarf (reply): You said: your mother was a stump? Aye, stump indeed."), 400));
                // The kill message names the monster by its ZDO id, as formatted by Patches.Zid.
                Up(peer, "mkill", Patches.Zid(gs[0].GetNView().GetZDO().m_uid));
                Assert.True(Logged("Greydwarf (kill): "));
                Hurt(gs[1], 100000f, Player.m_localPlayer);
                Session.Step(2);
                Assert.True(Logged("Greydwarf (death): "));
            }
            finally
            {
                if (peer != null) ZNet.instance.m_peers.Remove(peer);
                NetPlugin.CfgLlm.Value = true;
                Limit(4);
                Player.m_localPlayer.transform.position = home;
                Sweep(had);
            }
        }

        [Fact]
        public void LinesReachPlayersThatSaidHelloWithinRange()
        {
            World.Boot();
            var home = Player.m_localPlayer.transform.position;
            var had = Objects();
            var peers = new List<ZNetPeer>();
            Limit(30);
            try
            {
                var v = Village(new Vector3(-400f, 0f, 0f), 1).Single();
                // The tag is how the host shows a villager line in chat, the name in colour.
                string name = Villages.Name(v), tag = "<color=#ffd966>" + name + "</color>: ";
                peers.Add(Join("Sigrid", v.transform.position));
                peers.Add(Join("Ulf", v.transform.position));
                // Only Sigrid says hello, with the plug-in's version.
                Up(peers[0], "hello", NetPlugin.Version);

                // The host shows the line, and it goes to the one peer that said hello, whose client shows it too.
                int shown = Count(tag);
                Session.Type("vn_chatter " + name);
                Assert.True(StepUntil(() => Count(tag) == shown + 1));
                // The line goes only to the peer that said hello.
                Assert.Contains(peers[0].m_routed, c => c.method.EndsWith("_vn_say"));
                Assert.DoesNotContain(peers[1].m_routed, c => c.method.EndsWith("_vn_say"));
                Receive(peers[0]);
                // Replaying it makes the peer's copy show the line too: the host's one plus the
                // peer's one.
                Assert.Equal(shown + 2, Count(tag));
                string line = Said(name);
                // It is also kept as an NPC text on the villager with a 30 m cull distance.
                Assert.Contains(Chat.instance.m_npcTexts, t => t.m_talker == v.gameObject && t.m_text == line && t.m_cullDistance == 30f);

                // Out of the villager range nothing is shown, though the line is said.
                Player.m_localPlayer.transform.position = v.transform.position + Vector3.forward * 60f;
                int said = Count("[ValheimNet] " + name + ": ");
                shown = Count(tag);
                Session.Type("vn_chatter " + name);
                Assert.True(StepUntil(() => Count("[ValheimNet] " + name + ": ") > said));
                Receive(peers[0]);
                // The line is said, but neither the host nor the peer shows it.
                Assert.Equal(shown, Count(tag));
            }
            finally
            {
                foreach (var p in peers) ZNet.instance.m_peers.Remove(p);
                Limit(4);
                Player.m_localPlayer.transform.position = home;
                Sweep(had);
            }
        }
    }
}
