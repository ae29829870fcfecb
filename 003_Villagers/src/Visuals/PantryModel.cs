/*
 * Builds a stocked larder prop as a child of an existing pantry object, out of procedural meshes
 * plus copied barrel prefabs. Build first looks up a dark wood material and gives up, leaving the
 * pantry as it was, if none is found; otherwise it derives painted colour variants and places
 * every piece relative to an origin taken from the pantry's own mesh bounds. Geometry is gathered
 * into one MeshBuilder per material and box colliders into a list, and both are only turned into
 * objects at the end, under a single "VillagePantry" child. A fixed random seed makes the sags and
 * scatter identical on every build.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Villagers.Visuals
{
    /// <summary>
    /// Village pantry dressing: an open shelf cabinet under a plank canopy carried by two posts,
    /// stocked with turnips, cloth, pots, cheeses and bread, foods hanging from the front rail,
    /// barrels and sacks at the sides. Everything uses painted copies of one dark wood material.
    ///
    /// Origin: the cabinet stands on the horizontal centre of the pantry's own bounds, at local
    /// height 0.
    /// </summary>
    internal static class PantryModel
    {
        /// <summary>
        /// Width matches the shelf slabs, whose ends meet the legs at x = ±1; Height is the leg
        /// height, so the cabinet spans y 0 to 2.
        /// </summary>
        private const float Width = 2f;
        private const float Depth = 0.6f;
        private const float Height = 2f;
        // Top rail height.
        private const float BeamY = 2.25f;

        /// <summary>
        /// Expects the pantry's meshes to be present already, since its bounds set the origin. Each
        /// call creates thirteen new tracked materials and a new "VillagePantry" child, so calling
        /// it twice on the same pantry doubles the dressing.
        /// </summary>
        internal static void Build(ZNetScene scene, GameObject pantry)
        {
            var woodMaterial = ModelKit.DarkWood(scene);
            if (woodMaterial == null)
            {
                VillagersPlugin.Log.LogWarning("Wood material not found: the pantry keeps the plain chest look.");
                return;
            }
            // Materials are only created once the wood template is known, so the early return
            // above leaves nothing for ModelKit.ReleaseCreated to clean up.
            var p = new Paints
            {
                Clay = Paint(woodMaterial, "clay", new Color(0.55f, 0.30f, 0.18f)),
                Lid = Paint(woodMaterial, "lid", new Color(0.40f, 0.22f, 0.13f)),
                Cheese = Paint(woodMaterial, "cheese", new Color(0.90f, 0.72f, 0.30f)),
                Bread = Paint(woodMaterial, "bread", new Color(0.62f, 0.40f, 0.20f)),
                Ham = Paint(woodMaterial, "ham", new Color(0.55f, 0.22f, 0.16f)),
                Sausage = Paint(woodMaterial, "sausage", new Color(0.42f, 0.14f, 0.10f)),
                Garlic = Paint(woodMaterial, "garlic", new Color(0.88f, 0.84f, 0.72f)),
                Herbs = Paint(woodMaterial, "herbs", new Color(0.30f, 0.48f, 0.20f)),
                Burlap = Paint(woodMaterial, "burlap", new Color(0.58f, 0.48f, 0.32f)),
                Turnip = Paint(woodMaterial, "turnip", new Color(0.78f, 0.62f, 0.75f)),
                Leaf = Paint(woodMaterial, "leaf", new Color(0.25f, 0.55f, 0.20f)),
                Cloth = Paint(woodMaterial, "cloth", new Color(0.55f, 0.15f, 0.12f)),
                Rope = Paint(woodMaterial, "rope", new Color(0.45f, 0.36f, 0.24f)),
            };
            // Measured before the new child is added, so the larder never feeds back into its own
            // origin; a pantry with no rendered mesh yields empty bounds and the origin falls on
            // its local zero.
            var bounds = ModelKit.LocalBounds(pantry.transform, pantry.transform);
            var origin = new Vector3(bounds.center.x, 0f, bounds.center.z);

            // Added with an identity local transform, so this child's space equals the pantry's
            // and every position computed from origin can be used directly for meshes, barrels and
            // colliders.
            var parent = new GameObject("VillagePantry") { layer = pantry.layer };
            parent.transform.SetParent(pantry.transform, false);

            // Keying builders by material merges all parts of one colour into a single mesh, so
            // the emitted object count equals the number of distinct materials used.
            var builders = new Dictionary<Material, MeshBuilder>();
            MeshBuilder B(Material mat)
            {
                if (!builders.TryGetValue(mat, out var b))
                {
                    b = new MeshBuilder();
                    builders[mat] = b;
                }
                return b;
            }
            var main = B(woodMaterial);
            var colliders = new List<(Vector3 center, Vector3 size)>();
            // Every Rand call consumes the next value of this seeded sequence, so inserting or
            // removing a call shifts every later sag and position.
            var rand = new System.Random(8128);
            float Rand(float min, float max)
            {
                return min + (float)rand.NextDouble() * (max - min);
            }

            // Cabinet: two side legs, shelf slabs with a front lip, back boards behind everything.
            var interiorCenter = origin + new Vector3(0f, 0f, -0.3f);
            float[] shelfYs = { 0.1f, 0.72f, 1.32f, 1.96f };
            foreach (var sx in new[] { -1f, 1f })
            {
                // Legs are centred at y = 1 with height 2, standing from the floor to the cabinet
                // top.
                main.Box(interiorCenter + new Vector3(sx, 1f, 0f), new Vector3(0.08f, Height, Depth));
            }
            foreach (var sy in shelfYs)
            {
                main.Box(interiorCenter + new Vector3(0f, sy, 0f), new Vector3(Width, 0.05f, Depth));
                // The lip sits 0.28 forward of the slab centre, on the front edge of the 0.6-deep
                // shelf, raised 0.06 so goods appear to rest behind it.
                main.Box(interiorCenter + new Vector3(0f, sy + 0.06f, 0.28f), new Vector3(Width, 0.08f, 0.03f));
            }
            // Boards 0.19 wide at a 0.2 pitch from x = -0.9 leave 0.01 gaps and reach about ±1 at
            // the outer edges; z = -0.285 puts them on the rear edge.
            for (float x = -0.9f; x < 1.0f; x += 0.2f)
            {
                main.Box(interiorCenter + new Vector3(x, 1f, -0.285f), new Vector3(0.19f, Height, 0.03f));
            }

            // Canopy over the cabinet: planks sloping from the rear down towards the front rail,
            // each with a slight random sag.
            float boardFront = interiorCenter.z + 0.3f + 0.25f;
            // With origin.z = 0 the planks run from z = -0.65, behind the cabinet, to z = 0.25,
            // ahead of its front.
            float boardBack = interiorCenter.z - 0.3f - 0.05f;
            // Planks are 0.15 wide at a 0.16 pitch and centred half a pitch in from x, covering
            // roughly x = -1.12 to 1.12.
            for (float x = -1.12f; x < 1.12f; x += 0.16f)
            {
                // The rear end sits at 2.32 and the front end at 2.05 to 2.08, so each plank falls
                // towards the front by a slightly different amount.
                float sag = Rand(0f, 0.03f);
                main.Beam(new Vector3(origin.x + x + 0.08f, BeamY + 0.07f, boardBack),
                    new Vector3(origin.x + x + 0.08f, 2.08f - sag, boardFront), 0.15f, 0.035f, Vector3.up);
            }
            // One block covers the whole cabinet body: floor to y = 2, slightly wider than the
            // legs.
            colliders.Add((interiorCenter + Vector3.up * 1f, new Vector3(2.1f, 2f, 0.6f)));

            // Floor shelf: three trays, turnips with leaves in the outer ones, rolled cloth in
            // the middle one.
            for (int i = 0; i < 3; i++)
            {
                // Trays sit at x = -0.65, 0 and 0.65 and span y 0.125 to 0.375; contents are
                // placed at 0.4, on the tray top.
                var tray = interiorCenter + new Vector3(-0.65f + i * 0.65f, shelfYs[0] + 0.15f, 0.05f);
                main.Box(tray, new Vector3(0.5f, 0.25f, 0.4f));
                for (int j = 0; j < 5; j++)
                {
                    var pos = tray + new Vector3(Rand(-0.18f, 0.18f), 0.15f, Rand(-0.12f, 0.12f));
                    // The middle tray (i == 1) gets larger cloth rolls and no leaves; the outer
                    // two get turnips, each topped by a leaf tuft.
                    B(i == 1 ? p.Cloth : p.Turnip).Sphere(pos, i == 1 ? 0.09f : 0.065f, 5, 8);
                    if (i != 1)
                    {
                        B(p.Leaf).Frustum(pos + Vector3.up * 0.05f, 0.02f, 0.035f, 0f, 0.08f, 5);
                    }
                }
            }
            for (int i = 0; i < 6; i++)
            {
                // Six pots at a 0.32 pitch run from x = -0.8 to 0.8, resting on the second shelf.
                var pos = interiorCenter + new Vector3(-0.8f + i * 0.32f, shelfYs[1] + 0.03f, 0.04f);
                float bottomR = Rand(0.09f, 0.12f), height = Rand(0.24f, 0.34f);
                // The random height splits 60/40 between the two clay sections, with the lid
                // placed exactly at the full height, so pot proportions hold whatever values are
                // drawn.
                B(p.Clay).Frustum(pos, bottomR * 0.75f, bottomR, 0f, height * 0.6f, 10);
                B(p.Clay).Frustum(pos + Vector3.up * (height * 0.6f), bottomR, bottomR * 0.65f, 0f, height * 0.4f, 10);
                B(p.Lid).Frustum(pos + Vector3.up * height, bottomR * 0.7f, bottomR * 0.5f, 0f, 0.04f, 10);
            }
            for (int i = 0; i < 3; i++)
            {
                // Three cheeses at x = -0.75, -0.43 and -0.11 fill the left half of the third
                // shelf, leaving the right half to the bread.
                var pos = interiorCenter + new Vector3(-0.75f + i * 0.32f, shelfYs[2] + 0.03f, 0.03f);
                // Each cheese is two stacked wheels, the upper one slightly narrower and shorter.
                B(p.Cheese).Frustum(pos, 0.13f, 0.13f, 0f, 0.10f, 14);
                B(p.Cheese).Frustum(pos + Vector3.up * 0.10f, 0.12f, 0.12f, 0f, 0.09f, 14);
            }
            for (int i = 0; i < 4; i++)
            {
                var pos = interiorCenter + new Vector3(0.2f + i * 0.2f, shelfYs[2] + 0.1f, Rand(-0.05f, 0.08f));
                var rot = Quaternion.Euler(0f, Rand(-25f, 25f), 0f);
                // The box is given explicit axes rotated by the random yaw, so each loaf turns up
                // to 25 degrees either way about the vertical.
                B(p.Bread).Box(pos, rot * Vector3.right, Vector3.up, rot * Vector3.forward, new Vector3(0.08f, 0.06f, 0.13f));
                B(p.Bread).Sphere(pos + Vector3.up * 0.05f, 0.08f, 4, 8);
            }

            // Top rail: two forward posts carrying a front beam, each braced back to the cabinet,
            // with ropes hanging hams, sausages, garlic and herbs below.
            var frontZ = origin.z + 0.5f;
            foreach (var postX in new[] { -1.05f, 1.05f })
            {
                // Posts rise from the floor at frontZ to just above the rail; their colliders
                // cover 0 to BeamY only.
                main.Beam(new Vector3(origin.x + postX, 0f, frontZ),
                    new Vector3(origin.x + postX, BeamY + 0.08f, frontZ), 0.1f, 0.1f, Vector3.forward);
                colliders.Add((new Vector3(origin.x + postX, BeamY / 2f, frontZ), new Vector3(0.12f, BeamY, 0.12f)));
                // Braces run from the cabinet top at its centre depth up to the rail, tying the
                // posts back to the cabinet.
                main.Beam(new Vector3(origin.x + postX, 2.05f, interiorCenter.z),
                    new Vector3(origin.x + postX, BeamY, frontZ), 0.07f, 0.07f, Vector3.right);
            }
            // The rail runs from x = -1.2 to 1.2, overhanging the posts at ±1.05 by 0.15 on each
            // side.
            main.Beam(new Vector3(origin.x - 1f - 0.2f, BeamY, frontZ),
                new Vector3(origin.x + 1f + 0.2f, BeamY, frontZ), 0.1f, 0.1f, Vector3.up);
            // Six hooks cycle through four item kinds by i % 4: ham, sausages, garlic, herbs, then
            // ham and sausages again.
            float[] hangXs = { -0.85f, -0.5f, -0.2f, 0.1f, 0.4f, 0.7f };
            Vector3 rail = default;
            for (int i = 0; i < hangXs.Length; i++)
            {
                rail = new Vector3(origin.x + hangXs[i], BeamY - 0.05f, frontZ);
                // Rope drop is random between 0.15 and 0.3; node is the rope's lower end, and
                // every item hangs below it.
                var drop = Rand(0.15f, 0.3f);
                B(p.Rope).Beam(rail, rail - Vector3.up * drop, 0.015f, 0.015f, Vector3.forward);
                var node = rail - Vector3.up * drop;
                switch (i % 4)
                {
                    case 0: // ham with knuckle
                        B(p.Ham).Sphere(node - Vector3.up * 0.28f, 0.16f, 6, 10);
                        B(p.Ham).Frustum(node - Vector3.up * 0.2f, 0.13f, 0.05f, 0f, 0.2f, 10);
                        B(p.Garlic).Frustum(node - Vector3.up * 0.02f, 0.025f, 0.025f, 0f, 0.05f, 6);
                        break;
                    case 1: // sausage string
                        for (int k = 0; k < 4; k++)
                        {
                            // Links are 0.11 apart and alternate 0.015 left and right, giving a
                            // slight zigzag down the string.
                            B(p.Sausage).Sphere(node - Vector3.up * (0.06f + k * 0.11f) + Vector3.right * (k % 2 == 0 ? 0.015f : -0.015f),
                                0.05f, 4, 8);
                        }
                        break;
                    case 2: // garlic
                        for (int k = 0; k < 5; k++)
                        {
                            // Bulbs are 0.08 apart and alternate 0.035 either side, a wider zigzag
                            // than the sausages.
                            B(p.Garlic).Sphere(node - Vector3.up * (0.05f + k * 0.08f) + Vector3.right * (k % 2 == 0 ? 0.035f : -0.035f),
                                0.045f, 4, 8);
                        }
                        break;
                    default: // rolled dried herbs
                        B(p.Rope).Frustum(node - Vector3.up * 0.06f, 0.02f, 0.02f, 0f, 0.06f, 6);
                        B(p.Herbs).Frustum(node - Vector3.up * 0.32f, 0.11f, 0.03f, 0f, 0.26f, 8);
                        break;
                }
            }

            // Two barrels at the left of the cabinet (a plain cylinder when the barrel prefab is
            // missing).
            foreach (var barrelSpot in new[] { origin + new Vector3(-1.45f, 0f, -0.1f), origin + new Vector3(-1.4f, 0f, 0.6f) })
            {
                // Colliders are stripped from the copy; the block added below covers the barrel
                // whether the prefab or the fallback is used.
                var barrel = ModelKit.CopyVisual(scene, "piece_chest_barrel", parent.transform, false);
                if (barrel != null)
                {
                    // Fitted to 0.95 tall with its width capped at 0.7, matching the fallback
                    // cylinder's height and the collider.
                    var barrelBounds = ModelKit.FitHeight(barrel, parent.transform, 0.95f, 0.7f);
                    // Bounds are in the new child's space, the same space as the barrel's
                    // localPosition, so this shift sets the barrel bottom on y = 0 and centres it
                    // over the spot.
                    barrel.transform.localPosition += new Vector3(barrelSpot.x - barrelBounds.center.x, -barrelBounds.min.y, barrelSpot.z - barrelBounds.center.z);
                }
                else
                {
                    // Without the prefab the barrel becomes a wood cylinder of radius 0.3 and the
                    // same 0.95 height.
                    main.Frustum(barrelSpot, 0.3f, 0.3f, 0f, 0.95f, 12);
                }
                // Centred at 0.47 with height 0.95, the block reaches from the floor to about the
                // barrel top.
                colliders.Add((barrelSpot + Vector3.up * 0.47f, new Vector3(0.65f, 0.95f, 0.65f)));
            }

            // Burlap sacks (squashed ball, tied mouth) at the right of the cabinet.
            foreach (var (pos, r) in new[] { (new Vector3(1.4f, 0f, -0.05f), 0.32f), (new Vector3(1.5f, 0f, 0.5f), 0.27f) })
            {
                var wp = origin + pos;
                // The ball's centre is raised by its radius so it rests on the floor; with r =
                // 0.32 the neck starts at 0.56 and the rope band at about 0.59.
                B(p.Burlap).Sphere(wp + Vector3.up * r, r, 6, 10, 2f);
                B(p.Burlap).Frustum(wp + Vector3.up * (r * 1.75f), r * 0.35f, r * 0.2f, 0f, r * 0.45f, 8);
                B(p.Rope).Frustum(wp + Vector3.up * (r * 1.85f), r * 0.25f, r * 0.25f, 0f, 0.04f, 8);
            }

            // One collider block over the right-side sacks.
            colliders.Add((origin + new Vector3(1.45f, 0.3f, 0.2f), new Vector3(0.7f, 0.6f, 1.1f)));

            // A low box of turnips in front of the cabinet's right half.
            var turnipBox = origin + new Vector3(0.6f, 0f, 0.95f);
            // Centring the 0.34-tall box at 0.17 seats it on the floor; turnips at 0.37 sit just
            // above its top.
            main.Box(turnipBox + Vector3.up * 0.17f, new Vector3(0.6f, 0.34f, 0.42f));
            for (int j = 0; j < 6; j++)
            {
                var pos = turnipBox + new Vector3(Rand(-0.22f, 0.22f), 0.37f, Rand(-0.15f, 0.15f));
                B(p.Turnip).Sphere(pos, 0.07f, 5, 8);
                B(p.Leaf).Frustum(pos + Vector3.up * 0.05f, 0.02f, 0.04f, 0f, 0.1f, 5);
            }
            colliders.Add((turnipBox + Vector3.up * 0.2f, new Vector3(0.6f, 0.4f, 0.42f)));

            int index = 0;
            foreach (var (mat, builder) in builders)
            {
                // Names follow the dictionary's enumeration, pantry_0 upwards, one object per
                // material.
                ModelKit.Emit(parent.transform, "pantry_" + (index++), builder, mat);
            }
            // Colliders come last and are all axis-aligned, each a separate child on the pantry's
            // layer.
            foreach (var (center, size) in colliders)
            {
                ModelKit.AddBoxCollider(parent.transform, center, size, Quaternion.identity);
            }
            VillagersPlugin.Log.LogInfo("Village pantry built (stocked larder cabinet, hanging food, barrels, sacks).");
        }

        /// <summary>
        /// The shared prefix keeps every pantry material name distinct from other painted copies of
        /// the same wood.
        /// </summary>
        private static Material Paint(Material template, string name, Color color)
        {
            return ModelKit.Painted(template, "villagers_pantry_" + name, color);
        }

        // 'Painted' materials for the foods and household goods.
        private sealed class Paints
        {
            /// <summary>
            /// Each field holds its own tracked copy of the wood material, differing only in flat
            /// base colour.
            /// </summary>
            public Material Clay, Lid, Cheese, Bread, Ham, Sausage, Garlic, Herbs, Burlap, Turnip, Leaf, Cloth, Rope;
        }
    }
}
