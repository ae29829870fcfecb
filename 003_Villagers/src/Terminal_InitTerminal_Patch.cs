/*
 * Registers the console commands after each Terminal.InitTerminal.
 */
using HarmonyLib;

namespace Villagers;

[HarmonyPatch(typeof(Terminal), "InitTerminal")]
internal static class Terminal_InitTerminal_Patch
{
    static void Postfix() => Commands.Register();
}
