using System.Collections.Generic;
using UnityEngine;

namespace Villagers.Visuals;

using static ModelKit;

/// <summary>
/// The caretaker's workshop: a small open lean-to with a rear wall of vertical boards,
/// a sloping roof of boards on four corner posts, a workbench with a hammer, a nail pot
/// and a plank on it, a rack of hung tools (axe, pick, saw) on the rear wall, an anvil on
/// a wooden stump, a log pile beside the shed, a pot of resin and two rag-wrapped poles.
/// It is built onto the workshop piece as a child object – render-only meshes pooled per
/// material and collision-only box children – and its one work spot sits on the anvil.
/// </summary>
internal static class WorkshopModel
{
    private const float HalfWidth = 1.5f; // the lean-to is ~3 m wide.
    private const float BackZ = -0.75f;   // rear wall plane.
    private const float FrontZ = 0.75f;   // front edge, open to the yard.
    private const float BackHeight = 2.35f;
    private const float FrontHeight = 2.0f;

    internal static void Build(ZNetScene scene, GameObject workshop)
    {
        // With no dark wood found, nothing is built and the workshop keeps its original look; all
        // other materials derive from this one.
        Material? woodMat = DarkWood(scene);
        if (woodMat == null)
        {
            VillagersPlugin.Log.LogWarning("Wood material not found: the caretaker's workshop keeps the plain chest look.");
            return;
        }

        // Beam wood tinted lighter for the planks and darker for the boards, darkened
        // metal for the hardware, an orange push for the resin, and rag cloth for the
        // pole wraps.
        Material beamMat = FindMaterial(scene, "wood_beam", "wood_pole", "wood_wall") ?? woodMat;
        // Each tinted copy gets its own name, so the dictionary below pools planks and boards into
        // separate meshes even though both come from the same beam material.
        Material plankMat = Tinted(beamMat, "villagers_workshop_planks", new Color(0.85f, 0.75f, 0.62f));
        Material boardMat = Tinted(beamMat, "villagers_workshop_boards", new Color(0.7f, 0.6f, 0.5f));
        Material metalMat = Metal(woodMat, "villagers_workshop_metal");
        Material resinMat = Tinted(woodMat, "villagers_workshop_resin", new Color(1f, 0.62f, 0.18f));
        // If no rag material exists, the pole wraps fall back to plank wood rather than failing.
        Material burlapMat = FindMaterialNamed(scene, "rags", "ArmorRagsChest", "ArmorRagsLegs") ?? plankMat;

        // The shed is centred on the piece's own mesh bounds in x/z, but y stays 0 so everything
        // sits on the piece's foot rather than its middle.
        Bounds bounds = LocalBounds(workshop.transform, workshop.transform);
        Vector3 origin = new(bounds.center.x, 0f, bounds.center.z);

        GameObject holder = new("CaretakerWorkshop") { layer = workshop.layer };
        holder.transform.SetParent(workshop.transform, false);

        // One MeshBuilder per material: every shape sharing a material ends up in a single emitted
        // mesh, so the number of children equals the number of distinct materials used.
        var builders = new Dictionary<Material, MeshBuilder>();
        MeshBuilder Mesh(Material m)
        {
            if (builders.TryGetValue(m, out MeshBuilder builder)) return builder;
            return builders[m] = new MeshBuilder();
        }

        // Local x/z → holder-space position: x centered on the lean-to, y from the ground up.
        Vector3 P(float x, float y, float z) => origin + new Vector3(x, y, z);
        // A fixed seed makes the jitter identical on every build and every client. Adding,
        // removing or reordering a Rand call shifts every value drawn after it.
        System.Random random = new(5119);  // deterministic scatter for boards, roof and crumbs.
        float Rand(float min, float max) => min + (float)random.NextDouble() * (max - min);

        // Most wooden parts share this builder; only the boards, planks, resin, metal and rags use
        // other materials.
        MeshBuilder struc = Mesh(woodMat); // posts, rails, bench, rack, stump – the dark wood.
        var colliders = new List<(Vector3 at, Vector3 size)>();

        // Rear wall: a row of vertical boards, banded by two rails across it, one low
        // and one high.
        {
            // Boards 0.21 m wide on a 0.22 m pitch leave 1 cm gaps. From -1.5 this gives 14
            // boards, the last spanning 1.36 to 1.57. The -0.01 margin keeps float drift from
            // adding a fifteenth board starting at 1.58.
            for (float bx = -HalfWidth; bx < HalfWidth - 0.01f; bx += 0.22f)
            {
                // Each board ends 5–9 cm under the rear plate, so the tops look ragged while
                // staying below it.
                float height = BackHeight - 0.05f + Rand(-0.04f, 0f);
                Mesh(boardMat).Box(P(bx + 0.11f, height * 0.5f, BackZ), new Vector3(0.21f, height, 0.04f));
            }
            struc.Beam(P(-HalfWidth, 0.25f, BackZ + 0.05f), P(HalfWidth, 0.25f, BackZ + 0.05f), 0.1f, 0.06f, Vector3.forward);
            struc.Beam(P(-HalfWidth, 1.7f, BackZ + 0.05f), P(HalfWidth, 1.7f, BackZ + 0.05f), 0.1f, 0.06f, Vector3.forward);
            // One slab covers the whole wall, 3.1 m wide to include the post edges, instead of one
            // collider per board.
            colliders.Add((P(0f, BackHeight * 0.5f, BackZ), new Vector3(3.1f, BackHeight, 0.12f)));
        }

        // Corner posts at the back and front of each side with a brace between them,
        // then the header beam across the front and the rear plate along the back.
        foreach (float px in new[] { -HalfWidth, HalfWidth })
        {
            // The back posts sit 8 cm in front of the wall plane so they stand against the boards
            // rather than cutting through them.
            struc.Beam(P(px, 0f, BackZ + 0.08f), P(px, BackHeight, BackZ + 0.08f), 0.15f, 0.15f, Vector3.forward);
            struc.Beam(P(px, 0f, FrontZ), P(px, FrontHeight, FrontZ), 0.15f, 0.15f, Vector3.forward);
            // A brace from high on the back post down to the top of the front post.
            struc.Beam(P(px, FrontHeight + 0.3f, BackZ + 0.08f), P(px, FrontHeight - 0.05f, FrontZ), 0.1f, 0.12f, Vector3.right);
            // Only the front posts get colliders; the back posts stand inside the rear-wall slab.
            colliders.Add((P(px, FrontHeight * 0.5f, FrontZ), new Vector3(0.16f, FrontHeight, 0.16f)));
        }
        // The header and rear plate overhang the posts by 15 cm on each side.
        struc.Beam(P(-HalfWidth - 0.15f, FrontHeight, FrontZ), P(HalfWidth + 0.15f, FrontHeight, FrontZ), 0.13f, 0.13f, Vector3.up); // header over the front posts.
        struc.Beam(P(-HalfWidth - 0.15f, BackHeight, BackZ + 0.08f), P(HalfWidth + 0.15f, BackHeight, BackZ + 0.08f), 0.13f, 0.13f, Vector3.up); // the rear plate over the back posts.

        // Roof: plank-tinted boards laid down the slope from behind the rear plate to
        // past the front header, a shallow pitch so a villager stands upright underneath.
        {
            // The slope runs from 25 cm behind the rear plate to 35 cm past the front, so the roof
            // overhangs both edges.
            Vector3 slope = P(0f, FrontHeight, FrontZ + 0.35f) - P(0f, BackHeight, BackZ - 0.25f);
            // Crossing with x gives the roof's face normal. The flip makes it face upward whatever
            // the slope's sign, so the plank faces point to the sky.
            Vector3 normal = Vector3.Cross(slope.normalized, Vector3.right).normalized; // out of the slope.
            if (normal.y < 0f) normal = -normal;
            // Planks step across x from -1.8 to 1.8: 15 planks of 0.23 m on
            // a 0.24 m pitch. This is wider than the 3 m walls, giving side eaves.
            for (float plankX = -1.8f; plankX < 1.8f; plankX += 0.24f)
            {
                // Ends are lifted 10 cm to rest on the beams. Jitter nudges the upper end up and
                // the lower end down by a few centimetres, so the planks don't lie perfectly
                // flush.
                Vector3 upper = P(plankX + 0.12f, BackHeight + 0.1f, BackZ - 0.25f) + Vector3.up * Rand(0f, 0.02f);
                Vector3 lower = P(plankX + 0.12f, FrontHeight + 0.1f, FrontZ + 0.35f) - Vector3.up * Rand(0f, 0.03f);
                Mesh(plankMat).Beam(upper, lower, 0.23f, 0.045f, normal);
            }
        }

        // Workbench against the rear wall: a top on four legs and a lower shelf with spare boards.
        Vector3 bench = P(-0.65f, 0f, -0.30f);
        {
            // The top's centre is at 0.8 m and it is 10 cm thick, so its upper face is at 0.85 m;
            // the top value below relies on that.
            struc.Box(bench + Vector3.up * 0.8f, new Vector3(1.4f, 0.10f, 0.6f));
            foreach (float dx in new[] { -1f, 1f })
            {
                foreach (float dz in new[] { -1f, 1f })
                {
                    // Legs 0.75 m tall centred at 0.375 reach from the ground to the underside of
                    // the top.
                    struc.Box(bench + new Vector3(dx * 0.62f, 0.375f, dz * 0.24f), new Vector3(0.10f, 0.75f, 0.10f));
                }
            }
            Mesh(plankMat).Box(bench + Vector3.up * 0.25f, new Vector3(1.2f, 0.04f, 0.50f));
            for (int level = 0; level < 3; level++)
            {
                Mesh(boardMat).Box(bench + new Vector3(0f, 0.30f + level * 0.045f, Rand(-0.04f, 0.04f)),
                    new Vector3(1.1f + Rand(-0.1f, 0.1f), 0.04f, 0.18f));
            }
            // One box from the ground to the bench top (0 to 0.85 m) stands for the whole bench,
            // shelf included.
            colliders.Add((bench + Vector3.up * 0.425f, new Vector3(1.4f, 0.85f, 0.6f)));
        }

        // On the bench: a hammer, a nail/screw pot and a plank; and on the
        // rear wall, a rack of hung tools.
        Vector3 top = bench + Vector3.up * 0.85f;
        // The hammer handle is wood on the shared builder and the head is metal.
        AddHammer(struc, Mesh(metalMat), top + new Vector3(-0.20f, 0.03f, 0.05f), Quaternion.Euler(0f, 25f, 0f));
        {
            Vector3 pot = top + new Vector3(0.55f, 0f, 0.12f);
            Mesh(metalMat).Box(pot + Vector3.up * 0.08f, new Vector3(0.14f, 0.16f, 0.08f));
            Mesh(metalMat).Box(pot + new Vector3(0f, 0.08f, 0.09f), new Vector3(0.14f, 0.14f, 0.04f));
            Mesh(metalMat).Beam(pot + new Vector3(0f, 0.06f, 0.2f), pot + new Vector3(0f, 0.06f, -0.06f), 0.025f, 0.025f, Vector3.up);
            struc.Beam(pot + new Vector3(-0.09f, 0.06f, 0.21f), pot + new Vector3(0.09f, 0.06f, 0.21f), 0.03f, 0.03f, Vector3.up);
            Mesh(plankMat).Box(top + new Vector3(0.15f, 0.02f, -0.05f), new Vector3(0.5f, 0.04f, 0.14f));
        }
        // The rack sits 1.45 m up, just in front of the wall, on the right half of the shed, away
        // from the bench.
        Vector3 rack = P(0.7f, 1.45f, BackZ + 0.08f);
        struc.Beam(rack + Vector3.left * 0.65f, rack + Vector3.right * 0.65f, 0.08f, 0.06f, Vector3.forward);
        foreach (float dx in new[] { -0.45f, 0f, 0.45f })
        {
            // The pegs slant outward from the rail. Each tool below hangs at its peg's dx, so
            // these offsets and the tool offsets must match.
            struc.Beam(rack + new Vector3(dx, 0.02f, 0.02f), rack + new Vector3(dx, 0.06f, 0.16f), 0.025f, 0.025f, Vector3.up);
        }
        AddAxe(struc, Mesh(metalMat), rack + new Vector3(-0.45f, 0.05f, 0.10f));
        AddPickaxe(struc, Mesh(metalMat), rack + new Vector3(0f, 0.05f, 0.10f));
        AddSaw(struc, Mesh(metalMat), rack + new Vector3(0.45f, 0.05f, 0.08f));

        // Anvil on a wooden stump at the bench's right.
        Vector3 anvilBase = P(0.75f, 0f, 0.6f);
        {
            // A round wooden stump under it.
            struc.Tube(new[] { anvilBase, anvilBase + Vector3.up * 0.5f }, new[] { 0.26f, 0.24f }, 12);
            // Caps the stump's top face, so the tube is not hollow from above.
            struc.Frustum(anvilBase + Vector3.up * 0.5f, 0.24f, 0.24f, 0f, 0.005f, 12);
            // 0.5 m is the stump's height; the anvil starts on its top.
            Vector3 anvil = anvilBase + Vector3.up * 0.5f;
            Mesh(metalMat).Box(anvil + Vector3.up * 0.05f, new Vector3(0.30f, 0.10f, 0.20f));
            Mesh(metalMat).Box(anvil + Vector3.up * 0.15f, new Vector3(0.16f, 0.10f, 0.12f));
            Mesh(metalMat).Box(anvil + Vector3.up * 0.25f, new Vector3(0.38f, 0.10f, 0.16f));
            // The horn arm to the right (+x) with a stub tip.
            Mesh(metalMat).Box(anvil + new Vector3(0.26f, 0.26f, 0f), Vector3.right, Vector3.up, Vector3.forward, new Vector3(0.08f, 0.035f, 0.05f));
            Mesh(metalMat).Box(anvil + new Vector3(0.36f, 0.27f, 0f), Vector3.right, Vector3.up, Vector3.forward, new Vector3(0.04f, 0.02f, 0.025f));
            AddHammer(struc, Mesh(metalMat), anvil + new Vector3(-0.05f, 0.32f, 0.02f), Quaternion.Euler(0f, -60f, 0f));
            // The collider spans 0–0.8 m, the stump plus the anvil up to its face.
            colliders.Add((anvilBase + Vector3.up * 0.4f, new Vector3(0.55f, 0.8f, 0.55f)));
        }
        // The anvil's one slot: villagers work at it, never inside the shack.
        Workplace.AddWorkSpot(holder.transform, anvilBase + Vector3.up * 0.5f + Vector3.up * 0.3f);

        // A log pile beside the right side: wood_stack turned with its log axis along x,
        // fitted in height and set just outside the right posts.
        GameObject? stack = CopyVisual(scene, "wood_stack", holder.transform, false);
        // If wood_stack is not found, the pile and its collider are left out without a warning.
        if (stack != null)
        {
            stack.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            // The copy is scaled to 0.9 m tall (1.3 is passed too). The returned holder-space
            // bounds drive the placement.
            Bounds fit = FitHeight(stack, holder.transform, 0.9f, 1.3f);
            // This shifts the pile so its centre is 0.55 m outside the right posts and its bottom
            // rests at y 0, whatever pivot the copied prefab has.
            stack.transform.localPosition += new Vector3(origin.x + HalfWidth + 0.55f - fit.center.x, -fit.min.y,
                origin.z - 0.15f - fit.center.z);
            // The collider's footprint matches the fitted pile. Its x is a fixed 2.05, which
            // equals HalfWidth + 0.55 only while HalfWidth is 1.5.
            colliders.Add((P(2.05f, 0.45f, -0.15f), new Vector3(fit.size.x, 0.9f, fit.size.z)));
        }

        // A pot of resin near the front edge.
        {
            Vector3 pot = P(-0.20f, 0f, 0.7f);
            Mesh(plankMat).Tube(new[] { pot, pot + Vector3.up * 0.32f }, new[] { 0.15f, 0.18f }, 14);
            Mesh(plankMat).Frustum(pot, 0.15f, 0.15f, 0f, 0.01f, 14);
            foreach (float lift in new[] { 0.06f, 0.26f })
            {
                // Hoop radius grows with height to follow the flared pot, 0.15 to 0.18, plus a 2
                // mm gap so the bands sit just outside the wall.
                Mesh(metalMat).Tube(new[] { pot + Vector3.up * (lift - 0.015f), pot + Vector3.up * (lift + 0.015f) }, new[] { 0.152f + lift * 0.09f, 0.152f + lift * 0.09f + 0.003f }, 14);
            }
            // The resin fills from 0.27 m up to just under the rim.
            Mesh(resinMat).Frustum(pot + Vector3.up * 0.27f, 0.17f, 0.12f, 0f, 0.05f, 14);
            for (int i = 0; i < 5; i++) // a few scattered crumbs on top of the pot.
            {
                Vector3 at = pot + new Vector3(Rand(-0.08f, 0.08f), 0.32f, Rand(-0.08f, 0.08f));
                Quaternion tilt = Quaternion.Euler(Rand(0f, 360f), Rand(0f, 360f), 0f);
                Mesh(resinMat).Box(at, tilt * Vector3.right, tilt * Vector3.up, tilt * Vector3.forward, new Vector3(0.04f, 0.03f, 0.035f));
            }
            colliders.Add((pot + Vector3.up * 0.17f, new Vector3(0.38f, 0.34f, 0.38f)));
        }

        // Two poles leaning back toward the rear wall near the left front post, each
        // with a rag wrap tied near its top. Pure paint.
        for (int side = 0; side < 2; side++)
        {
            // The feet sit 2 cm above ground near the left front post, and the tops lean 25 cm
            // back toward the wall. They have no colliders.
            Vector3 foot = P(-1.3f + side * 0.14f, 0.02f, 0.55f);
            Vector3 tie = foot + new Vector3(0.05f + side * 0.04f, 1.0f, -0.25f);
            struc.Beam(foot, tie, 0.045f, 0.045f, Vector3.forward);
            // The wrap follows the pole's direction: 18 cm below the tie point to 2 cm above it.
            Mesh(burlapMat).Tube(new[] { tie - (tie - foot).normalized * 0.18f, tie + (tie - foot).normalized * 0.02f }, new[] { 0.055f, 0.045f }, 8);
        }

        // Names are numbered in dictionary order. They are unique per build, but which material
        // gets which number is not guaranteed.
        int index = 0;
        foreach (KeyValuePair<Material, MeshBuilder> entry in builders)
            Emit(holder.transform, "workshop_" + index++, entry.Value, entry.Key);
        // Colliders are separate boxes from the render meshes, so the scenery's detail never
        // affects physics.
        foreach ((Vector3 at, Vector3 size) in colliders)
            AddBoxCollider(holder.transform, at, size, Quaternion.identity);
        VillagersPlugin.Log.LogInfo("Caretaker's workshop built (lean-to with a bench, tool rack, anvil, logs and resin).");
    }

    /// <summary>A hammer lying flat: a wooden handle along <paramref name="turn"/>'s +x
    /// and a metal head across its far end.</summary>
    private static void AddHammer(MeshBuilder wood, MeshBuilder metal, Vector3 at, Quaternion turn)
    {
        Vector3 along = turn * Vector3.right;
        Vector3 width = turn * Vector3.forward;
        wood.Beam(at - along * 0.16f, at + along * 0.14f, 0.03f, 0.03f, Vector3.up);
        // The head is set just past the handle's end (0.16 against 0.14) and 5 mm up, so it
        // doesn't sink into the bench.
        metal.Box(at + along * 0.16f + Vector3.up * 0.005f, width, Vector3.up, -along, new Vector3(0.08f, 0.035f, 0.035f));
    }

    /// <summary>An axe hanging from a rack peg: the haft running down from the peg and the
    /// head with its edge beside the peg at the haft's top.</summary>
    private static void AddAxe(MeshBuilder wood, MeshBuilder metal, Vector3 peg)
    {
        wood.Beam(peg + Vector3.down * 0.65f, peg + Vector3.up * 0.06f, 0.035f, 0.035f, Vector3.forward);
        // The blade block starts at the peg and runs +x; the thin strip at 0.15 forms the cutting
        // edge.
        metal.Box(peg + new Vector3(0.07f, -0.02f, 0f), new Vector3(0.14f, 0.10f, 0.025f));
        metal.Box(peg + new Vector3(0.15f, -0.02f, 0f), new Vector3(0.03f, 0.16f, 0.015f));
    }

    /// <summary>A pick hanging from a rack peg: a haft running down from the peg and a
    /// double-pointed metal head, its points swept down either side, at the haft's top.</summary>
    private static void AddPickaxe(MeshBuilder wood, MeshBuilder metal, Vector3 peg)
    {
        wood.Beam(peg + Vector3.down * 0.7f, peg + Vector3.up * 0.06f, 0.035f, 0.035f, Vector3.forward);
        // The two arms meet at 2 cm above the peg and drop 8 cm toward the tips, 24 cm either
        // side.
        metal.Beam(peg + new Vector3(-0.24f, -0.06f, 0f), peg + new Vector3(0f, 0.02f, 0f), 0.04f, 0.03f, Vector3.forward);
        metal.Beam(peg + new Vector3(0f, 0.02f, 0f), peg + new Vector3(0.24f, -0.06f, 0f), 0.04f, 0.03f, Vector3.forward);
    }

    /// <summary>A frame saw hanging from a rack peg: two wooden side beams running down
    /// from either side of the peg, a cross brace near the top, and a metal blade strip
    /// along the bottom.</summary>
    private static void AddSaw(MeshBuilder wood, MeshBuilder metal, Vector3 peg)
    {
        // The side beams narrow from 0.36 m apart at the blade to 0.30 m at the top.
        wood.Beam(peg + new Vector3(-0.18f, -0.5f, 0f), peg + new Vector3(-0.15f, 0.02f, 0f), 0.03f, 0.03f, Vector3.forward);
        wood.Beam(peg + new Vector3(0.18f, -0.5f, 0f), peg + new Vector3(0.15f, 0.02f, 0f), 0.03f, 0.03f, Vector3.forward);
        wood.Beam(peg + new Vector3(-0.16f, -0.12f, 0f), peg + new Vector3(0.16f, -0.12f, 0f), 0.025f, 0.025f, Vector3.forward);
        metal.Box(peg + new Vector3(0f, -0.48f, 0f), new Vector3(0.36f, 0.035f, 0.006f));
    }
}
