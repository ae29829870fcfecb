/*
 * Works out how many of each item a tree is expected to yield. It adds the tree's own destroy drop
 * table and then, recursively, the tables of its log and sub-logs. Each level is weighted by how
 * many logs of that level the tree breaks into. Results are cached by prefab name. TotalHealth
 * walks the same log chain to add up health. ItemNames adds each tree's drop names to AllItemNames
 * as it goes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Villagers;

// A tree's expected yield per item type, resolved from its own drop tables and those of the
// logs it falls into.
internal static class TreeYield
{
    // Deepest level of sub-logs followed.
    private const int MaxLogDepth = 6;

    // Expected yields, keyed by tree prefab name.
    private static readonly Dictionary<string, Dictionary<GameObject, float>> s_cache = new();

    // Union of the drop names of every tree looked at so far.
    internal static readonly HashSet<string> AllItemNames = new()
    {
        "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood", "Resin"
    };

    internal static Dictionary<GameObject, float> Expected(TreeBase tree)
    {
        var key = Utils.GetPrefabName(tree.gameObject);
        // The cached dictionary itself is returned, so a caller that changes it also changes the
        // cache.
        if (s_cache.TryGetValue(key, out var hit)) return hit;

        var result = new Dictionary<GameObject, float>();

        AddTable(result, tree.m_dropWhenDestroyed, 1f);
        var log = tree.m_logPrefab != null ? tree.m_logPrefab.GetComponent<TreeLog>() : null;
        // The first log counts once; AddLog multiplies the count at each level below it.
        AddLog(result, log, 1f, 0);

        s_cache[key] = result;
        return result;
    }

    // Every name this tree type can yield. Also grows AllItemNames.
    internal static HashSet<string> ItemNames(TreeBase tree)
    {
        // Names come from the item GameObjects, the keys of the expected-yield table.
        var names = new HashSet<string>(System.Linq.Enumerable.Select(Expected(tree).Keys, g => g.name));
        AllItemNames.UnionWith(names);
        return names;
    }

    internal static float TotalHealth(TreeBase tree)
    {
        float total = tree.m_health;
        var   log = tree.m_logPrefab != null ? tree.m_logPrefab.GetComponent<TreeLog>() : null;
        float logs = 1f;
        // Example: a tree with 100 health, a log with 60 and 2 sub-log points, and a sub-log with
        // 30 gives 100 + 60 * 1 + 30 * 2 = 220; the Max keeps the multiplier at least 1 for a log
        // with no points.
        for (int depth = 0; log != null && depth < MaxLogDepth; depth++)
        {
            total += log.m_health * logs;
            logs  *= System.Math.Max(1, log.m_subLogPoints.Length);
            log    = log.m_subLogPrefab != null ? log.m_subLogPrefab.GetComponent<TreeLog>() : null;
        }
        return total;
    }

    private static void AddLog(Dictionary<GameObject, float> result, TreeLog log, float count, int depth)
    {
        if (log == null || depth >= MaxLogDepth) return;
        AddTable(result, log.m_dropWhenDestroyed, count);
        // Sub-logs are followed only when there are spawn points; the count grows by the number of
        // points per level.
        if (log.m_subLogPrefab != null && log.m_subLogPoints.Length > 0)
            AddLog(result, log.m_subLogPrefab.GetComponent<TreeLog>(),
                   count * log.m_subLogPoints.Length, depth + 1);
    }

    internal static void AddTable(Dictionary<GameObject, float> result, DropTable table, float count)
    {
        if (table == null || table.m_drops.Count == 0) return;
        // A table whose weights sum to zero or less is skipped, which avoids dividing by zero
        // below.
        float total = System.Linq.Enumerable.Sum(table.m_drops, d => d.m_weight);
        if (total <= 0) return;
        // This is the mean number of drops per roll: min 1, max 3 and chance 0.5 give 1.
        float occurrences = (table.m_dropMin + table.m_dropMax) / 2f * table.m_dropChance;
        foreach (var drop in table.m_drops)
        {
            // Entries whose item lacks an ItemDrop are not counted.
            if (drop.m_item == null || drop.m_item.GetComponent<ItemDrop>() == null) continue;
            // With oneOfEach, every entry drops on each occurrence; otherwise an entry's share is
            // its weight over the total.
            float chance = table.m_oneOfEach ? 1f : drop.m_weight / total;
            float stack  = (drop.m_stackMin + drop.m_stackMax) / 2f;
            result.TryGetValue(drop.m_item, out var prev);
            // Example: occurrences 1, weight 2 of 4, stack 1 to 3 (mean 2) and count 2 add 1 * 0.5
            // * 2 * 2 = 2.
            result[drop.m_item] = prev + occurrences * chance * stack * count;
        }
    }
}
