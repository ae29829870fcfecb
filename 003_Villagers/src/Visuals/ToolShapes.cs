using UnityEngine;

namespace Villagers.Visuals;

/// <summary>
/// Extra geometry for stone work: a stone block, a pickaxe stuck into it, and loose stones
/// scattered around.
/// </summary>
internal static class ToolShapes
{
    internal const float BlockHeight = 0.5f;

    /// <summary>The first rock material the scene has, or <paramref name="fallback"/>.</summary>
    internal static Material Stone(ZNetScene scene, Material fallback) =>
        ModelKit.FindMaterial(scene, "Rock_3", "Rock_4", "rock4_forest", "Rock_7") ?? fallback;

    /// <summary>A stone block: a seven-sided frustum tapering upward, capped. Returns its height.</summary>
    internal static float AddStoneBlock(MeshBuilder stone, Vector3 foot)
    {
        // The 0.5 m height here must match BlockHeight, since callers use the returned value to
        // stack on top of the block.
        stone.Frustum(foot, 0.42f, 0.33f, 0f, BlockHeight, 7);
        stone.Disc(foot + Vector3.up * BlockHeight, 0.33f, 7, 1f);
        return BlockHeight;
    }

    /// <summary>A pickaxe stuck at <paramref name="top"/>, leaning over: a bent metal head and a
    /// wooden haft across it.</summary>
    internal static void AddStuckPickaxe(MeshBuilder wood, MeshBuilder steel, Vector3 top)
    {
        // The lean tips up toward negative x; the head runs along it from a point 0.05 m below the
        // block's top.
        var lean = Quaternion.Euler(0f, 0f, -62f) * Vector3.up;        // leaning far over
        var axis = lean.normalized;
        var butt = top - axis * 0.05f;                                // the head's end sunk slightly in
        var neck = butt + axis * 0.26f;
        // The second half turns 18° further about z, so the head bends instead of running
        // straight.
        var tip = neck + Quaternion.Euler(0f, 0f, 18f) * axis * 0.26f;
        steel.Beam(butt, neck, 0.045f, 0.04f, Vector3.forward);       // the head's first half
        steel.Beam(neck, tip, 0.045f, 0.04f, Vector3.forward);        // the second half, bending up
        // The haft at right angles to the head, pointing upward.
        var haft = Vector3.Cross(Vector3.forward, axis).normalized;
        // Between the two perpendicular choices, this keeps the one that points up, so the haft
        // rises away from the block.
        if (haft.y < 0f) haft = -haft;
        wood.Beam(neck - haft * 0.06f, neck + haft * 0.85f, 0.045f, 0.04f, Vector3.forward);
    }

    /// <summary>Small loose stones around <paramref name="center"/>: tilted boxes sunk into the floor,
    /// scattered deterministically from <paramref name="seed"/>.</summary>
    internal static void AddLooseStones(MeshBuilder stone, Vector3 center, int count, int seed)
    {
        var random = new System.Random(seed);
        for (int i = 0; i < count; i++)
        {
            float yaw = (float)random.NextDouble() * 360f;
            float reach = 0.55f + (float)random.NextDouble() * 0.35f;
            float size = 0.12f + (float)random.NextDouble() * 0.1f;
            // Stones lie on a ring 0.55 to 0.9 m from the centre; their height is 0.7 × size and
            // they are lifted 0.4 × size, so each sinks a little into the floor before tilting.
            var at = center + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * reach + Vector3.up * (size * 0.4f);
            // Each random draw happens in a fixed order, so the same seed and count always give
            // the same layout.
            var tilt = Quaternion.Euler((float)random.NextDouble() * 30f, yaw, (float)random.NextDouble() * 30f);
            stone.Box(at, tilt * Vector3.right, tilt * Vector3.up, tilt * Vector3.forward,
                new Vector3(size, size * 0.7f, size * 0.85f));
        }
    }
}
