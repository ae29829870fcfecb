/*
 * Supplies the job board's item rows (prefab id, display label, tab index) and the tab names. All
 * first takes the fixed Catalog in tab order, keeping only prefabs that exist in the current
 * ObjectDB. It then adds every other ObjectDB item that is a trophy, a material or a food
 * consumable. The list is cached per ObjectDB instance. PrefabOfShared keeps its own cache,
 * mapping an item's shared name back to its prefab name.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Villagers
{
    public static class Materials
    {
        // Categories.
        public static readonly string[] Tabs =
            { "Wood/Stone", "Ores & Metals", "Hides/Leather", "Farming/Food", "Monster/Boss", "Crafted", "Misc", "Targets set" };
        /// <summary>
        /// Must match the index of "Misc" in Tabs.
        /// </summary>
        public const int MiscTab = 6;
        /// <summary>
        /// Must match the index of "Targets set" in Tabs; no catalog group uses it, as the board
        /// shows it as a filter.
        /// </summary>
        public const int TargetsTab = 7;

        /// <summary>
        /// Row fields are public and mutable, and All hands out its cached list, so callers change
        /// them at their peril.
        /// </summary>
        public sealed class Row
        {
            public string prefab;      // capitalised prefab id, which is what targets are keyed by
            public string label;       // localised display name
            public int tab;
        }

        // Grouped by what an item IS. Listing is by this, not by ItemDrop.m_itemData.m_shared.m_itemType:
        // ores, leather and farming all share ItemType.Material in Valheim, so the item type can't sort them.
        private static readonly string[][] Catalog =
        {
            new[] { // Wood/Stone
                "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood",
                "Stone", "Flint", "Grausten", "BlackMarble", "Obsidian", "Crystal",
                "Resin", "Coal", "Tar", "Sap"
            },
            new[] { // Ores & Metals
                "CopperOre", "TinOre", "CopperScrap", "IronScrap", "IronOre", "SilverOre", "BlackMetalScrap", "FlametalOre", "FlametalOreNew",
                "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "Flametal", "FlametalNew",
                "Eitr", "BronzeNails", "IronNails", "Chain"
            },
            new[] { // Hides/Leather
                "LeatherScraps", "DeerHide", "TrollHide", "WolfPelt", "WolfHairBundle", "LoxPelt", "ScaleHide", "AskHide",
                "Feathers", "Carapace", "LinenThread", "JuteRed", "JuteBlue", "MorgenSinew"
            },
            new[] { // Farming/Food, including forageables
                "Raspberry", "Blueberries", "Cloudberry", "Vineberry", "Fiddleheadfern", "Mushroom", "MushroomYellow", "MushroomBlue", "MushroomJotunPuffs", "MushroomMagecap", "MushroomSmokePuff", "Thistle", "Dandelion",
                "Carrot", "CarrotSeeds", "Turnip", "TurnipSeeds", "Onion", "OnionSeeds", "Barley", "BarleyFlour", "Flax", "Honey", "QueenBee",
                "RawMeat", "DeerMeat", "NeckTail", "WolfMeat", "LoxMeat", "SerpentMeat", "HareMeat", "ChickenMeat", "ChickenEgg", "BugMeat", "AsksvinMeat", "VoltureMeat", "BoneMawSerpentMeat", "FishRaw",
                "CookedMeat", "CookedDeerMeat", "Bread"
            },
            new[] { // Monster/Boss
                "GreydwarfEye", "SurtlingCore", "AncientSeed", "BoneFragments", "Guck", "Ooze", "WitheredBone", "Bloodbag", "Entrails",
                "FreezeGland", "DragonEgg", "Needle", "Wishbone", "RoyalJelly", "BlackCore", "Softtissue", "Mandible", "Bilebag", "Charredbone",
                "MoltenCore", "CelestialFeather", "MorgenHeart", "GemstoneRed", "GemstoneBlue", "GemstoneGreen", "ProustitePowder", "HardAntler",
                "CryptKey", "DragonTear", "YagluthDrop", "QueenDrop", "FaderDrop"
            },
            new[] { // Crafted
                "ArrowWood", "ArrowFlint", "ArrowBronze", "ArrowIron",
                "ArmorLeatherChest", "ArmorLeatherLegs", "ShieldWood", "AxeFlint"
            }
        };

        /// <summary>
        /// Cached result of All, tied to the ObjectDB whose instance id is in `_builtFor`.
        /// </summary>
        private static List<Row> _rows;
        private static int _builtFor;

        public static List<Row> All()
        {
            var odb = ObjectDB.instance;
            if (odb == null) return new List<Row>();
            // A new ObjectDB instance forces a rebuild. The empty list returned when there is no
            // ObjectDB is not cached.
            if (_rows != null && _builtFor == odb.GetInstanceID()) return _rows;
            var rows = new List<Row>();
            var seen = new HashSet<string>();
            for (var t = 0; t < Catalog.Length; t++)
            {
                foreach (var prefab in Catalog[t])
                {
                    // A prefab listed in two groups keeps the tab of the first group.
                    if (seen.Contains(prefab)) continue;
                    var id = Item(prefab);
                    if (id == null) continue; // not in this build
                    seen.Add(prefab);
                    rows.Add(new Row { prefab = prefab, tab = t, label = Label(id) });
                }
            }

            // Then everything else in a usable category, so a mod's item still shows up,
            // in a category picked by its item type, with its real localised name.
            foreach (var go in odb.m_items)
            {
                // Skips destroyed entries and anything already taken from Catalog.
                if (!go || seen.Contains(go.name)) continue;
                var id = go.GetComponent<ItemDrop>();
                if (!id) continue;
                var k = id.m_itemData.m_shared.m_itemType;
                // A consumable counts as food only when its food value is above 0.
                var food = k == ItemDrop.ItemData.ItemType.Consumable && id.m_itemData.m_shared.m_food > 0;
                // Trophy goes to tab 4 (Monster/Boss), Material to Misc, and food to tab 3
                // (Farming/Food).
                var t = k == ItemDrop.ItemData.ItemType.Trophy ? 4
                    : k == ItemDrop.ItemData.ItemType.Material ? MiscTab
                    : food ? 3
                    : -1;
                if (t < 0) continue; // armour, weapons, tools: not village-stock targets
                seen.Add(go.name);
                rows.Add(new Row { prefab = go.name, tab = t, label = Label(id) });
            }
            _rows = rows;
            _builtFor = odb.GetInstanceID();
            return rows;
        }

        /// <summary>
        /// Linear scan of All; an unknown prefab, or no ObjectDB, gives Misc.
        /// </summary>
        public static int TabOf(string prefab)
        {
            foreach (var r in All()) if (r.prefab == prefab) return r.tab;
            return MiscTab;
        }

        private static ItemDrop Item(string prefab)
        {
            var go = ObjectDB.instance.GetItemPrefab(prefab);
            return go ? go.GetComponent<ItemDrop>() : null;
        }

        private static string Label(ItemDrop id)
        {
            var n = id.m_itemData.m_shared.m_name;
            if (Localization.instance != null) n = Localization.instance.Localize(n);
            // Falls back to the prefab name when the localised name is empty or still a "$" token.
            return string.IsNullOrEmpty(n) || n.StartsWith("$") ? id.gameObject.name : n;
        }

        // Maps an item's shared name (ItemData.m_shared.m_name) to its prefab name. Rebuilt when ObjectDB changes.
        private static Dictionary<string, string> _byShared;
        /// <summary>
        /// ObjectDB instance id that `_byShared` was built for.
        /// </summary>
        private static int _sharedFor;
        public static string PrefabOfShared(string shared)
        {
            var odb = ObjectDB.instance;
            if (odb == null || shared == null) return null;
            // Rebuilt on first use and whenever the ObjectDB instance changes.
            if (_byShared == null || _sharedFor != odb.GetInstanceID())
            {
                _byShared = new Dictionary<string, string>();
                foreach (var go in odb.m_items)
                {
                    var id = go ? go.GetComponent<ItemDrop>() : null;
                    // When several prefabs share a name, the first one in m_items is kept.
                    if (id && !_byShared.ContainsKey(id.m_itemData.m_shared.m_name)) _byShared[id.m_itemData.m_shared.m_name] = go.name;
                }
                _sharedFor = odb.GetInstanceID();
            }
            // An unknown shared name gives null.
            return _byShared.TryGetValue(shared, out var p) ? p : null;
        }
    }
}
