using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Object = UnityEngine.Object;
using UnityEngine;
using Random = System.Random;

namespace Villagers;

/// <summary>
/// Reaches the drawers add-on only through reflection, so this add-on loads and runs whether or not
/// that one is installed.
/// </summary>
internal static class DrawerBridge
{
    private const System.Reflection.BindingFlags Any =
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static |
        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

    private static bool s_searched;
    private static System.Reflection.FieldInfo? s_all;
    private static System.Reflection.PropertyInfo? s_isValid;
    private static System.Reflection.PropertyInfo? s_slots;
    private static System.Reflection.MethodInfo? s_getItem;
    private static System.Reflection.MethodInfo? s_getData;
    private static System.Reflection.MethodInfo? s_holds;
    private static System.Reflection.MethodInfo? s_roomFor;
    private static System.Reflection.MethodInfo? s_add;
    private static System.Reflection.MethodInfo? s_canStore;
    private static System.Reflection.MethodInfo? s_dataKey;

    /// <summary>Whether a compatible drawers mod is loaded. Looked up once.</summary>
    internal static bool Available
    {
        get
        {
            // Binding runs at most once per session; a failed lookup is not retried, and drawers
            // stay unavailable until restart.
            if (!s_searched)
            {
                // Set before binding so an exception inside Bind cannot cause another lookup on
                // the next call.
                s_searched = true;
                Bind();
            }
            // The add method is assigned last, only after every other member was found, so a
            // non-null value means all members are usable.
            return s_add != null;
        }
    }

    /// <summary>Finds the drawers mod's assembly and its members by reflection. Without it, or with a version whose
    /// members differ, the caretaker does not sort into drawers.</summary>
    private static void Bind()
    {
        try
        {
            // Scans every loaded assembly for the drawer type instead of naming an assembly.
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetType("ItemDrawers.Drawer") != null);
            if (asm == null)
            {
                VillagersPlugin.Log.LogInfo("ItemDrawers-Velsavik not installed: the caretaker does not sort into drawers.");
                return;
            }
            var drawer = asm.GetType("ItemDrawers.Drawer")!;
            var info = asm.GetType("ItemDrawers.ItemInfo")!;
            s_all = drawer.GetField("All", Any);
            s_isValid = drawer.GetProperty("IsValid", Any);
            s_slots = drawer.GetProperty("Slots", Any);
            s_getItem = drawer.GetMethod("GetItem", Any);
            s_getData = drawer.GetMethod("GetData", Any);
            s_holds = drawer.GetMethod("Holds", Any);
            s_roomFor = drawer.GetMethod("RoomFor", Any);
            var add = drawer.GetMethod("Add", Any);
            s_canStore = info?.GetMethod("CanStore", Any);
            s_dataKey = info?.GetMethod("DataKey", Any);
            // All members are required: if any one is missing, the add method is left null and the
            // whole bridge stays off.
            if (s_all == null || s_isValid == null || s_slots == null || s_getItem == null || s_getData == null ||
                s_holds == null || s_roomFor == null || add == null || s_canStore == null || s_dataKey == null)
            {
                VillagersPlugin.Log.LogWarning("ItemDrawers-Velsavik found, but not the version expected: the caretaker does not sort into drawers.");
                return;
            }
            s_add = add;
            VillagersPlugin.Log.LogInfo("ItemDrawers-Velsavik found: the caretaker sorts the storehouse into the drawers in the evening.");
        }
        catch (Exception e)
        {
            VillagersPlugin.Log.LogWarning("ItemDrawers-Velsavik could not be read: " + e.Message);
            // A partial bind may have filled other fields; clearing the add method is enough,
            // because every caller checks Available first.
            s_add = null;
        }
    }

    /// <summary>Every valid drawer within reach of a point, nearest first.</summary>
    internal static List<Component> DrawersAround(Vector3 center, float radius)
    {
        List<Component> found = new();
        // A static field read with a null target; anything other than a list yields no drawers.
        if (!Available || s_all!.GetValue(null) is not System.Collections.IList all) return found;
        foreach (object o in all)
        {
            // The Equals(null) test catches Unity objects that were destroyed but are still held
            // in the list.
            if (o is not Component drawer || drawer == null || drawer.Equals(null) || !(bool)s_isValid!.GetValue(drawer)) continue;
            if (Vector3.Distance(drawer.transform.position, center) <= radius) found.Add(drawer);
        }
        // The distance is computed again for sorting. With an empty or absent list the result is
        // an empty list.
        return found.OrderBy(d => Vector3.Distance(d.transform.position, center)).ToList();
    }

    /// <summary>How many slots a drawer has.</summary>
    internal static int SlotCount(Component drawer) => (int)s_slots!.GetValue(drawer)!;

    /// <summary>Whether drawers may store the item, and the data key that tells its variants apart.</summary>
    internal static bool CanStore(ItemDrop.ItemData item, out string data)
    {
        // Callers always get a non-null key, even when the item cannot be stored.
        data = "";
        if (!Available || item == null || item.m_dropPrefab == null || !(bool)s_canStore!.Invoke(null, new object[] { item }))
            return false;
        // A null key from the drawers add-on becomes an empty string, so the key can be compared
        // as text.
        data = (string)s_dataKey!.Invoke(null, new object[] { item }) ?? "";
        return true;
    }

    /// <summary>How many of an item a drawer can still take, summed over the slots that hold it.</summary>
    internal static int RoomIn(Component drawer, string prefab, string data)
    {
        // Only slots that already hold this prefab and key count; empty slots are never included.
        int room = 0;
        for (int i = 0; i < SlotCount(drawer); i++)
            if ((bool)s_holds!.Invoke(drawer, new object[] { i, prefab, data }))
                room += (int)s_roomFor!.Invoke(drawer, new object[] { i, prefab, data })!;
        return room;
    }

    /// <summary>Puts up to an amount of an item into the drawer's slots that hold it; returns how many were taken.</summary>
    internal static int AddTo(Component drawer, string prefab, string data, int amount)
    {
        int taken = 0;
        // Stops once the full amount is placed; each slot is offered only what is still left, e.g.
        // 30 wanted, 20 placed in slot 0, slot 1 is offered 10.
        for (int i = 0; i < SlotCount(drawer) && taken < amount; i++)
            if ((bool)s_holds!.Invoke(drawer, new object[] { i, prefab, data }))
                taken += (int)s_add!.Invoke(drawer, new object[] { i, prefab, data, amount - taken })!;
        return taken;
    }

    /// <summary>The room for an item across several drawers.</summary>
    internal static int RoomIn(IEnumerable<Component> drawers, string prefab, string data) =>
        drawers.Sum(d => RoomIn(d, prefab, data));
}

/// <summary>
/// Every fireplace registers itself with the village once it wakes up.
/// </summary>
[HarmonyPatch(typeof(Fireplace), "Awake")]
static class Fireplace_Awake_Patch 
{
    static void Postfix(Fireplace __instance) => VillageWorld.Register(__instance);
}

[HarmonyPatch(typeof(Game), "Start")]
static class Game_Start_Patch
{
    /// <summary>
    /// Attaches the network, map, overlay, config sync and UI components to the game object, so
    /// they live as long as one game session.
    /// </summary>
    static void Postfix(Game __instance)
    {
        __instance.gameObject.AddComponent<VillagersNetwork>();
        __instance.gameObject.AddComponent<VillagerMapPins>();
        __instance.gameObject.AddComponent<PathMarkerOverlay>();
        __instance.gameObject.AddComponent<ConfigSync>();
        
        __instance.gameObject.AddComponent<Villagers.UI.VillagerPanel>();
        __instance.gameObject.AddComponent<Villagers.UI.RecruitPanel>();
        __instance.gameObject.AddComponent<Villagers.UI.WorkPanel>();
        __instance.gameObject.AddComponent<Villagers.UI.VillageHallPanel>();
        
        VillagePieces.RenderIcons();
    }
}

/// <summary>
/// While one of the village panels is open (and the frame after it closed), the player's keys
/// don't reach the world.
/// </summary>
[HarmonyPatch(typeof(Player), "TakeInput")]
static class Player_TakeInput_Patch
{
    static void Postfix(ref bool __result) =>
        __result = __result && !Villagers.UI.RecruitPanel.BlocksInput && !Villagers.UI.VillageHallPanel.BlocksInput
            && !Villagers.UI.WorkPanel.BlocksInput && !Villagers.UI.VillagerPanel.BlocksInput;
}
