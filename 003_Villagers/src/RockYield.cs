using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Villagers;

namespace Villagers;

// What a miner can expect from a rock, read from the rock's own drop tables (and from whatever it
// spawns when destroyed) rather than hardcoded.
internal static class RockYield
{
    private static readonly Dictionary<string, Dictionary<GameObject, float>> s_cache = new();
    /// <summary>
    /// This list grows as ItemNames meets rocks that drop items not in it yet.
    /// </summary>
    internal static readonly HashSet<string> AllItemNames = ["Stone", "Flint", "CopperOre", "TinOre", "IronScrap", "SilverOre", "Obsidian", "BlackMetalScrap", "CopperScrap", "BronzeScrap", "FlametalOreNew", "FlametalOre", "Coal", "BlackMarble", "Grausten"];

    // the colliders of the rock still standing; without an area root the whole rock counts
    internal static List<Collider> AliveAreas(Component component)
    {
        var rock = component as MineRock;
        var root = rock != null && rock.m_areaRoot != null ? rock.m_areaRoot.transform : component.transform;
        return root.GetComponentsInChildren<Collider>()
                   .Where(c => c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy).ToList();
    }

    // the lowest tool tier that breaks the rock; int.MaxValue for anything else
    internal static int MinToolTier(Component component)
    {
        // int.MaxValue means no tool tier is high enough.
        return component is MineRock mr ? mr.m_minToolTier :
               component is MineRock5 mr5 ? mr5.m_minToolTier :
               (component as Destructible)?.m_minToolTier ?? int.MaxValue;
    }

    internal static bool IsRock(Component component)
    {
        if (component is MineRock mr) return PickaxeWorks(mr.m_damageModifiers) && HasDrops(mr.m_dropItems);
        if (component is MineRock5 mr5) return PickaxeWorks(mr5.m_damageModifiers) && HasDrops(mr5.m_dropItems);
        if (component is not Destructible d) return false;
        // a Destructible counts when the pickaxe works on it, an axe doesn't, and it drops something
        // or spawns a rock
        if (d.m_destructibleType != DestructibleType.Default || !PickaxeWorks(d.m_damages)) return false;
        // The chop modifier must be Immune or Ignore, so anything an axe can damage is not a rock.
        if (d.m_damages.m_chop != HitData.DamageModifier.Immune && d.m_damages.m_chop != HitData.DamageModifier.Ignore) return false;
        return HasDrops(d.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed) || SpawnsRock(d);
    }

    // the health of the whole rock: every area, plus whatever a Destructible spawns when destroyed
    internal static float TotalHealth(Component component, int depth = 0)
    {
        // Health is per area. With 50 health and 8 areas the rock totals 400. A rock with no
        // collider still counts as one area.
        if (component is MineRock mr) return mr.m_health * Mathf.Max(1, AreaCount(mr));
        if (component is MineRock5 mr5) return mr5.m_health * Mathf.Max(1, AreaCount(mr5));
        if (component is not Destructible d) return 1f;
        // The depth limit stops the chain after three spawns, so a prefab that spawns itself can't
        // recurse forever.
        var next = depth < 3 && d.m_spawnWhenDestroyed != null ? RockOf(d.m_spawnWhenDestroyed) : null;
        return d.m_health + (next != null ? TotalHealth(next, depth + 1) : 0f);
    }

    internal static HashSet<string> ItemNames(Component component)
    {
        var names = new HashSet<string>(Expected(component).Keys.Select(g => g.name));
        // Side effect: every name found here is added to AllItemNames.
        AllItemNames.UnionWith(names);
        return names;
    }

    // the expected amount of every item the whole rock drops, cached per prefab
    internal static Dictionary<GameObject, float> Expected(Component component)
    {
        // The cache is keyed by prefab name, so every instance shares one entry. A half-mined rock
        // still reports the full-rock yield.
        string key = Utils.GetPrefabName(component.gameObject);
        if (s_cache.TryGetValue(key, out var cached)) return cached;
        var result = new Dictionary<GameObject, float>();
        Add(result, component, 1f, 0);
        s_cache[key] = result;
        return result;
    }

    private static void Add(Dictionary<GameObject, float> result, Component component, float count, int depth)
    {
        if (component is MineRock mr)
        {
            // A MineRock drops its table once per area, so the table is weighted by the area
            // count.
            TreeYield.AddTable(result, mr.m_dropItems, count * Mathf.Max(1, AreaCount(mr)));
            return;
        }
        if (component is MineRock5 mr5)
        {
            TreeYield.AddTable(result, mr5.m_dropItems, count * Mathf.Max(1, AreaCount(mr5)));
            return;
        }
        if (component is not Destructible d) return;

        TreeYield.AddTable(result, d.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed, count);
        var spawned = depth < 3 && d.m_spawnWhenDestroyed != null ? RockOf(d.m_spawnWhenDestroyed) : null;
        // The spawned rock's yield adds to the same totals, at the same multiplier.
        if (spawned != null) Add(result, spawned, count, depth + 1);
    }

    // every solid collider counts as an area, inactive ones included
    private static int AreaCount(Component rock) => rock.GetComponentsInChildren<Collider>(true).Count(c => !c.isTrigger);

    // the rock script on a prefab, if it has one
    private static Component RockOf(GameObject prefab) =>
        (Component)prefab.GetComponent<MineRock5>() ?? (Component)prefab.GetComponent<MineRock>() ?? prefab.GetComponent<Destructible>();

    // the pickaxe works unless the rock is immune to it or ignores it
    private static bool PickaxeWorks(HitData.DamageModifiers modifiers)
        => modifiers.m_pickaxe != HitData.DamageModifier.Immune && modifiers.m_pickaxe != HitData.DamageModifier.Ignore;

    /// <summary>
    /// Spawning only counts when the spawned prefab carries a rock script.
    /// </summary>
    private static bool SpawnsRock(Destructible rock) =>
        rock.m_spawnWhenDestroyed != null && RockOf(rock.m_spawnWhenDestroyed) != null;

    /// <summary>
    /// A table with a zero drop chance counts as having no drops.
    /// </summary>
    private static bool HasDrops(DropTable table) => table != null && table.m_drops != null && table.m_drops.Count > 0 && table.m_dropChance > 0f;
}
