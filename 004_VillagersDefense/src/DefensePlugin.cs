/*
 * Hooks a per-villager tick override that takes over a villager's behaviour while a hostile
 * creature is near the village. Each tick it finds the nearest eligible enemy. With none it
 * returns false and normal handling goes on. Otherwise it sets Run, clears Goal, and either
 * retreats below the health threshold or guards and attacks. Two static dictionaries keyed by
 * instance ID hold per-villager timing for log throttling and swing cooldown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Villagers.Defense
{
    [BepInPlugin("milano.villagers.defense", "Villagers.Defense", "0.2.0")]
    [BepInDependency("milano.villagers.core")]
    public class DefensePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Copies the other-named config file to the current name only when the current file is
        /// absent, so its settings are picked up before Config.Bind runs; any IO error is ignored.
        /// </summary>
        static DefensePlugin()
        {
            try
            {
                string dir = Paths.ConfigPath;
                string old = Path.Combine(dir, "bramevan.villagers.defense.cfg");
                string cur = Path.Combine(dir, "milano.villagers.defense.cfg");
                if (File.Exists(old) && !File.Exists(cur)) File.Copy(old, cur);
            }
            catch (Exception) { }
        }
        public static float ThreatRadius = 30f;
        public static float FleeHealth = 0.3f;

        void Awake()
        {
            ThreatRadius = Config.Bind("Defense", "ThreatRadius", 30f).Value;
            FleeHealth = Config.Bind("Defense", "FleeHealthFraction", 0.3f).Value;
            VillagersApi.OverrideTick += Tick;
            Logger.LogInfo("Villagers.Defense loaded (everyone defends)");
        }

        static readonly Dictionary<int, float> _lastThreat = new Dictionary<int, float>();
        static readonly Dictionary<int, float> _swing = new Dictionary<int, float>();

        static bool Tick(VillagerBrain b, VillageStone s)
        {
            int key = b.GetInstanceID();
            Character threat = NearestThreat(b, s);
            if (!threat) return false;                 // not needed: proceed normally
            float lastTh;
            // Logs only on a first sighting or after a gap over 15 s, since the timestamp is
            // refreshed every tick a threat exists.
            if (!_lastThreat.TryGetValue(key, out lastTh) || Time.time - lastTh > 15f)
                ZLog.Log("[Villagers] " + b.Npc + " sees " + threat.m_name + " -> defend");
            _lastThreat[key] = Time.time;
            b.Run = true;
            b.Goal = null;
            // Health is a fraction, e.g. 0.25 < 0.3 means retreat.
            if (b.Body.GetHealthPercentage() < FleeHealth)
            {
                b.Job = Job.Retreat;
                // Falls back to the stone itself when there is no shelter.
                b.Target = s.Shelter() ?? s.gameObject;
                return true;
            }
            b.Job = Job.Guard;
            b.EquipFor(Job.Guard, s, 0);
            b.Target = threat.gameObject;
            if (b.Near(threat.gameObject, 2.6f))
            {
                b.transform.rotation = Quaternion.LookRotation(
                    Vector3.ProjectOnPlane(threat.transform.position - b.transform.position, Vector3.up));
                // Allows one swing per 1.2 s per villager.
                float t; if (!_swing.TryGetValue(key, out t) || Time.time > t)
                {
                    _swing[key] = Time.time + 1.2f;
                    // Wear is applied only when the attack actually starts.
                    if (b.Body.StartAttack(threat, false)) b.Wear(b.Held, -1f);
                }
            }
            return true;
        }

        static Character NearestThreat(VillagerBrain b, VillageStone s)
        {
            Character best = null;
            // Seeding with ThreatRadius means only enemies closer than that to the villager can
            // win.
            float bd = ThreatRadius;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!c || c.IsDead() || c.IsPlayer() || c.IsTamed() || c.GetFaction() == Character.Faction.Players ||
                    c.GetComponent<VillagerBrain>()) continue;
                if (!BaseAI.IsEnemy(b.Body, c)) continue;
                // Must also be within 1.25 × the village radius of the stone, e.g. 25 for radius
                // 20.
                if (Vector3.Distance(c.transform.position, s.transform.position) > s.Radius * 1.25f) continue;
                float d = Vector3.Distance(b.transform.position, c.transform.position);
                if (d < bd) { bd = d; best = c; }
            }
            return best;
        }
    }
}
