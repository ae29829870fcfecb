using System;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Villagers.Example;
using Xunit;

namespace Villagers.Tests
{
    public class VillagersPiecesTests
    {
        private static PieceTable Hammer() =>
            ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        private static string Cost(GameObject prefab) =>
            string.Join(",", prefab.GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

        // Rewrites one line of the plug-in's config file and steps frames until the watcher's reload ran.
        private static void EditConfig(string key, string value, Func<bool> done)
        {
            string path = Path.Combine(Session.Root, "config", VillagersPlugin.PluginGuid + ".cfg");
            var lines = File.ReadAllLines(path).Select(l => l.StartsWith(key + " =") ? key + " = " + value : l).ToArray();
            File.WriteAllLines(path, lines);
            for (int i = 0; i < 100 && !done(); i++) { Thread.Sleep(20); Session.Step(); }
        }

        [Fact]
        public void VillagePiecesAreInTheHammersVillageTab()
        {
            World.Boot();
            var list = new ByUsagePieceList("Hammer");
            int tab = list.GetTabNames().ToList().IndexOf("Village");
            var pieces = list.GetPieces(Hammer(), tab);
            Assert.Equal(new[] { "WoodcutterLodge_Velsavik", "StonecutterQuarry_Velsavik", "VillageFarm_Velsavik", "FieldZone_Velsavik",
                "StokerShed_Velsavik", "CaretakerWorkshop_Velsavik", "VillagePathMarker_Velsavik", "VillageArmory_Velsavik",
                "VillageStorehouse_Velsavik", "VillagePantry_Velsavik", "VillageHorn_Velsavik", "VillageHall_Velsavik" }, pieces.Select(p => p.name));
            var lodge = pieces[0];
            Assert.Equal("Wood:20,Stone:6", Cost(lodge));
            // Each carries its procedural model: meshes with triangles.
            Assert.All(pieces, p => Assert.Contains(p.GetComponentsInChildren<MeshFilter>(true), f => f.sharedMesh != null && f.sharedMesh.triangles.Length > 0));

            // A changed cost in the file is applied when the watcher reloads it.
            EditConfig("LodgeRequirements", "Wood:5,Flint:2", () => Cost(lodge) == "Wood:5,Flint:2");
            Assert.Equal("Wood:5,Flint:2", Cost(lodge));
            Assert.True(World.Logged("Config reloaded."));
            EditConfig("LodgeRequirements", "Wood:20,Stone:6", () => Cost(lodge) == "Wood:20,Stone:6");
        }
    }
}
