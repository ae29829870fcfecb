using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using Villagers.DayDial;
using Villagers.Example;
using Xunit;

namespace Villagers.Tests
{
    public class DayDialTests
    {
        private static Texture2D BakeAt(DayDialPlugin dial, float fraction)
        {
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = fraction;
            Session.Step();
            return (Texture2D)World.Get(dial, "_scene");
        }

        [Fact]
        public void DialBakesDayAndNightFromTheDayFraction()
        {
            World.Boot();
            var dial = World.Plugin<DayDialPlugin>();
            Assert.True(World.Logged("Villagers.DayDial loaded"));

            // The sky just above the horizon at the dial's centre column.
            Color noon = BakeAt(dial, 0.5f).GetPixel(32, 58);
            Assert.Equal(128, (int)World.Get(dial, "_sceneStep"));
            Color midnight = BakeAt(dial, 0.0f).GetPixel(32, 58);
            Assert.Equal(0, (int)World.Get(dial, "_sceneStep"));
            Assert.True(noon.b > 0.6f && noon.grayscale > 0.4f, "noon sky is bright blue: " + noon);
            Assert.True(midnight.grayscale < 0.15f, "midnight sky is dark: " + midnight);

            // Not baked when the minimap is not in its small mode, nor when the dial is disabled.
            Minimap.instance.m_mode = Minimap.MapMode.Large;
            BakeAt(dial, 0.25f);
            Assert.Equal(0, (int)World.Get(dial, "_sceneStep"));
            Minimap.instance.m_mode = Minimap.MapMode.Small;
            var enabled = (ConfigEntry<bool>)World.Get(dial, "_enabled");
            enabled.Value = false;
            BakeAt(dial, 0.25f);
            Assert.Equal(0, (int)World.Get(dial, "_sceneStep"));
            enabled.Value = true;
            BakeAt(dial, 0.25f);
            Assert.Equal(64, (int)World.Get(dial, "_sceneStep"));

            // Five entries in the new file, with the old install's value carried over.
            string cfg = File.ReadAllText(Path.Combine(Session.Root, "config", "milano.villagers.daydial.cfg"));
            foreach (var key in new[] { "Enabled", "Size", "FollowMinimap", "OffsetX", "OffsetY = 12" }) Assert.Contains(key, cfg);
        }
    }
}
