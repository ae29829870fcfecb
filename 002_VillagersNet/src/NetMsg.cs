/*
 * Carries spoken lines and player reports over three Jotunn RPCs, and decides on each client
 * whether a line is shown and voiced. On the server, Say writes a versioned package to each uid in
 * _peers. That set is filled only by Handle when a peer sends vn_up, and is trimmed to connected
 * peers on every Say. Clients read the package in OnSay, where Show draws the head text and chat
 * line and Voice.Speak plays it if Shown passes; both apply the same Range test. Reports flow the
 * other way: Up packs one for the server, the host calls Handle directly with sender 0, and Handle
 * dispatches by kind, returning command output through Reply.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Villagers.Net
{
    /// <summary>
    /// ValheimNet's network channel: vn_say carries lines from the server to every
    /// player, vn_up carries reports and chat from clients to the server, and
    /// vn_cmdreply returns command output to the player who asked.
    ///
    /// vn_say v1 appends voice + fx. Distance is decided on the client at Range(kind),
    /// same as the head text.
    /// </summary>
    public static class NetMsg
    {
        /// <summary>
        /// RPC handles created by Init; they stay null until Init runs, so Say, Up and Reply depend
        /// on Init having been called.
        /// </summary>
        private static CustomRPC _say, _up, _cmdReply;
        /// <summary>
        /// Set after the first display failure, so head-text errors are logged once per session
        /// rather than on every line; Show and OnSay share it.
        /// </summary>
        private static bool _showErr;
        /// <summary>
        /// Uids of peers that have sent at least one vn_up report. Say sends only to these, so a
        /// connected client that has never reported receives no lines.
        /// </summary>
        private static readonly HashSet<long> _peers = new HashSet<long>();
        /// <summary>
        /// Harmony field accessor that reads the m_head transform of any Character.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Transform> _head =
            AccessTools.FieldRefAccess<Character, Transform>("m_head");

        /// <summary>
        /// True when m_head holds a live Transform, using Unity's implicit bool conversion; any
        /// exception from the accessor counts as no head.
        /// </summary>
        public static bool HasHead(Character ch)
        {
            try { return _head(ch); }
            catch { return false; }
        }

        /// <summary>
        /// Falls back in three steps: the head bone, then the collider top at the root's x/z, then
        /// 1.4 m above the root. With no head and a collider top at y 11.8, the result has y 11.8.
        /// </summary>
        public static Vector3 HeadPos(Character ch)
        {
            try
            {
                var head = _head(ch);
                if (head) return head.position;
            }
            catch { }
            var col = ch.GetComponent<Collider>();
            if (col) return new Vector3(ch.transform.position.x, col.bounds.max.y,
                                        ch.transform.position.z);
            return ch.transform.position + Vector3.up * 1.4f;
        }

        /// <summary>
        /// Jotunn's AddRPC takes the server-side handler first and the client-side one second, so
        /// vn_say and vn_cmdreply are read on clients and vn_up on the server; Noop fills each
        /// unused side.
        /// </summary>
        public static void Init()
        {
            _say = NetworkManager.Instance.AddRPC("vn_say", Noop, OnSay);
            _up = NetworkManager.Instance.AddRPC("vn_up", OnUp, Noop);
            _cmdReply = NetworkManager.Instance.AddRPC("vn_cmdreply", Noop, OnCmdReply);
        }

        private static IEnumerator Noop(long s, ZPackage p) { yield break; }

        /// <summary>Server → every known player. The local client (host) shows it
        /// at once.</summary>
        public static void Say(int kind, ZDOID id, string name, string text, Vector3 pos,
                               string voice, string fx)
        {
            Voice.NoteSaid(text);
            // The host's own player gets no vn_say package, so the line is shown and voiced here
            // with the same range test that clients apply.
            if (Player.m_localPlayer)
            {
                Show(kind, id, name, text, pos);
                if (Shown(kind, pos)) Voice.Speak(kind, id, text, pos, voice, fx);
            }
            if (!ZNet.instance) return;
            // Drops uids that are no longer connected. For example, _peers {5,9} with connected
            // {9,12} becomes {9}; uid 12 joins only after it sends vn_up.
            var peers = new HashSet<long>(ZNet.instance.GetPeers()
                .Where(p => p != null).Select(p => p.m_uid));
            _peers.IntersectWith(peers);
            foreach (long p in _peers.ToList())
            {
                var pkg = new ZPackage();
                // Field order here is the wire format OnSay reads back. The leading 1 is the
                // version that tells OnSay voice and fx follow; null strings go out as "", and a
                // null fx as "none".
                pkg.Write(1);
                pkg.Write(kind); pkg.Write(id); pkg.Write(name ?? ""); pkg.Write(text ?? "");
                pkg.Write(pos);
                pkg.Write(voice ?? "");
                pkg.Write(fx ?? "none");
                _say.SendPackage(p, pkg);
            }
        }

        private static IEnumerator OnSay(long sender, ZPackage pkg)
        {
            // The outer catch covers malformed packages; the coroutine ends either way.
            try
            {
                int ver = pkg.ReadInt();
                int kind = pkg.ReadInt();
                var id = pkg.ReadZDOID();
                string name = pkg.ReadString();
                string text = pkg.ReadString();
                var pos = pkg.ReadVector3();
                string voice = ""; string fx = "none";
                // Version 0 packages end after pos, so voice stays "" and fx stays "none".
                if (ver >= 1)
                {
                    voice = pkg.ReadString();
                    fx = pkg.ReadString();
                }
                // SetNpcText and Terminal.AddString can throw on a bad instance/font,
                // and that must never swallow the bark.
                try { Show(kind, id, name, text, pos); }
                catch (Exception e)
                {
                    if (!_showErr)
                    {
                        _showErr = true;
                        Debug.LogWarning("[ValheimNet] vn_say display failed (voice still plays): " + e);
                    }
                }
                if (Shown(kind, pos)) Voice.Speak(kind, id, text, pos, voice, fx);
            }
            catch (Exception e) { Debug.LogWarning("[ValheimNet] bad vn_say: " + e); }
            yield break;
        }

        /// <summary>Display range in meters for a line of the given kind.</summary>
        public static float Range(int kind)
        {
            // Kind 3 follows Monsters.CfgRange, or 25 m while that entry is unbound. Kind 2 is
            // fixed at 40 m, and kind 1 uses the boss display range. Any other value, including 0,
            // uses the villager range.
            switch (kind)
            {
                case 3: return Monsters.CfgRange == null ? 25f : Monsters.CfgRange.Value;
                case 2: return 40f;
                case 1: return NetPlugin.CfgBossShowRange.Value;
                default: return NetPlugin.CfgVillagerShowRange.Value;
            }
        }

        private static bool Shown(int kind, Vector3 pos)
        {
            var me = Player.m_localPlayer;
            if (!me) return false;
            float r = Range(kind);
            // A zero position skips the distance check, so the line counts for every local player.
            // Otherwise, for example, kind 0 with a 30 m range at 31 m returns false.
            return pos == Vector3.zero || Vector3.Distance(me.transform.position, pos) <= r;
        }

        /// <summary>Text above the speaker's head (when its instance is loaded here) and,
        /// if enabled, in the chat window, for a local player within the display range.</summary>
        public static void Show(int kind, ZDOID id, string name, string text, Vector3 pos)
        {
            var me = Player.m_localPlayer;
            if (!me) return;
            float r = Range(kind);
            // Same rule as Shown, so display and voice agree on which lines are in range.
            if (pos != Vector3.zero && Vector3.Distance(me.transform.position, pos) > r) return;
            // Only lines that passed the range test are noted with MicIn.
            MicIn.NoteHeard(text);

            // Head text needs the speaker's instance loaded on this client; a None id or unloaded
            // instance goes straight to the chat log.
            var go = (ZNetScene.instance && !id.IsNone()) ? ZNetScene.instance.FindInstance(id) : null;
            if (go && Chat.instance)
            {
                Vector3 off;
                var ch = go.GetComponent<Character>();
                // The offset is relative to the speaker's root: head height plus 1.2 m for kind 1
                // or 0.5 m otherwise. With root y 0, head y 1.7 and kind 0, off.y is 2.2. For kind
                // 2 without a Character it is the reported pos plus 0.9 m; anything else floats
                // 2.2 m up.
                if (ch) off = HeadPos(ch) - go.transform.position + Vector3.up * (kind == 1 ? 1.2f : 0.5f);
                else if (kind == 2) off = pos - go.transform.position + Vector3.up * 0.9f;
                else off = Vector3.up * 2.2f;
                try
                {
                    // Kind 0 text lasts 6 s and all other kinds 7 s; the range r is passed on with
                    // it.
                    float dur = kind == 0 ? 6f : 7f;
                    Chat.instance.SetNpcText(go, off, r, dur, "", text, kind == 1);
                }
                catch (Exception e)
                {
                    if (!_showErr) { _showErr = true; Debug.LogWarning("[ValheimNet] head text failed for " + name + ": " + e); }
                }
            }
            // The chat line is written whether or not head text was drawn, colored by kind, and
            // tagged "(trophy)" for kind 2.
            if (NetPlugin.CfgChatLog.Value && Chat.instance)
            {
                string c = kind == 3 ? "<color=#c0a060>" : kind == 1 ? "<color=#ff6040>" : kind == 2 ? "<color=#c080ff>" : "<color=#ffd966>";
                Chat.instance.AddString(c + name + (kind == 2 ? " (trophy)" : "") + "</color>: " + text);
            }
        }

        /// <summary>Client → server. On the host the report is handled directly.</summary>
        public static void Up(string kind, Vector3 pos, string name, string text)
        {
            if (!ZNet.instance) return;
            // The host handles its own report in-process with sender 0, which Handle treats as
            // local.
            if (ZNet.instance.IsServer()) { Handle(0L, kind, pos, name, text); return; }
            long srv = VillagersApi.ServerPeerId();
            // A result of 0 means no server peer is known, so the report is dropped.
            if (srv == 0L) return;
            var pkg = new ZPackage();
            // Field order must match what OnUp reads.
            pkg.Write(kind); pkg.Write(pos); pkg.Write(name ?? ""); pkg.Write(text ?? "");
            _up.SendPackage(srv, pkg);
        }

        private static IEnumerator OnUp(long sender, ZPackage pkg)
        {
            try
            {
                string kind = pkg.ReadString();
                Vector3 pos = pkg.ReadVector3();
                string name = pkg.ReadString();
                string text = pkg.ReadString();
                Handle(sender, kind, pos, name, text);
            }
            catch (Exception e) { Debug.LogWarning("[ValheimNet] bad vn_up: " + e.Message); }
            yield break;
        }

        private static void Handle(long sender, string kind, Vector3 pos, string name, string text)
        {
            // Records the sender so later Say calls reach it. Sender 0 and the host's own uid are
            // skipped because the host shows lines locally.
            if (sender != 0L && sender != ZNet.GetUID())
                _peers.Add(sender);
            // Caps text at 300 characters before any handler sees it; a 450-character chat keeps
            // its first 300.
            if (text != null && text.Length > 300) text = text.Substring(0, 300);
            // Unknown kinds match no case and are ignored; "hello" only serves to register the
            // sender above.
            switch (kind)
            {
                case "hello":
                    return;
                case "cmd":
                    // Command output goes back to the sender; for sender 0 Reply prints locally.
                    Reply(sender, Cmds.RunServer(text, name, sender));
                    return;
                case "respawn":
                    Trophies.OnRespawn(name, pos);
                    return;
                case "pdeath":
                    Bosses.OnPlayerDied(name, pos);
                    return;
                case "mhit":
                    Monsters.OnHit(name, pos, text);
                    return;
                case "mkill":
                    Monsters.OnKill(name, pos, text);
                    return;
                case "mdeath":
                    Monsters.OnDeathReport(pos, text);
                    return;
                case "bdeath":
                    Bosses.OnBossDiedReport(pos);
                    return;
                case "vchat":
                case "chat":
                    // Voice chat is limited per speaker by MicIn.AllowReply; typed chat is not.
                    if (kind == "vchat")
                    {
                        if (!MicIn.AllowReply(name))
                        {
                            Debug.Log("[ValheimNet] voice from " + name + " not answered (cooldown)");
                            return;
                        }
                        Debug.Log("[ValheimNet] voice " + name + ": " + text);
                    }
                    // Bosses react first, then trophies, then monsters; otherwise villagers listen.
                    if (Bosses.OnPlayerChat(name, pos, text)) return;
                    if (Trophies.OnPlayerChat(name, pos, text)) return;
                    if (Monsters.OnPlayerChat(name, pos, text)) return;
                    Villages.OnPlayerChat(name, pos, text);
                    return;
            }
        }

        /// <summary>Server → the player who asked, for commands. Host/own client uid
        /// just prints.</summary>
        public static void Reply(long to, string text)
        {
            // Sender 0 means a host-local request, and the own uid means this instance asked, so
            // both print without an RPC.
            if (to == 0L || to == ZNet.GetUID()) { Cmds.Print(text); return; }
            var pk = new ZPackage(); pk.Write(text ?? "");
            _cmdReply.SendPackage(to, pk);
        }

        private static IEnumerator OnCmdReply(long s, ZPackage pkg)
        { Cmds.Print(pkg.ReadString()); yield break; }
    }
}
