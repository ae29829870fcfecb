using System;
using System.Collections.Generic;
using UnityEngine;

namespace Villagers.Visuals;

using static ModelKit;

/// <summary>
/// The work-zone banner: a free-standing dark post with a cap and a crossbar arm from
/// which a waving cloth banner hangs, painted with an axe (woodcutting) or a pickaxe
/// (quarry), and in front of the post a chopping block with a stuck axe and two felled
/// logs, or a stone block with a stuck pickaxe and loose stones.
/// It is built as a child of the zone prefab – render-only meshes, one per material,
/// and collision-only box children – and shows the ward's area circle.
/// </summary>
internal static class ZoneModel
{
    /// <summary>
    /// The holder's name; other code can look up the built banner by this name.
    /// </summary>
    internal const string RootName = "WoodcuttingBanner";

    // Post, arm and banner dimensions in metres, relative to the post's foot.
    private const float PostHeight = 3.1f;
    private const float PostSize = 0.16f;
    private const float ArmHeight = 2.85f;
    private const float ArmLength = 1.1f;
    private const float BarHeight = 2.62f;
    private const float BannerCenterX = 0.64f;
    private const float BannerWidth = 0.72f;
    private const float BannerLength = 1.45f;
    private const float TailLength = 0.32f;
    private const float ClothThickness = 0.02f;
    private const float Wave = 0.035f;

    /// <summary>
    /// quarry picks the metal, cloth colour, emblem and ground props; everything else is shared.
    /// </summary>
    internal static void Build(ZNetScene scene, GameObject prefab, bool quarry = false)
    {
        Material? woodMat = DarkWood(scene);
        if (woodMat == null)
        {
            VillagersPlugin.Log.LogWarning("Wood material not found: the work zone has no model.");
            return;
        }

        // Dark wood for the post and block, a darkened metal for the tool heads, maroon
        // (woodcutting) or blue (quarry) cloth, and a charred paint for the hangers and
        // the emblem.
        Material metalMat = Metal(woodMat, quarry ? "villagers_quarry_zone_metal" : "villagers_zone_axe_metal");
        Material clothMat = quarry
            ? Painted(woodMat, "villagers_quarry_banner_cloth", new Color(0.20f, 0.30f, 0.42f))
            : Painted(woodMat, "villagers_banner_cloth", new Color(0.52f, 0.10f, 0.07f));
        // One paint name serves both variants, so the quarry and woodcutting banners share this
        // material.
        Material paintMat = Painted(woodMat, "villagers_banner_paint", new Color(0.10f, 0.08f, 0.06f));

        GameObject holder = new(RootName) { layer = prefab.layer };
        holder.transform.SetParent(prefab.transform, false);

        // Wood: the post, its cap, the arm, its brace, the top bar and the chopping block;
        // metal: the stuck tool; cloth: the hanging banner; paint: the hanger straps and
        // the emblem; stone: the quarry's block and loose stones. Collision covers the
        // post and the block – never the cloth.
        MeshBuilder wood = new();
        MeshBuilder metal = new();
        MeshBuilder fabric = new();
        MeshBuilder paint = new();
        MeshBuilder stone = new();
        var colliders = new List<(Vector3 at, Vector3 size)>();

        wood.Beam(Vector3.zero, Vector3.up * PostHeight, PostSize, PostSize, Vector3.forward); // the banner post.
        // Four sides make a pyramid-like cap, sitting from the post top upward.
        wood.Frustum(Vector3.up * PostHeight, PostSize * 0.72f, 0.02f, 0f, 0.2f, 4); // a four-sided cap on the post's top.
        wood.Beam(new Vector3(-0.08f, ArmHeight, 0f), new Vector3(ArmLength, ArmHeight, 0f), 0.1f, 0.1f, Vector3.forward); // the crossbar arm.
        // The brace runs from 0.6 m under the arm, near the post, to just under the arm at 0.55 m
        // out.
        wood.Beam(new Vector3(0.04f, ArmHeight - 0.6f, 0f), new Vector3(0.55f, ArmHeight - 0.04f, 0f), 0.07f, 0.07f, Vector3.forward); // the brace under the arm.
        colliders.Add((Vector3.up * (PostHeight * 0.5f), new Vector3(PostSize + 0.04f, PostHeight, PostSize + 0.04f)));

        // The banner spans BannerWidth around BannerCenterX, hung from a top bar at BarHeight.
        float from = BannerCenterX - BannerWidth * 0.5f;
        float to = BannerCenterX + BannerWidth * 0.5f;
        wood.Beam(new Vector3(from - 0.07f, BarHeight, 0f), new Vector3(to + 0.07f, BarHeight, 0f), 0.05f, 0.05f, Vector3.forward); // the hanging banner's top bar.
        foreach (float side in new[] { from + 0.04f, to - 0.04f })
        {
            // The straps run from the banner bar up to the arm's underside, 4 cm in from each
            // cloth edge.
            paint.Beam(new Vector3(side, BarHeight, 0f), new Vector3(side, ArmHeight - 0.04f, 0f), 0.018f, 0.018f, Vector3.forward); // the hanger straps holding it.
        }

        // Cloth: the waving panel, then two tails hanging below it.
        AddCloth(fabric, from, to);

        // The ground by the banner: a stone block with a stuck pickaxe and loose stones
        // for a quarry, otherwise a chopping block with a stuck axe and two felled logs;
        // the emblem on the cloth follows the same choice.
        {
            // In front of the post, on the side away from the banner.
            Vector3 blockFoot = new(-0.8f, 0f, 0.55f);
            float height;
            if (quarry)
            {
                AddPickaxeEmblem(paint, BarHeight - 0.62f);
                height = ToolShapes.AddStoneBlock(stone, blockFoot);
                ToolShapes.AddStuckPickaxe(wood, metal, blockFoot + Vector3.up * height);
                // 3 stones with seed 911, so the stones lie the same way on every build.
                ToolShapes.AddLooseStones(stone, blockFoot, 3, 911);
                colliders.Add((blockFoot + Vector3.up * (height * 0.5f), new Vector3(0.75f, height, 0.75f)));
            }
            else
            {
                AddEmblem(paint, BarHeight - 0.62f);
                height = CampModel.AddChoppingBlock(scene, holder.transform, wood, blockFoot);
                CampModel.AddStuckAxe(wood, metal, blockFoot + Vector3.up * height);
                colliders.Add((blockFoot + Vector3.up * (height * 0.5f), new Vector3(0.7f, height, 0.7f)));

                // Two felled logs lying around the block.
                System.Random rng = new(733);
                for (int i = 0; i < 2; i++)
                {
                    float direction = 110f + i * 95f + (float)rng.NextDouble() * 25f;
                    Vector3 outward = Quaternion.Euler(0f, direction, 0f) * Vector3.forward;
                    Vector3 middle = blockFoot + outward * (0.62f + (float)rng.NextDouble() * 0.2f) + Vector3.up * 0.07f;
                    // Each log lies 70–110° off its outward direction, roughly across the radius,
                    // and is 0.5 m long.
                    Vector3 run = Quaternion.Euler(0f, direction + 70f + (float)rng.NextDouble() * 40f, 0f) * Vector3.forward * 0.25f;
                    wood.Beam(middle - run, middle + run, 0.13f, 0.12f, Vector3.up);
                }
            }
        }

        // Each part is emitted even if its builder stays empty; for woodcutting, stone is never
        // filled.
        Emit(holder.transform, "zone_stone", stone, ToolShapes.Stone(scene, woodMat));
        Emit(holder.transform, "zone_wood", wood, woodMat);
        Emit(holder.transform, "zone_metal", metal, metalMat);
        Emit(holder.transform, "zone_cloth", fabric, clothMat);
        Emit(holder.transform, "zone_paint", paint, paintMat);
        foreach ((Vector3 at, Vector3 size) in colliders)
        {
            AddBoxCollider(holder.transform, at, size, Quaternion.identity);
        }

        // The circle is added to the prefab itself, not the holder.
        AddAreaMarker(scene, prefab);
    }

    private static float WaveAt(float y)
    {
        // fraction is 0 at the bar and 1 at the tails' tip, 1.45 m below. Beyond that range
        // InverseLerp clamps.
        float fraction = Mathf.InverseLerp(BarHeight, BarHeight - BannerLength, y);
        // Three-quarters of a sine wave: the cloth bulges forward, then swings back up to 3.5 cm
        // by the bottom.
        return Wave * Mathf.Sin(fraction * Mathf.PI * 1.5f);
    }

    private static void AddCloth(MeshBuilder fabric, float left, float right)
    {
        // The central panel as a chain of eight short slabs so the wave along its
        // length shows.
        const float topY = 2.59f, bottomY = BarHeight - BannerLength + TailLength;
        for (int i = 0; i < 8; i++)
        {
            float low = Mathf.Lerp(topY, bottomY, i / 8f);
            float high = Mathf.Lerp(topY, bottomY, (i + 1) / 8f);
            // Each slab is trimmed 5 mm at both ends so neighbouring slabs don't overlap; each end
            // takes the wave's z at its height.
            fabric.Beam(new Vector3(BannerCenterX, low + 0.005f, WaveAt(low)), new Vector3(BannerCenterX, high - 0.005f, WaveAt(high)), right - left, ClothThickness, Vector3.forward);
        }

        // Two tails below the panel, each a little under half its width, in two slabs.
        float tailWidth = (right - left) * 0.5f - 0.03f;
        const float tailY = BarHeight - BannerLength;
        foreach (float inner in new[] { left + tailWidth * 0.5f, right - tailWidth * 0.5f })
        {
            // The tail breaks midway so it follows the wave in two slabs.
            float meet = (bottomY + tailY) * 0.5f;
            fabric.Beam(new Vector3(inner, bottomY + 0.005f, WaveAt(bottomY)), new Vector3(inner, meet, WaveAt(meet)), tailWidth, ClothThickness, Vector3.forward);
            fabric.Beam(new Vector3(inner, meet, WaveAt(meet)), new Vector3(inner, tailY, WaveAt(tailY)), tailWidth, ClothThickness, Vector3.forward);
        }
    }

    /// <summary>
    /// An axe painted on both faces of the cloth, following its wave: a slanted haft
    /// around <paramref name="y"/> and a small blade near its upper end.
    /// </summary>
    private static void AddEmblem(MeshBuilder paint, float y)
    {
        Vector3 haftLow = new(0.51f, y - 0.24f, 0f);
        Vector3 haftHigh = new(0.74f, y + 0.22f, 0f);
        Vector3 forward = (haftHigh - haftLow).normalized;
        Vector3 width = Vector3.Cross(Vector3.forward, forward).normalized;
        // Flipping width to point -x puts the blade on the left of the haft on both faces.
        if (width.x > 0f) width = -width;
        foreach (float side in new[] { 1f, -1f })
        {
            Vector3 OnCloth(Vector3 p)
            {
                // Paint sits just inside the cloth's half-thickness on each face, following the
                // wave so it doesn't float off the cloth or sink into it.
                p.z = WaveAt(p.y) + side * (ClothThickness - 0.002f);

                return p;
            }

            paint.Beam(OnCloth(haftLow), OnCloth(haftHigh), 0.045f, 0.006f, Vector3.forward);
            // The blade sits 10 cm down the haft from its upper end.
            Vector3 backTip = OnCloth(haftHigh - forward * 0.1f + width * 0.09f);
            paint.Box(backTip, width, forward, Vector3.Cross(width, forward), new Vector3(0.09f, 0.075f, 0.003f));
        }
    }

    /// <summary>
    /// The quarry banner's painted pickaxe instead, on both faces of the cloth: a slanted
    /// haft around <paramref name="y"/> and two head arms out from its upper end.
    /// </summary>
    private static void AddPickaxeEmblem(MeshBuilder paint, float y)
    {
        Vector3 collar = new(0.52f, y - 0.25f, 0f);
        Vector3 joint = new(0.72f, y + 0.18f, 0f);
        Vector3 forward = (joint - collar).normalized;
        Vector3 width = Vector3.Cross(Vector3.forward, forward).normalized;
        foreach (float side in new[] { 1f, -1f })
        {
            Vector3 OnCloth(Vector3 p)
            {
                p.z = WaveAt(p.y) + side * (ClothThickness - 0.002f);

                return p;
            }

            paint.Beam(OnCloth(collar), OnCloth(joint), 0.04f, 0.006f, Vector3.forward);
            Vector3 hub = joint - forward * 0.03f;
            foreach (Vector3 arm in new[] { width, -width })
            {
                // The arms sweep back 6 cm toward the haft, so the head reads as a pick.
                Vector3 tip = hub + arm * 0.2f - forward * 0.06f;
                paint.Beam(OnCloth(hub), OnCloth(tip), 0.035f, 0.006f, Vector3.forward);
            }
        }
    }

    /// <summary>
    /// The zone's area circle: a copy of the guard stone's CircleProjector as a child
    /// of the zone prefab at its foot, sized to the configured zone radius.
    /// </summary>
    internal static void AddAreaMarker(ZNetScene scene, GameObject prefab)
    {
        GameObject? ward = scene.GetPrefab("guard_stone");
        // The inactive child is included, so a disabled projector is still found.
        CircleProjector? source = ward != null ? ward.GetComponentInChildren<CircleProjector>(true) : null;
        if (source == null)
        {
            // Without the guard stone's projector, the zone still works but has no visible circle.
            VillagersPlugin.Log.LogWarning("Ward area marker not found: the woodcutting zone shows no circle.");

            return;
        }

        GameObject marker = UnityEngine.Object.Instantiate(source.gameObject, prefab.transform, false);
        marker.name = "zone_marker";
        marker.transform.localPosition = Vector3.zero;
        marker.transform.localRotation = Quaternion.identity;
        // Activated because the copy can be inactive in the ward prefab.
        marker.SetActive(true);
        // The radius is read once at build time; later config changes don't resize existing
        // markers.
        marker.GetComponent<CircleProjector>().m_radius = ModConfig.ZoneRadius.Value;
    }
}
