using UnityEngine;

namespace Villagers.Visuals;

using static ModelKit;

/// <summary>
/// The path marker: a slim stake on a few flat stones, with a small pointed pennant near its
/// top, thin enough to stand in a doorway. It is built as a child of the marker prefab –
/// render-only meshes, one per material – with one slim collision box around the stake so the
/// marker can be pointed at.
/// </summary>
internal static class MarkerModel
{
    internal const string RootName = "PathMarkerStake";

    private const float StakeHeight = 1.35f;
    private const float StakeSize = 0.07f;
    private const float PennantTop = 1.28f;
    private const float PennantHeight = 0.26f;
    private const float PennantLength = 0.42f;

    internal static void Build(ZNetScene scene, GameObject prefab)
    {
        Material woodMat = DarkWood(scene);
        if (woodMat == null)
        {
            VillagersPlugin.Log.LogWarning("Wood material not found: the path marker has no model.");
            return;
        }
        // Ochre cloth shows up against grass, stone and wooden floors alike.
        Material clothMat = Painted(woodMat, "villagers_marker_cloth", new Color(0.78f, 0.55f, 0.12f));
        Material stoneMat = ToolShapes.Stone(scene, woodMat);

        GameObject holder = new(RootName) { layer = prefab.layer };
        holder.transform.SetParent(prefab.transform, false);

        MeshBuilder wood = new();
        MeshBuilder cloth = new();
        MeshBuilder stone = new();

        // The stake, its sharpened head and a binding ring under the pennant.
        wood.Beam(Vector3.zero, Vector3.up * StakeHeight, StakeSize, StakeSize, Vector3.forward);
        wood.Frustum(Vector3.up * StakeHeight, StakeSize * 0.7f, 0.005f, 0f, 0.09f, 4);
        wood.Frustum(Vector3.up * (PennantTop - PennantHeight - 0.03f), StakeSize * 0.75f, StakeSize * 0.75f, 0f, 0.03f, 8);

        // The pennant: a pointed flag both sides of the cloth, its point away from the stake.
        float x0 = StakeSize * 0.5f;
        Vector3 top = new(x0, PennantTop, 0f);
        Vector3 low = new(x0, PennantTop - PennantHeight, 0f);
        Vector3 tip = new(x0 + PennantLength, PennantTop - PennantHeight * 0.55f, 0.04f);
        cloth.Triangle(top, low, tip, tip + Vector3.back);
        cloth.Triangle(top, low, tip, tip + Vector3.forward);

        // A ring of flat stones steadying the foot.
        for (int i = 0; i < 5; i++)
        {
            float angle = i * 72f + 15f;
            Vector3 at = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * 0.14f;
            Quaternion turn = Quaternion.Euler(0f, angle * 1.7f, 0f);
            stone.Box(at + Vector3.up * 0.03f, turn * Vector3.right, Vector3.up, turn * Vector3.forward,
                new Vector3(0.07f + i % 2 * 0.02f, 0.03f, 0.05f));
        }

        Emit(holder.transform, "marker_wood", wood, woodMat);
        Emit(holder.transform, "marker_cloth", cloth, clothMat);
        Emit(holder.transform, "marker_stone", stone, stoneMat);
        AddBoxCollider(holder.transform, Vector3.up * (StakeHeight * 0.5f), new Vector3(0.16f, StakeHeight, 0.16f), Quaternion.identity);
    }
}
