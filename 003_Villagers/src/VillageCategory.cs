using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Villagers;

// One build-menu tab for the pieces this mod adds, so they read as one subject rather than
// being scattered among the other tabs. If the menu changes and the fields vanish, the pieces
// stay under their own tags and a warning is logged.
internal static class VillageCategory
{
    internal const string Label = "Village";
    /// <summary>
    /// Bit 20 is taken as unused by the game's own tags; a clash would merge this tab with another.
    /// </summary>
    internal static readonly Piece.UsageTagFlags Tag = (Piece.UsageTagFlags)(1 << 20);

    static readonly FieldInfo UsageTagsField        = AccessTools.Field(typeof(ByUsagePieceList), "m_usageTags");
    static readonly FieldInfo DisplayNamesField     = AccessTools.Field(typeof(ByUsagePieceList), "m_usageTagDisplayNames");

    [HarmonyPatch(typeof(ByUsagePieceList), MethodType.Constructor, new Type[] { typeof(string) })]
    static class ByUsagePieceListPatch
    {
        static void Postfix(ByUsagePieceList __instance)
        {
            // Both fields are read by reflection and may be missing; then the warning below is
            // logged instead of throwing.
            var tags  = UsageTagsField?.GetValue(__instance) as Piece.UsageTagFlags[];
            var names = tags != null ? DisplayNamesField?.GetValue(__instance) as string[] : null;

            if (tags == null || names == null)
            {
                VillagersPlugin.Log.LogWarning(
                    "Build menu has changed: no Village entry, the village pieces stay under their usual tags.");
                return;
            }

            // Checked so a second construction does not add a second Village tab.
            if (!tags.Contains(Tag))
            {
                UsageTagsField.SetValue(__instance, tags.Concat(new[] { Tag }).ToArray());
                // Names are appended in step with tags so index i in both arrays keeps describing
                // the same tab.
                DisplayNamesField.SetValue(__instance, names.Concat(new[] { Label }).ToArray());
                VillagersPlugin.Log.LogInfo("Build menu: 'Village' entry added.");
            }
        }
    }
}
