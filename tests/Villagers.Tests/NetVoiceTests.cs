using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using UnityEngine;
using Villagers.Example;
using Villagers.Net;
using Xunit;

namespace Villagers.Tests
{
    public class NetVoiceTests
    {
        // Steps frames at about real time until the condition holds: HTTP answers arrive on worker threads.
        static bool StepUntil(Func<bool> done, double seconds = 30)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.Elapsed.TotalSeconds > seconds) return false;
                Session.Step();
                Thread.Sleep(50);
            }
            return true;
        }

        // What the villager said since line number `from` of the session's output.
        static string Said(string name, int from)
        {
            lock (Session.Lines) return Session.Lines.Skip(from).LastOrDefault(l => l.StartsWith("[ValheimNet] " + name + ": "))?.Substring(("[ValheimNet] " + name + ": ").Length);
        }

        // A named villager at a village stone of its own at the spot, with its persona; Leave removes both.
        static VillagerBrain Villager(Vector3 spot, out GameObject stone)
        {
            Player.m_localPlayer.transform.position = spot;
            var before = VillagersApi.AllVillagers();
            Session.Type("spawn vv_village_stone");
            stone = UnityEngine.Object.FindObjectsOfType<VillageStone>().OrderBy(s => Vector3.Distance(s.transform.position, spot)).First().gameObject;
            Session.Type("vv_spawn 1");
            var v = VillagersApi.AllVillagers().Except(before).OrderBy(b => Vector3.Distance(b.transform.position, spot)).First();
            Assert.True(StepUntil(() => Villages.Voice(v).StartsWith("kokoro:")), "no persona and voice");
            return v;
        }

        static void Leave(params GameObject[] gos)
        {
            foreach (var go in gos) ZNetScene.instance.Destroy(go);
            Player.m_localPlayer.transform.position = Vector3.zero;
            Session.Step(2);
        }

        // The speech stand-in's raw audio for a sentence, as the microphone hears it (16 kHz mono).
        static float[] Spoken(string text)
        {
            byte[] wav;
            using (var http = new System.Net.Http.HttpClient())
                wav = http.PostAsync(Session.Servers.SpeechUrl, new System.Net.Http.StringContent("{\"input\":" + TextUtil.Json(text) + ",\"voice\":\"af_bella\"}", Encoding.UTF8, "application/json"))
                    .Result.Content.ReadAsByteArrayAsync().Result;
            int rate = BitConverter.ToInt32(wav, 24), n = (wav.Length - 44) / 2;
            var x = new float[(long)n * Microphone.Frequency / rate];
            for (int i = 0; i < x.Length; i++)
            {
                double p = (double)i * rate / Microphone.Frequency; int k = Math.Min((int)p, n - 2); double f = p - k;
                x[i] = (float)((BitConverter.ToInt16(wav, 44 + 2 * k) * (1 - f) + BitConverter.ToInt16(wav, 46 + 2 * k) * f) / 32768.0);
            }
            return x;
        }

        [Fact]
        public void ShownLinesAreSpokenThroughTheSpeechServerProcessedCachedAndPlayedAtTheSpeaker()
        {
            World.Boot();
            // The cache was trimmed to CacheMB (10) at load: the two oldest of the twelve old lines went.
            string tts = Path.Combine(Paths.CachePath, "ValheimNet", "tts");
            Assert.False(File.Exists(Path.Combine(tts, "old00.wav")) || File.Exists(Path.Combine(tts, "old01.wav")));
            Assert.True(Enumerable.Range(2, 10).All(i => File.Exists(Path.Combine(tts, "old" + i.ToString("00") + ".wav"))));

            var v = Villager(new Vector3(600f, 0f, 600f), out var stone);
            float maxDelay = Voice.CfgMaxDelay.Value;
            try
            {
                string name = Villages.Name(v), voice = Villages.Voice(v);
                int from = Session.Lines.Count;
                Session.Type("vn_chatter " + name);
                AudioSource src = null;
                Assert.True(StepUntil(() => (src = v.GetComponentsInChildren<AudioSource>().FirstOrDefault(s => s.isPlaying)) != null), "no voice played");
                string line = Said(name, from);
                Assert.NotNull(line);
                Assert.True(World.Logged("voice ready (built-in fx"));

                // One 3D source at the speaker's head, fading out linearly to the villager display range.
                Assert.Equal(1f, src.spatialBlend);
                Assert.Equal(AudioRolloffMode.Linear, src.rolloffMode);
                Assert.Equal(NetPlugin.CfgVillagerShowRange.Value, src.maxDistance);
                // The clip is the speech server's audio (24 kHz, 60 ms a character) resampled by the voice's pitch,
                // with 60 ms of silence before it and 120 ms after, and it is what the cache holds under the line's key.
                var req = Voice.Describe(voice, "none", false);
                Assert.Equal(24000, src.clip.frequency);
                Assert.InRange(src.clip.length, line.Length * 0.06f / req.pitch * 0.9f + 0.18f, line.Length * 0.06f / req.pitch * 1.1f + 0.18f);
                var cached = VoiceDsp.ReadWav(File.ReadAllBytes(Path.Combine(tts, Voice.Key(voice, "none", line, false) + ".wav")));
                var played = new float[src.clip.samples];
                src.clip.GetData(played, 0);
                Assert.Equal(cached.x.Length, played.Length);
                Assert.True(cached.x.Zip(played, (a, b) => Math.Abs(a - b)).Max() < 1e-3f);

                // A second line while the first still plays waits for it, even past MaxDelay, then plays from the same source.
                var first = src.clip;
                Voice.CfgMaxDelay.Value = Math.Max(1f, first.length - 1f);
                NetMsg.Say(0, v.NView.GetZDO().m_uid, name, "And another thing.", v.transform.position, voice, "none");
                Assert.True(StepUntil(() => src.isPlaying && src.clip != first), "the held line was dropped");
            }
            finally { Voice.CfgMaxDelay.Value = maxDelay; Leave(v.gameObject, stone); }
        }

        [Fact]
        public void OpenMicSendsWhatItHearsAsChatThatTheVillagerAnswersAndDropsEchoesAndFragments()
        {
            World.Boot();
            // Villagers answer only while awake: a minute of day is forced for this one.
            Session.Type("vv_wake 60");
            var v = Villager(new Vector3(-600f, 0f, 600f), out var stone);
            try
            {
                string name = Villages.Name(v);
                // The mic listens from the start; the toggle key turns it off and on again.
                Input.Press(KeyCode.Insert);
                Session.Step(2);
                Assert.True(World.Logged("open mic off"));
                Input.Press(KeyCode.Insert);
                Assert.True(StepUntil(() => MicIn.ClientStatus().Contains("via=game mic")), "game mic not started");

                // The player walks up to the villager and speaks.
                Player.m_localPlayer.transform.position = v.transform.position + Vector3.forward * 2f;
                string heard = "tell me about the old mill";
                int from = Session.Lines.Count;
                Microphone.Hear(Spoken(heard));
                Assert.True(StepUntil(() => World.Logged("[ValheimNet] voice " + Player.m_localPlayer.GetPlayerName() + ": " + heard)), "transcript not sent as voice chat");
                string reply = null;
                Assert.True(StepUntil(() => (reply = Said(name, from)) != null), name + " did not answer");

                // A lone word, and the villager's own answer heard back through the mic, are not sent.
                Microphone.Hear(Spoken("villagers"));
                Assert.True(StepUntil(() => World.Logged("mic: dropped 'villagers' (too few words)")));
                string echo = string.Join(" ", reply.Split(' ').Take(4));
                Microphone.Hear(Spoken(echo));
                Assert.True(StepUntil(() => World.Logged("mic: dropped '" + echo + "' (echo of a recent line)")));
            }
            finally { Leave(v.gameObject, stone); }
        }

        [Fact]
        public void TitleScreenShowsTheBadgeAndVillagerHoverAndRosterShowPersonaAndMood()
        {
            World.Boot();
            // The title screen as the game builds it at its start: a menu panel on an overlay canvas, its buttons low.
            var gui = new GameObject("GuiRoot");
            gui.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var menu = new GameObject("MainMenu", typeof(RectTransform));
            var mrt = (RectTransform)menu.transform;
            mrt.SetParent(gui.transform, false);
            mrt.sizeDelta = new Vector2(Screen.width, Screen.height);
            mrt.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            var list = new GameObject("MenuList", typeof(RectTransform));
            var lrt = (RectTransform)list.transform;
            lrt.SetParent(mrt, false);
            lrt.sizeDelta = new Vector2(300f, Screen.height * 0.5f);
            lrt.position = new Vector3(Screen.width / 2f, Screen.height * 0.4f, 0f);
            var fs = new GameObject("FejdStartup").AddComponent<FejdStartup>();
            fs.m_mainMenu = menu;
            fs.m_menuList = list;
            try
            {
                Assert.True(StepUntil(() => mrt.Find("ValheimNetBadge")), "no badge");
                var badge = (RectTransform)mrt.Find("ValheimNetBadge");
                Assert.Equal(new[] { "ValheimNet", "v0.6.3" }, badge.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(t => t.text));
                Assert.Equal(40f, badge.localEulerAngles.z, 3);
                Assert.True(World.Logged("menu badge placed (screen+lifted)"));
                menu.SetActive(false);
                Assert.True(StepUntil(() => !badge.gameObject.activeSelf));
            }
            finally { UnityEngine.Object.Destroy(fs.gameObject); UnityEngine.Object.Destroy(gui); }

            var v = Villager(new Vector3(600f, 0f, -600f), out var stone);
            Session.Type("spawn vv_roster_board");
            var board = UnityEngine.Object.FindObjectsOfType<RosterBoard>().OrderBy(b => Vector3.Distance(b.transform.position, v.transform.position)).First();
            try
            {
                string name = Villages.Name(v), pers = Villages.Pers(v);
                Session.Type("vn_mood " + name + " restless the wind is up");
                Assert.EndsWith("\n<size=80%>" + pers + ", feeling restless</size>", v.GetHoverText());
                Session.Type("use vv_roster_board");
                Assert.True(StepUntil(() => RosterUI.Text.Contains(name)));
                Assert.Contains("Personality: <b>" + pers + "</b> (", RosterUI.Text);
                Assert.Contains("Mood today: <b>restless</b> - the wind is up", RosterUI.Text);
            }
            finally { Leave(v.gameObject, stone, board.gameObject); }
        }
    }
}
