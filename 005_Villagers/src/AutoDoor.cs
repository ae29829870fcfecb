using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Villagers
{
    // Closes doors that have stood open for a while once no living character stands in the doorway.
    // Every door created in the world is registered; only doors this peer owns are closed.
    public class AutoDoor : MonoBehaviour
    {
        public static bool Enabled = true;
        public static float Delay = 5f;     // leave the door open this long after it is seen open
        public static float Clearance = 1.2f;      // close once no living character stands this close to it
        private static readonly HashSet<Door> Doors = new HashSet<Door>();
        private readonly Dictionary<Door, float> _openSince = new Dictionary<Door, float>();
        private float _t;

        private void Update()
        {
            if (!Enabled || Time.time < _t) return;
            _t = Time.time + 1f;
            // Destroyed doors compare as false in Unity, so they leave the set before the scan.
            Doors.RemoveWhere(d => !d);
            // Iterates a copy because the set can grow while this runs, whenever another door
            // wakes.
            foreach (var door in Doors.ToList())
            {
                var nv = door.GetComponent<ZNetView>();
                // A door this peer cannot write is forgotten, so its timer restarts from zero if
                // ownership comes back.
                if (!nv || !nv.IsValid() || !nv.IsOwner()){ _openSince.Remove(door); continue;}
                // Doors that cannot be closed and locked doors are never touched.
                if (door.m_canNotBeClosed || door.m_keyItem) continue;
                var zdo = nv.GetZDO();
                if (zdo.GetInt(ZDOVars.s_state, 0) == 0){ _openSince.Remove(door); continue;}
                float since;
                // The first pass that sees a door open only starts its timer, so a door closes
                // between Delay and Delay plus one second after it is first seen open.
                if (!_openSince.TryGetValue(door, out since)){ _openSince[door] = Time.time; continue;}
                if (Time.time - since < Delay) continue;
                Vector3 p = door.transform.position;
                // Distance is measured flat, with a separate height limit of 2.5, so someone on
                // the floor above or below does not hold the door open.
                if (Character.GetAllCharacters().Any(c => c && !c.IsDead() &&
                    Vector3.Distance(Flat(c.transform.position), Flat(p)) < Clearance &&
                    Mathf.Abs(c.transform.position.y - p.y) < 2.5f)) continue;
                zdo.Set(ZDOVars.s_state, 0, false);   // state 0 = closed
                _openSince.Remove(door);
                ZLog.Log(string.Format("[Villagers][door] auto-closed {0} @{1:F0} after {2:0} s",
                    Utils.GetPrefabName(door.gameObject), p, Time.time - since));
            }
        }

        private static Vector3 Flat(Vector3 v){ v.y = 0; return v; }

        // Registered when a Door is created, independent of when this MonoBehaviour wakes.
        [HarmonyPatch(typeof(Door), "Awake")]
        private static class DoorAwake
        {
            /// <summary>
            /// A door that wakes before any AutoDoor exists is still recorded, because the set is
            /// static.
            /// </summary>
            private static void Postfix(Door __instance){ Doors.Add(__instance); }
        }
    }
}
