using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Villagers;

/// <summary>
/// Each villager gets a distinct face at spawn: hairstyle, beard, skin shade and hair shade.
/// </summary>
internal static class VillagerAppearance
{
    /// <summary>
    /// These index values are not read anywhere in this class; the sex is carried by
    /// RecruitProfile.Female.
    /// </summary>
    private const int MaleModel = 0, FemaleModel = 1;

    private static readonly Vector3[] SkinTones =
    {
        new(1.00f, 1.00f, 1.00f), new(0.95f, 0.88f, 0.82f), new(0.88f, 0.76f, 0.66f),
        new(0.76f, 0.62f, 0.50f), new(0.60f, 0.46f, 0.36f),
    };

    private static readonly Vector3[] HairColors =
    {
        new(0.95f, 0.80f, 0.50f), new(0.82f, 0.72f, 0.56f), new(0.75f, 0.38f, 0.18f),
        new(0.52f, 0.35f, 0.22f), new(0.32f, 0.22f, 0.15f), new(0.14f, 0.12f, 0.11f),
        new(0.70f, 0.70f, 0.68f),
    };

    /// <summary>Chance of a man being bald (a woman is always given hair).</summary>
    private const float BaldChance = 0.1f;
    /// <summary>Chance of a man being clean-shaven.</summary>
    private const float BeardlessChance = 0.15f;

    /// <summary>
    /// Rolls a fresh look and a matching given name for a newly spawned villager, writing the name
    /// into the ZDO so every client shows it.
    /// </summary>
    internal static void Roll(ZDO zdo, VisEquipment vis)
    {
        var profile = new RecruitProfile { Female = Random.value < 0.5f };
        RollLook(profile);
        // Applies the look to the equipment straight after rolling it, so the face is set before
        // the villager is first seen.
        profile.ApplyLook(vis, false);
        zdo.Set(ZDOVars.s_overrideHoverName, VillagerNames.Pick(profile.Female));
    }

    /// <summary>
    /// Rolls a recruit's look into its profile: skin shade, hair shade, hairstyle and beard.
    /// </summary>
    internal static void RollLook(RecruitProfile profile)
    {
        // Skin and hair shades are stored as indices into the tables below, not as colours;
        // SkinTone and HairTone map them back.
        profile.Skin = Random.Range(0, SkinTones.Length);
        profile.HairColor = Random.Range(0, HairColors.Length);
        // Women always roll a hairstyle; a man is bald about one time in ten. Hair is also left at
        // 0 when no hairstyle prefab can be found.
        var hair = profile.Female || Random.value >= BaldChance ? PickCustomization("Hair") : null;
        profile.Hair = hair != null ? hair.GetStableHashCode() : 0;
        // Women and about 15% of men get no beard, stored as hash 0.
        var beard = profile.Female || Random.value < BeardlessChance ? null : PickCustomization("Beard");
        profile.Beard = beard != null ? beard.GetStableHashCode() : 0;
    }

    /// <summary>
    /// Clamps so an out-of-range stored index, for example 9, falls back to the last shade rather
    /// than throwing.
    /// </summary>
    internal static Vector3 SkinTone(int index) => SkinTones[Mathf.Clamp(index, 0, SkinTones.Length - 1)];

    internal static Vector3 HairTone(int index) => HairColors[Mathf.Clamp(index, 0, HairColors.Length - 1)];

    /// <summary>
    /// A random hairstyle/beard prefab name, skipping underscored variants and the "None" placeholders.
    /// </summary>
    private static string PickCustomization(string prefix)
    {
        // ObjectDB may not exist yet, for example before a world is loaded; null then means bald
        // or beardless.
        if (ObjectDB.instance == null) return null;
        var names = ObjectDB.instance.GetAllItems(ItemDrop.ItemData.ItemType.Customization, prefix)
            .Select(i => i.gameObject.name)
            .Where(n => !n.Contains("_") && !n.EndsWith("None"))
            .ToList();
        return names.Count == 0 ? null : names[Random.Range(0, names.Count)];
    }
}
