/*
 * Armory is a village storage whose hover text counts the melee weapons and the combined armor and
 * shields inside it. When both counts are zero, it shows a prompt to fill it instead.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Villagers
{
    /// <summary>
    /// The chest of weapons, shields and armor kept for the villagers.
    /// </summary>
    public class Armory : VillageStorage
    {
        internal override string GetHoverLines()
        {
            Inventory inventory = Inventory;
            // A missing inventory counts as zero for both totals, so it shows the prompt.
            int weapons = inventory?.GetAllItems().Count(Gear.IsMeleeWeapon) ?? 0;
            int guard = inventory?.GetAllItems().Count(i => Gear.IsArmor(i) || Gear.IsShield(i)) ?? 0;
            string summary = weapons + guard == 0
                ? "<color=#FFB060>Put weapons, shields and armor inside for the villagers</color>"
                : string.Format("Weapons: {0} · Armor and shields: {1}", weapons, guard);
            return "<size=80%><color=#C8C8C8>" + summary + "</color></size>";
        }
    }
}
