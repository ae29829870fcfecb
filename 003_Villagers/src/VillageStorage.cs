using UnityEngine;

namespace Villagers
{
    /// <summary>
    /// A storage piece of a village, backed by the piece's own Container and
    /// registered with the village world when it wakes.
    /// </summary>
    public abstract class VillageStorage : MonoBehaviour
    {
        private Container _container;

        /// <summary>What the hover text adds after the storage's name, per subclass.</summary>
        internal abstract string GetHoverLines();

        internal Container Container
        {
            // Unity's overloaded null check makes a destroyed container be looked up again.
            get { return _container != null ? _container : (_container = GetComponent<Container>()); }
        }

        internal Inventory Inventory
        {
            get { return Container != null ? Container.GetInventory() : null; }
        }

        protected virtual void Awake()
        {
            VillageWorld.Register(this);
        }

        internal bool IsInUse()
        {
            ZDO zdo = VillageWorld.GetZdo(this);

            // A ZDO that is missing counts as not in use.
            return zdo != null && zdo.GetInt(ZDOVars.s_inUse, 0) == 1;
        }

        internal int FreeSpaceFor(ItemDrop.ItemData item)
        {
            Inventory inventory = Inventory;

            // Room is the free space on stacks of the same item plus whole empty slots, each
            // holding one full stack; for 2 empty slots with a stack size of 50 plus 10 stack
            // room, that is 110.
            return inventory == null ? 0
                : inventory.FindFreeStackSpace(item.m_shared.m_name, Game.m_worldLevel) + inventory.GetEmptySlots() * item.m_shared.m_maxStackSize;
        }

        /// <summary>Takes ownership of the piece's ZDO before it is changed.</summary>
        internal void ClaimForChange()
        {
            ZNetView nview = GetComponent<ZNetView>();
            // Ownership is only claimed on a valid network view, otherwise the call is skipped.
            if (nview != null && nview.IsValid())
                nview.ClaimOwnership();
        }
    }

    // The chest's hover text carries the piece's own lines, and Alt+Use opens the work panel they promise.
    [HarmonyLib.HarmonyPatch(typeof(Container), "GetHoverText")]
    internal static class Container_GetHoverText_Patch
    {
        static void Postfix(Container __instance, ref string __result)
        {
            VillageStorage storage = __instance.GetComponent<VillageStorage>();
            if (storage != null) __result += "\n" + storage.GetHoverLines();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Container), "Interact")]
    internal static class Container_Interact_Patch
    {
        static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            if (hold || !alt || character != Player.m_localPlayer) return true;
            if (__instance.GetComponent<Workplace>() is Workplace workplace) UI.WorkPanel.Open(workplace);
            else if (__instance.GetComponent<Pantry>() is Pantry pantry) UI.WorkPanel.Open(pantry);
            else return true;
            return __result = false;
        }
    }
}
