/*
 * Builds the Village Hall's visible model and its collision boxes from generated geometry and
 * attaches them under the given object. Every material is derived from the scene's dark wood,
 * falling back to wood or plank when a lookup finds nothing, and the build stops early with a
 * warning if no wood exists. Each part is added to the MeshBuilder for its material through a
 * local lookup, so all geometry sharing a material ends up in one emitted object. Collider boxes
 * are gathered alongside and added only after all meshes are emitted.
 */
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Villagers.Visuals
{
    /// <summary>
    /// The Village Hall: a timber-framed notice board.
    ///
    /// The front is legible from a distance: a wide notice board with seven
    /// individual sheets of paper under a pitched plank roof that sheds water to
    /// the front and back. On the near side, a lectern holds the village ledger
    /// and a small lantern hangs at the board's side.
    /// </summary>
    internal static class HallModel
    {
        /// <summary>
        /// Half the distance between the two posts; the board rails run post to post and the ridge
        /// beam overhangs it by 0.25 on each side.
        /// </summary>
        private const float HalfWidth = 1.15f;
        /// <summary>
        /// The back-wall planks, centred at 1.4 with height 1.3, span exactly from BoardBottom to
        /// BoardTop and so line up with the two rails.
        /// </summary>
        private const float BoardBottom = 0.75f;
        private const float BoardTop = 2.05f;
        /// <summary>
        /// Posts rise to this height and their caps start there; the post colliders are centred at
        /// half of it, so they reach from the ground to the top.
        /// </summary>
        private const float PostHeight = 2.45f;

        internal static void Build(ZNetScene scene, GameObject hall)
        {
            Material wood = ModelKit.DarkWood(scene);
            // Returning here happens before the root object is created, so the hall gets no child
            // objects and no colliders.
            if (wood == null)
            {
                VillagersPlugin.Log.LogWarning("Wood material not found: the Village Hall has no model.");
                return;
            }

            // If none of the plank-like materials is found, the tint is applied to the dark wood
            // instead; paper and leather fall back to this plank material in turn when no rags
            // material exists.
            Material plank = ModelKit.Tinted(
                ModelKit.FindMaterial(scene, "wood_beam", "wood_pole", "wood_wall") ?? wood,
                "villagers_hall_planks", new Color(0.8f, 0.7f, 0.58f));
            Material shingle = ModelKit.Tinted(wood, "villagers_hall_shingles", new Color(0.75f, 0.7f, 0.65f));
            Material clothBase = ModelKit.FindMaterialNamed(scene, "rags",
                "ArmorRagsChest", "ArmorRagsLegs") ?? plank;
            Material paper = ModelKit.Tinted(clothBase, "villagers_hall_paper", new Color(1f, 0.95f, 0.8f));
            Material leather = ModelKit.Tinted(clothBase, "villagers_hall_leather", new Color(0.45f, 0.28f, 0.18f));
            Material seal = ModelKit.Tinted(wood, "villagers_hall_wax", new Color(0.9f, 0.15f, 0.1f));
            Material metal = ModelKit.Metal(wood, "villagers_hall_metal");
            Material glass = ModelKit.Tinted(wood, "villagers_hall_glass", new Color(1f, 0.75f, 0.35f));

            // The new root shares the hall's layer and is parented without keeping world position,
            // so it sits at the hall's origin.
            GameObject root = new GameObject("VillageHall") { layer = hall.layer };
            root.transform.SetParent(hall.transform, false);

            Dictionary<Material, MeshBuilder> builders = new Dictionary<Material, MeshBuilder>();
            // Returns the single builder for a material, creating it on first use; every part
            // drawn with the same material therefore lands in one mesh, emitted as one child at
            // the end.
            MeshBuilder Layer(Material material)
            {
                if (!builders.TryGetValue(material, out MeshBuilder builder))
                {
                    builder = new MeshBuilder();
                    builders[material] = builder;
                }
                return builder;
            }

            // Fixed seed: the sheet tilts and shingle jitter come out identical on every build, so
            // the hall looks the same each time it is created.
            System.Random random = new System.Random(4421);
            float Rand(float min, float max) => min + (float)random.NextDouble() * (max - min);

            MeshBuilder raw = Layer(wood);
            // Axis-aligned boxes given as centre and full size, turned into colliders after the
            // meshes; they are coarse blocks around the parts, not their exact shapes.
            List<(Vector3 Center, Vector3 Size)> obstacles = new List<(Vector3, Vector3)>();

            // 1. Posts and ground sill.
            foreach (float x in new[] { -HalfWidth, HalfWidth })
            {
                raw.Beam(new Vector3(x, 0f, 0f), new Vector3(x, PostHeight, 0f), 0.18f, 0.18f, Vector3.forward);
                raw.Frustum(new Vector3(x, PostHeight, 0f), 0.13f, 0.04f, 0f, 0.14f, 4);
                // Two braces per post, from the ground 0.28 in front and 0.28 behind up to the
                // post at height 0.7.
                raw.Beam(new Vector3(x, 0f, -0.28f), new Vector3(x, 0.7f, 0f), 0.1f, 0.1f, Vector3.right);
                raw.Beam(new Vector3(x, 0f, 0.28f), new Vector3(x, 0.7f, 0f), 0.1f, 0.1f, Vector3.right);
                obstacles.Add((new Vector3(x, PostHeight * 0.5f, 0f), new Vector3(0.2f, PostHeight, 0.2f)));
            }

            // 2. Back wall: vertical hatching, so it does not read as one sheet.
            for (float x = -1.06f; x < 1.05f; x += 0.21f)
                Layer(plank).Box(new Vector3(x + 0.1f, 1.4f, 0f), new Vector3(0.2f, 1.3f, 0.05f));

            // 3. Notice board: two sturdy rails.
            foreach (float y in new[] { BoardBottom, BoardTop })
                raw.Beam(new Vector3(-HalfWidth, y, 0.01f), new Vector3(HalfWidth, y, 0.01f), 0.1f, 0.08f, Vector3.forward);
            // One collider for the whole board, from 0.7 to 2.1 high, post to post, slightly
            // thicker than the rails.
            obstacles.Add((new Vector3(0f, 1.4f, 0f), new Vector3(HalfWidth * 2f, 1.4f, 0.12f)));

            // 4. The notes pinned to the board: slightly uneven paper, a pin each
            //    and a wax seal on one of them.
            (float X, float Y, float Width, float Height)[] sheets =
            {
                (-0.7f, 1.6f, 0.36f, 0.48f), (-0.22f, 1.72f, 0.3f, 0.38f), (0.25f, 1.55f, 0.42f, 0.5f),
                (0.72f, 1.7f, 0.3f, 0.42f), (-0.55f, 1.08f, 0.4f, 0.32f), (0.05f, 1.12f, 0.32f, 0.4f),
                (0.62f, 1.1f, 0.36f, 0.3f)
            };
            Vector3 pinned = Vector3.zero;
            for (int i = 0; i < sheets.Length; i++)
            {
                (float x, float y, float sx, float sy) = sheets[i];
                // Tilt of up to 6 degrees either way in the board's plane; the same rotation is
                // applied to the pin and seal offsets so they stay on their sheet.
                Quaternion turn = Quaternion.Euler(0f, 0f, Rand(-6f, 6f));
                // The depth grows by 0.001 per index, so each later sheet lies just in front of
                // the earlier ones and overlapping paper does not fight for the same depth.
                pinned = new Vector3(x, y, 0.035f + i * 0.001f);
                Layer(paper).Box(pinned, turn * Vector3.right, turn * Vector3.up, Vector3.forward,
                    new Vector3(sx * 0.5f, sy * 0.5f, 0.004f));
                // The pin sits 0.04 below the sheet's top edge along the tilted up axis, pushed
                // 0.008 forward so it stands proud of the paper.
                Layer(metal).Box(pinned + turn * new Vector3(0f, sy * 0.5f - 0.04f, 0f) + Vector3.forward * 0.008f,
                    new Vector3(0.025f, 0.025f, 0.01f));
                // Only the third sheet, the widest in the list, gets a seal, placed 30% of its
                // height below its centre.
                if (i == 2)
                {
                    Layer(seal).Frustum(pinned + turn * new Vector3(0f, -sy * 0.3f, 0f) + Vector3.forward * 0.006f,
                        0.04f, 0.035f, 0f, 0.012f, 10);
                }
            }

            // 5. Plank roof: a ridge beam and two sloping sheets.
            raw.Beam(new Vector3(-HalfWidth - 0.25f, 2.37f, 0f), new Vector3(HalfWidth + 0.25f, 2.37f, 0f),
                0.12f, 0.12f, Vector3.up);
            float[] slopes = { -1f, 1f };
            Vector3 ridge = Vector3.zero;
            Vector3 eave = Vector3.zero;
            foreach (float side in slopes)
            {
                ridge = new Vector3(0f, 2.7f, 0f);
                // For each side the eave is 0.37 lower than the ridge and 0.42 out to front or
                // back; crossing that slope with the X axis gives the roof plane's normal.
                eave = new Vector3(0f, 2.33f, side * 0.42f);
                Vector3 normal = Vector3.Cross(eave - ridge, Vector3.right * side).normalized;
                // The cross product points down on one side; flipping it keeps both normals facing
                // upward, away from the roof's underside.
                if (normal.y < 0f) normal = -normal;
                for (float x = -1.5f; x < 1.5f; x += 0.2f)
                {
                    // Planks at 0.2 spacing, the first centred at x=-1.4; each runs 0.05 past the
                    // eave, and its eave end moves at random between 0.02 down and 0.01 up.
                    Layer(shingle).Beam(ridge + new Vector3(x + 0.1f, 0.02f, 0f),
                        eave + new Vector3(x + 0.1f, Rand(-0.02f, 0.01f), side * 0.05f), 0.19f, 0.04f, normal);
                }
            }

            // 6. Lantern on its hook at the board's side.
            Vector3 hook = new Vector3(0.8f, 2.3f, 0.3f);
            // Arm from the board's top out to the hook, which is 0.25 further forward.
            Layer(metal).Beam(new Vector3(hook.x, 2.35f, 0.05f), hook, 0.02f, 0.02f, Vector3.right);
            // The lantern body hangs 0.3 below the hook, at height 2.0; the rod ends 0.12 above
            // that centre, on the top cap.
            Vector3 lampCenter = hook + Vector3.down * 0.3f;
            Layer(metal).Beam(hook, lampCenter + Vector3.up * 0.12f, 0.015f, 0.015f, Vector3.forward); // hanging rod
            Layer(glass).Box(lampCenter, new Vector3(0.12f, 0.16f, 0.12f));
            // Top and bottom caps sit 0.09 above and below the centre and are wider than the
            // glass.
            Layer(metal).Box(lampCenter + Vector3.up * 0.09f, new Vector3(0.15f, 0.03f, 0.15f));
            Layer(metal).Box(lampCenter - Vector3.up * 0.09f, new Vector3(0.15f, 0.03f, 0.15f));
            // Four thin corner bars at ±0.065 in X and Z link the two caps.
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                    Layer(metal).Box(lampCenter + new Vector3(sx * 0.065f, 0f, sz * 0.065f),
                        new Vector3(0.015f, 0.17f, 0.015f));

            // 7. The lectern in front of the board: ledger with its pages.
            Vector3 stand = new Vector3(-0.55f, 0f, 0.95f);
            // The lectern stands 0.95 in front of the board, on the side the sheets face, left of
            // centre.
            raw.Beam(stand, stand + Vector3.up * 0.95f, 0.12f, 0.12f, Vector3.forward);
            raw.Box(stand + Vector3.up * 0.04f, new Vector3(0.45f, 0.08f, 0.45f));
            // Tilts the ledger 25 degrees around X; the cover, page and ribbon offsets are rotated
            // by the same slant so they stay stacked on the book.
            Quaternion slant = Quaternion.Euler(-25f, 0f, 0f);
            Vector3 book = stand + Vector3.up * 1.02f;
            raw.Box(book, slant * Vector3.right, slant * Vector3.up, slant * Vector3.forward,
                new Vector3(0.3f, 0.025f, 0.22f));
            Layer(leather).Box(book + slant * new Vector3(0f, 0.035f, 0f), slant * Vector3.right,
                slant * Vector3.up, slant * Vector3.forward, new Vector3(0.27f, 0.01f, 0.19f));
            foreach (float s in new[] { -1f, 1f })
            {
                // Each page adds a 6 degree roll, opposite on the two sides of the spine.
                Quaternion page = Quaternion.Euler(-25f, 0f, s * -6f);
                Layer(paper).Box(book + slant * new Vector3(s * 0.13f, 0.055f, 0f),
                    page * Vector3.right, page * Vector3.up, page * Vector3.forward,
                    new Vector3(0.125f, 0.012f, 0.175f));
            }
            // The ribbon starts at the book's far edge and drops 0.15 below it.
            Layer(seal).Beam(book + slant * new Vector3(0.02f, 0.07f, 0.17f),
                book + slant * new Vector3(0.02f, 0.07f, 0.24f) + Vector3.down * 0.15f,
                0.025f, 0.004f, Vector3.up); // ribbon
            // Covers the stand from the ground to 1.1, just above the ledger.
            obstacles.Add((stand + Vector3.up * 0.55f, new Vector3(0.5f, 1.1f, 0.5f)));

            // Assemble.
            int index = 0;
            // One child mesh per material used, named hall_ plus a running counter.
            foreach (KeyValuePair<Material, MeshBuilder> entry in builders)
                ModelKit.Emit(root.transform, "hall_" + index++, entry.Value, entry.Key);
            // Identity rotation keeps every collider axis-aligned relative to the root.
            foreach ((Vector3 center, Vector3 size) in obstacles)
                ModelKit.AddBoxCollider(root.transform, center, size, Quaternion.identity);

            VillagersPlugin.Log.LogInfo("Village Hall built (notice board with notes, roof, lantern and a lectern with the ledger).");
        }
    }
}
