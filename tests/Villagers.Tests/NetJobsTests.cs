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
            public string Host;
            public string GetHostName() => Host;
        }

        private static ZNetPeer Join(string name, Vector3 at)
        {
            long uid = ZNet.GetUID() + 1000 + ZNet.instance.m_peers.Count;
            var peer = new ZNetPeer { m_uid = uid, m_playerName = name, m_socket = new Link { Host = "host-" + uid }, m_refPos = at };
            ZNet.instance.m_peers.Add(peer);
            return peer;
        }

        // What the peer's copy of the plug-in sends up (NetMsg.Up: kind, position, name, text).
        private static void Up(ZNetPeer peer, string kind, string text = "")
        {
            var pkg = new ZPackage();
            pkg.Write(kind); pkg.Write(peer.m_refPos); pkg.Write(peer.m_playerName); pkg.Write(text);
            var up = ((IEnumerable<CustomRPC>)World.Get(NetworkManager.Instance, "_rpcs")).Single(r => r.Name == "vn_up");
            ZRoutedRpc.instance.SetUID(peer.m_uid);
            try { up.SendPackage(ZRoutedRpc.instance.GetServerPeerID(), pkg); }
            finally { ZRoutedRpc.instance.SetUID(0); }
            Session.Step(2);
        }

        private static bool StepUntil(Func<bool> done, int frames = 200)
        {
            for (int i = 0; i < frames && !done(); i++) Session.Step();
            return done();
        }

        private static int Count(string text) { lock (Session.Lines) return Session.Lines.Count(l => l.Contains(text)); }

        private static string Said(string speaker)
        {
            lock (Session.Lines)
                return Session.Lines.LastOrDefault(l => l.StartsWith("[ValheimNet] " + speaker + ": "))?.Substring(15 + speaker.Length);
        }

        // Stands the player at a spot of its own and places a Village Stone with villagers there.
        private static VillagerBrain[] Village(Vector3 at, int count)
        {
            Player.m_localPlayer.transform.position = at;
            var before = VillagersApi.AllVillagers();
            Session.Type("spawn vv_village_stone");
            Session.Type("vv_spawn " + count);
            Session.Step(40);
            return VillagersApi.AllVillagers().Except(before).ToArray();
        }

        private static void Hurt(Character c, float damage, Character by = null)
        {
            var hit = new HitData { m_damage = new DamageTypes { m_damage = damage } };
            if (by) hit.SetAttacker(by);
            c.Damage(hit);
        }

        private static T Nearest<T>(string prefab) where T : Component =>
            UnityEngine.Object.FindObjectsOfType<T>().Where(c => Utils.GetPrefabName(c.gameObject) == prefab)
                .OrderBy(c => Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position)).First();

        // More LLM requests than the default four a minute, for a test that asks several in a row.
        private static void Limit(int perMinute)
        {
            NetPlugin.CfgPerMin.Value = perMinute;
            NetPlugin.ApplyConfig();
        }

        [Fact]
        public void CommandsRunOnTheServerAndAdminOnesRefuseOthers()
        {
            World.Boot();
            var home = Player.m_localPlayer.transform.position;
            ZNetPeer peer = null;
            Limit(30);
            try
            {
                var v = Village(new Vector3(400f, 0f, 0f), 1).Single();
                string name = Villages.Name(v);

                Session.Type("vn_status");
                Assert.True(World.Logged("  " + name + ": " + Villages.Pers(v) + ", mood " + Villages.Mood(v)));
                Session.Type("vn_mood " + name + " gloomy rain all day");
                Assert.Equal("gloomy", Villages.Mood(v));
                Assert.True(World.Logged(name + " is now gloomy (rain all day)"));
                Session.Type("vn_reroll " + name);
                Assert.True(World.Logged(name + ": " + Villages.Pers(v) + ", voice " + Villages.Voice(v)));
                Session.Type("vn_taunt eikthyr hp50");
                Session.Type("vn_mtaunt troll kill");
                Assert.True(World.Logged("[eikthyr hp50] ") && World.Logged("[troll kill] "));
                Assert.False(World.Logged("(no line for"));
                Session.Type("vn_chatter " + name);
                Assert.True(World.Logged("asked " + name + " to speak"));
                Assert.True(StepUntil(() => Said(name) == "You said: Say something about your day? Aye, day indeed."));
                Session.Type("vn_llm Greet the jarl");
                Assert.True(StepUntil(() => World.Logged(" ms: You said: Reply in one short line? Aye, line indeed.")));

                // A remote player sends the same lines up over vn_up; the answers come back over vn_cmdreply.
                peer = Join("Astrid", v.transform.position);
                Up(peer, "cmd", "vn_mood " + name + " happy");
                Assert.True(World.Logged("vn_mood: admin only"));
                Assert.Equal("gloomy", Villages.Mood(v));
                Up(peer, "cmd", "vn_mtaunt greydwarf aggro");
                Assert.True(World.Logged("[greydwarf aggro] "));
                var admins = (List<string>)World.Get(ZNet.instance, "m_adminList");
                admins.Add(peer.m_socket.GetHostName());
                try { Up(peer, "cmd", "vn_mood " + name + " happy"); }
                finally { admins.Remove(peer.m_socket.GetHostName()); }
                Assert.Equal("happy", Villages.Mood(v));
                Assert.True(World.Logged(name + " is now happy (set by Astrid)"));
            }
            finally
            {
                if (peer != null) ZNet.instance.m_peers.Remove(peer);
                Limit(4);
                Player.m_localPlayer.transform.position = home;
            }
        }
    }
}
