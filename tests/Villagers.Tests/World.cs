// One world for the whole test run, booted through the example's own session code.
using System.IO;
using System.Linq;
using System.Reflection;
using Villagers.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Villagers.Tests
{
    public static class World
    {
        private static readonly object Gate = new object();

        public static void Boot()
        {
            lock (Gate)
            {
                if (Session.Started) return;
                string root = Path.Combine(Path.GetTempPath(), "villagers-tests-" + System.Environment.ProcessId);
                if (Directory.Exists(root)) Directory.Delete(root, true);
                Directory.CreateDirectory(Path.Combine(root, "config"));
                // An old install's day-dial file, to be carried over under the new name.
                File.WriteAllText(Path.Combine(root, "config", "olduser.villagers.daydial.cfg"), "[DayDial]\nOffsetY = 12\n");
                // A voice cache left from earlier sessions, 12 lines of 1 MB an hour apart, over a 10 MB limit.
                File.WriteAllText(Path.Combine(root, "config", "valheimnet.villagers.net.cfg"), "[Voice]\nCacheMB = 10\n");
                string tts = Directory.CreateDirectory(Path.Combine(root, "cache", "ValheimNet", "tts")).FullName;
                for (int i = 0; i < 12; i++)
                {
                    string f = Path.Combine(tts, "old" + i.ToString("00") + ".wav");
                    using (var s = File.Create(f)) s.SetLength(1 << 20);
                    File.SetLastWriteTimeUtc(f, System.DateTime.UtcNow.AddHours(i - 24));
                }
                Session.Start(root);
            }
        }

        public static T Plugin<T>() where T : BepInEx.BaseUnityPlugin =>
            BepInEx.Bootstrap.Chainloader.PluginInfos.Values.Select(p => p.Instance).OfType<T>().Single();

        public static object Get(object o, string field) =>
            o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).GetValue(o);

        public static bool Logged(string text) { lock (Session.Lines) return Session.Lines.Any(l => l.Contains(text)); }
    }
}
