/*
 * Carries a "vv" console message to the server and the villager's reply to everyone's chat over
 * one RPC. The command packs position, name and text, and the server picks the nearest villager
 * and asks LlmBridge. Once Pump runs the callback, the server broadcasts the villager id and reply
 * for clients to print.
 */
using System.Collections;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Villagers;

namespace Villagers.Talk
{
    /// <summary>Server relays "/vv <text>"; LLM replies; client logs prefixed with NPC name.</summary>
    public static class TalkChat
    {
        private static CustomRPC _rpc;

        public static void Init()
        {
            _rpc = NetworkManager.Instance.AddRPC("vv_chat", OnServer, OnClient);
            CommandManager.Instance.AddConsoleCommand(new TalkCmd());
        }

        private static IEnumerator OnServer(long sender, ZPackage pkg)
        {
            // Fields are read in the same order TalkCmd writes them.
            Vector3 pos = pkg.ReadVector3();
            string who = pkg.ReadString();
            string text = pkg.ReadString();
            // The packet is read before this check, and handling stops on any peer that is not the
            // server.
            if (!ZNet.instance.IsServer()) yield break;

            // Only villagers strictly closer than 8 units qualify, and the closest one wins.
            VillagerBrain nearest = null; float best = 8f;
            foreach (var v in VillagersApi.AllVillagers())
            {
                float d = Vector3.Distance(v.transform.position, pos);
                if (d < best) { best = d; nearest = v; }
            }
            if (!nearest) yield break;

            var target = nearest;
            // The villager's Npc value serves as both the memory key and the displayed name.
            LlmBridge.Ask(target.Npc, target.Npc,
                $"Your job is {target.Job}. Speak briefly, in character.", who, text, reply =>
                {
                    var p = new ZPackage();
                    p.Write(target.Npc);
                    p.Write(reply);
                    // Target 0 sends the reply to every peer.
                    _rpc.SendPackage(0, p);
                });
        }

        private static IEnumerator OnClient(long sender, ZPackage pkg)
        {
            string npc = pkg.ReadString();
            string reply = pkg.ReadString();
            Chat.instance?.AddString($"<color=yellow>{npc}</color>: {reply}");
            yield break;
        }

        private class TalkCmd : ConsoleCommand
        {
            public override string Name => "vv";
            public override string Help => "vv <message> : talk to nearest villager";
            public override void Run(string[] args)
            {
                var p = Player.m_localPlayer;
                if (!p) return;
                var pkg = new ZPackage();
                pkg.Write(p.transform.position);
                pkg.Write(p.GetPlayerName());
                // The arguments are rejoined with single spaces to form the message.
                pkg.Write(string.Join(" ", args));
                _rpc.SendPackage(VillagersApi.ServerPeerId(), pkg);
            }
        }
    }
}
