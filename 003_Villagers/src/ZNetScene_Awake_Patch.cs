/*
 * A Harmony postfix on ZNetScene.Awake passes each new scene to VillagerFactory.Rebuild, then
 * VillagePieces.Rebuild.
 */
using HarmonyLib;
using Villagers.Visuals;

namespace Villagers;

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class ZNetScene_Awake_Patch
{
    private static void Postfix(ZNetScene __instance)
    {
        VillagerFactory.Rebuild(__instance);
        VillagePieces.Rebuild(__instance);
    }
}
