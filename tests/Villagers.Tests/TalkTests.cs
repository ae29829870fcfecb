/*
 * Tests the vv chat command against the session's generate server. Talk types a line and then
 * steps frames, polling the session output until the villager's yellow-tagged chat line appears or
 * the timeout passes. The test clears villagers and spawns one, adding a village stone when none
 * is near. It checks that nothing is sent from 40 m, that a reply is shown and appended to a
 * per-world memory log, and that the next request carries that memory. Once MaxPerMinute is
 * reached, a canned answer comes back without a server call.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using UnityEngine;
using Villagers.Example;
using Villagers.Talk;
using Xunit;

namespace Villagers.Tests
{
    public class TalkTests
    {
        // Types the line, then steps frames until the villager's chat line arrives (the reply is worked on another thread).
        private static string Talk(string line, string npc, double seconds = 20)
        {
            // The start index is taken under the lock that guards Session.Lines, so only output
            // after the typed line is searched.
            int from; lock (Session.Lines) from = Session.Lines.Count;
            Session.Type(line);
            var clock = Stopwatch.StartNew();
            while (true)
            {
                lock (Session.Lines)
                {
                    var said = Session.Lines.Skip(from).FirstOrDefault(l => l.StartsWith("<color=yellow>" + npc + "</color>: "));
                    // With seconds = 0 the output is checked once and then given up on, so the
                    // reply must already be there when Type returns.
                    if (said != null || clock.Elapsed.TotalSeconds > seconds) return said;
                }
                Session.Step();
                Thread.Sleep(5);
            }
        }

        [Fact]
        public void VvAsksTheServerForTheNearestVillagersReplyAndRemembersIt()
        {
            World.Boot();
            World.Plugin<TalkPlugin>();
            // ServedAt counts only requests to this URL, so the bridge must point there for the
            // counts below to mean anything.
            Assert.Equal(Session.Servers.GenerateUrl, LlmBridge.KoboldUrl);
            var player = Player.m_localPlayer;
            Vector3 home = player.transform.position;
            int served = Session.Servers.ServedAt(Session.Servers.GenerateUrl);

            Session.Type("vv_clear");
            // Remembers whether this test added the stone, so it removes only its own.
            bool ownStone = !VillageStone.Nearest(player.transform.position);
            if (ownStone) Session.Type("spawn vv_village_stone");
            Session.Type("vv_spawn 1");
            var v = VillagersApi.AllVillagers().Single();

            // Nobody within 8 m: nothing is sent.
            player.transform.position = v.transform.position + new Vector3(40f, 0f, 0f);
            // At 40 m the villager is out of the 8 m reach; the unchanged ServedAt count shows
            // that no request went out.
            Assert.Null(Talk("vv anyone there", v.Npc, 1));
            Assert.Equal(served, Session.Servers.ServedAt(Session.Servers.GenerateUrl));

            // Next to the villager: the server's reply to what was said shows in the chat, and the exchange is remembered.
            player.transform.position = v.transform.position;
            Assert.Equal($"<color=yellow>{v.Npc}</color>: You said: hello there? Aye, there indeed.", Talk("vv hello there", v.Npc));
            string memory = Path.Combine(Paths.ConfigPath, "VillagersMemory", ZNet.instance.GetWorldName(), v.Npc + ".log");
            Assert.EndsWith("Player said: hello there | I replied: You said: hello there? Aye, there indeed.", File.ReadAllLines(memory).Last());

            // The next prompt recalls it.
            player.transform.position = v.transform.position;
            Assert.EndsWith("You said: what did I say? Aye, say indeed.", Talk("vv what did I say", v.Npc));
            // The request body for the second question includes the remembered exchange.
            Assert.Contains("Player said: hello there | I replied: You said: hello there? Aye, there indeed.", Session.Servers.LastRequestAt(Session.Servers.GenerateUrl));
            Assert.Equal(2, File.ReadAllLines(memory).Length);

            // Past MaxPerMinute the rate-limit answer comes back at once, without asking the server.
            for (int i = 2; i < LlmBridge.MaxPerMinute; i++) { player.transform.position = v.transform.position; Assert.NotNull(Talk("vv again " + i, v.Npc)); }
            served = Session.Servers.ServedAt(Session.Servers.GenerateUrl);
            player.transform.position = v.transform.position;
            // A zero timeout requires the canned answer to show up synchronously, without a round
            // trip to the server.
            string canned = Talk("vv one more", v.Npc, 0);
            Assert.NotNull(canned);
            Assert.DoesNotContain("You said", canned);
            Assert.Equal(served, Session.Servers.ServedAt(Session.Servers.GenerateUrl));

            player.transform.position = home;
            Session.Type("vv_clear");
            if (ownStone) VillageStone.Nearest(home).GetComponent<ZNetView>().Destroy();
            Session.Step();
        }
    }
}
