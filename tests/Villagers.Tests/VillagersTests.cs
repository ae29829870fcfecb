/*
 * Checks that the plug-in loads with its patches in place and that its internal mesh builder makes
 * correct box and beam geometry. The load test asks the patch library which methods carry patches
 * owned by the plug-in's GUID, looks for each expected target by type and method name, then checks
 * some effects of those patches. The mesh test reaches the non-public MeshBuilder by reflection
 * and checks vertex counts, normals, winding and bounds through AssertClosedBox and Near.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Villagers.Example;
using Xunit;

namespace Villagers.Tests
{
    public class VillagersTests
    {
        [Fact]
        public void LoadsWithEveryPatchApplied()
        {
            World.Boot();
            World.Plugin<VillagersPlugin>();
            Assert.True(World.Logged("Villagers-Velsavik 0.24.0 loaded."));
            // A line beginning "Patch " and containing " failed" would report a patch that did not
            // apply.
            lock (Session.Lines) Assert.DoesNotContain(Session.Lines, l => l.StartsWith("Patch ") && l.Contains(" failed"));

            // Every one of the 15 targets carries this plug-in's patch.
            var patched = Harmony.GetAllPatchedMethods()
                .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(VillagersPlugin.PluginGuid))
                .Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            // ByUsagePieceList..ctor has two dots because a constructor's reflected name is .ctor.
            foreach (var target in new[] { "Terminal.InitTerminal", "ZNetScene.Awake", "ObjectDB.Awake", "ObjectDB.CopyOtherDB", "ByUsagePieceList..ctor",
                "Bed.Awake", "Bed.GetHoverText", "Chair.IsInUse", "Piece.SetCreator", "Fireplace.Awake", "Game.Start",
                "Pathfinding.SetupAgents", "Pathfinding.BuildTile", "Pathfinding.FindGround", "Pathfinding.ConnectAlongEdge" })
                Assert.Contains(target, patched);

            // The scene's wake built the villager from the player; the tile build's two calls were redirected.
            Assert.NotNull(ZNetScene.instance.GetPrefab("Villager_Velsavik").GetComponent<Villager>());
            Assert.True(World.Logged("doors left out of its map: True, markups True, source filter True"));
            // A new build menu gets the Village tab.
            Assert.Contains("Village", new ByUsagePieceList("Hammer").GetTabNames());
        }

        [Fact]
        public void MeshBuilderGivesBoxAndBeamGeometry()
        {
            World.Boot();
            Type type = typeof(VillagersPlugin).Assembly.GetType("Villagers.Visuals.MeshBuilder");
            // The true argument lets Activator call a non-public constructor.
            object builder = Activator.CreateInstance(type, true);
            // The two Vector3 parameter types pick out this one Box method.
            MethodInfo box = type.GetMethod("Box", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(Vector3), typeof(Vector3) }, null);
            MethodInfo beam = type.GetMethod("Beam", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo build = type.GetMethod("Build", BindingFlags.Instance | BindingFlags.NonPublic);

            // A box: 6 faces of 2 triangles, each with its own 3 vertices, normals out of the box.
            box.Invoke(builder, new object[] { new Vector3(1f, 2f, 3f), new Vector3(2f, 4f, 6f) });
            var mesh = (Mesh)build.Invoke(builder, new object[] { "box" });
            AssertClosedBox(mesh, new Vector3(1f, 2f, 3f));
            Near(new Vector3(0f, 0f, 0f), mesh.bounds.min);
            Near(new Vector3(2f, 4f, 6f), mesh.bounds.max);

            // A beam from one point to another: a box along the beam, width across, depth up.
            builder = Activator.CreateInstance(type, true);
            // From (0,1,0) to (0,1,4) with width 0.2, depth 0.1 and Vector3.up as up, the box
            // spans x ±0.1, y 1±0.05 and z 0 to 4, centred on (0,1,2).
            beam.Invoke(builder, new object[] { new Vector3(0f, 1f, 0f), new Vector3(0f, 1f, 4f), 0.2f, 0.1f, Vector3.up });
            mesh = (Mesh)build.Invoke(builder, new object[] { "beam" });
            AssertClosedBox(mesh, new Vector3(0f, 1f, 2f));
            Near(new Vector3(-0.1f, 0.95f, 0f), mesh.bounds.min);
            Near(new Vector3(0.1f, 1.05f, 4f), mesh.bounds.max);
        }

        /// <summary>
        /// Vectors are compared within 1e-4 to allow for float error, and the failure message shows
        /// both.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-4f, expected + " != " + actual);

        private static void AssertClosedBox(Mesh mesh, Vector3 center)
        {
            Vector3[] v = mesh.vertices, n = mesh.normals;
            int[] t = mesh.triangles;
            // 36 is 6 faces × 2 triangles × 3 vertices, with no vertex shared between triangles.
            Assert.Equal(36, v.Length);
            Assert.Equal(36, t.Length);
            // Each normal is rounded to whole numbers, and counting the distinct results confirms
            // six axis directions.
            Assert.Equal(6, n.Select(x => (Mathf.RoundToInt(x.x), Mathf.RoundToInt(x.y), Mathf.RoundToInt(x.z))).Distinct().Count());
            for (int i = 0; i < t.Length; i += 3)
            {
                Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
                Vector3 face = Vector3.Cross(b - a, c - a).normalized;
                // Winding and normal agree, and both point away from the box's centre.
                Assert.True(Vector3.Dot(face, n[t[i]]) > 0.99f);
                // The triangle's centre minus the box's centre points outward, so a positive dot
                // product means the face points away from the box.
                Assert.True(Vector3.Dot(face, (a + b + c) / 3f - center) > 0f);
            }
        }
    }
}
