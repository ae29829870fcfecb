/*
 * Rolls a random recruit and prices it, turns profiles to and from text, and puts a profile's
 * looks onto a VisEquipment. Roll sets the looks, name and outfit index first, then draws the good
 * traits before the bad ones, and only then prices the result from the picked traits and talent.
 * Pack writes pipe-separated fields, PackAll joins profiles with ';', and UnpackAll reverses both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Villagers;

namespace Villagers;

// a recruit on offer: looks, traits, talent and price
internal sealed class RecruitProfile
{
    internal string Name;
    internal bool Female;
    internal int Hair, Beard, Skin, HairColor;
    internal int Outfit;
    internal string Traits;   // comma separated ids
    internal int Cost;
    // the packed aptitude
    internal string Talent = "";
    internal Aptitude TalentInfo => Aptitude.Parse(Talent);
    internal List<Trait> TraitList => Traits.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                          .Select(Trait.Get).Where(t => t != null).ToList();

    // a random recruit, trying for a name that isn't taken yet
    internal static RecruitProfile Roll(ICollection<string> takenNames)
    {
        var p = new RecruitProfile { Female = UnityEngine.Random.value < 0.5f };
        VillagerAppearance.RollLook(p);
        // After ten tries the last name drawn is kept, even if it is already taken.
        for (int i = 0; i < 10; i++)
        {
            p.Name = VillagerNames.Pick(p.Female);
            if (!takenNames.Contains(p.Name)) break;
        }
        var outfits = Villager.ParseOutfits();
        // The stored index is 0 when no outfits are configured, and ApplyLook then applies no
        // outfit.
        p.Outfit = outfits.Count > 0 ? UnityEngine.Random.Range(0, outfits.Count) : 0;

        // One good trait 60% of the time, otherwise two; bad traits are 0 at 15%, 1 at 70% and 2
        // at 15%.
        int good = UnityEngine.Random.value < 0.6f ? 1 : 2;
        float roll = UnityEngine.Random.value;
        int bad = roll < 0.15f ? 0 : roll < 0.85f ? 1 : 2;
        var picked = new List<Trait>();
        // Good traits are drawn first, so a bad trait whose Opposite is an already picked good
        // trait is skipped.
        Pick(picked, good, true);
        Pick(picked, bad, false);
        p.Traits = string.Join(",", picked.Select(t => t.Id));

        var talent = Aptitude.Roll();
        p.Talent = talent.Pack();
        p.Cost = PriceOf(picked, talent);
        return p;
    }

    private static void Pick(List<Trait> picked, int count, bool good)
    {
        var pool = Trait.All.Where(t => t.Good == good).ToList();
        int added = 0;
        // When the pool runs dry, fewer than count traits are added.
        while (added < count && pool.Count > 0)
        {
            var t = pool[UnityEngine.Random.Range(0, pool.Count)];
            pool.Remove(t);                              // each trait is drawn at most once
            // A trait is dropped when any picked trait's Id equals its Opposite.
            if (!picked.Any(p => p.Id == t.Opposite))
            {
                picked.Add(t);
                added++;
            }
        }
    }

    internal static int PriceOf(IEnumerable<Trait> traits, Aptitude talent)
    {
        // A null talent adds nothing. With a base of 100, talent level 2 at 20 per level, one good
        // trait at 30 and one bad at 25, the price is 100 + 40 + 30 - 25 = 145, then raised to the
        // minimum cost if it is lower.
        int price = ModConfig.RecruitBaseCost.Value + (talent != null ? talent.Level * ModConfig.RecruitCostPerTalentLevel.Value : 0);
        foreach (var t in traits) price += t.Good ? ModConfig.RecruitCostPerGood.Value : -ModConfig.RecruitCostPerBad.Value;
        return Mathf.Max(ModConfig.RecruitMinCost.Value, price);
    }

    // name|female|hair|beard|skin|haircolor|outfit|traits|cost|talent.
    // A profile without the talent part still loads. Profiles joined by ';'.
    internal string Pack()
        => string.Join("|", Name.Replace("|", "").Replace(";", ""), Female ? "1" : "0", Hair.ToString(CultureInfo.InvariantCulture),
            Beard.ToString(CultureInfo.InvariantCulture), Skin.ToString(CultureInfo.InvariantCulture),
            HairColor.ToString(CultureInfo.InvariantCulture), Outfit.ToString(CultureInfo.InvariantCulture), Traits,
            Cost.ToString(CultureInfo.InvariantCulture), Talent ?? "");

    internal static RecruitProfile Unpack(string text)
    {
        // Any field that won't parse as an integer reads as 0.
        int Int(string s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
        var parts = (text ?? "").Split('|');
        // Nine parts is a profile without a talent and ten is one with it. Any other count returns
        // null, and UnpackAll drops that entry.
        if (parts.Length != 9 && parts.Length != 10) return null;
        return new RecruitProfile
        {
            Name = parts[0], Female = parts[1] == "1", Hair = Int(parts[2]), Beard = Int(parts[3]), Skin = Int(parts[4]),
            HairColor = Int(parts[5]), Outfit = Int(parts[6]), Traits = parts[7], Cost = Int(parts[8]),
            Talent = parts.Length > 9 ? parts[9] : ""
        };
    }

    internal static string PackAll(IEnumerable<RecruitProfile> profiles) => string.Join(";", profiles.Select(p => p.Pack()));
    /// <summary>
    /// Empty entries between semicolons are skipped.
    /// </summary>
    internal static List<RecruitProfile> UnpackAll(string text)
        => (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(Unpack).Where(p => p != null).ToList();

    internal void ApplyLook(VisEquipment vis, bool withOutfit)
    {
        vis.SetModel(Female ? 1 : 0);
        vis.SetSkinColor(VillagerAppearance.SkinTone(Skin));
        vis.SetHairColor(VillagerAppearance.HairTone(HairColor));
        vis.SetHairItem(Hair);
        vis.SetBeardItem(Beard);
        // Without ObjectDB only the body, hair and beard are applied.
        if (!withOutfit || ObjectDB.instance == null) return;
        var outfits = Villager.ParseOutfits();
        if (outfits.Count == 0) return;
        // The modulo keeps a stored index in range if the outfit list got shorter. Items with a
        // missing prefab are skipped, as are items that aren't chest, helmet or legs.
        foreach (var id in outfits[Outfit % outfits.Count])
        {
            var prefab = ObjectDB.instance.GetItemPrefab(id);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            int hash = id.GetStableHashCode();
            switch (drop.m_itemData.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Chest: vis.SetChestItem(hash); break;
                case ItemDrop.ItemData.ItemType.Helmet: vis.SetHelmetItem(hash); break;
                case ItemDrop.ItemData.ItemType.Legs: vis.SetLegItem(hash); break;
            }
        }
    }
}
