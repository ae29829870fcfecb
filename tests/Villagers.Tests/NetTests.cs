/*
 * Boots the shared world, loads the net plugin and checks how it is wired in: it loads after
 * Jotunn and the core, its Harmony id owns eight patches, and it registers seven vn_ RPCs and nine
 * vn_ console commands. It then writes a player lines file, reloads it from the console, checks
 * which lines win, and restores the installed text in a finally block so the line count returns to
 * what it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Villagers.Example;
using Villagers.Net;
using Xunit;

namespace Villagers.Tests
{
    public class NetTests
    {
        [Fact]
        public void NetLoadsAfterCoreWithEveryPatchItsRpcsCommandsAndLines()
        {
            World.Boot();
            World.Plugin<NetPlugin>();
            var order = Chainloader.PluginInfos.Keys.ToList();
            int net = order.IndexOf(NetPlugin.Guid);
            // Load order is read from the key order of Chainloader.PluginInfos; both dependencies
            // must come before the net plugin.
            Assert.True(order.IndexOf(Jotunn.Main.ModGuid) < net && order.IndexOf("milano.villagers.core") < net);
            Assert.False(World.Logged("[ValheimNet] patch"));

            var targets = new[]
            {
                AccessTools.Method(typeof(RosterBoard), "Stats"), AccessTools.Method(typeof(VillagerBrain), "GetHoverText"),
                AccessTools.Method(typeof(Character), "OnDeath"), AccessTools.Method(typeof(Player), "OnDeath"),
                AccessTools.Method(typeof(Character), "ApplyDamage"), AccessTools.Method(typeof(Chat), "SendText"),
                AccessTools.Method(typeof(Player), "OnSpawned"), AccessTools.Method(typeof(FejdStartup), "Start"),
            };
            // GetPatchInfo gives null for an unpatched method, so the ?. with == true turns that
            // into a failed assert that names Type.Method.
            foreach (var m in targets)
                Assert.True(Harmony.GetPatchInfo(m)?.Owners.Contains(NetPlugin.Guid) == true, m.DeclaringType.Name + "." + m.Name + " is not patched");

            // The private RPC list is read by reflection, and only vn_ names are counted, so other
            // mods' RPCs do not change the seven.
            var rpcs = ((IEnumerable<CustomRPC>)World.Get(NetworkManager.Instance, "_rpcs")).Select(r => r.Name);
            Assert.Equal(7, rpcs.Count(n => n.StartsWith("vn_")));
            Assert.Equal(9, Terminal.commands.Keys.Count(k => k.StartsWith("vn_")));
            Assert.False(World.Logged("console command vn_spawn was already added by another mod"));

            // The embedded lines are installed as lines.txt; the player's own file is merged over them on reload.
            string path = Path.Combine(NetPlugin.ConfigDir, "lines.txt");
            string installed = File.ReadAllText(path);
            int count = NetPlugin.Lines.Count;
            Assert.True(count > 100);
            Assert.Contains("boss.generic.spawn|", installed);
            try
            {
                // Lines are key|text with {player} or {name} placeholders; a # line is a comment.
                File.WriteAllText(path, "# the player's own\nboss.generic.spawn|Kneel, {player}.\nvillager.task.Smelting|{name} loves the smelter.\n");
                Session.Type("vn_reload");
                var rng = new Random(1);
                // The player's line replaces the embedded ones for that key, so Pick returns it
                // with the placeholder filled.
                Assert.Equal("Kneel, Bjorn.", NetPlugin.Lines.Pick(rng, "boss.generic.spawn", "player", "Bjorn"));
                Assert.Equal("Ulf loves the smelter.", NetPlugin.Lines.Pick(rng, "villager.task.Smelting", "name", "Ulf"));
                // This key is absent from the player's file yet still resolves, so the embedded
                // lines survive the merge.
                Assert.NotNull(NetPlugin.Lines.Pick(rng, "boss.generic.death", "player", "Bjorn"));
                Assert.True(World.Logged("reloaded: " + NetPlugin.Lines.Count + " lines"));
            }
            finally
            {
                // The installed text is put back and reloaded so later tests see the embedded
                // lines.
                File.WriteAllText(path, installed);
                Session.Type("vn_reload");
            }
            Assert.Equal(count, NetPlugin.Lines.Count);
        }
    }
}
