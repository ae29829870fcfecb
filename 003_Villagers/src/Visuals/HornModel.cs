using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Villagers.Visuals
{
    /// <summary>
    /// The Horn of the Village: a horn hanging from a wooden stand by leather
    /// straps, with bronze bands and a dark mouth, on a stone plinth.
    ///
    /// Only visuals and colliders are added to the given prefab.
    /// </summary>
    internal static class HornModel
    {
        private const float PostHeight = 2.2f;
        private const float HalfSpan = 0.85f;
        private const float BeamY = 2f;

        /// <summary>
        /// Like the hall, this builds nothing and only logs a warning when the dark wood material
        /// is missing.
        /// </summary>
        internal static void Build(ZNetScene scene, GameObject prefab)
        {
            Material wood = ModelKit.DarkWood(scene);
            if (wood == null)
            {
                VillagersPlugin.Log.LogWarning("Wood material not found: the village horn has no model.");
                return;
            }

            Material ivory = ModelKit.Painted(wood, "villagers_horn_ivory", new Color(0.86f, 0.8f, 0.66f));
            Material tip = ModelKit.Painted(wood, "villagers_horn_tip", new Color(0.42f, 0.32f, 0.22f));
            Material inside = ModelKit.Painted(wood, "villagers_horn_inside", new Color(0.08f, 0.06f, 0.05f));
            Material leather = ModelKit.Painted(wood, "villagers_horn_leather", new Color(0.32f, 0.2f, 0.12f));
            Material bronze = ModelKit.Metal(wood, "villagers_horn_bronze");
            // Sets the colour after Metal is applied; it overrides whatever colour Metal gave the
            // bronze.
            bronze.color = new Color(0.62f, 0.42f, 0.2f);
            Material stone = ToolShapes.Stone(scene, wood);

            GameObject root = new GameObject("VillageHorn") { layer = prefab.layer };
            root.transform.SetParent(prefab.transform, false);

            MeshBuilder carved = new MeshBuilder();
            MeshBuilder ivoryTube = new MeshBuilder();
            MeshBuilder tipTube = new MeshBuilder();
            MeshBuilder cavity = new MeshBuilder();
            MeshBuilder straps = new MeshBuilder();
            MeshBuilder bands = new MeshBuilder();
            MeshBuilder plinth = new MeshBuilder();
            List<(Vector3 Center, Vector3 Size)> obstacles = new List<(Vector3, Vector3)>();

            plinth.Box(new Vector3(0f, 0.1f, 0f), new Vector3(HalfSpan * 2f + 0.6f, 0.2f, 0.8f));

            // Stand: two braced posts and a tie bar at Y=2 from which the horn hangs.
            foreach (float x in new[] { -HalfSpan, HalfSpan })
            {
                carved.Beam(new Vector3(x, 0.2f, 0f), new Vector3(x, PostHeight, 0f), 0.16f, 0.16f, Vector3.forward);
                carved.Frustum(new Vector3(x, PostHeight, 0f), 0.13f, 0.02f, 0f, 0.28f, 4);
                foreach (float z in new[] { -0.28f, 0.28f })
                    carved.Beam(new Vector3(x, 0.2f, z), new Vector3(x, 0.9f, 0f), 0.08f, 0.08f, Vector3.right);
                // The post box is centred at 1.1 and is 2.2 tall, so it reaches from the ground to
                // 2.2 and overlaps the plinth.
                obstacles.Add((new Vector3(x, 1.1f, 0f), new Vector3(0.2f, PostHeight, 0.2f)));
            }
            carved.Beam(new Vector3(-(HalfSpan + 0.18f), BeamY, 0f), new Vector3(HalfSpan + 0.18f, BeamY, 0f),
                0.14f, 0.14f, Vector3.up); // tie bar with shoulders
            // This collider is the same box as the plinth mesh above.
            obstacles.Add((new Vector3(0f, 0.1f, 0f), new Vector3(HalfSpan * 2f + 0.6f, 0.2f, 0.8f)));

            // The horn: a curved spine from the narrow tip to the wide mouth, sagging
            // in the middle and bending slightly sideways.
            List<Vector3> spine = new List<Vector3>();
            List<float> radius = new List<float>();
            // Seventeen spine points from t=0 to 1; the horn's length lies along world X, between the posts.
            for (int i = 0; i <= 16; i++)
            {
                float t = i / 16f;
                float x = Mathf.Lerp(-0.75f, 0.72f, t);
                float y = 1.35f - Mathf.Sin(t * Mathf.PI) * 0.32f + t * 0.18f;
                float z = Mathf.Sin(t * Mathf.PI * 0.5f) * 0.12f;
                spine.Add(new Vector3(x, y, z));
                // Radius grows with t squared, so the horn flares near the mouth. At t=1 the blend
                // factor is 0.85+0.15=1, giving exactly 0.2.
                radius.Add(Mathf.Lerp(0.025f, 0.2f, t * t * 0.85f + t * 0.15f));
            }
            // The tip covers points 0 to 2 and the arc starts at point 2, so the two tubes share
            // one ring and leave no gap.
            Tube(tipTube, spine.GetRange(0, 3), radius.GetRange(0, 3), 10);           // the narrow tip
            Tube(ivoryTube, spine.GetRange(2, spine.Count - 2), radius.GetRange(2, radius.Count - 2), 14); // the arc
            // Each band is a 5 cm tube centred between ring and ring+1, 12% wider plus 6 mm so it
            // stands proud of the horn. Ring 15 is the highest allowed, because ring+1 must be a
            // valid index.
            foreach (int ring in new[] { 3, 8, 13, 15 })
            {
                Vector3 a = spine[ring];
                Vector3 b = spine[ring + 1];
                Vector3 midPoint = Vector3.Lerp(a, b, 0.5f);
                Vector3 axis = (b - a).normalized;
                Tube(bands, new List<Vector3> { midPoint - axis * 0.025f, midPoint + axis * 0.025f },
                    new List<float> { radius[ring] * 1.12f + 0.006f, radius[ring + 1] * 1.12f + 0.006f }, 14);
            }
            Vector3 mouth = spine[16];
            Vector3 mouthAxis = (spine[16] - spine[15]).normalized;
            // The dark disc is set 1 cm back inside the mouth and made 92% of the mouth radius, so
            // it shows as a hollow.
            Cap(cavity, mouth - mouthAxis * 0.01f, mouthAxis, radius[16] * 0.92f, 14);

            // Leather straps holding it from the tie bar.
            foreach (int band in new[] { 4, 12 })
            {
                Vector3 s = spine[band];
                // The strap runs from just under the tie bar down to the top of the horn at that
                // spine point. Its x is the spine point's x, which is the horn's length axis.
                straps.Beam(new Vector3(s.x, BeamY - 0.05f, 0f), s + Vector3.up * radius[band], 0.06f, 0.015f,
                    Vector3.forward);
            }
            obstacles.Add((new Vector3(0f, 1.3f, 0.05f), new Vector3(1.6f, 0.5f, 0.45f)));

            ModelKit.Emit(root.transform, "horn_wood", carved, wood);
            ModelKit.Emit(root.transform, "horn_ivory", ivoryTube, ivory);
            ModelKit.Emit(root.transform, "horn_tip", tipTube, tip);
            ModelKit.Emit(root.transform, "horn_inside", cavity, inside);
            ModelKit.Emit(root.transform, "horn_straps", straps, leather);
            ModelKit.Emit(root.transform, "horn_bands", bands, bronze);
            ModelKit.Emit(root.transform, "horn_stone", plinth, stone);
            foreach ((Vector3 center, Vector3 size) in obstacles)
                ModelKit.AddBoxCollider(root.transform, center, size, Quaternion.identity);
        }

        /// <summary>Tube following a polyline of points, with the given radius at each
        /// point and `sides` facets: the smooth curve of a horn.</summary>
        private static void Tube(MeshBuilder builder, List<Vector3> points, List<float> radii, int sides)
        {
            // Every segment uses the same up reference, so the side vectors stay parallel as long
            // as the spine is not near-vertical.
            Vector3 reference = Vector3.up;
            for (int point = 0; point + 1 < points.Count; point++)
            {
                Vector3 a = points[point];
                Vector3 b = points[point + 1];
                Vector3 along = (b - a).normalized;
                // A frame per segment from a fixed reference: the tube never twists along the arc.
                Vector3 side = Vector3.Cross(along, reference);
                // If a segment runs along the reference, the cross product nearly vanishes, so a
                // fixed side axis is used instead.
                if (side.sqrMagnitude < 1e-4f) side = Vector3.right;
                side = side.normalized;
                Vector3 other = Vector3.Cross(side, along).normalized;
                for (int k = 0; k < sides; k++)
                {
                    Vector3 a0 = Ring(a, side, other, radii[point], k, sides);
                    Vector3 a1 = Ring(a, side, other, radii[point], k + 1, sides);
                    Vector3 b0 = Ring(b, side, other, radii[point + 1], k, sides);
                    Vector3 b1 = Ring(b, side, other, radii[point + 1], k + 1, sides);
                    // The midpoint of the segment is passed with each triangle, apparently as the
                    // point the face should turn away from.
                    Vector3 outward = (a + b) * 0.5f;
                    builder.Triangle(a0, b0, b1, outward);
                    builder.Triangle(a0, b1, a1, outward);
                }
            }
        }

        /// <summary>Flat cap: triangles from a ring to its centre.</summary>
        private static void Cap(MeshBuilder builder, Vector3 center, Vector3 axis, float radius, int sides)
        {
            // Built the same way as a tube frame, so the cap's vertices line up with a Tube ring
            // of the same centre and radius.
            Vector3 side = Vector3.Cross(axis, Vector3.up);
            side = side.sqrMagnitude < 1e-4f ? Vector3.right : side.normalized;
            Vector3 other = Vector3.Cross(side, axis).normalized;
            for (int k = 0; k < sides; k++)
                builder.Triangle(center, Ring(center, side, other, radius, k, sides),
                    Ring(center, side, other, radius, k + 1, sides), center - axis);
        }

        /// <summary>
        /// Point k of a regular polygon around the centre; k equal to sides wraps around to k=0,
        /// which closes the ring.
        /// </summary>
        private static Vector3 Ring(Vector3 center, Vector3 side, Vector3 other, float radius, int k, int sides)
        {
            float angle = Mathf.PI * 2f * k / sides;
            return center + (side * Mathf.Cos(angle) + other * Mathf.Sin(angle)) * radius;
        }
    }
}
