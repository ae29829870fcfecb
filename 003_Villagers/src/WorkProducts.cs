using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace Villagers;

/// <summary>
/// The products a villager works towards, built up from ModConfig (WoodProducts for the
/// woodcutters, StoneProducts for the stonecutters) as in "Item:Seconds@Tier", e.g.
/// "Wood:30,Resin:90@1". The tier lives in the config too and can be left out to take the
/// minimum game tool tier needed for that product. An invalid entry is dropped.
/// </summary>
internal static class WorkProducts
{
    internal sealed class Product
    {
        internal string Name;
        internal GameObject Prefab;
        internal float Seconds;
        internal int Tier;
        internal ItemDrop.ItemData Data => Prefab.GetComponent<ItemDrop>().m_itemData;
        internal string Label => Localization.instance.Localize(Data.m_shared.m_name);
    }

    private static List<Product> s_wood = new();
    private static List<Product> s_stone = new();
    private static string s_parsedWood;
    private static string s_parsedStone;

    /// <summary>
    /// Parses the list again whenever the config text changes, or while the last parse came out
    /// empty.
    /// </summary>
    internal static List<Product> All(JobKind kind)
    {
        if (kind == JobKind.Stonecutter)
        {
            // An empty cached list counts as not parsed, so a call made before ObjectDB is loaded
            // does not keep the empty result.
            if (s_parsedStone != ModConfig.StoneProducts.Value || s_stone.Count == 0)
            {
                s_parsedStone = ModConfig.StoneProducts.Value;
                s_stone = Parse(s_parsedStone, kind);
            }
            return s_stone;
        }
        if (s_parsedWood != ModConfig.WoodProducts.Value || s_wood.Count == 0)
        {
            s_parsedWood = ModConfig.WoodProducts.Value;
            s_wood = Parse(s_parsedWood, kind);
        }
        return s_wood;
    }

    /// <summary>
    /// Matches on the prefab name that Parse stores, not on the name typed in the config; null when
    /// there is no such product.
    /// </summary>
    internal static Product Find(JobKind kind, string name) => All(kind).FirstOrDefault(p => p.Name == name);

    /// <summary>The work products of either list.</summary>
    internal static bool IsProduct(string prefabName) =>
        All(JobKind.Woodcutter).Any(p => p.Name == prefabName) || All(JobKind.Stonecutter).Any(p => p.Name == prefabName);

    // Game tool tier each product needs, from what the game itself says: tree trunks do not
    // take chops from a weaker tool, fresh rocks do not take hits from a weaker tool.
    private static readonly Dictionary<string, int> s_gameTiers = new();

    /// <summary>
    /// Entries are split on commas, then "@" splits off the tier and ":" splits the name from the
    /// seconds. So "Resin:90@1" gives Resin, 90 s, tier 1.
    /// </summary>
    private static List<Product> Parse(string text, JobKind kind)
    {
        var list = new List<Product>();
        if (ObjectDB.instance == null)
            return list;    // An empty list is parsed again on the next call.
        foreach (var entry in (text ?? "").Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            var main = entry.Split('@');
            var split = main[0].Split(':');
            var itemName = split[0].Trim();
            // A missing or extra ":", a number that will not parse, or a time of zero or less
            // drops the entry. The number is read with the invariant culture, so "2.5" is valid on
            // every locale.
            if (split.Length != 2 || !float.TryParse(split[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) || seconds <= 0f)
            {
                VillagersPlugin.Log.LogWarning($"Invalid work product '{entry.Trim()}': expected Item:Seconds.");
                continue;
            }
            var prefab = ObjectDB.instance.GetItemPrefab(itemName);
            if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
            {
                VillagersPlugin.Log.LogWarning($"Work product '{itemName}' not found in ObjectDB.");
                continue;
            }
            // Tier: the optional "@tier", else the minimum the game itself lets this product take.
            if (main.Length < 2 || !int.TryParse(main[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int tier))
                tier = GameTier(kind, prefab.name);
            // Times below 2 s are raised to 2 s, so "Wood:0.5" works as 2 s.
            list.Add(new Product { Name = prefab.name, Prefab = prefab, Seconds = Mathf.Max(2f, seconds), Tier = tier });
        }
        VillagersPlugin.Log.LogInfo($"{(kind == JobKind.Stonecutter ? "Stonecutter" : "Woodcutter")} products: {string.Join(", ", list.Select(p => $"{p.Name} ({p.Seconds:0} s, tier {p.Tier})"))}");
        return list;
    }

    /// <summary>
    /// Gives the lowest tool tier among all trees, or all rocks, that drop this item. The cache key
    /// holds the job kind because the same item can come from both.
    /// </summary>
    private static int GameTier(JobKind kind, string itemName)
    {
        string key = $"{kind}:{itemName}";
        if (s_gameTiers.TryGetValue(key, out int cached))
            return cached;
        int tier = int.MaxValue;
        if (ZNetScene.instance != null)
        {
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null)
                    continue;
                if (kind == JobKind.Woodcutter)
                {
                    var tree = prefab.GetComponent<TreeBase>();
                    if (tree != null && TreeYield.Expected(tree).Keys.Any(i => i.name == itemName))
                        tier = Mathf.Min(tier, tree.m_minToolTier);
                }
                else
                {
                    // Tries MineRock5 first, then MineRock, then Destructible. Only the first of
                    // these found on a prefab is checked.
                    var rock = (Component)prefab.GetComponent<MineRock5>() ?? (Component)prefab.GetComponent<MineRock>() ?? prefab.GetComponent<Destructible>();
                    if (rock != null && RockYield.IsRock(rock) && RockYield.Expected(rock).Keys.Any(i => i.name == itemName))
                        tier = Mathf.Min(tier, RockYield.MinToolTier(rock));
                }
            }
        }
        // An item no loaded tree or rock drops gets tier 0.
        tier = tier == int.MaxValue ? 0 : tier;    // Not found in any loaded prefab: no requirement.
        if (ZNetScene.instance != null)
            s_gameTiers[key] = tier;    // Cache only the real game data, never the default given before it is loaded.
        return tier;
    }
}
