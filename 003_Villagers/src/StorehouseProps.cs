/*
 * Every two seconds, counts the items in the storehouse inventory by group and switches on a
 * matching share of that group's prop children. Awake collects those children once, by parsing
 * their names into per-group lists ordered by index. Update then sizes each group's share against
 * half of the inventory's slot count. GroupOf sorts an item into a group by its drop prefab name,
 * using the shared Groups table.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Villagers;

// Shows a storehouse's stock as props. Child objects named "storeprop_<group>_<index>" are
// switched on one after another as more of the storage's slots hold that group's items.
public class StorehouseProps : MonoBehaviour
{
    // Item prefab names per group; anything not listed counts as "goods".
    internal static readonly Dictionary<string, string[]> Groups = new()
    {
        { "wood", new[] { "Wood" } },
        { "finewood", new[] { "FineWood" } },
        { "corewood", new[] { "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood" } },
        { "stone", new[] { "Stone", "Grausten", "BlackMarble" } },
        { "flint", new[] { "Flint", "Obsidian" } },
        { "coal", new[] { "Coal" } },
        { "goods", new string[0] }
    };

    /// <summary>
    /// PropName builds the same three-part name that Awake parses, so names made with it are
    /// recognised as props.
    /// </summary>
    internal const string PropPrefix = "storeprop";

    /// <summary>
    /// Maps a group name to its props ordered by index; gaps in the numbering are left as null
    /// entries.
    /// </summary>
    private readonly Dictionary<string, List<GameObject>> _props = new();
    private Storehouse            _storehouse;
    private float                 _timer;
    private const float           RefreshInterval = 2f;

    internal static string PropName(string group, int index) => $"{PropPrefix}_{group}_{index}";

    void Awake()
    {
        _storehouse = GetComponent<Storehouse>();
        foreach (var child in GetComponentsInChildren<Transform>(true))
        {
            var parts = child.name.Split('_');
            // Names that do not split into exactly three parts on '_' are skipped, so a group name
            // containing '_' never matches; "storeprop_wood_2" gives group "wood" and index 2.
            if (parts.Length != 3 || parts[0] != PropPrefix || !int.TryParse(parts[2], out var index)) continue;
            if (!_props.TryGetValue(parts[1], out var list))
                _props[parts[1]] = list = new List<GameObject>();
            while (list.Count <= index) list.Add(null);
            list[index] = child.gameObject;
        }
    }

    void Update()
    {
        // The timer starts at zero, so the first Update refreshes at once.
        _timer -= Time.deltaTime;
        if (_timer > 0f) return;
        _timer = RefreshInterval;

        var inventory = _storehouse != null ? _storehouse.Inventory : null;
        if (inventory == null) return;

        // The floor of 1 keeps the later division finite when the inventory reports zero width or
        // height.
        int slots  = Mathf.Max(1, inventory.GetWidth() * inventory.GetHeight());
        var counts = Groups.Keys.ToDictionary(g => g, _ => 0);
        // Each item entry counts once, whatever its stack size; GroupOf only returns keys of
        // Groups, so the lookup always finds an entry.
        foreach (var item in inventory.GetAllItems())
            counts[GroupOf(item)]++;

        // a group fills all its props once it holds half of the slots
        foreach (var pair in _props)
        {
            // A prop group missing from Groups is left at the default count of 0 and shows
            // nothing.
            counts.TryGetValue(pair.Key, out var count);
            int total = pair.Value.Count;
            // Example: 32 slots, 4 props, 5 items give 5 / 16 * 4 = 1.25, which rounds up to 2
            // shown; any nonzero count shows at least one prop.
            int shown = count == 0 ? 0 : Mathf.Clamp(Mathf.CeilToInt(count / (slots * 0.5f) * total), 1, total);
            for (int i = 0; i < total; i++)
            {
                var prop = pair.Value[i];
                // SetActive is called only when the prop's state must change.
                if (prop != null && prop.activeSelf != i < shown)
                    prop.SetActive(i < shown);
            }
        }
    }

    static string GroupOf(ItemDrop.ItemData item)
    {
        // An item without a drop prefab gets an empty name, matches no group and falls to "goods".
        string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        foreach (var group in Groups)
            if (group.Value.Contains(name)) return group.Key;
        return "goods";
    }
}
