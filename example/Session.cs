// The host's part: roots the loader's folders, loads the plug-in DLLs through the chainloader,
// starts a server world with one local player, steps frames and types lines into the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Villagers.Example
{
    public static class Session
    {
        public const float FrameSeconds = 0.05f;
        public static bool Started { get; private set; }
        public static string Root { get; private set; }
        /// <summary>The stand-in for the outside servers, on a free loopback port.</summary>
        public static global::Servers.Host Servers { get; private set; }

        /// <summary>Each line the console, chat and log print.</summary>
        public static event Action<string> Output;
        public static readonly List<string> Lines = new List<string>();

        private static void Emit(string line)
        {
            lock (Lines) Lines.Add(line);
            Output?.Invoke(line);
        }

        /// <summary>The plug-in DLLs built beside this program (the six parts, the modding library and the drawers add-on).</summary>
        public static IEnumerable<string> PluginFiles() =>
            Directory.GetFiles(AppContext.BaseDirectory, "*.dll")
                .Where(f => { string n = Path.GetFileName(f); return n.StartsWith("Villagers.") && n != "Villagers.Example.dll" && n != "Villagers.Tests.dll" || n == "Villagers.dll" || n == "Jotunn.dll" || n == "ItemDrawers.dll"; })
                .OrderBy(f => f, StringComparer.Ordinal);

        /// <summary>Loads the plug-ins and starts the world; the root folder holds BepInEx's config and cache.</summary>
        public static void Start(string root)
        {
            if (Started) return;
            Started = true;
            Root = Path.GetFullPath(root);
            Paths.SetRoot(Root, AppContext.BaseDirectory);
            Application.logMessageReceived += (m, st, t) => Emit(m);
            Terminal.Printed += Emit;

            // The outside servers, on this machine, named in the plug-ins' configs before they load: the talk
            // plug-in's text generation; Villagers.Net's chat completions, text to speech and speech to text.
            Servers = global::Servers.Host.Start();
            new BepInEx.Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, "milano.villagers.talk.cfg"), false).Bind("LLM", "KoboldUrl", Servers.GenerateUrl).Value = Servers.GenerateUrl;
            var net = new BepInEx.Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, "valheimnet.villagers.net.cfg"), false);
            net.Bind("LLM", "Url", Servers.ChatUrl).Value = Servers.ChatUrl;
            net.Bind("Voice", "ServerTtsUrl", Servers.SpeechUrl).Value = Servers.SpeechUrl;
            net.Bind("OpenMic", "ServerWhisperUrl", Servers.TranscribeUrl).Value = Servers.TranscribeUrl;

            Chainloader.Start(PluginFiles());
            StartWorld();
            Loop.Step(FrameSeconds);
        }

        // What the game builds when a world loads: its managers, the HUD and the local player.
        // The scene and the item database wake once the base prefabs are in them, as when the game loads them.
        private static void StartWorld()
        {
            new ZDOMan();
            var main = new GameObject("_GameMain");
            main.AddComponent<ZNet>();
            main.AddComponent<ZoneSystem>();
            main.AddComponent<Game>();
            main.AddComponent<Pathfinding>();
            var db = new GameObject("_ObjectDB");
            db.SetActive(false);
            var scene = new GameObject("_ZNetScene");
            scene.SetActive(false);
            BasePrefabs(scene.AddComponent<ZNetScene>(), db.AddComponent<ObjectDB>());
            scene.SetActive(true);
            db.SetActive(true);
            main.AddComponent<MessageHud>();
            main.AddComponent<EnemyHud>();
            main.AddComponent<EnvMan>();
            main.AddComponent<Menu>();
            main.AddComponent<Hud>();
            main.AddComponent<InventoryGui>();
            main.AddComponent<TextInput>();
            main.AddComponent<StoreGui>();
            main.AddComponent<Console>();
            main.AddComponent<Chat>();
            new GameObject("Terrain").AddComponent<Heightmap>();

            // The small minimap sits in the top-right corner of an overlay canvas.
            var canvas = new GameObject("GUI");
            canvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var small = new GameObject("small");
            var rt = small.AddComponent<RectTransform>();
            rt.SetParent(canvas.transform, false);
            rt.sizeDelta = new Vector2(220f, 220f);
            rt.position = new Vector3(Screen.width - 130f, Screen.height - 130f, 0f);
            var map = new GameObject("Minimap").AddComponent<Minimap>();
            map.m_smallRoot = small;

            var player = new GameObject("Player");
            player.AddComponent<ZNetView>();
            player.AddComponent<Player>().OnSpawned();
        }

        // The game's own prefabs that the plug-ins look up and clone, bare: only the components the plug-ins expect.
        // They sit under an inactive root, so their components sleep until an instance is made.
        private static void BasePrefabs(ZNetScene scene, ObjectDB db)
        {
            var root = new GameObject("_Prefabs");
            root.SetActive(false);
            GameObject Make(string name, params Type[] components)
            {
                var go = new GameObject(name, components);
                go.transform.SetParent(root.transform, false);
                return go;
            }
            GameObject Piece(string name, params Type[] components)
            {
                // The view comes first, as on the game's prefabs, so the components find their ZDO when they wake.
                var go = Make(name);
                go.layer = LayerMask.NameToLayer("piece");
                go.AddComponent<ZNetView>().m_persistent = true;
                foreach (var t in components) go.AddComponent(t);
                go.AddComponent<Piece>().m_name = name;
                go.AddComponent<BoxCollider>();
                scene.m_prefabs.Add(go);
                return go;
            }
            GameObject Item(string name, ItemDrop.ItemData.ItemType type, int stack)
            {
                var go = Make(name, typeof(ZNetView), typeof(BoxCollider));
                go.layer = LayerMask.NameToLayer("item");
                var drop = go.AddComponent<ItemDrop>();
                drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
                drop.m_itemData.m_shared.m_itemType = type;
                drop.m_itemData.m_shared.m_maxStackSize = stack;
                drop.m_itemData.m_dropPrefab = go;
                scene.m_prefabs.Add(go);
                db.m_items.Add(go);
                return go;
            }

            foreach (var n in new[] { "Wood", "Stone", "Resin", "Flint", "SurtlingCore", "FineWood", "DeerHide" }) Item(n, ItemDrop.ItemData.ItemType.Material, 50);
            Item("Coins", ItemDrop.ItemData.ItemType.Material, 999);
            var berries = Item("Raspberry", ItemDrop.ItemData.ItemType.Consumable, 50).GetComponent<ItemDrop>().m_itemData.m_shared;
            berries.m_food = 7f;
            berries.m_foodStamina = 20f;
            Item("ArmorRagsChest", ItemDrop.ItemData.ItemType.Chest, 1).GetComponent<ItemDrop>().m_itemData.m_shared.m_armor = 2f;
            Item("ArmorRagsLegs", ItemDrop.ItemData.ItemType.Legs, 1).GetComponent<ItemDrop>().m_itemData.m_shared.m_armor = 2f;
            // A field crop: its seeds, what it yields, the ripe plant to pick and the sapling the cultivator sows on tilled ground.
            Item("TurnipSeeds", ItemDrop.ItemData.ItemType.Material, 100);
            var turnip = Item("Turnip", ItemDrop.ItemData.ItemType.Material, 50);
            var ripe = Make("Pickable_Turnip", typeof(ZNetView), typeof(BoxCollider));
            ripe.layer = LayerMask.NameToLayer("piece_nonsolid");
            ripe.AddComponent<Pickable>().m_itemPrefab = turnip;
            scene.m_prefabs.Add(ripe);
            var seedling = Make("sapling_turnip", typeof(ZNetView), typeof(BoxCollider));
            var plant = seedling.AddComponent<Plant>();
            plant.m_needCultivatedGround = true;
            plant.m_grownPrefabs = new[] { ripe };
            seedling.AddComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = db.m_items.Find(i => i.name == "TurnipSeeds").GetComponent<ItemDrop>(), m_amount = 1 } };
            scene.m_prefabs.Add(seedling);
            var cultivator = Item("Cultivator", ItemDrop.ItemData.ItemType.Tool, 1);
            cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = cultivator.AddComponent<PieceTable>();
            cultivator.GetComponent<PieceTable>().m_pieces.Add(seedling);
            var hammer = Item("Hammer", ItemDrop.ItemData.ItemType.Tool, 1);
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammer.AddComponent<PieceTable>();

            var workbench = Piece("piece_workbench", typeof(CraftingStation)).GetComponent<CraftingStation>();
            workbench.m_name = "$piece_workbench";
            var ward = Piece("guard_stone", typeof(PrivateArea), typeof(WearNTear));
            new GameObject("AreaMarker", typeof(CircleProjector)).transform.SetParent(ward.transform, false);
            Piece("sign", typeof(Sign), typeof(WearNTear));
            var brazier = Piece("piece_brazierfloor01", typeof(Fireplace), typeof(CinderSpawner), typeof(Aoe), typeof(EffectArea), typeof(SmokeSpawner));
            var fire = brazier.GetComponent<Fireplace>();
            fire.m_enabledObject = new GameObject("_enabled");
            fire.m_enabledObject.transform.SetParent(brazier.transform, false);
            var portal = Piece("portal_wood", typeof(TeleportWorld));
            new GameObject("trigger", typeof(TeleportWorldTrigger)).transform.SetParent(portal.transform, false);
            // The chest's collision box is one of its parts (a child), as its model is.
            var chest = Piece("piece_chest_wood", typeof(Container), typeof(WearNTear), typeof(MeshFilter), typeof(MeshRenderer));
            UnityEngine.Object.DestroyImmediate(chest.GetComponent<BoxCollider>());
            new GameObject("chest_collider", typeof(BoxCollider)) { layer = chest.layer }.transform.SetParent(chest.transform, false);
            var bed = Piece("bed", typeof(Bed)).GetComponent<Bed>();
            bed.m_spawnPoint = new GameObject("spawn").transform;
            bed.m_spawnPoint.SetParent(bed.transform, false);
            var chair = Piece("piece_chair", typeof(Chair), typeof(WearNTear)).GetComponent<Chair>();
            chair.m_attachPoint = new GameObject("attachpoint").transform;
            chair.m_attachPoint.SetParent(chair.transform, false);
            // Doors stand in a doorway: a leaf 2 m high.
            foreach (var door in new[] { Piece("wood_door", typeof(Door), typeof(WearNTear)), Piece("wood_gate", typeof(Door), typeof(WearNTear)) })
            {
                door.GetComponent<BoxCollider>().size = new Vector3(1.2f, 2f, 0.2f);
                door.GetComponent<BoxCollider>().center = new Vector3(0f, 1f, 0f);
            }
            Piece("wood_floor_1x1", typeof(WearNTear), typeof(MeshFilter), typeof(MeshRenderer));
            Piece("wood_beam_1", typeof(WearNTear), typeof(MeshFilter), typeof(MeshRenderer));
            // The wooden beam's look carries the game's wood material.
            Piece("wood_beam", typeof(WearNTear), typeof(MeshFilter), typeof(MeshRenderer))
                .GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = "woodwall" };
            scene.m_prefabs.Add(Make("CargoCrate", typeof(ZNetView), typeof(Container), typeof(BoxCollider)));
            // Creatures and the item stand that Villagers.Net keys on by prefab name: a boss and two monster families.
            GameObject Creature(string name, float health)
            {
                var go = Make(name);
                go.AddComponent<ZNetView>();
                var c = go.AddComponent<Character>();
                c.m_name = name;
                c.m_health = health;
                scene.m_prefabs.Add(go);
                return go;
            }
            Creature("Eikthyr", 500f).GetComponent<Character>().m_boss = true;
            Creature("Greydwarf", 40f);
            Creature("Troll", 600f);
            Piece("itemstand", typeof(ItemStand));
            var club = Item("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1).GetComponent<ItemDrop>().m_itemData.m_shared;
            club.m_skillType = Skills.SkillType.Clubs;
            club.m_damages.m_blunt = 12f;
            club.m_useDurability = true;
            var greyling = Make("Greyling", typeof(ZNetView), typeof(Rigidbody), typeof(BoxCollider));
            var g = greyling.AddComponent<Humanoid>();
            greyling.AddComponent<MonsterAI>();
            g.m_name = "$enemy_greyling";
            g.m_faction = Character.Faction.ForestMonsters;
            g.m_health = 20f;
            scene.m_prefabs.Add(greyling);

            // Tools the villagers start with or fetch, and the world's wood and stone sources.
            GameObject ItemOf(string name) => db.m_items.Find(i => i.name == name);
            GameObject Tool(string name, Skills.SkillType skill, int tier, float chop, float pickaxe)
            {
                var go = Item(name, ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1);
                var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_skillType = skill;
                shared.m_toolTier = tier;
                shared.m_useDurability = true;
                shared.m_damages.m_chop = chop;
                shared.m_damages.m_pickaxe = pickaxe;
                return go;
            }
            Tool("AxeStone", Skills.SkillType.Axes, 0, 15f, 0f);
            Tool("PickaxeAntler", Skills.SkillType.Pickaxes, 0, 0f, 15f);
            var tree = Make("Beech1", typeof(ZNetView), typeof(BoxCollider), typeof(TreeBase));
            tree.GetComponent<TreeBase>().m_health = 30f;
            tree.GetComponent<TreeBase>().m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = ItemOf("Wood"), m_stackMin = 3 });
            scene.m_prefabs.Add(tree);
            var rock = Make("rock1", typeof(ZNetView), typeof(BoxCollider), typeof(MineRock));
            rock.GetComponent<MineRock>().m_health = 30f;
            rock.GetComponent<MineRock>().m_dropItems.m_drops.Add(new DropTable.DropData { m_item = ItemOf("Stone"), m_stackMin = 3 });
            scene.m_prefabs.Add(rock);

            // A fire pit, a smelter and a crop with its seedling, for the villagers' upkeep jobs.
            foreach (var n in new[] { "Coal", "CopperOre", "Copper", "Carrot", "CarrotSeeds" }) Item(n, ItemDrop.ItemData.ItemType.Material, 50);
            var pit = Piece("fire_pit", typeof(Fireplace), typeof(WearNTear)).GetComponent<Fireplace>();
            pit.m_fuelItem = ItemOf("Wood").GetComponent<ItemDrop>();
            var smelter = Piece("smelter", typeof(Smelter), typeof(WearNTear)).GetComponent<Smelter>();
            smelter.m_fuelItem = ItemOf("Coal").GetComponent<ItemDrop>();
            fire.m_fuelItem = smelter.m_fuelItem;
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ItemOf("CopperOre").GetComponent<ItemDrop>(), m_to = ItemOf("Copper").GetComponent<ItemDrop>() });
            // A flint axe crafted at the workbench, the one recipe the villagers' crafting can draw on.
            Tool("AxeFlint", Skills.SkillType.Axes, 1, 25f, 0f);
            var axeRecipe = new Recipe { name = "Recipe_AxeFlint", m_item = ItemOf("AxeFlint").GetComponent<ItemDrop>(), m_craftingStation = workbench };
            axeRecipe.m_resources = new[] { new Piece.Requirement { m_resItem = ItemOf("Wood").GetComponent<ItemDrop>(), m_amount = 4 }, new Piece.Requirement { m_resItem = ItemOf("Flint").GetComponent<ItemDrop>(), m_amount = 2 } };
            db.m_recipes.Add(axeRecipe);
            var crop = Make("Pickable_Carrot", typeof(ZNetView), typeof(BoxCollider), typeof(Pickable));
            crop.GetComponent<Pickable>().m_itemPrefab = ItemOf("Carrot");
            scene.m_prefabs.Add(crop);
            var sapling = Piece("sapling_carrot", typeof(Plant));
            sapling.GetComponent<Plant>().m_grownPrefabs = new[] { crop };
            sapling.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = ItemOf("CarrotSeeds").GetComponent<ItemDrop>(), m_amount = 1 } };
            var body = Make("Player", typeof(ZNetView), typeof(Rigidbody), typeof(BoxCollider), typeof(Player), typeof(Skills), typeof(VisEquipment), typeof(ZSyncAnimation));
            body.GetComponent<ZNetView>().m_persistent = true;
            new GameObject("Visual", typeof(Animator)).transform.SetParent(body.transform, false);
            scene.m_prefabs.Add(body);
        }

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) Loop.Step(FrameSeconds);
        }

        /// <summary>Hands one typed line to the game's console, then lets a second of frames run.</summary>
        public static void Type(string line)
        {
            Emit("> " + line);
            global::Console.instance.TryRunCommand(line);
            Step(20);
        }
    }
}
