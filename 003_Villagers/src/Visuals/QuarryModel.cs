using System.Collections.Generic;
using UnityEngine;

namespace Villagers.Visuals
{
    /// <summary>
    /// Procedural visual for the stonecutter's workshop: a quarry yard. A three-legged crane holds a
    /// squared block in a rope sling. A low worktable in the middle carries a block being dressed, a
    /// hammer and a mallet. A big boulder has a pickaxe driven into it, and a stack of cut blocks stands
    /// behind it all. The WorkSpot that gathers him points at the boulder. Parts use the common prefab
    /// materials.
    /// </summary>
    internal static class QuarryModel
    {
        internal const string RootName = "StonecutterQuarry";
        const float BenchHeight = 0.78f;
        const float BlockSize = 0.45f;

        internal static void Build(ZNetScene scene, GameObject quarry)
        {
            var wood = ModelKit.DarkWood(scene);
            // Every other material is derived from the wood material, so nothing can be built
            // without it. The workshop is then left with its original look.
            if (wood == null)
            {
                VillagersPlugin.Log.LogWarning("Wood material not found: the quarry keeps the plain chest look.");
                return;
            }
            var metal = ModelKit.Metal(wood, "villagers_quarry_metal");
            var stoneMat = ToolShapes.Stone(scene, wood);
            var rope = ModelKit.Painted(wood, "villagers_quarry_rope", new Color(0.45f, 0.36f, 0.24f));

            // The yard stands at ground level under the centre of the workshop's bounds.
            var bounds = ModelKit.LocalBounds(quarry.transform, quarry.transform);
            // The height is set to 0 rather than the bounds' centre, so every part stands on the
            // prefab's base plane.
            var ground = new Vector3(bounds.center.x, 0f, bounds.center.z);

            var root = new GameObject(RootName) { layer = quarry.layer };
            root.transform.SetParent(quarry.transform, false);

            var woodB = new MeshBuilder();
            var metalB = new MeshBuilder();
            var stoneB = new MeshBuilder();
            var ropeB = new MeshBuilder();
            var colliders = new List<(Vector3 center, Vector3 size, Quaternion rot)>();

            AddBench(woodB, metalB, stoneB, colliders, ground);
            AddCrane(woodB, ropeB, stoneB, colliders, ground + new Vector3(-2.1f, 0f, 0.3f));
            AddBoulder(scene, root.transform, woodB, metalB, stoneB, colliders,
                ground + new Vector3(2.1f, 0f, -0.2f));
            // The work spot is at the boulder's position, 0.7 up.
            Workplace.AddWorkSpot(root.transform, ground + new Vector3(2.1f, 0.7f, -0.2f));
            AddBlockStack(stoneB, colliders, ground + new Vector3(0.1f, 0f, -1.45f));
            ToolShapes.AddLooseStones(stoneB, ground + new Vector3(0.9f, 0f, 0.9f), 5, 4401);
            ToolShapes.AddLooseStones(stoneB, ground + new Vector3(-0.9f, 0f, -0.6f), 3, 4402);

            ModelKit.Emit(root.transform, "quarry_wood", woodB, wood);
            ModelKit.Emit(root.transform, "quarry_metal", metalB, metal);
            ModelKit.Emit(root.transform, "quarry_stone", stoneB, stoneMat);
            ModelKit.Emit(root.transform, "quarry_rope", ropeB, rope);

            // Colliders are gathered while the parts are built and added only after all meshes are
            // emitted.
            foreach (var c in colliders)
                ModelKit.AddBoxCollider(root.transform, c.center, c.size, c.rot);

            VillagersPlugin.Log.LogInfo(
                $"Stonecutter quarry yard built (crane, bench, boulder, block stack); stone material '{stoneMat.name}' ({(stoneMat.shader != null ? stoneMat.shader.name : null)}).");
        }

        /// <summary>
        /// The broad dressing table spanning the middle: three planks on splayed leg pairs with a
        /// stretcher across each end, a block being dressed and a smaller one on top, with a hammer
        /// and a mallet lying beside them.
        /// </summary>
        static void AddBench(MeshBuilder wood, MeshBuilder steel, MeshBuilder stone,
            List<(Vector3, Vector3, Quaternion)> colliders, Vector3 at)
        {
            const float legSplay = 0.12f;
            const float halfL = 0.85f;
            const float halfW = 0.375f;
            // Splayed leg pairs at each corner and a stretcher across each end.
            foreach (var px in new[] { -0.646f, 0.646f })
            {
                foreach (var pz in new[] { -0.315f, 0.315f })
                {
                    // Each corner gets two legs that meet under the top, their feet spread 0.12
                    // either way along x. The top ends are pulled inward to 80% of the z offset.
                    wood.Beam(at + new Vector3(px - legSplay, 0f, pz), at + new Vector3(px, BenchHeight - 0.08f, pz * 0.8f),
                        0.10f, 0.10f, Vector3.right);
                    wood.Beam(at + new Vector3(px + legSplay, 0f, pz), at + new Vector3(px, BenchHeight - 0.08f, pz * 0.8f),
                        0.10f, 0.10f, Vector3.right);
                }
                wood.Beam(at + new Vector3(px, BenchHeight - 0.12f, -halfW),
                    at + new Vector3(px, BenchHeight - 0.12f, halfW), 0.12f, 0.10f, Vector3.up);
            }
            // The top: three planks laid lengthwise.
            for (int k = 0; k < 3; k++)
            {
                // Plank centres sit at the middle of three equal strips across the 0.75 width:
                // -0.25, 0, 0.25.
                var pz = -halfW + halfW * 2f * (k + 0.5f) / 3f;
                wood.Beam(at + new Vector3(-halfL, BenchHeight - 0.04f, pz),
                    at + new Vector3(halfL, BenchHeight - 0.04f, pz), 0.23f, 0.08f, Vector3.up);
            }
            // A block being dressed and a smaller one beside it.
            stone.Box(at + new Vector3(-0.15f, BenchHeight + 0.11f, 0f), new Vector3(0.90f, 0.22f, 0.55f));
            stone.Box(at + new Vector3(0.60f, BenchHeight + 0.15f, 0.05f), new Vector3(0.30f, 0.30f, 0.30f));
            // A hammer.
            var hammer = at + new Vector3(0.25f, BenchHeight + 0.02f, -0.28f);
            steel.Beam(hammer, hammer + new Vector3(0.24f, 0f, 0.04f), 0.025f, 0.025f, Vector3.up);
            // A mallet: handle and head.
            var mallet = at + new Vector3(0.20f, BenchHeight + 0.06f, 0.30f);
            wood.Beam(mallet, mallet + new Vector3(0.32f, 0f, -0.06f), 0.035f, 0.035f, Vector3.up);
            wood.Box(mallet + new Vector3(-0.04f, 0.02f, 0f), new Vector3(0.12f, 0.12f, 0.20f));

            // One box covers the bench from the ground to 0.2 above the top, so the blocks lying
            // on it fall inside the collider too.
            colliders.Add((at + Vector3.up * ((BenchHeight + 0.2f) * 0.5f), new Vector3(halfL * 2f, BenchHeight + 0.2f, halfW * 2f), Quaternion.identity));
        }

        /// <summary>
        /// The crane: three legs leaning to a common head with a cap and a crossbar, a rope down to a
        /// sling holding a squared block, and a coil of rope on the ground at its feet.
        /// </summary>
        static void AddCrane(MeshBuilder wood, MeshBuilder rope, MeshBuilder stone,
            List<(Vector3, Vector3, Quaternion)> colliders, Vector3 at)
        {
            var head = at + Vector3.up * 3.2f;
            const float hang = 1.15f;

            // Three legs to the ground.
            for (int i = 0; i < 3; i++)
            {
                var angle = 30f + i * 120f;
                // The feet sit 1.05 from the centre, 120° apart, starting at 30°.
                var foot = at + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * 1.05f;
                var lean = (foot - at).normalized;
                // Each leg ends just outside and above the head. The legs then overlap at the top
                // instead of meeting at a single point, which would leave a visible seam.
                wood.Beam(foot, head + lean * 0.05f + Vector3.up * 0.15f, 0.13f, 0.13f, Vector3.up);
                // Each leg collider is tilted to run from foot to head, so the tilted box follows
                // the slanted beam.
                colliders.Add(((foot + head) * 0.5f, new Vector3(0.18f, Vector3.Distance(foot, head), 0.18f),
                    Quaternion.FromToRotation(Vector3.up, head - foot)));
            }
            // The cap over the head and the crossbar under it.
            wood.Frustum(head - Vector3.up * 0.1f, 0.14f, 0.14f, 0f, 0.2f, 8);
            wood.Beam(head - new Vector3(0.12f, 0.22f, 0f), head - new Vector3(-0.12f, 0.22f, 0f),
                0.05f, 0.05f, Vector3.forward);

            // The rope down to the sling: two sides, their ends drawn together above the block, and a bottom strap.
            var sling = at + Vector3.up * hang;
            // Half the hanging block's size. Everything in the sling is measured from this value.
            const float slingHalf = 0.225f;
            // The rope stops 0.25 above the top of the sling. There the two side ropes are drawn
            // together.
            rope.Beam(head - Vector3.up * 0.25f, sling + Vector3.up * (slingHalf + 0.25f), 0.03f, 0.03f, Vector3.forward);
            foreach (var side in new[] { -slingHalf - 0.015f, slingHalf + 0.015f })
            {
                // The sides sit 0.015 outside the block's half-width, so the rope hugs the 0.45
                // block without cutting into it.
                rope.Beam(sling + new Vector3(side, -slingHalf - 0.02f, 0f), sling + new Vector3(side, slingHalf + 0.02f, 0f), 0.025f, 0.08f, Vector3.right);
                rope.Beam(sling + new Vector3(side, slingHalf, 0f), sling + Vector3.up * (slingHalf + 0.25f), 0.025f, 0.025f, Vector3.forward);
            }
            rope.Beam(sling + new Vector3(-slingHalf - 0.02f, -slingHalf - 0.015f, 0f), sling + new Vector3(slingHalf + 0.02f, -slingHalf - 0.015f, 0f), 0.08f, 0.025f, Vector3.up);

            // The squared block in the sling.
            stone.Box(sling, new Vector3(BlockSize, BlockSize, BlockSize));
            // A coil of spare rope on the ground.
            rope.Annulus(at + new Vector3(0.45f, 0f, -0.35f), 0.12f, 0.2f, 0f, 0.07f, 10);
        }

        /// <summary>
        /// The big boulder he quarries: a copy of one of the game's rocks when one is found, otherwise
        /// a pile of tilted squared stones, with the pickaxe he drove in stuck in its top and a few
        /// loose stones fallen around it.
        /// </summary>
        static void AddBoulder(ZNetScene scene, Transform root, MeshBuilder wood, MeshBuilder steel, MeshBuilder stone,
            List<(Vector3, Vector3, Quaternion)> colliders, Vector3 at)
        {
            foreach (var rock in new[] { "Rock_4", "Rock_3", "rock4_forest" })
            {
                // Missing prefab names are skipped, so the list can name rocks that may be absent.
                if (scene.GetPrefab(rock) == null) continue;
                var visual = ModelKit.CopyVisual(scene, rock, root, false);
                if (visual == null) continue;
                var fit = ModelKit.FitHeight(visual, root, 1.3f, 1.6f);
                // The copied rock is shifted so its fitted bounds are centred on the spot with its
                // underside 0.08 below ground. The small sink keeps any gap from showing at the
                // base.
                visual.transform.localPosition += new Vector3(at.x - fit.center.x, -fit.min.y - 0.08f, at.z - fit.center.z);
                // The bounds are measured again after the move, because the pickaxe and the
                // collider must follow where the rock now stands.
                var b = ModelKit.LocalBounds(visual.transform, root);
                // The pickaxe driven into the top.
                ToolShapes.AddStuckPickaxe(wood, steel, new Vector3(b.center.x + 0.05f, b.max.y - 0.1f, b.center.z));
                // The loose splinters chipped off around it.
                ToolShapes.AddLooseStones(stone, at, 4, 2719);
                // The collider runs from local y = 0 up to the rock's top. It is trimmed to 85% of
                // the width because rock silhouettes taper, and a full box would stop the player
                // short of the visible stone.
                colliders.Add((new Vector3(b.center.x, b.max.y * 0.5f, b.center.z),
                    new Vector3(b.size.x * 0.85f, b.max.y, b.size.z * 0.85f), Quaternion.identity));
                // Only the first rock that both exists and copies is used. The stacked-stone
                // fallback below runs only when none of the three names yields a visual.
                return;
            }

            // No rock visual to copy: a pile of four squared stones, the biggest at the base, tilted a
            // little the way nothing ever lands quite straight.
            var random = new System.Random(2718);
            float top = 0f;
            foreach (var (center, size) in new[]
            {
                (new Vector3(0f, 0.45f, 0f), new Vector3(1.2f, 0.9f, 1.0f)),
                (new Vector3(0.25f, 0.95f, -0.1f), new Vector3(0.8f, 0.6f, 0.75f)),
                (new Vector3(-0.35f, 0.3f, 0.3f), new Vector3(0.7f, 0.6f, 0.6f)),
                (new Vector3(0.1f, 1.3f, 0.05f), new Vector3(0.5f, 0.35f, 0.5f)),
            })
            {
                var rot = Quaternion.Euler((float)random.NextDouble() * 14f - 7f, (float)random.NextDouble() * 90f,
                    (float)random.NextDouble() * 14f - 7f);
                stone.Box(at + center, rot * Vector3.right, rot * Vector3.up, rot * Vector3.forward, size * 0.5f);
                // The pile's top is the highest top face among the stones, ignoring the tilt. It
                // places the pickaxe and sets the collider height.
                top = Mathf.Max(top, center.y + size.y * 0.5f);
            }

            // The pickaxe driven into the top, and the loose stones off it.
            ToolShapes.AddStuckPickaxe(wood, steel, at + new Vector3(0.10f, top - 0.04f, 0.05f));
            ToolShapes.AddLooseStones(stone, at, 4, 2719);
            // The collider runs from the ground to the top of the pile.
            colliders.Add((at + Vector3.up * (top * 0.5f), new Vector3(1.3f, top, 1.15f), Quaternion.identity));
        }

        /// <summary>The block stack by the worktable: three tiers of four, three and two blocks.</summary>
        static void AddBlockStack(MeshBuilder stone, List<(Vector3, Vector3, Quaternion)> colliders, Vector3 at)
        {
            // A fixed seed gives the same jitter on every build, so every client sees the same
            // stack.
            var random = new System.Random(1618);
            var tiers = new[] { 4, 3, 2 };
            const float pitch = BlockSize + 0.04f;
            for (int t = 0; t < tiers.Length; t++)
            {
                var count = tiers[t];
                for (int i = 0; i < count; i++)
                {
                    // Blocks sit one pitch apart, centred on the stack's origin, plus up to ±0.025
                    // of jitter. With four blocks and a pitch of 0.49 the centres fall at -0.735,
                    // -0.245, 0.245 and 0.735.
                    var x = (i - (count - 1) * 0.5f) * pitch + ((float)random.NextDouble() - 0.5f) * 0.05f;
                    // Each tier stands one block higher than the one below, with its centre half a
                    // block up. Tier 0 sits at 0.225 and tier 2 at 1.125.
                    var pos = at + new Vector3(x, BlockSize * (t + 0.5f), ((float)random.NextDouble() - 0.5f) * 0.06f);
                    var rot = Quaternion.Euler(0f, ((float)random.NextDouble() - 0.5f) * 8f, 0f);
                    // Each block is drawn 0.02 smaller than the pitch would allow, so neighbours
                    // leave a visible joint. The yaw turns only the horizontal axes, which keeps
                    // every block upright on the one below.
                    stone.Box(pos, rot * Vector3.right, Vector3.up, rot * Vector3.forward, Vector3.one * ((BlockSize - 0.02f) * 0.5f));
                }
            }
            // A single box covers all three tiers. It is as wide as the four-block base (0.49 × 4
            // = 1.96) and three blocks tall (1.35), so the gaps beside the narrower upper tiers
            // still block movement.
            colliders.Add((at + Vector3.up * (BlockSize * tiers.Length * 0.5f),
                new Vector3(pitch * tiers[0], BlockSize * tiers.Length, BlockSize), Quaternion.identity));
        }
    }

    /// <summary>
    /// Visual for the stonecutter's dig zone (QuarryZone_Velsavik, the CircleProjector disc): a small
    /// cairn of dry-stacked stones with a marker pole in its crown flying a pennant, and a leaning
    /// pole with an iron crossbar beside it. The disc's own outline is unchanged; this only dresses
    /// the spot.
    /// </summary>
    internal static class QuarryZoneModel
    {
        const float PoleTop = 2.7f;

        internal static void Build(ZNetScene scene, GameObject prefab)
        {
            // Solids get box colliders only.
            var wood = ModelKit.DarkWood(scene);
            if (wood == null)
            {
                VillagersPlugin.Log.LogWarning("Wood material not found: the quarry zone has no model.");
                return;
            }
            // Stone and painted cloth join the wood and iron.
            var metal = ModelKit.Metal(wood, "villagers_quarry_zone_metal");
            var stoneMat = ToolShapes.Stone(scene, wood);
            var clothMat = ModelKit.Painted(wood, "villagers_quarry_pennant", new Color(0.20f, 0.30f, 0.42f));

            var cairn = new GameObject("QuarryCairn") { layer = prefab.layer };
            cairn.transform.SetParent(prefab.transform, false);
            var woodB = new MeshBuilder();
            var metalB = new MeshBuilder();
            var stones = new MeshBuilder();
            var cloth = new MeshBuilder();

            // Course by course, each narrower and set on the last: seven stones at the ground, five
            // on them, three at the top, and a capstone.
            var random = new System.Random(3301);
            var topY = 0f;
            void Course(int count, float radius, float stoneSize)
            {
                for (int i = 0; i < count; i++)
                {
                    // Stones are spread evenly around the ring, each turned up to 20° further, so
                    // the gaps vary.
                    var angle = i * 360f / count + (float)random.NextDouble() * 20f;
                    // Each course sits on the running top height. The stone's centre is 0.4 of its
                    // size above it, so it beds slightly into the course below.
                    var center = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * radius + Vector3.up * (topY + stoneSize * 0.4f);
                    var rot = Quaternion.Euler((float)random.NextDouble() * 20f - 10f, angle, (float)random.NextDouble() * 20f - 10f);
                    var span = stoneSize * (0.85f + (float)random.NextDouble() * 0.3f);
                    stones.Box(center, rot * Vector3.right, rot * Vector3.up, rot * Vector3.forward,
                        new Vector3(span, span * 0.75f, span * 0.85f) * 0.5f);
                }
                // Each course adds 0.7 of its stone size. The three courses add 0.21, 0.182 and
                // 0.154, so the capstone starts at about 0.546.
                topY += stoneSize * 0.7f;
            }
            Course(7, 0.50f, 0.30f);
            Course(5, 0.33f, 0.26f);
            Course(3, 0.18f, 0.22f);
            stones.Box(Vector3.up * (topY + 0.1f), new Vector3(0.24f, 0.2f, 0.22f));

            // The marker: a pole with a pointed tip and a tapering, gently waving pennant off its top.
            var topOfCairn = topY + 0.2f;
            // The pole starts inside the cairn at 0.2, so its foot stays hidden in the stones.
            woodB.Beam(Vector3.up * 0.2f, Vector3.up * PoleTop, 0.07f, 0.07f, Vector3.forward);
            woodB.Frustum(Vector3.up * PoleTop, 0.05f, 0.01f, 0f, 0.12f, 4);
            const float pennantY = PoleTop - 0.08f;
            const float pennantDepth = 0.42f;
            const int pennantSegments = 6;
            const float pennantLength = 0.75f;
            const float pennantSag = 0.04f;
            const float pennantThickness = 0.015f;
            for (int i = 0; i < pennantSegments; i++)
            {
                var t1 = (float)i / pennantSegments;
                var t2 = (float)(i + 1) / pennantSegments;
                // The pennant narrows to nothing at its tip. Its depth falls linearly from 0.42 at
                // the pole.
                var r1 = pennantDepth * (1f - t1);
                var r2 = pennantDepth * (1f - t2);
                var x1 = 0.04f + pennantLength * t1;
                var x2 = 0.04f + pennantLength * t2;
                // The sideways sag runs through three quarters of a sine wave along the length,
                // which gives the cloth a gentle wave.
                var z1 = pennantSag * Mathf.Sin(t1 * Mathf.PI * 1.5f);
                var z2 = pennantSag * Mathf.Sin(t2 * Mathf.PI * 1.5f);
                var a = new Vector3(x1, pennantY - r1 * 0.5f, z1);
                var b = new Vector3(x2, pennantY - r2 * 0.5f, z2);
                // Each segment is at least 0.03 deep, so the last ones near the tip do not vanish.
                cloth.Beam(a, b, Mathf.Max(0.03f, (r1 + r2) * 0.5f), pennantThickness, Vector3.forward);
            }
            // A pole leaning beside the cairn with an iron crossbar at its upper end.
            var poleFoot = new Vector3(0.75f, 0.02f, 0.25f);
            var poleHead = new Vector3(0.35f, 0.75f, 0.12f);
            woodB.Beam(poleFoot, poleHead, 0.045f, 0.04f, Vector3.forward);
            // The crossbar runs across the leaning pole, perpendicular to both the pole and the z
            // axis, so it stays square to the pole whatever its lean.
            var crossbar = Vector3.Cross(poleHead - poleFoot, Vector3.forward).normalized;
            metalB.Beam(poleHead - crossbar * (0.25f - 0.01f) + Vector3.up * 0.02f,
                poleHead + crossbar * (0.25f - 0.01f) - Vector3.up * 0.04f,
                0.045f, 0.04f, Vector3.forward);
            ModelKit.Emit(cairn.transform, "cairn_stone", stones, stoneMat);
            ModelKit.Emit(cairn.transform, "cairn_wood", woodB, wood);
            ModelKit.Emit(cairn.transform, "cairn_metal", metalB, metal);
            ModelKit.Emit(cairn.transform, "cairn_pennant", cloth, clothMat);

            // Colliders for the cairn and the pole.
            ModelKit.AddBoxCollider(cairn.transform, Vector3.up * (topOfCairn * 0.5f),
                new Vector3(1.10f, topOfCairn, 1.10f), Quaternion.identity);
            // The pole collider starts at 0.2 to match where the visible pole starts.
            ModelKit.AddBoxCollider(cairn.transform, Vector3.up * (PoleTop * 0.5f + 0.2f), new Vector3(0.12f, PoleTop, 0.12f), Quaternion.identity);
            // The area's ground marker.
            ZoneModel.AddAreaMarker(scene, prefab);
        }
    }
}
