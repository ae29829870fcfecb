using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Villagers.Visuals;

/// <summary>
/// The village storehouse's building: a simple gabled hall built around the storehouse chest,
/// with a planked floor, a post-and-beam frame and a shingled roof, and around the chest the
/// stock props — wood stacks, fine wood, core wood, stone, flint, barrels, crates, sacks, coal —
/// copied from the game's own pieces where they exist, built from simple meshes where they don't.
/// The props are disabled at build time and are shown later as the stock comes in.
/// </summary>
internal static class StorehouseModel
{
    internal const string RootName = "VillageStorehouse";
    private const float FloorHeight = 0.14f;    // the storehouse's contents stand on the raised floor
    private const float EaveHeight = 2.3f;
    private const float RidgeHeight = 3.15f;
    private const float PostSize = 0.16f;

    /// <summary>Appends the building and its props to the storehouse; no-op without a wood material
    /// from the scene (then its chest stands plain).</summary>
    internal static void Build(ZNetScene scene, GameObject storehouse)
    {
        var wood = ModelKit.DarkWood(scene);
        if (wood == null)
        {
            VillagersPlugin.Log.LogWarning("Wood material not found: the storehouse keeps the plain chest look.");
            return;
        }
        var steel = ModelKit.Metal(wood, "villagers_storehouse_metal");
        var burlap = ModelKit.Tinted(wood, "villagers_storehouse_burlap", new Color(1.35f, 1.15f, 0.8f));

        // The existing children are lifted onto the floor, then the hall is laid out in the
        // storehouse's local space around their bounds.
        foreach (Transform child in storehouse.transform)
        {
            child.localPosition += Vector3.up * FloorHeight;
        }
        Bounds chest = ModelKit.LocalBounds(storehouse.transform, storehouse.transform); // the chest's bounds (incl. the floor lift)
        // Built on the storehouse's own layer, so its colliders and meshes act like the rest of
        // the piece.
        var root = new GameObject(RootName) { layer = storehouse.layer };
        root.transform.SetParent(storehouse.transform, false);   // inherit the storehouse's yaw
        var woodMesh = new MeshBuilder();
        var colliders = new List<(Vector3 center, Vector3 size, Quaternion rot)>();
        var random = new System.Random(911);

        // The hall reaches 2.4 m past the chest on each side and more to the south than the north,
        // so a 1 m wide chest gives a hall 5.8 m long and 2.4 m deep plus the chest's depth.
        float xMin = chest.min.x - 2.4f, xMax = chest.max.x + 2.4f;
        float zNorth = chest.min.z - 0.9f, zSouth = chest.max.z + 1.5f;
        float zRidge = (zNorth + zSouth) * 0.5f;                      // ridge line, midway between the long walls

        // Floor: sleepers along the long axis, planking across them with slightly ragged ends,
        // and one flat collider for the whole floor.
        for (float x = xMin + 0.2f; x < xMax; x += (xMax - xMin - 0.4f) / 4f)
            woodMesh.Beam(new Vector3(x, 0.04f, zNorth), new Vector3(x, 0.04f, zSouth), FloorHeight, 0.08f, Vector3.up);
        // Planks are 0.24 m wide on a 0.26 m pitch, leaving a 0.02 m gap; the 0.01 tolerance keeps
        // float drift from adding a plank past the east end.
        for (float x = xMin; x < xMax - 0.01f; x += 0.26f)
        {
            // The jitter draws from the seeded generator, so every build gives the same ragged
            // ends as long as the draw order stays the same.
            float jitter = (float)random.NextDouble() * 0.06f;
            woodMesh.Beam(new Vector3(x + 0.12f, 0.115f, zNorth - jitter), new Vector3(x + 0.12f, 0.115f, zSouth + jitter), 0.24f, 0.05f, Vector3.up);
        }
        // The floor collider is centred at half the floor height and spans the full hall, so the
        // lifted children stand on its top face at FloorHeight.
        colliders.Add((new Vector3((xMin + xMax) * 0.5f, 0.07f, zRidge),
            new Vector3(xMax - xMin, FloorHeight, zSouth - zNorth), Quaternion.identity));

        // Frame: corner and mid posts on the long walls, tie beams across, ridge posts, plates
        // and a ridge beam, then the two roof slopes.
        float xMid = (xMin + xMax) * 0.5f;
        foreach (float x in new[] { xMin, xMid, xMax })
        {
            foreach (float z in new[] { zNorth, zSouth })
            {
                // Posts rise 0.05 m past the eave so they run into the plates and tie beams
                // without a gap.
                woodMesh.Beam(new Vector3(x, 0f, z), new Vector3(x, EaveHeight + 0.05f, z), PostSize, PostSize, Vector3.forward);
                colliders.Add((new Vector3(x, EaveHeight * 0.5f, z),
                    new Vector3(PostSize, EaveHeight, PostSize), Quaternion.identity));
            }
            woodMesh.Beam(new Vector3(x, EaveHeight, zNorth - 0.1f), new Vector3(x, EaveHeight, zSouth + 0.1f), 0.12f, 0.14f, Vector3.up);
            woodMesh.Beam(new Vector3(x, EaveHeight, zRidge), new Vector3(x, RidgeHeight, zRidge), 0.12f, 0.12f, Vector3.forward);
        }
        // The plates overhang the end posts by 0.3 m and the ridge beam by 0.4 m, and the shingles
        // then reach 0.45 m past each end.
        woodMesh.Beam(new Vector3(xMin - 0.3f, EaveHeight, zNorth), new Vector3(xMax + 0.3f, EaveHeight, zNorth), 0.17f, 0.15f, Vector3.up);
        woodMesh.Beam(new Vector3(xMin - 0.3f, EaveHeight, zSouth), new Vector3(xMax + 0.3f, EaveHeight, zSouth), 0.17f, 0.15f, Vector3.up);
        woodMesh.Beam(new Vector3(xMin - 0.4f, RidgeHeight, zRidge), new Vector3(xMax + 0.4f, RidgeHeight, zRidge), PostSize, PostSize, Vector3.up);
        // Each slope ends 0.45 m past its long wall, which gives the eave overhang.
        AddRoofSlope(woodMesh, colliders, random, xMin, xMax, zRidge, zSouth, zSouth + 0.45f);  // south slope
        AddRoofSlope(woodMesh, colliders, random, xMin, xMax, zRidge, zNorth, zNorth - 0.45f);  // north slope
        // All beams and boards are put into one mesh with one material, so every part must be
        // added before this Emit.
        ModelKit.Emit(root.transform, "storehouse_wood", woodMesh, wood);
        foreach (var (center, size, rot) in colliders)
        {
            ModelKit.AddBoxCollider(root.transform, center, size, rot);
        }

        // Props: copies of the game's own pieces where a prefab exists, simple meshes where not,
        // disabled until the stock comes in, in rows north, middle and south.
        float westX = xMin + 0.6f, eastX = xMax - 0.6f;
        // The yard and chest-side columns sit 0.6 m from the chest, inside the hall, which reaches
        // 2.4 m past it.
        float yardX = chest.min.x - 0.6f, chestEastX = chest.max.x + 0.6f;
        float rowNorth = zNorth + 0.6f, rowSouth = zSouth - 0.6f;
        var props = new PropBuilder(scene, root.transform, wood, steel, burlap);
        props.Vanilla("wood", 0, new[] { "wood_stack" }, new Vector3(yardX, FloorHeight, rowNorth), 90f, 0.85f, 1f);
        props.Vanilla("wood", 1, new[] { "wood_stack" }, new Vector3(yardX, FloorHeight, zRidge), 90f, 0.85f, 1f);
        props.Vanilla("finewood", 0, new[] { "wood_fine_stack", "wood_stack" }, new Vector3(yardX, FloorHeight, rowSouth), 90f, 0.75f, 1f);
        props.Vanilla("corewood", 0, new[] { "wood_core_stack", "wood_stack" }, new Vector3(chest.center.x, FloorHeight, zNorth + 0.42f), 0f, 0.6f, 1.3f);
        props.Vanilla("stone", 0, new[] { "stone_pile" }, new Vector3(westX, FloorHeight, rowNorth), 20f, 0.55f, 1f);
        props.Vanilla("stone", 1, new[] { "stone_pile" }, new Vector3(westX, FloorHeight, zRidge), -35f, 0.55f, 1f);
        props.Vanilla("flint", 0, new[] { "flint_pile", "stone_pile" }, new Vector3(westX, FloorHeight, rowSouth), 60f, 0.4f, 0.9f);
        props.Barrel("goods", 0, new Vector3(chestEastX, FloorHeight, rowNorth));
        props.Crate("goods", 1, new Vector3(chestEastX, FloorHeight, zRidge), 10f, 0.7f);
        props.Barrel("goods", 2, new Vector3(eastX, FloorHeight, rowNorth));
        props.Crate("goods", 3, new Vector3(eastX, FloorHeight, zRidge), -15f, 0.7f);
        props.Sack("goods", 4, new Vector3(chestEastX - 0.2f, FloorHeight, rowSouth), 20f);
        props.Sack("goods", 5, new Vector3(chestEastX + 0.25f, FloorHeight, rowSouth + 0.1f), -40f);
        // 0.86 m is the floor height plus the 0.7 m crate below, leaving a small gap so the two
        // don't overlap.
        props.Crate("goods", 6, new Vector3(chestEastX, 0.86f, zRidge), 35f, 0.5f); // stacked on top of crate 1
        props.Vanilla("coal", 0, new[] { "coal_pile" }, new Vector3(eastX, FloorHeight, rowSouth), 0f, 0.45f, 0.9f);

        VillagersPlugin.Log.LogInfo($"Village storehouse built around the chest: {xMax - xMin:0.0} x {zSouth - zNorth:0.0} m, {props.Count} props.");
    }

    /// <summary>One slope of the gabled roof, from the ridge line at <paramref name="zRidge"/> past the
    /// eave line at <paramref name="zEave"/> to the edge at <paramref name="zEdge"/>: staggered shingle
    /// boards across the length of the roof, plus one collider for the slope.</summary>
    private static void AddRoofSlope(MeshBuilder wood, List<(Vector3, Vector3, Quaternion)> colliders, System.Random random, float xMin, float xMax, float zRidge, float zEave, float zEdge)
    {
        // The slope falls from the ridge toward the given eave line, so the same code serves both
        // sides.
        var slope = new Vector3(0f, EaveHeight - RidgeHeight, zEave - zRidge);
        var along = slope.normalized;                                // down the slope, from the ridge
        // The cross product turns one way on the south slope and the other on the north; the sign
        // check below makes both face up.
        var normal = Vector3.Cross(along, Vector3.right);
        Vector3 OnRoof(float x, float z, float lift)
        {
            // LerpUnclamped lets t go past 1, so boards keep dropping past the eave line all the
            // way to the edge.
            float t = (z - zRidge) / (zEave - zRidge);               // 0 at the ridge line, 1 at the eave line
            float height = Mathf.LerpUnclamped(RidgeHeight, EaveHeight, t);
            return new Vector3(x, height + 0.09f, z) + normal * lift;
        }
        // This runs after OnRoof is declared but before it is first called, and the local function
        // reads the flipped normal, so the lift always points up and off the roof.
        if (normal.y < 0f) normal = -normal;                         // keep the normal facing up
        for (float x = xMin - 0.45f; x < xMax + 0.45f; x += 0.25f)   // overhang past the plates
        {
            // Slightly irregular run (seeded).
            float jitter = (float)random.NextDouble() * 0.07f, thick = 0.045f + (float)random.NextDouble() * 0.015f;
            // The jitter always lengthens the board outward, whichever side of the ridge the edge
            // lies on.
            wood.Beam(OnRoof(x + 0.115f, zRidge, 0.08f), OnRoof(x + 0.115f, zEdge + (zEdge > zRidge ? jitter : -jitter), 0.08f), 0.23f, thick, normal);
        }
        var midpoint = (OnRoof((xMin + xMax) * 0.5f, zRidge, 0.08f) + OnRoof((xMin + xMax) * 0.5f, zEdge, 0.08f)) * 0.5f;
        float slopeLength = Vector3.Distance(OnRoof(0f, zRidge, 0f), OnRoof(0f, zEdge, 0f));
        // The collider is as long as the shingled run, including the 0.45 m overhang at each end,
        // and LookRotation lines its z axis up with the slope.
        colliders.Add((midpoint, new Vector3(xMax - xMin + 0.9f, 0.08f, slopeLength), Quaternion.LookRotation(along, normal)));
    }

    /// <summary>A wood crate standing on the floor: a box with corner posts and top rim slats so it
    /// doesn't read as a smooth cube.</summary>
    private static void BuildCrate(MeshBuilder wood, float size)
    {
        var center = Vector3.up * (size * 0.5f);
        wood.Box(center, Vector3.right, Vector3.up, Vector3.forward, Vector3.one * (size * 0.5f));
        // the corner posts and top rim slats
        float rim = size * 0.5f + 0.015f;
        foreach (float s in new[] { -1f, 1f })
        {
            foreach (float t in new[] { -1f, 1f })
            {
                var corner = center + Vector3.right * (s * rim) + Vector3.forward * (t * rim);
                wood.Beam(corner - Vector3.up * rim, corner + Vector3.up * rim, 0.05f, 0.05f, Vector3.forward);
            }
            wood.Beam(center + Vector3.right * (s * rim) + Vector3.up * rim - Vector3.forward * rim, center + Vector3.right * (s * rim) + Vector3.up * rim + Vector3.forward * rim, 0.05f, 0.05f, Vector3.up);
            wood.Beam(center + Vector3.forward * (s * rim) + Vector3.up * rim - Vector3.right * rim, center + Vector3.forward * (s * rim) + Vector3.up * rim + Vector3.right * rim, 0.05f, 0.05f, Vector3.up);
        }
    }

    /// <summary>A barrel standing on its end: two frustums bulging out to the girth, with iron hoop
    /// bands that follow the bulge, and a top head.</summary>
    private static void BuildBarrel(MeshBuilder wood, MeshBuilder steel)
    {
        const float radius = 0.31f, height = 0.85f;                  // radius at the girth, overall height
        wood.Frustum(Vector3.zero, radius - 0.05f, radius, 0f, height * 0.5f, 16);           // lower half up to the girth
        wood.Frustum(Vector3.zero, radius, radius - 0.05f, height * 0.5f, height, 16);       // upper half down from it
        wood.Disc(Vector3.up * height, radius - 0.05f, 16, 1f);                              // top head
        foreach (float t in new[] { 0.12f, 0.5f, 0.88f })            // hoop bands, swelled toward the girth
        {
            // The hoop radius goes from the end radius at t 0 or 1 up to the girth radius at t
            // 0.5; at 0.12 it is 0.26 + 0.05 × 0.24 + 0.012 ≈ 0.284 m, so each band sits just
            // outside the staves.
            float r = Mathf.Lerp(radius - 0.05f, radius, 1f - Mathf.Abs(t - 0.5f) * 2f) + 0.012f;
            steel.Annulus(Vector3.zero, r - 0.02f, r, height * t - 0.03f, height * t + 0.03f, 16);
        }
    }

    /// <summary>Builds the storehouse props under the root; each is disabled once built, and falls
    /// back to a simple mesh where the game's piece doesn't exist.</summary>
    private sealed class PropBuilder
    {
        private readonly ZNetScene _scene;
        private readonly Transform _root;
        private readonly Material _wood, _metal, _burlap;

        internal int Count { get; private set; }

        internal PropBuilder(ZNetScene scene, Transform root, Material wood, Material metal, Material burlap)
        {
            _scene = scene;
            _root = root;
            _wood = wood;
            _metal = metal;
            _burlap = burlap;
        }

        /// <summary>A prop copied from the first of <paramref name="prefabs"/> in the scene, fitted to
        /// <paramref name="height"/> and <paramref name="maxWidth"/> and seated on the floor, or a wood
        /// crate when none of them exists; disabled until shown.</summary>
        internal void Vanilla(string group, int index, string[] prefabs, Vector3 foot, float yaw, float height, float maxWidth)
        {
            var prop = NewProp(group, index, foot, yaw);
            if (!TryCopy(prop, prefabs, height, maxWidth))
            {
                var box = new MeshBuilder();
                BuildCrate(box, 0.6f);
                ModelKit.Emit(prop.transform, "prop_mesh", box, _wood);
            }
            prop.SetActive(false);
        }

        internal void Crate(string group, int index, Vector3 foot, float yaw, float size = 0.7f)
        {
            var prop = NewProp(group, index, foot, yaw);
            if (!TryCopy(prop, new[] { "CargoCrate", "dvergrprops_crate" }, size, size * 1.5f))
            {
                var box = new MeshBuilder();
                BuildCrate(box, size);
                ModelKit.Emit(prop.transform, "prop_mesh", box, _wood);
            }
            prop.SetActive(false);
        }

        internal void Barrel(string group, int index, Vector3 foot)
        {
            // The yaw comes from Unity's shared generator, not the seeded one, so barrel turns
            // change between builds.
            var prop = NewProp(group, index, foot, UnityEngine.Random.Range(0f, 360f));   // stands on its end
            if (!TryCopy(prop, new[] { "piece_chest_barrel" }, 0.95f, 0.8f))
            {
                var wood = new MeshBuilder();
                var steel = new MeshBuilder();
                BuildBarrel(wood, steel);
                ModelKit.Emit(prop.transform, "prop_mesh", wood, _wood);
                ModelKit.Emit(prop.transform, "prop_hoops", steel, _metal);
            }
            prop.SetActive(false);
        }

        /// <summary>A burlap sack: a squashed sphere scaled to a squat lump.</summary>
        internal void Sack(string group, int index, Vector3 foot, float yaw)
        {
            var prop = NewProp(group, index, foot, yaw);
            var box = new MeshBuilder();
            // The sphere's foot is at the prop origin; the scale below keeps it there because y
            // scales about the origin.
            box.Sphere(Vector3.up * 0.5f, 0.5f, 8, 12, 2f);
            var body = ModelKit.Emit(prop.transform, "prop_sack", box, _burlap);
            if (body != null)
            {
                body.transform.localScale = new Vector3(0.42f, 0.5f, 0.34f);
            }
            prop.SetActive(false);
        }

        private GameObject NewProp(string group, int index, Vector3 foot, float yaw)
        {
            // The name comes from StorehouseProps.PropName, which must match the name used later
            // to find and show the prop.
            var go = new GameObject(StorehouseProps.PropName(group, index)) { layer = _root.gameObject.layer };
            go.transform.SetParent(_root, false);
            go.transform.localPosition = foot;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            Count++;
            return go;
        }

        /// <summary>Copies the first of <paramref name="prefabs"/> the scene has into the prop, fitted
        /// and seated on the floor (footprint centred on the prop's origin); false when none exists.</summary>
        private bool TryCopy(GameObject prop, string[] prefabs, float height, float maxWidth)
        {
            // The order of the names is the order of preference, and the first prefab the scene
            // has is used.
            var source = prefabs.Select(name => _scene.GetPrefab(name)).FirstOrDefault(p => p != null);
            if (source == null)
            {
                return false;
            }
            var copy = ModelKit.CopyVisual(source, prop.transform);
            var bounds = ModelKit.FitHeight(copy, prop.transform, height, maxWidth);
            // This moves the fitted copy so its footprint is centred on the prop origin and its
            // base sits at the prop's foot.
            copy.transform.localPosition += new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z);
            return true;
        }
    }
}
