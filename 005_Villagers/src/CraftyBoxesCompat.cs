using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Villagers
{
    // AzuCraftyBoxes lets crafting stations draw from drawers through its ItemDrawers API.
    // The mod's storage boxes are added to its drawer list, and a removal from one of them
    // is sent to the box as a ForceRemove RPC instead of the drawer's own path.
    public static class CraftyBoxesCompat
    {
        static Type _api, _drawer;
        static ConstructorInfo _ctor;
        static FieldInfo _znvField;

        // Hooks AllDrawersInRange (postfix) and Drawer.Remove (prefix) if the API is there.
        public static void Init(Harmony h)
        {
            try
            {
                _api = AccessTools.TypeByName("AzuCraftyBoxes.APIs.ItemDrawers_API");
                _drawer = AccessTools.TypeByName("AzuCraftyBoxes.APIs.ItemDrawers_API+Drawer");
                if (_api == null || _drawer == null) { ZLog.Log("[Villagers][box] AzuCraftyBoxes not installed - box crafting support off"); return; }
                // A Drawer wrapping a ZNetView is needed to present a storage box to that API as a
                // drawer.
                _ctor = _drawer.GetConstructor(new[] { typeof(ZNetView) });
                // The first ZNetView field is read later to tell storage boxes apart from real
                // drawers.
                _znvField = AccessTools.GetDeclaredFields(_drawer).FirstOrDefault(f => f.FieldType == typeof(ZNetView));
                var ir = AccessTools.Method(_api, "AllDrawersInRange");
                var rm = AccessTools.Method(_drawer, "Remove");
                // If any member is missing, nothing is patched, so the other mod runs unchanged.
                if (_ctor == null || _znvField == null || ir == null || rm == null)
                {
                    ZLog.LogWarning("[Villagers][box] AzuCraftyBoxes API shape changed - box crafting support off");
                    return;
                }
                h.Patch(ir, postfix: new HarmonyMethod(typeof(CraftyBoxesCompat), nameof(InRangePost)));
                h.Patch(rm, prefix: new HarmonyMethod(typeof(CraftyBoxesCompat), nameof(RemovePre)));
                ZLog.Log("[Villagers][box] AzuCraftyBoxes found - storage boxes usable for crafting");
            }
            catch (Exception e) { ZLog.LogWarning("[Villagers][box] AzuCraftyBoxes hook failed: " + e.Message); }
        }

        static void InRangePost(Vector3 pos, float range, object __result)
        {
            try
            {
                var list = __result as IList;
                if (list == null) return;
                foreach (var box in StorageBox.InRange(pos, range))
                    if (box.Amount > 0 && box.ItemPrefab)
                        list.Add(_ctor.Invoke(new object[] { box.NView }));
            }
            catch (Exception e) { ZLog.LogWarning("[Villagers][box] crafty list: " + e.Message); }
        }

        /// <summary>
        /// Returning false skips the drawer's own Remove; the RPC goes to this peer's session when
        /// it is the server, otherwise to the server peer, or to 0 when there is none.
        /// </summary>
        static bool RemovePre(object __instance, int amount)
        {
            var znv = _znvField.GetValue(__instance) as ZNetView;
            if (!znv || !znv.GetComponent<StorageBox>()) return true; // real drawer: original path
            if (amount > 0)
                znv.InvokeRPC(ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L,
                              "ForceRemove", amount);
            return false;
        }
    }
}
