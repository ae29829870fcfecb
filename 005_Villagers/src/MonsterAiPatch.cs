/*
 * Skips MonsterAI.UpdateAI for any creature carrying a VillagerBrain and reports true. Other
 * creatures run the normal update.
 */
using HarmonyLib;

namespace Villagers
{
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class MonsterAiPatch
    {
        private static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            if (!__instance.GetComponent<VillagerBrain>()) return true;
            __result = true;
            return false;
        }
    }
}
