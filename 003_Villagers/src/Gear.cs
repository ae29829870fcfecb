/*
 * Sorts an item into melee weapon, shield or armour by its item type and skill, and turns it into
 * one comparable number: summed damage for a melee weapon, base block power for a shield, armour
 * for armour, zero otherwise. Tool and outfit marks come only from custom-data keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Object = UnityEngine.Object;
using UnityEngine;
using Random = System.Random;

namespace Villagers;

/// <summary>
/// Sorting and scoring of villagers' gear: melee weapons, shields and armour, and the custom-data tags that
/// mark an item as a tool or an outfit.
/// </summary>
internal static class Gear
{
    internal const string ToolTag = "velsavik_tool";
    internal const string OutfitTag = "velsavik_outfit";

    // usable unless its durability is used up
    internal static bool IsUsable(ItemDrop.ItemData item) => !item.m_shared.m_useDurability || item.m_durability > 0f;

    static readonly HashSet<Skills.SkillType> MeleeSkills = new()
    {
        Skills.SkillType.Swords, Skills.SkillType.Axes, Skills.SkillType.Clubs, Skills.SkillType.Knives,
        Skills.SkillType.Polearms, Skills.SkillType.Spears
    };
    /// <summary>
    /// The `or` alternatives group inside the type pattern, and `&amp;&amp;` then also requires a
    /// listed skill, so a two-handed weapon using the Bows skill is not melee.
    /// </summary>
    internal static bool IsMeleeWeapon(ItemDrop.ItemData item) =>
        item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon
            or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
        && MeleeSkills.Contains(item.m_shared.m_skillType);
    internal static bool IsTwoHanded(ItemDrop.ItemData item) =>
        item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
    internal static bool IsShield(ItemDrop.ItemData item) => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
    internal static bool IsArmor(ItemDrop.ItemData item) =>
        item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder;

    /// <summary>
    /// Only the key's presence counts; its stored value is never read.
    /// </summary>
    internal static bool IsTool(ItemDrop.ItemData item) => item.m_customData.ContainsKey(ToolTag);
    internal static bool IsOutfit(ItemDrop.ItemData item) => item.m_customData.ContainsKey(OutfitTag);
    internal static bool IsReal(ItemDrop.ItemData item) => !IsTool(item) && !IsOutfit(item);

    // comparable power: total weapon damage, shield block power, or armour
    internal static float Score(ItemDrop.ItemData item)
    {
        // Adds all nine damage fields, so a weapon with 20 slash and 5 fire scores 25.
        if (IsMeleeWeapon(item)) { var d = item.GetDamage(); return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit; }
        if (IsShield(item)) return item.GetBaseBlockPower();
        return IsArmor(item) ? item.GetArmor() : 0f;
    }

    /// <summary>
    /// Any other item falls back to its item-type name, so a helmet gives "Helmet".
    /// </summary>
    internal static string Slot(ItemDrop.ItemData item) =>
        IsMeleeWeapon(item) ? "weapon" : IsShield(item) ? "shield" : item.m_shared.m_itemType.ToString();
}
