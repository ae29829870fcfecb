using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Villagers
{
    // On a dedicated server ZNet.GetReferencePosition() has no local player to
    // measure from; the village stone's ZDO position is used instead.
    public static class VillageAnchor
    {
        private static float _next;
        private static Vector3? _anchor;

        public static Vector3? Anchor
        {
            get { Refresh(); return _anchor; }
        }

        private static void Refresh()
        {
            // Scans at most every 10 seconds, since iterating all ZDOs by prefab is costly; a null
            // ZDOMan leaves the timer untouched so it retries next call.
            if (Time.time < _next || ZDOMan.instance == null) return;
            _next = Time.time + 10f;
            _buf.Clear();
            int cursor = 0;
            // The iterative call returns false until the cursor has covered every ZDO, so this
            // loops to completion in one go.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("vv_village_stone", _buf, ref cursor)) { }
            foreach (var z in _buf)
            {
                // Skip stones whose horizontal position is still at the world origin.
                var p = z.GetPosition();
                if (new Vector2(p.x, p.z).magnitude <= 1f) continue;
                if (_anchor != p) ZLog.Log(string.Format("[Villagers] village anchor = {0:F0} ({1} stone ZDO(s))", p, _buf.Count));
                // The first qualifying stone wins; if none qualifies, the previous anchor is kept.
                _anchor = p;
                return;
            }
        }

        private static readonly List<ZDO> _buf = new List<ZDO>();

        [HarmonyPatch(typeof(ZNet), "GetReferencePosition")]
        private static class RefPos
        {
            private static void Postfix(ZNet __instance, ref Vector3 __result)
            {
                if (!__instance.IsDedicated()) return;
                var a = VillageAnchor.Anchor;
                // With no anchor found yet, the dedicated server keeps its own default result.
                if (a.HasValue) __result = a.Value;
            }
        }
    }
}
