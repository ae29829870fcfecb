// Stand-in for Jotunn's entities and configs: custom prefabs, pieces, items, creatures, console commands and RPCs.
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;
        public RequirementConfig() { }
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }

        // The game's requirement: the item is looked up by its prefab name in ObjectDB.
        public Piece.Requirement GetRequirement()
        {
            // An unknown name, or an ObjectDB not yet loaded, leaves m_resItem null in this stub.
            // Jotunn instead puts a mock item there and resolves it once the game's items are
            // loaded.
            var go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Item) : null;
            return new Piece.Requirement
            {
                m_resItem = go ? go.GetComponent<ItemDrop>() : null, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover
            };
        }
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public string CraftingStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public class ItemConfig
    {
        public string Name;
        public string Description;
        public float Weight = -1f;
        public int StackSize = -1;
    }

    public class CreatureConfig
    {
        public string Name;
        public Character.Faction? Faction;
    }
}

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }
        public bool FixReference { get; }
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; FixReference = fixReference; }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public bool FixReference { get; }
        public string PieceTable { get; }
        public PieceConfig Config { get; }

        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
        {
            PiecePrefab = prefab; FixReference = fixReference; Config = config; PieceTable = config.PieceTable;
            Piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
            // Only the name and description are applied in this stub. Jotunn also applies the
            // config's requirements, category and crafting station to the piece.
            if (config.Name != null) Piece.m_name = config.Name;
            if (config.Description != null) Piece.m_description = config.Description;
        }
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig Config { get; }

        // A copy of the named game item, renamed and given the config's name, description, weight and stack size.
        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            Config = config;
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (!ItemPrefab) throw new ArgumentException("base item not found: " + basePrefabName);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            var shared = ItemDrop.m_itemData.m_shared;
            if (config.Name != null) shared.m_name = config.Name;
            if (config.Description != null) shared.m_description = config.Description;
            if (config.Weight >= 0f) shared.m_weight = config.Weight;
            if (config.StackSize > 0) shared.m_maxStackSize = config.StackSize;
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        }
    }

    public class CustomCreature
    {
        public GameObject Prefab { get; }
        public CreatureConfig Config { get; }

        public CustomCreature(GameObject prefab, bool fixReference, CreatureConfig config)
        {
            Prefab = prefab; Config = config;
            var c = prefab.GetComponent<Character>();
            if (c && config.Name != null) c.m_name = config.Name;
            if (c && config.Faction.HasValue) c.m_faction = config.Faction.Value;
        }
    }

    /// <summary>A console command; CommandManager hands it to the game's console.</summary>
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public abstract void Run(string[] args);
    }

    /// <summary>A named RPC over the game's routed RPCs. A package sent to the server's id runs the server
    /// handler; a package the server sends (or one sent to anyone else) runs the client handler.</summary>
    public class CustomRPC
    {
        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);
        public string Name { get; }
        private readonly CoroutineHandler _server;
        private readonly CoroutineHandler _client;
        private int _inServer;

        internal CustomRPC(string name, CoroutineHandler server, CoroutineHandler client)
        {
            Name = name; _server = server; _client = client;
        }

        internal string Route => "JotunnRPC_" + Name;

        public void SendPackage(long target, ZPackage package)
        {
            bool toServer = _inServer == 0 && ZNet.instance && target == ZRoutedRpc.instance.GetServerPeerID();
            var wire = new ZPackage();
            wire.Write(toServer);
            wire.Write(package.GetArray());
            ZRoutedRpc.instance.InvokeRoutedRPC(target, Route, wire);
        }

        public void SendPackage(List<ZNetPeer> peers, ZPackage package)
        {
            foreach (var p in peers) SendPackage(p.m_uid, package);
        }

        internal void Receive(long sender, ZPackage wire)
        {
            bool toServer = wire.ReadBool();
            var package = new ZPackage(wire.ReadByteArray());
            var handler = toServer ? _server : _client;
            if (handler == null) return;
            IEnumerator run = handler(sender, package);
            if (toServer) run = AsServer(run);
            Main.Instance.StartCoroutine(run);
        }

        private IEnumerator AsServer(IEnumerator inner)
        {
            while (true)
            {
                _inServer++;
                bool more;
                try { more = inner.MoveNext(); }
                finally { _inServer--; }
                if (!more) yield break;
                yield return inner.Current;
            }
        }
    }
}
