/*
 * Integration tests that boot the game world through the World and Session harness and check the
 * core plug-in. They cover its load order after Jotunn, its Harmony patches, the pieces and
 * prefabs it registers, and admin console commands that spawn villagers at a Village Stone. Each
 * test calls World.Boot first and reads results back through log lines and game singletons.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Villagers.Example;
using Xunit;

namespace Villagers.Tests
{
    public class CoreTests
    {
        [Fact]
        public void CoreLoadsAfterJotunnWithEveryPatchApplied()
        {
            World.Boot();
            World.Plugin<CorePlugin>();
            var order = Chainloader.PluginInfos.Keys.ToList();
            // The check assumes PluginInfos keys come in load order, so Jotunn's GUID must come
            // before the core's.
            Assert.True(order.IndexOf(Jotunn.Main.ModGuid) < order.IndexOf("milano.villagers.core"));
            Assert.True(World.Logged("Villagers.Core loaded"));
            Assert.False(World.Logged("Patching exception"));

            // Only attributes on types are read, including nested patch classes; entries without a
            // declaring type are skipped, and the rest resolve to their target MethodInfo through
            // AccessTools.
            var patched = typeof(CorePlugin).Assembly.GetTypes()
                .SelectMany(t => t.GetCustomAttributes<HarmonyPatch>(false)).Select(a => a.info)
                .Where(i => i.declaringType != null)
                .Select(i => AccessTools.Method(i.declaringType, i.methodName, i.argumentTypes))
                .ToList();
            // This pins the number of patch targets, so adding or removing a patch class means
            // updating it.
            Assert.Equal(14, patched.Count);
            foreach (var m in patched)
            {
                var info = Harmony.GetPatchInfo(m);
                // GetPatchInfo gives null for an unpatched method, so a missing patch and a patch
                // owned by someone else both fail, naming the method.
                Assert.True(info != null && info.Owners.Contains("milano.villagers.core"), m.DeclaringType.Name + "." + m.Name + " is not patched");
            }
        }

        [Fact]
        public void ContentIsRegisteredWithTheGame()
        {
            World.Boot();
            string[] pieces = { "vv_village_stone", "vv_job_board", "vv_roster_board", "vv_summon_altar", "vv_storage_box", "vv_expedition_portal" };
            // The hammer's build-piece table is where each registered piece must appear.
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            foreach (var name in pieces)
            {
                var prefab = ZNetScene.instance.GetPrefab(name);
                // Assert.True on a GameObject uses Unity's bool conversion, so a missing prefab
                // fails with its name.
                Assert.True(prefab, name);
                Assert.Contains(prefab, hammer.m_pieces);
            }
            Assert.NotNull(ZNetScene.instance.GetPrefab("vv_village_stone").GetComponent<VillageStone>());
            Assert.NotNull(ZNetScene.instance.GetPrefab("vv_villager").GetComponent<VillagerBrain>());
            // Exactly seven stone ids must be non-empty and exist both as an item and as a network
            // prefab.
            Assert.Equal(7, Recruitment.StoneIds.Count(id => !string.IsNullOrEmpty(id) && ObjectDB.instance.GetItemPrefab(id) && ZNetScene.instance.GetPrefab(id)));
            Assert.False(World.Logged("FATAL"));
        }

        [Fact]
        public void AdminCommandsReachTheServerAndSpawnVillagersAtTheStone()
        {
            World.Boot();
            var before = VillagersApi.AllVillagers();
            var others = UnityEngine.Object.FindObjectsOfType<VillageStone>();
            Player.m_localPlayer.transform.position = Vector3.zero;   // other tests build their villages far from here
            Session.Type("spawn vv_village_stone");
            // Removing the stones that existed before leaves exactly the one just spawned.
            var stone = UnityEngine.Object.FindObjectsOfType<VillageStone>().Except(others).Single();
            Session.Type("vv_spawn 2");
            var spawned = VillagersApi.AllVillagers().Except(before).ToArray();
            Assert.Equal(2, spawned.Length);
            // Each new villager must stand within 8 units of that stone.
            Assert.All(spawned, v => Assert.True(Vector3.Distance(v.transform.position, stone.transform.position) < 8f));

            Session.Type("vv_status");
            foreach (var v in spawned) Assert.True(World.Logged(v.Npc + " the "), v.Npc + " not listed");
            Assert.True(World.Logged("Village: beds 0"));

            Session.Type("vv_give");
            // vv_give with no prefab name must log its usage line.
            Assert.True(World.Logged("usage: vv_give <PrefabName> [count]"));
        }
    }
}
