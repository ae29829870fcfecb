/*
 * Hooks existing game methods with Harmony to add persona and mood details to villager text, and
 * to turn local deaths, hits, chat and spawns into network messages through NetMsg.Up. Apply
 * attaches each hook on its own through Try, so a missing or failing target only disables that one
 * feature. PlayerDeath and Spawned share the _died flag: a local death sets it, and the next local
 * spawn sends a respawn announcement and clears it. Most hooks catch their own exceptions, so the
 * patched game method carries on.
 */
using System;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Villagers.Net
{
    // ===== Harmony: hook existing methods (manual patches, each one optional) =====
    public static class Patches
    {
        /// <summary>
        /// Each call passes the name of a static method in this class as the prefix or the postfix,
        /// and null for the kind it does not use. The main-menu hook is only attached when
        /// MenuBadge does not report a headless run.
        /// </summary>
        public static void Apply(Harmony h)
        {
            Try(h, AccessTools.Method(typeof(RosterBoard), "Stats"), null, nameof(RosterStats));
            Try(h, AccessTools.Method(typeof(VillagerBrain), nameof(VillagerBrain.GetHoverText)), null, nameof(Hover));
            Try(h, AccessTools.Method(typeof(Character), "OnDeath"), nameof(CharDeath), null);
            Try(h, AccessTools.Method(typeof(Player), "OnDeath"), nameof(PlayerDeath), null);
            Try(h, AccessTools.Method(typeof(Character), "ApplyDamage"), null, nameof(PlayerHurt));
            Try(h, AccessTools.Method(typeof(Chat), "SendText"), nameof(SendText), null);
            Try(h, AccessTools.Method(typeof(Player), "OnSpawned"), null, nameof(Spawned));
            if (!MenuBadge.Headless)
                Try(h, AccessTools.Method(typeof(FejdStartup), "Start"), null, nameof(MenuStart));
        }
        static void Try(Harmony h, System.Reflection.MethodInfo target, string prefix, string postfix)
        {
            // A target that could not be found is logged under the hook's name and skipped,
            // leaving the other patches in place.
            if (target == null)
            {
                Debug.LogWarning("[ValheimNet] patch target missing for " + (prefix ?? postfix) + " - feature disabled");
                return;
            }
            try
            {
                h.Patch(target,
                    prefix != null ? new HarmonyMethod(typeof(Patches), prefix) : null,
                    postfix != null ? new HarmonyMethod(typeof(Patches), postfix) : null);
            }
            catch (Exception e) { Debug.LogWarning("[ValheimNet] patch " + target.Name + " failed: " + e.Message); }
        }

        /// <summary>
        /// Accessor for Character's private m_lastHit; PlayerDeath reads it to find what dealt the
        /// final blow.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, HitData> _lastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        /// <summary>
        /// Postfix that appends personality, first style tag, mood and reason to the roster text,
        /// and leaves the text unchanged for an invalid persona. For example, a style of "gruff,
        /// loyal" has its comma at index 5, so only "gruff" is shown. A leading comma (index 0)
        /// keeps the whole style.
        /// </summary>
        static void RosterStats(VillagerBrain v, ref string __result)
        {
            try
            {
                string p = Villages.Pers(v);
                if (!Personas.IsValid(p)) return;
                string style = Personas.Get(p).Style;
                int c = style.IndexOf(',');
                if (c > 0) style = style.Substring(0, c);
                string mood = Villages.Mood(v), why = Villages.Why(v);
                __result += "\n  Personality: <b>" + p + "</b> (" + style + ")  Mood today: <b>" + mood + "</b>"
                          + (why.Length > 0 ? " - " + why : "");
            }
            catch { }
        }
        static void Hover(VillagerBrain __instance, ref string __result)
        {
            try
            {
                // Reads persona and mood from the villager's networked data. Without a valid view
                // nothing is added, an empty persona adds nothing, and a missing mood reads as
                // "content".
                var zd = __instance.NView && __instance.NView.IsValid() ? __instance.NView.GetZDO() : null;
                if (zd == null) return;
                string p = zd.GetString("vn_pers", "");
                if (p.Length == 0) return;
                __result += "\n<size=80%>" + p + ", feeling " + zd.GetString("vn_mood", "content") + "</size>";
            }
            catch { }
        }

        // ---- kill sitings ----

        static void CharDeath(Character __instance)
        {
            try
            {
                if (!ZNet.instance) return;
                // world boss
                if (__instance.IsBoss())
                {
                    // A boss death is reported and then returns, so it skips both the monster
                    // message and the villager handling below.
                    NetMsg.Up("bdeath", __instance.transform.position, "", "");
                    return;
                }
                // hostile creature died
                if (!__instance.IsPlayer() && Monsters.FamilyOf(Utils.GetPrefabName(__instance.gameObject)) != null)
                {
                    var nv = __instance.GetComponent<ZNetView>();
                    // The monster's network id goes out as a "user:id" string so other peers can
                    // refer to the same creature.
                    if (nv && nv.IsValid()) NetMsg.Up("mdeath", __instance.transform.position, "", Zid(nv.GetZDO().m_uid));
                }
                // Only the server updates village state for a dead villager. Clients stop once
                // their messages are sent.
                if (!ZNet.instance.IsServer()) return;
                var b = __instance.GetComponent<VillagerBrain>();
                if (b) Villages.OnVillagerDied(b);
            }
            catch (Exception e) { Debug.LogWarning("[ValheimNet] death hook: " + e.Message); }
        }

        /// <summary>
        /// Prefix on Player.OnDeath. Each step has its own try block, so a failure in one still
        /// lets the later steps run.
        /// </summary>
        static void PlayerDeath(Player __instance)
        {
            try { if (__instance == Player.m_localPlayer) _died = true; } catch { }
            try { if (__instance == Player.m_localPlayer) NetMsg.Up("pdeath", __instance.transform.position, __instance.GetPlayerName(), ""); }
            catch { }

            try
            {
                if (__instance != Player.m_localPlayer) return;
                var hit = _lastHit(__instance);
                // The killer is taken from the last hit; a null hit or a player attacker sends no
                // "mkill".
                var a = hit?.GetAttacker();
                if (a && !a.IsPlayer())
                {
                    var nv = a.GetComponent<ZNetView>();
                    if (Monsters.FamilyOf(Utils.GetPrefabName(a.gameObject)) != null)
                        NetMsg.Up("mkill", a.transform.position, __instance.GetPlayerName(),
                            nv && nv.IsValid() ? Zid(nv.GetZDO().m_uid) : "");
                }
            }
            catch { }
        }

        static void MenuStart(FejdStartup __instance) => MenuBadge.OnMenu(__instance);

        /// <summary>
        /// For example, UserID 12 and ID 345 give "12:345".
        /// </summary>
        public static string Zid(ZDOID id) => id.UserID + ":" + id.ID;

        /// <summary>
        /// Earliest Time.time at which another hit on the local player may be announced.
        /// </summary>
        static float _hitSent;
        // the local player takes damage from a hostile => announce who was struck and what attacked
        static void PlayerHurt(Character __instance, HitData hit)
        {
            try
            {
                if (__instance != Player.m_localPlayer || hit == null || hit.m_attacker.IsNone() || Time.time < _hitSent
                    || hit.GetTotalDamage() <= 0f) return;
                var atk = hit.GetAttacker();
                if (!atk || atk.IsPlayer() || Monsters.FamilyOf(Utils.GetPrefabName(atk.gameObject)) == null) return;
                // Hits are throttled to one message per 4 seconds. A hit at t=10 blocks further
                // reports until t=14, even from other monsters.
                _hitSent = Time.time + 4f;
                // The cast holds because the check above ensures __instance is the local player.
                NetMsg.Up("mhit", atk.transform.position, ((Player)__instance).GetPlayerName(), Zid(hit.m_attacker));
            }
            catch { }
        }

        // ---- player presence + vocal chat ----

        static void SendText(Talker.Type type, string text)
        {
            try
            {
                // Only normal and shout chat is forwarded. Other talker types, and text starting
                // with "/" that the next check drops, send nothing.
                if (type != Talker.Type.Normal && type != Talker.Type.Shout) return;
                if (string.IsNullOrEmpty(text) || text.StartsWith("/")) return;
                var p = Player.m_localPlayer;
                // While MicIn reports sending, the message is tagged as voice chat instead of
                // typed chat.
                if (p) NetMsg.Up(MicIn.Sending ? "vchat" : "chat", p.transform.position, p.GetPlayerName(), text);
            }
            catch { }
        }

        // set when the local player dies; cleared by the first respawn announcement
        static bool _died;

        static void Spawned(Player __instance)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return;
                // A "hello" goes out on every local spawn, before any respawn notice.
                NetMsg.Up("hello", __instance.transform.position, __instance.GetPlayerName(), "0.6.3");
                if (_died)
                {
                    _died = false;
                    NetMsg.Up("respawn", __instance.transform.position, __instance.GetPlayerName(), "");
                }
            }
            catch { }
        }
    }
}
