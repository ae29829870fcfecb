/*
 * Keeps minimap pins for villagers and their graves in step across players. The server's Update
 * packs one record per villager ZDO and one per grave of each live village stone every two
 * seconds. It sends the package to all peers over the "vv_pins" RPC, and a host that is not
 * dedicated applies a copy locally. Each record holds a name, a position, a status and a minutes
 * field. Apply turns the records into pins, reusing the pins kept in the static `_pins` dictionary
 * and removing any that were not seen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Villagers
{
    public class MapPins : MonoBehaviour
    {
        /// <summary>
        /// Accessor for the minimap's private pin list, used to check that a remembered pin still
        /// exists.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        private static CustomRPC _rpc;
        /// <summary>
        /// Pins this component placed, keyed by name plus "#" plus status.
        /// </summary>
        private static readonly Dictionary<string, Minimap.PinData> _pins = new Dictionary<string, Minimap.PinData>();
        private float _t;

        internal static void Init(GameObject host)
        {
            // The server-side handler does nothing; only receivers act on the package.
            _rpc = NetworkManager.Instance.AddRPC("vv_pins", (long s, ZPackage p) => Nothing(), OnClient);
            host.AddComponent<MapPins>();
        }

        private static IEnumerator Nothing() { yield break; }

        private void Update()
        {
            // Only the server builds and sends; clients just receive.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            _t -= Time.deltaTime;
            if (_t > 0) return;
            // `_t` starts at 0, so the first package goes out on the first server frame, then
            // every 2 seconds.
            _t = 2f;

            var pkg = Build();
            if (pkg == null) return;
            var peers = ZNet.instance.GetPeers();
            // Apply reads through the package it gets, so the peers and the local host each get
            // their own copy built from the bytes.
            if (peers.Count > 0) _rpc.SendPackage(peers, new ZPackage(pkg.GetArray()));
            if (!ZNet.instance.IsDedicated()) Apply(new ZPackage(pkg.GetArray())); // a hosting player draws the pins locally too
        }

        private static ZPackage Build()
        {
            var ent = new List<ZDO>();
            var off = 0;
            // The call appends matches to `ent` and advances `off`, returning true when done, so
            // the empty loop body is enough.
            do { } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("vv_villager", ent, ref off));
            var now = ZNet.instance.GetTimeSeconds();

            // Every grave of every live village stone.
            var graves = VillageStone.All.Where(s => s).SelectMany(s => s.Graves().Select(g => new { s, g })).ToList();

            var pkg = new ZPackage();
            // The record count comes first, so Apply knows how many four-field records follow.
            pkg.Write(ent.Count + graves.Count);
            // status: 0 idle, 1 weakened, 2 dead/returning
            foreach (var z in ent)
            {
                pkg.Write(z.GetString("vv_name", "Villager"));
                pkg.Write(z.GetPosition());
                // Status 1 while the game time is still before `vv_weak_until`.
                pkg.Write(now < z.GetFloat("vv_weak_until", 0f) ? 1 : 0);
                // Villager records carry 0 in the minutes field.
                pkg.Write(0);
            }
            // For graves the last field carries the minutes until the villager is back.
            foreach (var x in graves)
            {
                pkg.Write(x.g.name);
                // A grave pin is placed at its village stone's position.
                pkg.Write(x.s.transform.position);
                pkg.Write(2);
                // Whole minutes left, truncated and never negative: a grave due 630 s from now
                // gives 10, and an overdue one gives 0.
                pkg.Write((int)Math.Max(0d, (x.g.due - now) / 60d));
            }
            return pkg;
        }

        private static IEnumerator OnClient(long sender, ZPackage pkg) { Apply(pkg); yield break; }

        private static void Apply(ZPackage pkg)
        {
            var map = Minimap.instance;
            // No minimap on a dedicated server.
            if (map == null) return;

            // Pins are keyed by name and status. A moved pin is updated in place;
            // a pin whose label changes is replaced.
            var seen = new HashSet<string>();
            // The count is read once in the loop initializer, before the records.
            for (int n = pkg.ReadInt(), i = 0; i < n; i++)
            {
                var name = pkg.ReadString();
                var pos = pkg.ReadVector3();
                var status = pkg.ReadInt();
                var away = pkg.ReadInt();
                var label = status == 2 ? $"{name} (dead, back in {away} min)" : status == 1 ? name + " (weakened)" : name;
                var type = status == 2 ? Minimap.PinType.Death : status == 1 ? Minimap.PinType.Icon2 : Minimap.PinType.Icon3;
                // Status is part of the key, so a villager turning weakened gets a new pin and the
                // old one is removed below as unseen. Two records with the same name and status
                // share one pin, which ends up at the later record's position.
                var key = name + "#" + status;
                seen.Add(key);

                // The Contains check lets a pin that the minimap no longer holds be added again.
                if (_pins.TryGetValue(key, out var p) && Pins(map).Contains(p))
                {
                    p.m_pos = pos;
                    if (p.m_name != label)
                    {
                        p.m_name = label;
                        map.RemovePin(p);
                        // The replacement pin takes over the key, so later updates act on it.
                        _pins[key] = map.AddPin(pos, type, label, false, false, 0L, default(Splatform.PlatformUserID));
                    }
                }
                else _pins[key] = map.AddPin(pos, type, label, false, false, 0L, default(Splatform.PlatformUserID));
            }
            // Keys are copied to a list first, because entries are removed from the dictionary in
            // the loop.
            foreach (var k in _pins.Keys.Where(k => !seen.Contains(k)).ToList()) { map.RemovePin(_pins[k]); _pins.Remove(k); }
        }
    }
}
