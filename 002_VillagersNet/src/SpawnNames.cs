/*
 * Turns user-typed creature aliases into game prefab names. Resolve strips surrounding whitespace
 * and removes all spaces, underscores and dashes. It then looks the result up case-insensitively
 * in one table, where several aliases can share a prefab. A name not in the table comes back as
 * the trimmed original, with its separators kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Villagers.Net
{
    /// <summary>
    /// Maps friendly creature names to the game's prefab names (`brute` resolves to
    /// `Greydwarf_Elite`). Lookup ignores case, spaces, underscores and dashes.
    /// </summary>
    public static class SpawnNames
    {
        /// <summary>
        /// The keys are written without separators so they match input normalised by Resolve; the
        /// comparer makes the lookup ignore case.
        /// </summary>
        static readonly Dictionary<string, string> _m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // Mainland monsters
            {"greydwarf","Greydwarf"}, {"brute","Greydwarf_Elite"}, {"greydwarfbrute","Greydwarf_Elite"},
            {"shaman","Greydwarf_Shaman"}, {"greydwarfshaman","Greydwarf_Shaman"}, {"greyling","Greyling"},
            {"troll","Troll"}, {"cavetroll","Troll"}, {"frosttroll","TrollFrost"},
            {"skeleton","Skeleton"}, {"archer","Skeleton"}, {"rancid","Skeleton_Poison"}, {"rancidremains","Skeleton_Poison"},
            {"draugr","Draugr"}, {"draugrelite","Draugr_Elite"}, {"draugrarcher","Draugr_Ranged"},
            {"goblin","Goblin"}, {"fuling","Goblin"},
            {"berserker","GoblinBrute"}, {"fulingberserker","GoblinBrute"}, {"goblinbrute","GoblinBrute"},
            {"fulingshaman","GoblinShaman"}, {"goblinshaman","GoblinShaman"},
            {"fulingarcher","GoblinArcher"},
            {"dverger","Dverger"}, {"dvergr","Dverger"}, {"dvergrmage","DvergerMage"},
            {"cultist","Fenring_Cultist"},
            {"seeker","Seeker"}, {"seekersoldier","SeekerBrute"},
            {"charred","Charred_Melee"}, {"charredarcher","Charred_Archer"}, {"charredmage","Charred_Mage"},
            {"jotun","JotunWarrior"}, {"jotunwitch","JotunWitch"},
            // Hildir quest bosses
            {"brenna","Skeleton_Hildir"}, {"geirrhafa","Fenring_Cultist_Hildir"},
            {"zil","GoblinShaman_Hildir"}, {"thungr","GoblinBrute_Hildir"},
        };

        /// <summary>All known aliases, sorted.</summary>
        public static IEnumerable<string> Names => _m.Keys.OrderBy(k => k, StringComparer.Ordinal);

        /// <summary>Resolve a user-supplied name. Unknown names pass through trimmed.</summary>
        public static string Resolve(string name)
        {
            // " Greydwarf Brute " becomes "GreydwarfBrute", which matches "greydwarfbrute" and
            // yields "Greydwarf_Elite". A null name becomes "".
            string k = (name ?? "").Trim().Replace(" ", "").Replace("_", "").Replace("-", "");
            // For an unknown input such as " Boar_x ", the result is "Boar_x", with the underscore
            // kept, not the stripped key.
            return _m.TryGetValue(k, out var v) ? v : (name ?? "").Trim();
        }
    }
}
