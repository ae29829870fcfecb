using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Villagers.Visuals;

/// <summary>
/// The camps replace the chest's look: a slanted shingle roof on tall front and short back
/// posts, and the chopping block with its axe out there in the open, where the woodcutters
/// work. The camp keeps the chest as its anchor.
/// </summary>
internal static class CampModel
{
    internal const string RootName = "WoodcutterCamp";
    private static readonly string[] TreesWithStumps = { "Beech1", "Birch1", "Oak1", "FirTree", "Pinetree_01" };
    private const float FrontHeight = 2.25f;    // The posts the roof slants off.
    private const float BackHeight = 1.7f;
    private const float PostSize = 0.15f;
    private const float BlockHeight = 0.55f;

    internal static void Build(ZNetScene scene, GameObject lodge)
    {
        var wood = ModelKit.DarkWood(scene);
        if (wood == null)
        {
            VillagersPlugin.Log.LogWarning("Wood material not found: the lodge keeps the plain chest look.");
            return;
        }
        var steel = ModelKit.Metal(wood, "villagers_axe_metal");

        var chest = ModelKit.LocalBounds(lodge.transform, lodge.transform);
        // A named anchor.
        var root = new GameObject(RootName) { layer = lodge.layer };
        root.transform.SetParent(lodge.transform, false);
        var woodMesh = new MeshBuilder();
        var steelMesh = new MeshBuilder();
        var colliders = new List<(Vector3 position, Vector3 size, Quaternion rotation)>();
        // A fixed seed gives every camp the same ragged shingles and log layout.
        var rng = new System.Random(4217);

        // A log pile beside the chest: the vanilla wood stack, turned a quarter and set on the
        // ground to the chest's right.
        var pileBounds = chest;
        var log = ModelKit.CopyVisual(scene, "wood_stack", root.transform, true);
        if (log != null)
        {
            log.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            var logBounds = ModelKit.FitHeight(log, root.transform, 1.05f, 1.6f);
            // Puts the pile's left edge 12 cm right of the chest, its bottom on the ground, and
            // centres it on the chest in depth.
            log.transform.localPosition += new Vector3(chest.max.x + 0.12f - logBounds.min.x, -logBounds.min.y, chest.center.z - logBounds.center.z);
            pileBounds = ModelKit.LocalBounds(log.transform, root.transform);
        }

        // The posts sit square around the whole group, chest and log, so nothing stands outside.
        float left = chest.min.x - 0.45f;
        float right = Mathf.Max(chest.max.x, pileBounds.max.x) + 0.45f;
        float zBack = Mathf.Min(chest.min.z, pileBounds.min.z) - 0.35f;
        float zFront = Mathf.Max(chest.max.z, pileBounds.max.z) + 0.75f;
        var xs = new List<float> { left, right };
        // Only camps more than 3.2 m wide get a middle post, which also carries a rafter.
        if (right - left > 3.2f) xs.Insert(1, (left + right) * 0.5f);    // A post between them on the longer camp.
        foreach (float x in xs)
        {
            AddPost(woodMesh, colliders, new Vector3(x, 0f, zFront), FrontHeight);
            AddPost(woodMesh, colliders, new Vector3(x, 0f, zBack), BackHeight);
        }
        // Plates tying each row of posts together at the top.
        woodMesh.Beam(new Vector3(left - 0.2f, FrontHeight, zFront), new Vector3(right + 0.2f, FrontHeight, zFront), 0.17f, PostSize, Vector3.up);
        woodMesh.Beam(new Vector3(left - 0.2f, BackHeight, zBack), new Vector3(right + 0.2f, BackHeight, zBack), 0.17f, PostSize, Vector3.up);
        // Braces up to the front plate, on the two outer front posts.
        woodMesh.Beam(new Vector3(left, BackHeight, zFront), new Vector3(left + 0.5f, 2.2f, zFront), 0.08f, 0.08f, Vector3.forward);
        woodMesh.Beam(new Vector3(right, BackHeight, zFront), new Vector3(right - 0.5f, 2.2f, zFront), 0.08f, 0.08f, Vector3.forward);

        // The roof: rafters from the front eave to the back eave, shingle boards along them.
        Vector3 front = new Vector3(0f, BackHeight - FrontHeight, zBack - zFront);    // Down the slope from the front eave.
        Vector3 downhill = front.normalized;
        Vector3 normal = Vector3.Cross(downhill, Vector3.right);
        // Height comes from the front and back post heights at this z. LerpUnclamped keeps the
        // same slope past the posts, out to the overhanging eaves.
        Vector3 OnRoof(float x, float z, float lift)
        {
            float t = Mathf.InverseLerp(zFront, zBack, z);
            float height = Mathf.LerpUnclamped(FrontHeight, BackHeight, t) + 0.08f;    // Rafters rest on the plates.
            return new Vector3(x, height, z) + normal * lift;
        }
        // Flips the normal to point upward. OnRoof reads normal when it is called, so this flip
        // reaches every call below it.
        if (normal.y < 0f) normal = -normal;
        // The eaves hang 0.4 m past the front posts and 0.35 m past the back posts.
        float zEave = zFront + 0.4f;
        float zRidge = zBack - 0.35f;
        foreach (float x in xs)
            woodMesh.Beam(OnRoof(x, zEave, 0.06f), OnRoof(x, zRidge, 0.06f), 0.10f, 0.12f, normal);
        // Shingle boards down the slope, their ends a little ragged.
        for (float x = left - 0.35f; x < right + 0.35f; x += 0.24f)
        {
            float taperFront = (float)rng.NextDouble() * 0.08f;
            float taperBack = (float)rng.NextDouble() * 0.08f;
            float thickness = 0.045f + (float)rng.NextDouble() * 0.015f;
            woodMesh.Beam(OnRoof(x + 0.11f, zEave + taperFront, 0.15f), OnRoof(x + 0.11f, zRidge - taperBack, 0.15f), 0.22f, thickness, normal);
        }
        // One flat solid over the whole roof surface, so nothing can stand inside the shingles.
        var roofCenter = (OnRoof((left + right) * 0.5f, zEave, 0.15f) + OnRoof((left + right) * 0.5f, zRidge, 0.15f)) * 0.5f;
        float slope = Vector3.Distance(OnRoof(0f, zEave, 0f), OnRoof(0f, zRidge, 0f));
        // The roof box lies along the slope, with LookRotation taking z down the slope and y along
        // the normal.
        colliders.Add((roofCenter, new Vector3(right - left + 0.7f, 0.08f, slope), Quaternion.LookRotation(downhill, normal)));

        // Work out in the open: the chopping block with its axe, a short walk from the chest,
        // beside the camp's left front post.
        var block = new Vector3(left - 0.75f, 0f, zFront - PostSize);
        float blockHeight = AddChoppingBlock(scene, root.transform, woodMesh, block);
        colliders.Add((block + Vector3.up * (blockHeight * 0.5f), new Vector3(0.7f, blockHeight, 0.7f), Quaternion.identity));
        AddStuckAxe(woodMesh, steelMesh, block + Vector3.up * blockHeight);
        // The woodcutters work at the block.
        Workplace.AddWorkSpot(root.transform, block + Vector3.up * blockHeight);
        // ...and three logs lying around it.
        for (int i = 0; i < 3; i++)
        {
            // Logs lie at about 40°, 115° and 190° around the block, plus up to 20° of jitter,
            // 0.65 to 0.85 m out.
            float angle = 40f + i * 75f + (float)rng.NextDouble() * 20f;
            var dir = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
            var from = block + dir * (0.65f + (float)rng.NextDouble() * 0.20f) + Vector3.up * 0.07f;
            var axis = Quaternion.Euler(0f, angle + 70f + (float)rng.NextDouble() * 40f, 0f) * Vector3.forward * 0.25f;
            woodMesh.Beam(from - axis, from + axis, 0.13f, 0.12f, Vector3.up);
        }

        ModelKit.Emit(root.transform, "camp_wood", woodMesh, wood);
        ModelKit.Emit(root.transform, "camp_metal", steelMesh, steel);
        foreach (var collider in colliders)
            ModelKit.AddBoxCollider(root.transform, collider.position, collider.size, collider.rotation);
        VillagersPlugin.Log.LogInfo($"Woodcutter camp built around the chest: {right - left:0.0} x {zFront - zBack:0.0} m.");
    }

    // A square post with its own collider; the plates and braces tie them.
    private static void AddPost(MeshBuilder wood, List<(Vector3 position, Vector3 size, Quaternion rotation)> colliders, Vector3 foot, float height)
    {
        wood.Beam(foot, foot + Vector3.up * (height + 0.05f), PostSize, PostSize, Vector3.forward);
        colliders.Add((foot + Vector3.up * (height * 0.5f), new Vector3(PostSize, height, PostSize), Quaternion.identity));
    }

    // The stump of a vanilla tree as the block; a plain one of ours when none is found.
    // Its height above the foot comes back.
    internal static float AddChoppingBlock(ZNetScene scene, Transform camp, MeshBuilder wood, Vector3 foot)
    {
        // Uses the stub of the first listed tree that exists and has one, so the list order sets
        // which stump is chosen.
        var stump = System.Linq.Enumerable.Select(TreesWithStumps, scene.GetPrefab)
            .Select(p => p != null ? p.GetComponent<TreeBase>() : null)
            .FirstOrDefault(t => t != null && t.m_stubPrefab != null)?.m_stubPrefab;
        var stumpCopy = stump != null ? ModelKit.CopyVisual(stump, camp) : null;
        if (stumpCopy != null)
        {
            // The stub fitted to about the height of our own block.
            var bounds = ModelKit.FitHeight(stumpCopy, camp, BlockHeight, 0.85f);
            stumpCopy.transform.localPosition += new Vector3(foot.x - bounds.center.x, foot.y - bounds.min.y, foot.z - bounds.center.z);
            // The height is measured after fitting, so a scaled stump gives its real top rather
            // than BlockHeight.
            return ModelKit.LocalBounds(stumpCopy.transform, camp).max.y - foot.y;
        }
        wood.Frustum(foot, 0.36f, 0.32f, 0f, BlockHeight, 14);
        wood.Disc(foot + Vector3.up * BlockHeight, 0.32f, 14, 1f);
        return BlockHeight;
    }

    // The axe stuck in the block, blade down, handle leaning up.
    internal static void AddStuckAxe(MeshBuilder wood, MeshBuilder steel, Vector3 top)
    {
        Vector3 handle = Quaternion.Euler(0f, 0f, 38f) * Vector3.up;    // The handle, tilted 38 degrees off upright.
        Vector3 along = handle.normalized;
        Vector3 toBlade = Vector3.Cross(along, Vector3.forward);
        Vector3 perp = toBlade.normalized;
        // Turns the blade side to point downward whichever way the cross product came out.
        if (perp.y > 0f) perp = -perp;
        Vector3 bladeCenter = top + Vector3.right * 0.04f + perp * 0.02f;
        Vector3 bladeX = perp;
        Vector3 bladeY = along;
        Vector3 bladeZ = Vector3.Cross(bladeX, bladeY);
        steel.Box(bladeCenter, bladeX, bladeY, bladeZ, new Vector3(0.12f, 0.05f, 0.02f));
        Vector3 eye = bladeCenter - perp * 0.10f;
        // The handle starts 3 cm below the eye, which is 10 cm up the blade side, and runs 0.78 m
        // up along the tilt.
        wood.Beam(eye - along * 0.03f, eye + along * 0.78f, 0.045f, 0.035f, Vector3.forward);
    }
}
