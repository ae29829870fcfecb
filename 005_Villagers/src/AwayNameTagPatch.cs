/*
 * Postfix on EnemyHud.TestShow that vetoes showing a HUD for a character whose VillagerBrain's
 * network object reports expedition state 2, and also asks the HUD to drop that character.
 */
using HarmonyLib;
using UnityEngine;

namespace Villagers
{
    // Hides the enemy HUD over a villager that is away (expedition state 2).
    [HarmonyPatch(typeof(EnemyHud), "TestShow")]
    internal static class AwayNameTagPatch
    {
        private static void Postfix(EnemyHud __instance, Character c, ref bool __result)
        {
            if (!__result || !c) return;
            var b = c.GetComponent<VillagerBrain>();
            if (b && b.NView != null && b.NView.IsValid()
                && b.NView.GetZDO().GetInt("vv_exp_state", 0) == 2)
            {
                __result = false;
                // Any exception from RemoveCharacterHud is swallowed, so the vetoed result still
                // stands.
                try { __instance.RemoveCharacterHud(c); } catch { }
            }
        }
    }
}
