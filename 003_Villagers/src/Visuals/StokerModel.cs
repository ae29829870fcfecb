using UnityEngine;
using Object = UnityEngine.Object;

namespace Villagers.Visuals
{
    // The stoker's shed: a lean-to against a low stone wall, 2.3 m high at
    // the back and sloping down to 1.95 m at the front, with a straw roof, a
    // coal bin, ore crates, a cordwood stack beside it, a wheelbarrow of coal
    // out front, a stump with metal bars and some tools leaning nearby.
    internal static class StokerModel
    {
        private const float HalfWidth = 1.4f, BackZ = -0.7f, FrontZ = 0.7f,
                            BackHeight = 2.3f, FrontHeight = 1.95f;

        internal static void Build(ZNetScene scene, GameObject shed)
        {
            Material wood = ModelKit.DarkWood(scene);
            // Nothing has been created yet, so returning here leaves the shed untouched.
            if (wood == null)
            {
                VillagersPlugin.Log.LogWarning("Wood material not found: the stoker's shed keeps the plain chest look.");
                return;
            }
            Material rock = ToolShapes.Stone(scene, wood);
            Material coal = ModelKit.Tinted(rock, "villagers_stoker_coal", new Color(0.13f, 0.12f, 0.12f));
            Material copper = ModelKit.Tinted(rock, "villagers_stoker_copper", new Color(0.75f, 0.45f, 0.28f));
            Material tin = ModelKit.Tinted(rock, "villagers_stoker_tin", new Color(0.62f, 0.66f, 0.7f));
            Material planks = ModelKit.Tinted(ModelKit.FindMaterial(scene, "wood_beam", "wood_pole", "wood_wall") ?? wood,
                "villagers_stoker_planks", new Color(0.85f, 0.75f, 0.62f));
            Material iron = ModelKit.Metal(wood, "villagers_stoker_metal");
            Material bronze = ModelKit.Metal(wood, "villagers_stoker_bronze");
            bronze.color = new Color(0.72f, 0.48f, 0.24f);
            Material coppered = ModelKit.Metal(wood, "villagers_stoker_copperbar");
            coppered.color = new Color(0.8f, 0.42f, 0.26f);

            // Positions are laid out around the horizontal centre of the shed's own bounds, with y
            // kept at 0 so everything stands on the shed's base.
            Bounds local = ModelKit.LocalBounds(shed.transform, shed.transform);
            // Every point goes through P, so the whole model shifts with this origin; colliders
            // use P too and stay aligned.
            Vector3 origin = new Vector3(local.center.x, 0f, local.center.z);
            var root = new GameObject("StokerShed") { layer = shed.layer };
            root.transform.SetParent(shed.transform, false);

            var builders = new System.Collections.Generic.Dictionary<Material, MeshBuilder>();
            // One MeshBuilder per material, so the shed emits one mesh per material; Dictionary
            // keys compare Material references, so two distinct materials with the same name still
            // get separate meshes.
            MeshBuilder B(Material m) { if (!builders.TryGetValue(m, out var b)) { b = new MeshBuilder(); builders[m] = b; } return b; }
            Vector3 P(float x, float y, float z) => origin + new Vector3(x, y, z);
            System.Random random;
            float Rand(float min, float max) => min + (float)random.NextDouble() * (max - min);

            MeshBuilder frame = B(wood);
            var boxes = new System.Collections.Generic.List<(Vector3, Vector3)>();
            // A fixed seed makes every shed look the same each time it is built; the draws are
            // consumed in a set order, so adding, removing or reordering any Rand call shifts
            // every later stone, lump and bar.
            random = new System.Random(7313);

            // Stone wall behind the shed: three courses of stone blocks of
            // varying length, each block jittered a little.
            for (int course = 0; course < 3; course++)
            {
                float y = 0.18f + course * 0.32f;
                // Blocks are laid end to end until x reaches 1.5; the last block can overrun that
                // by up to 0.6 m. Each half-length is 0.015 smaller than half the step, leaving a
                // 3 cm joint.
                for (float x = -1.5f; x < 1.5f;)
                {
                    float length = Rand(0.35f, 0.6f);
                    var rotation = Quaternion.Euler(Rand(-3f, 3f), Rand(-4f, 4f), Rand(-3f, 3f));
                    B(rock).Box(P(x + length * 0.5f, y, BackZ), rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward,
                        new Vector3(length * 0.5f - 0.015f, 0.155f, 0.2f));
                    x += length;
                }
            }
            // The wall's blocks jitter, but one 3 x 1 x 0.42 box covers all three courses (top
            // course centred at 0.82, half-height 0.155, so about 0.98).
            boxes.Add((P(0f, 0.5f, BackZ), new Vector3(3f, 1f, 0.42f)));   // the wall acts as one collider

            // A back post, a front post and a rafter on each side, then the
            // front board and the ridge beam.
            foreach (float side in new[] { -HalfWidth, HalfWidth })
            {
                frame.Beam(P(side, 0f, -0.65f), P(side, BackHeight, -0.65f), 0.15f, 0.15f, Vector3.forward);
                frame.Beam(P(side, 0f, FrontZ), P(side, FrontHeight, FrontZ), 0.15f, 0.15f, Vector3.forward);
                // The rafter runs from 2.25 at the back post to 1.9 at the front, 5 cm under the
                // post tops, so it sits beneath the ridge and front board.
                frame.Beam(P(side, 2.25f, -0.65f), P(side, 1.9f, FrontZ), 0.1f, 0.12f, Vector3.right);   // rafter down the side
                boxes.Add((P(side, FrontHeight * 0.5f, FrontZ), new Vector3(0.16f, FrontHeight, 0.16f)));
            }
            frame.Beam(P(-1.55f, FrontHeight, FrontZ), P(1.55f, FrontHeight, FrontZ), 0.13f, 0.13f, Vector3.up);   // front board
            frame.Beam(P(-1.55f, BackHeight, -0.65f), P(1.55f, BackHeight, -0.65f), 0.13f, 0.13f, Vector3.up);    // ridge

            // The slope from above the back edge (z -0.95, y 2.3) to beyond the front (z 1.05, y
            // 1.95): 0.35 m down over 2 m forward.
            Vector3 roofSlope = P(0f, FrontHeight, FrontZ + 0.35f) - P(0f, BackHeight, BackZ - 0.25f);
            // Straw on the roof: strips laid from the back down to the eave,
            // their ends jittered a little in height.
            Vector3 slopeUp = Vector3.Cross(roofSlope.normalized, Vector3.right).normalized;
            // Which way the cross product points depends on the operand order; flipping it keeps
            // the strips' up vector pointing skyward whatever the sign.
            if (slopeUp.y < 0f) slopeUp = -slopeUp;
            // Strips are 0.23 wide at a 0.24 pitch, overlapping nothing and leaving about 1 cm
            // gaps; with p from -1.7 the roof spans about -1.58 to 1.78 centres.
            for (float p = -1.7f; p < 1.7f; p += 0.24f)
            {
                Vector3 topEdge = P(p + 0.12f, BackHeight + 0.1f, BackZ - 0.25f) + Vector3.up * Rand(0f, 0.02f);
                Vector3 eave = P(p + 0.12f, FrontHeight + 0.1f, FrontZ + 0.35f) - Vector3.up * Rand(0f, 0.03f);
                B(planks).Beam(topEdge, eave, 0.23f, 0.045f, slopeUp);
            }

            // Coal bin: plank walls 1.2 x 0.8 and 0.6 m high, heaped with
            // lumps of coal.
            Vector3 bin = P(-0.55f, 0f, -0.15f);
            foreach (float sx in new[] { -1f, 1f })
            {
                // Box here takes full sizes (0.06 x 0.6 x 0.8), unlike the axis overload above,
                // which takes half-extents.
                B(planks).Box(bin + new Vector3(sx * 0.6f, 0.3f, 0f), new Vector3(0.06f, 0.6f, 0.8f));
                B(planks).Box(bin + new Vector3(0f, 0.3f, sx * 0.4f), new Vector3(1.2f, 0.6f, 0.06f));
            }
            // The coal heap sits on the bin's rim height of 0.6 and is inset from the 0.6 x 0.4
            // half-walls to 0.52 x 0.32, so lumps stay inside.
            AddLumps(B(coal), bin + Vector3.up * 0.6f, 0.52f, 0.32f, 34, 0.07f, 0.13f, 0.18f, random);
            boxes.Add((bin + Vector3.up * 0.3f, new Vector3(1.2f, 0.6f, 0.8f)));

            // Ore crates: copper and tin, with the ore piled over them.
            foreach ((Vector3 position, Material ore) in new[]
                { (P(0.55f, 0f, -0.2f), copper), (P(1.05f, 0f, 0.25f), tin) })
            {
                B(wood).Box(position + Vector3.up * 0.2f, new Vector3(0.48f, 0.4f, 0.42f));
                AddLumps(B(ore), position + Vector3.up * 0.4f, 0.18f, 0.15f, 10, 0.06f, 0.11f, 0.1f, random);
                boxes.Add((position + Vector3.up * 0.25f, new Vector3(0.5f, 0.5f, 0.44f)));
            }

            // Cordwood stack beside the shed: the game's own wood stack
            // model, turned along the side.
            GameObject stack = ModelKit.CopyVisual(scene, "wood_stack", root.transform, false);
            if (stack != null)
            {
                stack.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
                Bounds stackBounds = ModelKit.FitHeight(stack, root.transform, 0.9f, 1.3f);
                // The copy is shifted so its bounds centre lands 0.55 m beyond the left post (x
                // -1.95) and its lowest point sits on the ground.
                stack.transform.localPosition += new Vector3(origin.x - HalfWidth - 0.55f - stackBounds.center.x, 0f - stackBounds.min.y,
                    origin.z - 0.1f - stackBounds.center.z);
                // The collider takes the fitted footprint but a fixed 0.9 m height, the lower
                // limit passed to FitHeight.
                boxes.Add((P(-1.95f, 0.45f, -0.1f), new Vector3(stackBounds.size.x, 0.9f, stackBounds.size.z)));
            }

            // A wheelbarrow of coal, a little way out front.
            AddWheelbarrow(frame, B(planks), B(coal), B(iron), P(-0.3f, 0f, 1.35f), random);
            boxes.Add((P(-0.3f, 0.3f, 1.35f), new Vector3(0.6f, 0.6f, 1.3f)));
            {
                // A stump with copper and bronze bars stacked on it.
                Vector3 stump = P(0.75f, 0f, 1.25f);
                frame.Tube(new[] { stump, stump + Vector3.up * 0.45f }, new[] { 0.24f, 0.22f }, 12);
                frame.Frustum(stump + Vector3.up * 0.45f, 0.22f, 0.22f, 0f, 0.005f, 12);
                for (int bar = 0; bar < 4; bar++)
                {
                    // Bars 0 and 1 lie side by side on the bottom layer and 2 and 3 above them,
                    // turned 90 degrees as a crossed stack.
                    var offset = stump + new Vector3(-0.08f + bar % 2 * 0.12f, 0.49f + bar / 2 * 0.05f, -0.06f + bar / 2 * 0.06f);
                    var rotation = Quaternion.Euler(0f, 90f * (bar / 2) + Rand(-8f, 8f), 0f);
                    // Only bars 0 and 3 use the copper material; 1 and 2 are bronze.
                    B(bar % 3 == 0 ? coppered : bronze).Box(offset, rotation * Vector3.right, Vector3.up, rotation * Vector3.forward,
                        new Vector3(0.05f, 0.022f, 0.13f));
                }
                boxes.Add((stump + Vector3.up * 0.25f, new Vector3(0.5f, 0.5f, 0.5f)));

                // Tools leaning nearby: a shovel, tongs and a poker.
                float cornerZ = -0.48f;
                Vector3 shovelFoot = P(1.05f, 0.02f, cornerZ + 0.35f);
                Vector3 shovelTop = P(1.1f, 1.35f, cornerZ + 0.03f);
                frame.Beam(shovelFoot + Vector3.up * 0.25f, shovelTop, 0.04f, 0.04f, Vector3.forward);
                B(iron).Beam(shovelFoot, shovelFoot + Vector3.up * 0.28f + Vector3.back * 0.06f, 0.2f, 0.02f, Vector3.forward);
                foreach (float side in new[] { -0.02f, 0.02f })
                {
                    Vector3 foot = P(0.75f + side, 0.02f, cornerZ + 0.3f);
                    B(iron).Beam(foot, P(0.78f + side * 2f, 1.05f, cornerZ + 0.03f), 0.022f, 0.022f, Vector3.forward);
                }
                B(iron).Beam(P(0.5f, 0.02f, cornerZ + 0.28f), P(0.52f, 1.15f, cornerZ + 0.03f), 0.025f, 0.025f, Vector3.forward);
            }

            int number = 0;
            // Numbering follows the dictionary's enumeration order, which only gives the emitted
            // objects distinct names.
            foreach (var (material, mesh) in builders)
                ModelKit.Emit(root.transform, "stoker_" + number++, mesh, material);
            // Colliders are axis-aligned in the root's space and never rotated, even around
            // jittered or tilted parts.
            foreach (var (position, scale) in boxes) ModelKit.AddBoxCollider(root.transform, position, scale, Quaternion.identity);
            VillagersPlugin.Log.LogInfo($"Stoker's shed built (lean-to on a stone wall, coal bin, ore crates, wheelbarrow); rock material '{rock.name}'.");
        }

        // Scatters lumps over a heap that is highest in the middle, sunk a
        // little into its surface.
        private static void AddLumps(MeshBuilder lumps, Vector3 top, float halfX, float halfZ, int count,
            float minSize, float maxSize, float heap, System.Random random)
        {
            float Rand(float min, float max) => min + (float)random.NextDouble() * (max - min);
            for (int i = 0; i < count; i++)
            {
                float x = Rand(-halfX, halfX), z = Rand(-halfZ, halfZ);
                // Rise falls linearly from heap at the centre to zero at the rectangle's edge,
                // taking whichever axis is nearer its edge; a lump at x = halfX/2, z = 0 rises
                // heap/2.
                float rise = heap * (1f - Mathf.Max(Mathf.Abs(x) / halfX, Mathf.Abs(z) / halfZ));
                float size = Rand(minSize, maxSize);
                var rotation = Quaternion.Euler(Rand(0f, 360f), Rand(0f, 360f), Rand(0f, 360f));
                // Each lump is lowered by 30% of its size so it sits into the heap rather than on
                // it.
                lumps.Box(top + new Vector3(x, rise - size * 0.3f, z), rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward,
                    new Vector3(size, size * 0.8f, size * 0.9f) * 0.5f);
            }
        }

        // A small wheelbarrow: a plank tray heaped with coal, two handles,
        // two legs and a wheel with an iron rim.
        private static void AddWheelbarrow(MeshBuilder wood, MeshBuilder planks, MeshBuilder coal, MeshBuilder metal, Vector3 at, System.Random random)
        {
            float Rand(float min, float max) => min + (float)random.NextDouble() * (max - min);

            Vector3 body = at + new Vector3(0f, 0.42f, 0.05f);
            var tilt = Quaternion.Euler(-6f, 0f, 0f);
            // All tray parts use the same -6 degree tilt about x, with offsets rotated too, so
            // walls stay attached to the floor.
            planks.Box(body, tilt * Vector3.right, tilt * Vector3.up, tilt * Vector3.forward, new Vector3(0.28f, 0.03f, 0.36f));   // floor
            foreach (float side in new[] { -1f, 1f })
            {
                planks.Box(body + tilt * new Vector3(side * 0.28f, 0.1f, 0f), tilt * Vector3.right, tilt * Vector3.up, tilt * Vector3.forward,
                    new Vector3(0.02f, 0.1f, 0.36f));                       // left/right wall
                planks.Box(body + tilt * new Vector3(0f, 0.1f, side * 0.36f), tilt * Vector3.right, tilt * Vector3.up, tilt * Vector3.forward,
                    new Vector3(0.28f, 0.1f, 0.02f));                       // front/back wall
                wood.Beam(at + new Vector3(side * 0.22f, 0.4f, -0.3f), at + new Vector3(side * 0.24f, 0.55f, -0.8f), 0.04f, 0.04f, Vector3.up);   // handles
                wood.Beam(at + new Vector3(side * 0.2f, 0f, -0.25f), at + new Vector3(side * 0.2f, 0.4f, -0.25f), 0.04f, 0.04f, Vector3.forward);
            }
            for (int i = 0; i < 14; i++)      // coal in the tray, heaped a little
            {
                Vector3 lump = body + new Vector3(Rand(-0.22f, 0.22f), Rand(0.08f, 0.2f), Rand(-0.28f, 0.28f));
                var rotation = Quaternion.Euler(Rand(0f, 360f), Rand(0f, 360f), 0f);
                float size = Rand(0.06f, 0.1f);
                coal.Box(lump, rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward, new Vector3(size, size * 0.8f, size) * 0.5f);
            }

            // Wheel: iron rim, spokes across it, a wooden hub and the axle.
            Vector3 wheel = at + new Vector3(0f, 0.2f, 0.5f);
            metal.Tube(new[] { wheel - Vector3.right * 0.04f, wheel + Vector3.right * 0.04f }, new[] { 0.2f, 0.2f }, 16);
            for (int spoke = 0; spoke < 4; spoke++)
            {
                // Four spokes at 45 degree steps each cross the hub, giving eight arms; 0.19 stops
                // them just inside the 0.2 rim.
                Vector3 arm = Quaternion.AngleAxis(spoke * 45f, Vector3.right) * Vector3.up * 0.19f;
                wood.Beam(wheel - arm, wheel + arm, 0.03f, 0.03f, Vector3.right);
            }
            wood.Tube(new[] { wheel - Vector3.right * 0.06f, wheel + Vector3.right * 0.06f }, new[] { 0.04f, 0.04f }, 8);
            wood.Beam(wheel - Vector3.right * 0.1f, wheel + Vector3.right * 0.1f, 0.03f, 0.03f, Vector3.up);   // axle
        }
    }
}
