// Stand-in for Jotunn's managers: they hand prefabs, pieces, items, creatures, commands and RPCs on to the game.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        private static GameObject _container;
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

        internal static void RaiseVanillaPrefabsAvailable()
        {
            foreach (Action a in OnVanillaPrefabsAvailable?.GetInvocationList() ?? new Delegate[0])
            {
                try { a(); }
                catch (Exception e) { Debug.LogError("[Jotunn] OnVanillaPrefabsAvailable: " + e); }
            }
        }

        // Prefabs live under an inactive object, so their components stay asleep until instantiated.
        internal static Transform Container
        {
            get
            {
                if (!_container) { _container = new GameObject("_JotunnPrefabs"); _container.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(_container); }
                return _container.transform;
            }
        }

        public GameObject GetPrefab(string name)
        {
            if (_prefabs.TryGetValue(name, out var p) && p) return p;
            GameObject go = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!go && ObjectDB.instance) go = ObjectDB.instance.GetItemPrefab(name);
            return go;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var from = GetPrefab(baseName);
            if (!from) { Debug.LogWarning("[Jotunn] base prefab not found: " + baseName); return null; }
            var copy = UnityEngine.Object.Instantiate(from, Container);
            copy.name = name;
            return copy;
        }

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Container, false);
            go.AddComponent<BoxCollider>();
            if (addZNetView) go.AddComponent<ZNetView>();
            return go;
        }

        public void AddPrefab(CustomPrefab prefab)
        {
            _prefabs[prefab.Prefab.name] = prefab.Prefab;
            if (ZNetScene.instance) ZNetScene.instance.AddPrefab(prefab.Prefab);
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        // The piece goes into ZNetScene and into the named tool's piece table, with the config's cost and station.
        public bool AddPiece(CustomPiece piece)
        {
            var cfg = piece.Config;
            if (!string.IsNullOrEmpty(cfg.Category)) piece.Piece.m_category = AddPieceCategory(cfg.Category);
            if (!string.IsNullOrEmpty(cfg.CraftingStation))
            {
                var st = PrefabManager.Instance.GetPrefab(cfg.CraftingStation);
                piece.Piece.m_craftingStation = st ? st.GetComponent<CraftingStation>() : null;
            }
            piece.Piece.m_resources = (cfg.Requirements ?? new Configs.RequirementConfig[0]).Select(r => r.GetRequirement()).ToArray();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(piece.PiecePrefab, piece.FixReference));
            var table = GetPieceTable(piece.PieceTable);
            if (!table) { Debug.LogWarning("[Jotunn] piece table not found: " + piece.PieceTable); return false; }
            if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
            return true;
        }

        private readonly Dictionary<string, Piece.PieceCategory> _categories = new Dictionary<string, Piece.PieceCategory>();

        // A game category by its name; a new name gets the next free value after the game's own.
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (Enum.TryParse(name, out Piece.PieceCategory known)) return known;
            if (!_categories.TryGetValue(name, out var cat)) _categories[name] = cat = Piece.PieceCategory.Max + 1 + _categories.Count;
            return cat;
        }

        // A piece table by the tool's prefab name (e.g. "Hammer").
        public PieceTable GetPieceTable(string name)
        {
            var tool = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            var drop = tool ? tool.GetComponent<ItemDrop>() : null;
            return drop ? drop.m_itemData.m_shared.m_buildPieces : null;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>
        /// Only the prefab is registered; the item's recipe is not added, unlike Jotunn.
        /// </summary>
        public bool AddItem(CustomItem item)
        {
            PrefabManager.Instance.AddPrefab(new CustomPrefab(item.ItemPrefab, true));
            if (ObjectDB.instance) ObjectDB.instance.AddItem(item.ItemPrefab);
            return true;
        }
    }

    public class CreatureManager
    {
        public static CreatureManager Instance { get; } = new CreatureManager();

        /// <summary>
        /// Only the prefab is registered; the creature's drop and spawn settings are not applied,
        /// unlike Jotunn.
        /// </summary>
        public bool AddCreature(CustomCreature creature)
        {
            PrefabManager.Instance.AddPrefab(new CustomPrefab(creature.Prefab, true));
            return true;
        }
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        // The command's arguments are the typed words after its name.
        private readonly HashSet<string> _names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A name already added by another mod keeps its first owner; the later one is refused.
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (!_names.Add(cmd.Name)) { Debug.LogWarning("[Jotunn] console command " + cmd.Name + " was already added by another mod"); return; }
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()), cmd.IsCheat);
        }
    }

    public class NetworkManager
    {
        public static NetworkManager Instance { get; } = new NetworkManager();
        private readonly List<CustomRPC> _rpcs = new List<CustomRPC>();
        private ZRoutedRpc _registeredOn;

        public CustomRPC AddRPC(string name, CustomRPC.CoroutineHandler serverReceive, CustomRPC.CoroutineHandler clientReceive)
        {
            var rpc = new CustomRPC(name, serverReceive, clientReceive);
            _rpcs.Add(rpc);
            RegisterAll();
            return rpc;
        }

        // The routes are registered on each new ZRoutedRpc the game makes when a world starts (checked every frame).
        internal void RegisterAll()
        {
            var routed = ZRoutedRpc.instance;
            if (routed == null) return;
            if (routed != _registeredOn) { _registeredOn = routed; _done.Clear(); }
            foreach (var r in _rpcs) if (_done.Add(r)) Register(routed, r);
        }
        private readonly HashSet<CustomRPC> _done = new HashSet<CustomRPC>();

        private static void Register(ZRoutedRpc routed, CustomRPC rpc) => routed.Register<ZPackage>(rpc.Route, rpc.Receive);
    }
}
