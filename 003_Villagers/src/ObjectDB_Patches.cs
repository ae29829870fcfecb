/*
 * Runs VillagePieces.TryFinalize after both ObjectDB.Awake and ObjectDB.CopyOtherDB, so it gets a
 * chance each time the item database is filled.
 */
using HarmonyLib;

namespace Villagers;

[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class ObjectDB_Awake_Patch
{
    private static void Postfix() => VillagePieces.TryFinalize();
}

[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
internal static class ObjectDB_CopyOtherDB_Patch
{
    private static void Postfix() => VillagePieces.TryFinalize();
}
