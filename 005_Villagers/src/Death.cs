/*
 * Handles the death and return of villagers. A Harmony prefix on ApplyDamage puts on the
 * villager's armor and records a text cause of each hit in _cause. The OnDeath prefix reads that
 * cause, moves everything the body carries into a CargoCrate or onto the ground, and announces the
 * death. Under permadeath the census forgets the villager. Otherwise a Grave with its looks, tier,
 * trait and due time is remembered by the census and queued at a village stone. Respawn later
 * turns a Grave back into a weakened villager beside a stone, returning false so the caller can
 * retry.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Villagers
{
    // ------------------------------------------------------------------ death & respawn
    public static class Death
    {
        /// <summary>
        /// Maps a character's instance ID to the cause of its latest hit. Each hit overwrites the
        /// entry, so the death message names the final hit.
        /// </summary>
        private static readonly Dictionary<int, string> _cause = new Dictionary<int, string>();
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        static class LastHit
        {
            // wear the villager's armor and remember the last cause of damage for the death message
            static void Prefix(Character __instance, HitData hit)
            {
                var vb = __instance.GetComponent<VillagerBrain>();
                if (!vb) return;
                // Armor is applied only on the owning peer.
                if (vb.NView.IsOwner()) vb.WearArmor(hit);
                var a = hit.GetAttacker();
                // A known attacker is named first. Tree, fall and drowning hits get fixed phrases,
                // and any other hit type falls back to its enum name.
                _cause[__instance.GetInstanceID()] = a ? "killed by " + Localization.instance.Localize(a.m_name)
                    : hit.m_hitType == HitData.HitType.Tree ? "crushed by a tree"
                    : hit.m_hitType == HitData.HitType.Fall ? "fell to their death"
                    : hit.m_hitType == HitData.HitType.Drowning ? "drowned"
                    : $"died ({hit.m_hitType})";
            }
        }

        public static bool Permadeath = false;
        /// <summary>
        /// Both day counts are in game days and are multiplied by DayLen, so 1 day with the 1800 s
        /// fallback is 1800 seconds.
        /// </summary>
        public static float RespawnDays = 1f;
        public static float WeakDays = 1f;
        public static float WeakHealth = 0.6f, WeakWork = 0.7f;

        public static float DayLen() => EnvMan.instance ? EnvMan.instance.m_dayLengthSec : 1800f;

        /// <summary>
        /// due is an absolute network time in seconds. female and starter are used as 0/1 flags.
        /// </summary>
        public struct Grave
        {
            public string name, hair, beard;
            public int female, tier, trait, starter;
            public Vector3 haircol, skin;
            public double due;
            /// <summary>
            /// Writes 14 pipe-separated fields in the order De reads them back. Floats use the
            /// invariant culture so '.' is always the decimal mark.
            /// </summary>
            public string Ser()
            {
                var c = System.Globalization.CultureInfo.InvariantCulture;
                return string.Join("|", new object[] { name, female, hair, beard, haircol.x.ToString(c), haircol.y.ToString(c), haircol.z.ToString(c), skin.x.ToString(c), skin.y.ToString(c), skin.z.ToString(c), tier, trait, due.ToString(c), starter });
            }
            /// <summary>
            /// The starter field at index 13 is optional: with only 13 fields, or any value other
            /// than "1", starter is 0.
            /// </summary>
            public static Grave De(string s)
            {
                var a = s.Split('|'); var c = System.Globalization.CultureInfo.InvariantCulture;
                return new Grave
                {
                    name = a[0], female = int.Parse(a[1]), hair = a[2], beard = a[3],
                    haircol = new Vector3(float.Parse(a[4], c), float.Parse(a[5], c), float.Parse(a[6], c)),
                    skin = new Vector3(float.Parse(a[7], c), float.Parse(a[8], c), float.Parse(a[9], c)),
                    tier = int.Parse(a[10]), trait = int.Parse(a[11]), due = double.Parse(a[12], c),
                    starter = a.Length > 13 && a[13] == "1" ? 1 : 0,
                };
            }
            /// <summary>
            /// Reads the villager's ZDO with defaults for absent keys. starter is left at 0.
            /// </summary>
            public static Grave FromZdo(ZDO z, double due) => new Grave
            {
                name = z.GetString("vv_name", ""), female = z.GetInt("vv_female", 0),
                hair = z.GetString("vv_hair", ""), beard = z.GetString("vv_beard", ""),
                haircol = z.GetVec3("vv_haircol", Vector3.one * 0.5f), skin = z.GetVec3("vv_skin", Vector3.one * 0.8f),
                tier = z.GetInt("vv_tier", 1), trait = z.GetInt("vv_trait", 0), due = due,
            };
        }

        // Brings a dead villager back next to the Village Stone, weakened for a while.
        // Returns false if the spawn failed so the caller can retry.
        public static bool Respawn(VillageStone s, Grave g)
        {
            try
            {
                var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("vv_villager");
                if (!prefab) { ZLog.Log($"[Villagers] respawn {g.name}: vv_villager prefab missing"); return false; }
                // The spot is 2 m in front of the stone, moved to a valid navmesh point within 3 m
                // when one is found.
                var pos = s.transform.position + s.transform.forward * 2f;
                string from = "the Village Stone";
                if (Pathfinding.instance && Nav.FindValid(Pathfinding.instance, out var nearest, pos, 3f, Nav.Agent)) pos = nearest;
                var go = UnityEngine.Object.Instantiate(prefab, pos + Vector3.up * 0.2f, Quaternion.identity);
                var znv = go.GetComponent<ZNetView>();
                var z = znv ? znv.GetZDO() : null;
                // A spawn without a ZDO cannot hold the villager's data, so the object is
                // destroyed and false is returned.
                if (z == null) { ZLog.Log($"[Villagers] respawn {g.name}: spawned object has no ZDO - destroying, will retry"); UnityEngine.Object.Destroy(go); return false; }
                z.Set("vv_name", g.name); z.Set("vv_female", g.female); z.Set("vv_hair", g.hair);
                z.Set("vv_beard", g.beard); z.Set("vv_haircol", g.haircol); z.Set("vv_skin", g.skin);
                z.Set("vv_tier", g.tier); z.Set("vv_trait", g.trait);
                z.Set("vv_job", (int)Job.Idle);
                // The weakness end is stored as an absolute time, now plus WeakDays × DayLen.
                z.Set("vv_weak_until", (float)(ZNet.instance.GetTimeSeconds() + WeakDays * DayLen()));
                var vb = go.GetComponent<VillagerBrain>();
                vb.Npc = g.name; vb.Tier = g.tier; vb.Trait = g.trait;
                // The brain's fields are set before ApplyStats and Refresh so they use the grave's
                // tier and trait.
                vb.ApplyStats(); vb.Refresh(false);
                // a starter-era grave gets its starter gear again if the new body is empty
                if (g.starter == 1 && vb.Body && vb.Body.GetInventory().NrOfItems() == 0)
                {
                    var kit = HumanBody.Starter(Job.Idle);
                    if (kit != null) { vb.Body.GetInventory().AddItem(kit); ItemLog.Created(g.name, kit, "starter gear after census respawn"); }
                }
                MessageHud.instance?.MessageAll(MessageHud.MessageType.Center, $"{g.name} has returned to the village (weakened)");
                ZLog.Log($"[Villagers] {g.name} respawned at {from} {pos:F0} (ZDO {z.m_uid}, persistent {z.Persistent}), weakened for {WeakDays} day(s); waiting for confirmation");
                return true;
            }
            catch (System.Exception e) { ZLog.LogWarning($"[Villagers] respawn {g.name} failed: {e.Message} - will retry"); return false; }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        static class OnDeath
        {
            /// <summary>
            /// Runs only for villagers on the owning peer, before the game's own death handling.
            /// </summary>
            static void Prefix(Character __instance)
            {
                var vb = __instance.GetComponent<VillagerBrain>();
                if (!vb || !vb.NView.IsOwner()) return;
                // With no recorded hit, the cause reads just "died".
                _cause.TryGetValue(__instance.GetInstanceID(), out var why); why = why ?? "died";
                // Snapshot while the body is still intact; whatever it carried goes into a
                // CargoCrate left at the body.
                var z = vb.NView.GetZDO();
                var pos = vb.transform.position;
                // Copied to a list so the items are still available after RemoveAll clears the
                // inventory below.
                var items = vb.Body.GetInventory().GetAllItems().ToList();
                int n = 0;
                // what the body is carrying, per stack, before it ever leaves it
                ZLog.Log($"[Villagers][items] {vb.Npc} died carrying: {ItemLog.Dump(vb.Body.GetInventory())}");
                var crate = ZNetScene.instance.GetPrefab("CargoCrate");
                if (crate && items.Count > 0)
                {
                    var box = UnityEngine.Object.Instantiate(crate, pos + Vector3.up * 0.3f, Quaternion.identity).GetComponent<Container>();
                    // Tags the crate with the villager's name; an error while tagging is ignored.
                    try { box.GetComponent<ZNetView>()?.GetZDO()?.Set("vv_deathcrate", vb.Npc); } catch { }
                    foreach (var it in items)
                    {
                        // Copies go in unequipped so they behave as ordinary stored items.
                        var c = it.Clone(); c.m_equipped = false;
                        // n counts only the stacks the crate accepted.
                        if (box.GetInventory().AddItem(c)) n++;
                    }
                    ZLog.Log($"[Villagers][items] death crate {ItemLog.Cn(box)} holds: {ItemLog.Dump(box.GetInventory())}");
                }
                // No CargoCrate prefab: drop the items on the ground at the body instead.
                if (!crate && items.Count > 0)
                {
                    foreach (ItemDrop.ItemData it in items)
                    {
                        var c = it.Clone(); c.m_equipped = false;
                        ItemDrop.DropItem(c, c.m_stack, pos + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.4f, Quaternion.identity);
                        n++;
                    }
                    ZLog.Log($"[Villagers][items] no crate prefab; dropped {n} stacks on the ground at {pos:F0}");
                }
                vb.Body.GetInventory().RemoveAll();   // gone with the body, crate or not
                var msg = vb.Npc + " died: " + why;
                MessageHud.instance?.MessageAll(MessageHud.MessageType.Center, msg);
                ZLog.Log($"[Villagers] {msg} at {pos:F0}; {n} items left in a crate. " +
                    (Permadeath ? "Permadeath." : $"Respawns in {RespawnDays} day(s)."));
                // A villager gone for good leaves the census too, so it is never re-queued as lost.
                if (Permadeath) { Census.Forget(vb.Npc); return; }
                var due = ZNet.instance.GetTimeSeconds() + RespawnDays * DayLen();
                // The grave is built from the ZDO read before the inventory was emptied, with due
                // set to now plus RespawnDays × DayLen.
                var g = Grave.FromZdo(z, due);
                // The grave is queued at the home stone, or the census keeper's stone.
                var vs = VillageStone.Home(pos) ?? Census.Keeper();
                // With no stone the grave is not remembered or queued here.
                if (!vs)
                {
                    ZLog.Log($"[Villagers] {g.name}: no Village Stone anywhere - cannot queue a respawn (the census will re-queue her once a stone exists)");
                    return;
                }
                // The census remembers the grave before it is queued on the stone.
                Census.Remember(g);
                vs.AddGrave(g);
                ZLog.Log($"[Villagers] {g.name}: respawn queued at the Village Stone @{vs.transform.position:F0} ({Vector3.Distance(vs.transform.position, pos):0} m from the body)");
            }
        }

    }
}
