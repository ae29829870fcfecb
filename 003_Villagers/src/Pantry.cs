using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Villagers;

/// <summary>
/// Food storage for the villagers. Each pantry keeps a forbidden list of food kinds;
/// villagers only take the kinds that are not on it.
/// </summary>
public class Pantry : VillageStorage
{
    private static readonly int ZdoForbidden = "velsavik_pantry_forbidden".GetStableHashCode();

    internal static bool IsFood(ItemDrop.ItemData item)
    {
        var shared = item.m_shared;
        return shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
               shared.m_food + shared.m_foodStamina + shared.m_foodEitr > 0f;
    }

    /// <summary>How much one piece is worth on a plate — the food stat, scaled and clamped.</summary>
    internal static float FoodValue(ItemDrop.ItemData item)
    {
        var shared = item.m_shared;
        // The summed food stats are scaled by the configured factor and clamped to 5..100. For
        // example, stats totalling 40 with a factor of 0.5 give 20, and a total of 2 still counts
        // as 5.
        return Mathf.Clamp((shared.m_food + shared.m_foodStamina + shared.m_foodEitr) * ModConfig.FoodValue.Value,
            5f, 100f);
    }

    /// <summary>Food is identified by the prefab it came from, or by its name when there is none.</summary>
    internal static string KeyOf(ItemDrop.ItemData item)
    {
        return item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
    }

    /// <summary>
    /// The list is stored on the ZDO as one string of keys joined by ';'. A missing ZDO or an empty
    /// string gives an empty set.
    /// </summary>
    private HashSet<string> Forbidden()
    {
        var zdo = VillageWorld.GetZdo(this);
        return new HashSet<string>((zdo != null ? zdo.GetString(ZdoForbidden, "") : "")
            .Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries));
    }

    internal bool IsAllowed(string key) => !Forbidden().Contains(key);

    internal void SetAllowed(string key, bool allowed)
    {
        var zdo = VillageWorld.GetZdo(this);
        var forbidden = Forbidden();
        // Nothing is written unless the set actually changed, so a repeated allow or forbid does
        // not claim ownership.
        if (zdo == null || !(allowed ? forbidden.Remove(key) : forbidden.Add(key))) return;
        ClaimForChange();
        // Keys are sorted so the same set always produces the same stored string.
        zdo.Set(ZdoForbidden, string.Join(";", forbidden.OrderBy(k => k)));
        VillagersPlugin.Log.LogInfo(
            $"Pantry at {transform.position:F0}: {key} is now {(allowed ? "allowed" : "forbidden")}.");
    }

    private List<ItemDrop.ItemData> Edible()
    {
        var container = Inventory;
        if (container == null) return new List<ItemDrop.ItemData>();
        var forbidden = Forbidden();
        return container.GetAllItems().Where(i => IsFood(i) && !forbidden.Contains(KeyOf(i))).ToList();
    }

    internal bool IsEdible(ItemDrop.ItemData item) => IsFood(item) && IsAllowed(KeyOf(item));

    /// <summary>The kind worth least per piece goes first, so the good food keeps its look.</summary>
    internal ItemDrop.ItemData PickFood() => Edible().OrderBy(FoodValue).FirstOrDefault();

    internal int FoodCount() => Edible().Sum(i => i.m_stack);

    /// <summary>
    /// What this pantry knows how to sort: every edible kind it stores plus the kinds on its
    /// forbidden list (so a kind that is currently out of stock can be put back on).
    /// </summary>
    internal List<FoodKind> FoodKinds()
    {
        var kinds = new Dictionary<string, FoodKind>();
        var container = Inventory;
        foreach (var item in container?.GetAllItems() ?? new List<ItemDrop.ItemData>())
        {
            if (!IsFood(item)) continue;
            var key = KeyOf(item);
            // Stacks of the same kind are merged under one key. The first stack seen stands for
            // the kind.
            if (!kinds.TryGetValue(key, out var kind)) kinds[key] = kind = new FoodKind { Key = key, Item = item };
            kind.Count += item.m_stack;
        }

        foreach (var key in Forbidden())
        {
            if (kinds.ContainsKey(key)) continue;
            // Forbidden kinds that are out of stock are looked up by prefab name. A key with no
            // matching prefab is dropped from the list.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(key) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null) kinds[key] = new FoodKind { Key = key, Item = drop.m_itemData };
        }

        // Cheapest first, matching the PickFood order, then by key so that equal values keep a
        // stable order.
        return kinds.Values.OrderBy(k => FoodValue(k.Item)).ThenBy(k => k.Key).ToList();
    }

    internal sealed class FoodKind
    {
        internal string Key;
        internal ItemDrop.ItemData Item;
        internal int Count;
    }

    internal override string GetHoverLines()
    {
        int food = FoodCount();
        int forbidden = Forbidden().Count;
        string body = food > 0
            ? $"Food for the villagers: {food}"
            : "<color=#FFB060>Empty: put food inside for the villagers</color>";
        if (forbidden > 0) body += $"   ·   {forbidden} kind(s) forbidden";
        return "<size=80%><color=#C8C8C8>" + body +
               Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] What they may eat") + "</color></size>";
    }
}
