using UnityEngine;

namespace Villagers.Visuals;

/// <summary>
/// The Armory grows around the chest, like the camps around their chopping block: a rack of
/// shoulder-high weapon stands dressed with shields between two posts, finished in dark wood
/// and iron.
/// </summary>
internal static class ArmoryModel
{
    internal const string RootName = "VillageArmory";
    private const float RackHeight = 1.95f;    // The shoulder-high cross of the rack.
    private const float PostSize = 0.14f;
    private const float ShieldRadius = 0.36f;

    internal static void Build(ZNetScene scene, GameObject armory)
    {
        var wood = ModelKit.DarkWood(scene);
        if (wood == null)
        {
            VillagersPlugin.Log.LogWarning("Wood material not found: the armory keeps the plain chest look.");
            return;
        }
        var iron = ModelKit.Metal(wood, "villagers_armory_metal");
        // Shields in red and blue paint.
        var redPaint = ModelKit.Tinted(wood, "villagers_shield_red", new Color(0.62f, 0.2f, 0.16f));
        var bluePaint = ModelKit.Tinted(wood, "villagers_shield_blue", new Color(0.24f, 0.33f, 0.52f));

        // All the rack positions are measured from the chest's bounds in its own local space, so
        // the rack fits any chest size.
        var chest = ModelKit.LocalBounds(armory.transform, armory.transform);
        // A named anchor: the class token
        // "villagers_armory" is shared with the camps and cannot single the armory out.
        var root = new GameObject(RootName) { layer = armory.layer };
        root.transform.SetParent(armory.transform, false);
        var woodMesh = new MeshBuilder();
        var ironMesh = new MeshBuilder();
        var colliders = new System.Collections.Generic.List<(Vector3 position, Vector3 size, Quaternion rotation)>();

        // The posts stand 0.45 m outside each side of the chest. On a 1 m wide chest the rack is
        // 1.9 m wide.
        float left = chest.min.x - 0.45f;
        float right = chest.max.x + 0.45f;
        float zBack = chest.center.z;
        // Corner posts holding the cross bars.
        foreach (float x in new[] { left, right })
        {
            woodMesh.Beam(new Vector3(x, 0f, zBack), new Vector3(x, RackHeight, zBack), PostSize, PostSize, Vector3.forward);
            colliders.Add((new Vector3(x, RackHeight * 0.5f, zBack), new Vector3(PostSize, RackHeight, PostSize), Quaternion.identity));
        }
        // High hanging bar and the low weapon bar.
        float highBar = 1.83f;
        woodMesh.Beam(new Vector3(left - 0.12f, highBar, zBack), new Vector3(right + 0.12f, highBar, zBack), 0.12f, 0.10f, Vector3.up);
        woodMesh.Beam(new Vector3(left, 0.75f, zBack), new Vector3(right, 0.75f, zBack), 0.10f, 0.09f, Vector3.up);
        // One box covers the area between the low and high bars. The gaps between the spears and
        // hooks are not solid.
        colliders.Add((new Vector3((left + right) * 0.5f, (highBar + 0.75f) * 0.5f, zBack), new Vector3(right - left, highBar - 0.75f, 0.12f), Quaternion.identity));
        // Hooks under the high bar.
        for (float x = left + 0.3f; x < right - 0.2f; x += 0.3f)
            woodMesh.Beam(new Vector3(x, highBar + 0.02f, zBack), new Vector3(x, highBar + 0.06f, zBack + 0.18f), 0.035f, 0.035f, Vector3.up);
        // Spears leaning on the low bar: a haft past it and a small iron head up top.
        float span = right - left;
        for (int i = 0; i < 4; i++)
        {
            // The spears sit at 30%, 42%, 54% and 66% of the span, so they cluster right of centre
            // and leave room for the red shield.
            float x = left + span * (0.30f + 0.12f * i);
            Vector3 foot = new Vector3(x, 0.02f, zBack + 0.28f);
            // The spear tips fan out by -6, -2, +2 and +6 cm around i = 1.5. The feet stand 28 cm
            // in front and the tips lean back past the bar.
            Vector3 point = new Vector3(x + 0.04f * (i - 1.5f), 2.4f, zBack - 0.04f);
            Vector3 axis = (point - foot).normalized;
            woodMesh.Beam(foot, point, 0.04f, 0.04f, Vector3.forward);
            // The head's frame is built from the spear's own axis, so each head follows its lean.
            var perp = Vector3.Cross(axis, Vector3.forward).normalized;
            var forward = Vector3.Cross(perp, axis);
            ironMesh.Box(point + axis * 0.16f, perp, axis, forward, new Vector3(0.045f, 0.16f, 0.012f));
            ironMesh.Box(point + axis * 0.02f, perp, axis, forward, new Vector3(0.028f, 0.05f, 0.028f));
        }
        // Shields hung on the posts: red on the left, blue on the right.
        AddShield(root.transform, redPaint, iron, new Vector3(left + 0.28f, highBar - ShieldRadius + 0.05f, zBack + 0.12f), -6f);
        AddShield(root.transform, bluePaint, iron, new Vector3(right - 0.28f, highBar - ShieldRadius + 0.05f, zBack + 0.12f), 5f);

        ModelKit.Emit(root.transform, "armory_wood", woodMesh, wood);
        ModelKit.Emit(root.transform, "armory_metal", ironMesh, iron);
        foreach (var collider in colliders)
            ModelKit.AddBoxCollider(root.transform, collider.position, collider.size, collider.rotation);
        VillagersPlugin.Log.LogInfo($"Village armory built around the chest: rack {span:0.0} m wide.");
    }

    // A round shield: the red or blue paint face with an iron rim and boss in front.
    private static void AddShield(Transform parent, Material paint, Material iron, Vector3 center, float tilt)
    {
        var face = new MeshBuilder();
        face.Frustum(Vector3.zero, ShieldRadius, ShieldRadius, -0.025f, 0.025f, 24);
        face.Disc(Vector3.up * 0.025f, ShieldRadius, 24, 1f);
        face.Disc(Vector3.down * 0.025f, ShieldRadius, 24, 1f);
        var rim = new MeshBuilder();
        rim.Annulus(Vector3.zero, ShieldRadius - 0.035f, ShieldRadius + 0.012f, -0.03f, 0.035f, 24);
        rim.Frustum(Vector3.zero, 0.085f, 0.06f, 0.025f, 0.075f, 14);
        rim.Disc(Vector3.up * 0.075f, 0.06f, 14, 1f);
        // Stands the disc up with the 90° turn, then leans it by the tilt about x. The order
        // matters because the quaternions apply right to left.
        var rotation = Quaternion.Euler(tilt, 0f, 0f) * Quaternion.Euler(90f, 0f, 0f);
        ModelKit.Emit(parent, "armory_shield_face", face, paint, center, rotation);
        ModelKit.Emit(parent, "armory_shield_iron", rim, iron, center, rotation);
    }
}
