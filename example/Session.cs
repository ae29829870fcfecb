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

        /// <summary>Each line the console, chat and log print.</summary>
        public static event Action<string> Output;
        public static readonly List<string> Lines = new List<string>();

        private static void Emit(string line)
        {
            lock (Lines) Lines.Add(line);
            Output?.Invoke(line);
        }

        /// <summary>The plug-in DLLs built beside this program (the six parts and the modding library).</summary>
        public static IEnumerable<string> PluginFiles() =>
            Directory.GetFiles(AppContext.BaseDirectory, "*.dll")
                .Where(f => { string n = Path.GetFileName(f); return n.StartsWith("Villagers.") && n != "Villagers.Example.dll" && n != "Villagers.Tests.dll" || n == "Villagers.dll" || n == "Jotunn.dll"; })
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

            Chainloader.Start(PluginFiles());
            StartWorld();
            Loop.Step(FrameSeconds);
        }

        // What the game builds when a world loads: its managers, the HUD and the local player.
        private static void StartWorld()
        {
            // The managers wake together once the scene's prefabs and the item database are filled.
            var main = new GameObject("_GameMain");
            main.SetActive(false);
            main.AddComponent<ZNet>();
            var scene = main.AddComponent<ZNetScene>();
            var db = main.AddComponent<ObjectDB>();
            BasePrefabs.Register(scene, db);
            main.AddComponent<ZoneSystem>();
            main.AddComponent<Pathfinding>();
            main.AddComponent<EnvMan>();
            main.AddComponent<Menu>();
            main.AddComponent<Hud>();
            main.AddComponent<MessageHud>();
            main.AddComponent<InventoryGui>();
            main.AddComponent<TextInput>();
            main.AddComponent<StoreGui>();
            main.AddComponent<Console>();
            main.AddComponent<Chat>();
            main.AddComponent<Game>();
            main.SetActive(true);

            // Flat ground: one meadow heightmap with its terrain collider at height 0.
            var ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
            ground.AddComponent<Heightmap>();
            var floor = ground.AddComponent<BoxCollider>();
            floor.center = new Vector3(0f, -0.5f, 0f);
            floor.size = new Vector3(10000f, 1f, 10000f);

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
            Player.m_localPlayer = player.AddComponent<Player>();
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
