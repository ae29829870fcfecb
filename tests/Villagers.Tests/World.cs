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
