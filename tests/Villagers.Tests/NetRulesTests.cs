/*
 * Checks the Villagers.Net helpers on the loaded plug-in: the line bank, JSON and reply cleaning,
 * monster families and talk throttling, microphone transcript filtering, persona voices and moods,
 * and the Llm request queue against a local chat server. Tests that touch plug-in state call
 * World.Boot first. Tests that change shared static settings (the monster map, the Llm endpoint
 * and its limiter) restore them in finally blocks, so later tests see the configured values again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Villagers.Net;
using Xunit;

namespace Villagers.Tests
{
    // The rules of Villagers.Net's own helpers that its jobs rest on, on the plug-in as loaded.
    public class NetRulesTests
    {
        [Fact]
        public void LineBankCoversEveryPickedKeyFillsSlotsAndMergesByKey()
        {
            World.Boot();
            // A fixed seed makes the random picks repeat from run to run.
            var rng = new Random(3);
            // The embedded bank has lines for every key the bosses, trophies, monsters and villagers pick.
            var keys = new List<string>();
            foreach (var ev in new[] { "spawn", "hp75", "hp50", "hp25", "pdeath", "death", "idle", "reply" }) keys.Add("boss.generic." + ev);
            foreach (var ev in new[] { "idle", "placed", "newcomer", "jab", "retort", "reply", "respawn" }) keys.Add("trophy.generic." + ev);
            foreach (var fam in Monsters.Families)
                foreach (var ev in Monsters.Events) keys.Add("monster." + fam + "." + ev);
            foreach (var ev in new[] { "woken", "harvest", "hurt", "friend_died", "boss_dead" }) keys.Add("villager.event." + ev);
            foreach (var m in Moods.Keys) keys.Add("villager." + m);
            // Pick returns null for a key with no lines, so any key the game can pick but the bank
            // lacks fails here.
            Assert.DoesNotContain(keys, k => NetPlugin.Lines.Pick(rng, k, "player", "Bjorn") == null);
            // Group names come capitalised from the brain; keys match without regard to case.
            Assert.NotNull(NetPlugin.Lines.Pick(rng, "villager.task.Woodcutting", "name", "Ulf"));

            var bank = new LineBank();
            // Lines read as key|text; the comment line and the line with no '|' are skipped,
            // leaving two entries.
            bank.Load("# comment\nboss.generic.death|Curse you, {player}!\nboss.generic.idle|Waiting.\nbad line\n");
            Assert.Equal(2, bank.Count);
            // Name/value pairs after the key fill the template, so {player} becomes Bjorn.
            Assert.Equal("Curse you, Bjorn!", bank.Pick(rng, "boss.generic.death", "player", "Bjorn"));
            // A key with no lines gives null, not a fallback line.
            Assert.Null(bank.Pick(rng, "boss.generic.spawn", "player", "Bjorn"));
            var local = new LineBank();
            local.Load("boss.generic.death|Mine now, {player}.");
            // Merge replaces the lines of keys found in the merged bank and keeps the others, so
            // death now uses the local line while idle still answers.
            bank.Merge(local);
            Assert.Equal("Mine now, Ana.", bank.Pick(rng, "boss.generic.death", "player", "Ana"));
            Assert.Equal("Waiting.", bank.Pick(rng, "boss.generic.idle"));
            bank.Load("x.y|z");   // a reload replaces, never adds
            Assert.Equal(1, bank.Count);
        }

        [Fact]
        public void TextUtilEscapesReadsBackAndSanitizesModelReplies()
        {
            // Quotes, a newline, a backslash and a tab must all be escaped by Json and come back
            // unchanged through JsonString, with no raw newline left in the JSON.
            string tricky = "He said \"run\"\nnow\\then\tgo";
            string json = "{\"a\":1,\"text\" : " + TextUtil.Json(tricky) + "}";
            Assert.DoesNotContain("\n", json);
            Assert.Equal(tricky, TextUtil.JsonString(json, "text"));
            Assert.Equal("skål", TextUtil.JsonString("{\"text\":\"sk\\u00e5l\"}", "text"));
            // A JSON null value reads as null.
            Assert.Null(TextUtil.JsonString("{\"text\":null}", "text"));
            // Here "text" occurs only as a value, so the lookup must match keys and find nothing.
            Assert.Null(TextUtil.JsonString("{\"other\":\"text\"}", "text"));

            // The trace for Sanitize keeps the first line, drops the "Ulf:" prefix and the quotes,
            // and cuts to six words: Get, off, my, field, you, lazy.
            Assert.Equal("Get off my field, you lazy", TextUtil.Sanitize("Ulf: \"Get off my field, you lazy troll!\"\nUlf: more", "Ulf", 6, 100));
            // The 12-character cap would end inside "everyone", so the cut falls back to the last
            // whole word, giving "Mead for".
            Assert.Equal("Mead for", TextUtil.Sanitize("Mead for everyone tonight", "Ulf", 10, 12));
            // A reply that is only an action in asterisks plus dots leaves nothing, so it gives
            // null.
            Assert.Null(TextUtil.Sanitize("  *grunts* ... ", "Ulf", 10, 100));
            Assert.Null(TextUtil.Sanitize(null, "Ulf", 10, 100));
        }

        [Fact]
        public void MonsterFamiliesTakeTheLongestPrefixAndTalkFollowsTheGaps()
        {
            World.Boot();
            // The plug-in's own default map: longer prefixes beat shorter ones, '-' never talks.
            Assert.Equal("brenna", Monsters.FamilyOf("Skeleton_Hildir"));
            Assert.Equal("skeleton", Monsters.FamilyOf("Skeleton_Poison"));
            Assert.Null(Monsters.FamilyOf("Skeleton_Friendly"));
            Assert.Equal("troll", Monsters.FamilyOf("TrollFrost"));
            // A null family means the creature does not talk; Boar has none in the default map.
            Assert.Null(Monsters.FamilyOf("Boar"));
            // ParseMap changes static state that every later test shares, so the finally block
            // reloads the configured map even when an assertion fails.
            try
            {
                Monsters.ParseMap("Greydwarf_Shaman=cultist;Boar=greydwarf");   // user entries after the defaults
                Assert.Equal("cultist", Monsters.FamilyOf("Greydwarf_Shaman"));
                // Greydwarf_Elite still falls back to the shorter greydwarf prefix, so the new
                // entry affects only the longer name.
                Assert.Equal("greydwarf", Monsters.FamilyOf("Greydwarf_Elite"));
                Assert.Equal("greydwarf", Monsters.FamilyOf("Boar"));
            }
            finally { Monsters.ParseMap(Monsters.CfgMap.Value); }

            Assert.False(MonsterRules.Allowed(10f, 20f, false, new[] { -999f }, 8f));   // own cooldown
            Assert.False(MonsterRules.Allowed(30f, 20f, false, new[] { -999f, 25f }, 8f));   // a listener heard one 5 s ago
            // 22 is exactly 8 s before 30, so a gap equal to the minimum passes, while 25 was only
            // 5 s earlier.
            Assert.True(MonsterRules.Allowed(30f, 20f, false, new[] { -999f, 22f }, 8f));
            Assert.True(MonsterRules.Allowed(10f, 20f, true, new[] { 9f }, 8f));   // kills and deaths always

            // Without the second flag, text with profanity is rejected; with it, the same text
            // passes as is.
            Assert.Null(MonsterRules.Clean("You smell like shit, Viking", false));
            Assert.Equal("You smell like shit, Viking", MonsterRules.Clean("You smell like shit, Viking", true));
            Assert.Equal("Class is wasted on you", MonsterRules.Clean(" Class is wasted on you ", false));
            Assert.Null(MonsterRules.Clean(null, true));
            // Quote turns double quotes into single ones and folds the newline and the space after
            // it into one space.
            Assert.Equal("you are 'ugly' troll", MonsterRules.Quote("you are \"ugly\"\n troll"));
        }

        [Fact]
        public void MicTextReadsSegmentsDropsPlaybackEchoesAndFragments()
        {
            // The first segment holds a '}' inside a string and a nested array, so Segments must
            // follow the JSON structure rather than stop at the first closing brace.
            var segs = MicText.Segments("{\"segments\":[{\"t0\":1.5,\"t1\":2.25,\"text\":\"a } b\",\"x\":[{\"q\":1}]},{\"t0\":3,\"t1\":4,\"wav\":\"UklG\"}]}").ToList();
            Assert.Equal(2, segs.Count);
            // JsonNum reads 2.25 from t1 and returns the given default, 7, when the key is absent.
            Assert.Equal(2.25, MicText.JsonNum(segs[0], "t1", 0));
            Assert.Equal("a } b", TextUtil.JsonString(segs[0], "text"));
            Assert.Equal(7, MicText.JsonNum(segs[1], "missing", 7));

            var play = new List<double[]> { new[] { 10.0, 12.0 } };
            // Playback ran from 10 to 12 with a 0.4 s margin. A segment starting at 12.2 falls
            // inside 12.4 and counts as overlapping. One starting at 12.5 is clear. One ending at
            // 9.7 reaches past 9.6 and also overlaps.
            Assert.True(MicText.OverlapsPlayback(12.2, 14, play, 0.4));
            Assert.False(MicText.OverlapsPlayback(12.5, 14, play, 0.4));
            Assert.True(MicText.OverlapsPlayback(8, 9.7, play, 0.4));

            var heard = new List<string> { "Ulf: Beware, the troll is coming! Run!" };
            // The [BLANK_AUDIO] tag and the double space are removed, leaving the plain question.
            Assert.Equal("Where is the mead hall?", MicText.Accept(" [BLANK_AUDIO] Where is the  mead hall?", heard, 2, 6, out string why));
            // Text found inside a line a villager just spoke is rejected as an echo of playback,
            // and the out reason says so.
            Assert.Null(MicText.Accept("The troll is coming!", heard, 2, 6, out why));
            Assert.Contains("echo", why);
            // Short fragments such as "yeah (music)" and "ok" are dropped as well.
            Assert.Null(MicText.Accept("yeah (music)", heard, 2, 4, out why));
            Assert.Null(MicText.Accept("ok", heard, 1, 6, out why));
        }

        [Fact]
        public void PersonaVoicesParseAsKokoroAndMoodsRankAndRoll()
        {
            World.Boot();
            var rng = new Random(5);
            var taken = new List<string>();
            // Six rolls alternate the sex flag and cycle through personas, adding each voice to
            // taken so later rolls avoid it.
            for (int i = 0; i < 6; i++)
            {
                string pers = Personas.All[i % Personas.All.Length].Key;
                string v = Personas.RollVoice(rng, i % 2 == 0, pers, taken);
                // A voice id is kokoro: then a two-letter prefix and a name, followed by p and s
                // values with two decimals.
                Assert.Matches(@"^kokoro:[a-z]{2}_[a-z]+@p\d\.\d\d,s\d\.\d\d$", v);
                var req = Voice.Describe(v, "none", false);   // what the speaker side makes of it
                Assert.NotNull(req);
                // The pitch Voice.Describe reads from the id must stay within 0.9 to 1.1.
                Assert.InRange(req.pitch, 0.9, 1.1);
                taken.Add(v);
            }
            // While voices of that sex are free, no two villagers share one.
            Assert.Equal(6, taken.Select(v => v.Substring(7, v.IndexOf('@') - 7)).Distinct().Count());
            Assert.True(Personas.IsValid(Personas.All[0].Key));
            Assert.False(Personas.IsValid("Villager"));

            // Rank orders the moods grieving, then hurt, then happy, then content.
            Assert.True(Moods.Rank("grieving") > Moods.Rank("hurt") && Moods.Rank("hurt") > Moods.Rank("happy")
                && Moods.Rank("happy") > Moods.Rank("content"));
            // For a cheerful persona with the flag set, the roll lands on tired or cranky and
            // gives a non-empty reason.
            string bad = Moods.Roll(rng, "cheerful", true, out string why);
            Assert.Contains(bad, new[] { "tired", "cranky" });
            Assert.NotEqual("", why);
            // Forty rolls with the flag off must all give valid moods other than hurt and
            // grieving.
            for (int i = 0; i < 40; i++)
            {
                string m = Moods.Roll(rng, "worrier", false, out why);
                Assert.True(Moods.IsValid(m) && m != "hurt" && m != "grieving", m);
            }
        }

        [Fact]
        public void LlmQueuesAsksTheChatServerLimitsAndBacksOff()
        {
            World.Boot();
            // The reply from this local chat server is expected to contain the insult passed in
            // the boss prompt.
            var host = Servers.Host.Start();
            try
            {
                // The Llm settings are static; the limiter allows two asks, and clearing DownUntil
                // keeps any earlier back-off from blocking.
                Llm.Enabled = true; Llm.Url = host.ChatUrl; Llm.Limit = new RateLimiter(2); Llm.DownUntil = DateTime.MinValue;
                // The counters are global, so the test compares against snapshots instead of zero.
                int ok = Llm.Ok, failed = Llm.Failed, limited = Llm.Limited;
                string reply = null; bool done = false;
                Assert.True(Llm.Ask("test:a", Prompts.Boss("Eikthyr", "a proud stag", "Bjorn", "you are a goat"), 0.9f, t => { reply = t; done = true; }));
                // A second ask under the same key is refused while the first is still pending.
                Assert.False(Llm.Ask("test:a", "again", 0.9f, t => { }));   // that speaker is still waiting
                // The reply arrives through Pump, polled every 25 ms for up to 5 s.
                for (int i = 0; i < 200 && !done; i++) { Thread.Sleep(25); Llm.Pump(); }
                Assert.Contains("you are a goat", reply);
                Assert.Equal(ok + 1, Llm.Ok);

                Assert.True(Llm.Ask("test:b", "one", 0.9f, t => { }));
                // test:a and test:b used both slots, so a third ask is refused and counted as
                // limited.
                Assert.False(Llm.Ask("test:c", "two", 0.9f, t => { }));   // third in a minute
                Assert.Equal(limited + 1, Llm.Limited);

                // With the server stopped, the limit raised and the back-off cleared, the next ask
                // is sent and fails.
                host.Stop();
                Thread.Sleep(300); Llm.Pump();
                Llm.Limit.PerMinute = 10; Llm.DownUntil = DateTime.MinValue;
                done = false; reply = "x";
                Assert.True(Llm.Ask("test:d", "anyone there?", 0.9f, t => { reply = t; done = true; }));
                for (int i = 0; i < 400 && !done; i++) { Thread.Sleep(25); Llm.Pump(); }
                // A failed request still calls back, with null, and records an error.
                Assert.Null(reply);
                Assert.True(Llm.Failed > failed && Llm.LastError.Length > 0);
                // After the failure the client reports itself unavailable, and further asks are
                // refused.
                Assert.False(Llm.Available);
                Assert.False(Llm.Ask("test:e", "later", 0.9f, t => { }));
            }
            finally
            {
                // Cleanup stops the host, clears the back-off and reapplies the config, so later
                // tests get the configured endpoint and limits.
                host.Stop();
                Llm.DownUntil = DateTime.MinValue;
                Llm.Limit = new RateLimiter(4);
                NetPlugin.ApplyConfig();
            }
        }
    }
}
