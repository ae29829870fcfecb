/*
 * Exercises the villagers plug-in in a booted world through xUnit tests. The tests cover the
 * hammer's Village tab and piece costs, path-marker linking and its overlay, storehouse props that
 * follow stock, console commands, config sync between server and clients, and map pins, peer
 * greetings and ownership takeovers. Tests act by typing console lines with Session.Type and read
 * the answers back from the shared Session.Lines list, which is locked on every read. Config
 * changes go through the real config file, and the test then steps frames until the watcher
 * reloads it. Each test instance records the local player's position, and Dispose restores it and
 * disconnects all peers, so the tests can share one world.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Villagers.Example;
using Xunit;

namespace Villagers.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so the constructor and Dispose bracket every test.
    /// </summary>
    public class VillagersPiecesTests : IDisposable
    {
        /// <summary>
        /// The local player's position when the test began; Dispose moves the player back to it.
        /// </summary>
        private readonly Vector3 _home;

        // Each test works far from the other tests' spots; the player goes back where it was.
        public VillagersPiecesTests()
        {
            World.Boot();
            _home = Player.m_localPlayer.transform.position;
        }

        public void Dispose()
        {
            Player.m_localPlayer.transform.position = _home;
            // The peers are copied to a list before the disconnects, so the loop walks a snapshot
            // rather than the live peer list.
            foreach (var peer in ZNet.instance.GetPeers().ToList()) ZNet.instance.Disconnect(peer);
        }

        /// <summary>
        /// Reaches the hammer's piece table through its item prefab's shared data; the tab test
        /// passes it to ByUsagePieceList.GetPieces.
        /// </summary>
        private static PieceTable Hammer() =>
            ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        /// <summary>
        /// Renders a piece's cost as item:amount pairs in m_resources order, e.g. 20 Wood then 6
        /// Stone gives "Wood:20,Stone:6". That is the same shape as the config values, so tests can
        /// compare the two directly.
        /// </summary>
        private static string Cost(GameObject prefab) =>
            string.Join(",", prefab.GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

        // Rewrites one line of the plug-in's config file and steps frames until the watcher's reload ran.
        private static void EditConfig(string key, string value, Func<bool> done)
        {
            // The file sits under Session.Root/config and is named after the plug-in's GUID with a
            // .cfg ending.
            string path = Path.Combine(Session.Root, "config", VillagersPlugin.PluginGuid + ".cfg");
            // Only a line starting with the key followed by " =" is replaced, so a longer key that
            // begins with the same text is left alone; every other line stays as it was.
            var lines = File.ReadAllLines(path).Select(l => l.StartsWith(key + " =") ? key + " = " + value : l).ToArray();
            File.WriteAllLines(path, lines);
            // Polls up to 100 times, with a 20 ms sleep and one frame step each, so about two
            // seconds at most. It returns quietly on a timeout, which leaves the caller's own
            // assertion to fail.
            for (int i = 0; i < 100 && !done(); i++) { Thread.Sleep(20); Session.Step(); }
        }

        [Fact]
        public void VillagePiecesAreInTheHammersVillageTab()
        {
            World.Boot();
            var list = new ByUsagePieceList("Hammer");
            // The tab is found by its name, so the test holds wherever the Village tab sits among
            // the hammer's tabs.
            int tab = list.GetTabNames().ToList().IndexOf("Village");
            var pieces = list.GetPieces(Hammer(), tab);
            // Assert.Equal compares the sequences element by element, so the tab's order is pinned
            // along with its contents, and pieces[0] below is the lodge.
            Assert.Equal(new[] { "WoodcutterLodge_Velsavik", "StonecutterQuarry_Velsavik", "VillageFarm_Velsavik", "FieldZone_Velsavik",
                "StokerShed_Velsavik", "CaretakerWorkshop_Velsavik", "VillagePathMarker_Velsavik", "VillageArmory_Velsavik",
                "VillageStorehouse_Velsavik", "VillagePantry_Velsavik", "VillageHorn_Velsavik", "VillageHall_Velsavik" }, pieces.Select(p => p.name));
            var lodge = pieces[0];
            // This is the default cost that the final EditConfig of this test writes back.
            Assert.Equal("Wood:20,Stone:6", Cost(lodge));
            // Each carries its procedural model: meshes with triangles.
            Assert.All(pieces, p => Assert.Contains(p.GetComponentsInChildren<MeshFilter>(true), f => f.sharedMesh != null && f.sharedMesh.triangles.Length > 0));

            // A changed cost in the file is applied when the watcher reloads it.
            EditConfig("LodgeRequirements", "Wood:5,Flint:2", () => Cost(lodge) == "Wood:5,Flint:2");
            // Asserted again after the wait, because EditConfig does not fail when it times out.
            Assert.Equal("Wood:5,Flint:2", Cost(lodge));
            Assert.True(World.Logged("Config reloaded."));
            // Restores the default so that other tests, which read the same file, still see
            // Wood:20,Stone:6.
            EditConfig("LodgeRequirements", "Wood:20,Stone:6", () => Cost(lodge) == "Wood:20,Stone:6");
        }

        /// <summary>
        /// Moves the player, types spawn, then picks the matching piece nearest the offset (0,1,2)
        /// from that spot; at (400,0,398) it looks near (400,1,400). Choosing by distance keeps
        /// earlier copies of the same prefab out, and First throws if nothing was spawned.
        /// </summary>
        private static GameObject Place(string prefab, Vector3 at)
        {
            Player.m_localPlayer.transform.position = at;
            Session.Type("spawn " + prefab);
            var placed = UnityEngine.Object.FindObjectsOfType<Piece>().Where(p => Utils.GetPrefabName(p.gameObject) == prefab)
                .OrderBy(p => Vector3.Distance(p.transform.position, at + new Vector3(0f, 1f, 2f))).First();
            // What the game does to a piece the player places.
            placed.SetCreator(Player.m_localPlayer.GetPlayerID());
            return placed.gameObject;
        }


        // Types a console line and gives the console's first answer to it.
        private static string Reply(string line)
        {
            int echo;
            // The count taken before typing marks where this command's output starts. The line
            // just after it is skipped as the echo, and lines starting with "[" are passed over.
            lock (Session.Lines) echo = Session.Lines.Count;
            Session.Type(line);
            // First throws if no such line arrived, so a command that gives no answer fails the
            // test.
            lock (Session.Lines) return Session.Lines.Skip(echo + 1).First(l => !l.StartsWith("["));
        }

        /// <summary>
        /// Gives the newest console line that does not begin with "[".
        /// </summary>
        private static string LastLine() { lock (Session.Lines) return Session.Lines.Last(l => !l.StartsWith("[")); }

        [Fact]
        public void PathMarkersLinkUnlinkHideAndShowEachLegsStatus()
        {
            World.Boot();
            const string marker = "VillagePathMarker_Velsavik";
            // A floor under the first leg, a chest across the third; spawn puts things 2 m ahead and 1 m up.
            Place("wood_floor_1x1", new Vector3(400f, -1f, 398.4f));
            // Markers a and b land 0.8 m apart above the floor, so their leg reports clear.
            var a = Place(marker, new Vector3(400f, 0f, 398f));
            var b = Place(marker, new Vector3(400f, 0f, 398.8f));
            Assert.Equal("Path marker linked to the previous one: clear", LastLine());
            // c lands 6 m past b with no floor under that leg, which gives the no-floor status.
            var c = Place(marker, new Vector3(400f, 0f, 404.8f));
            Assert.Equal("Path marker linked to the previous one: no floor", LastLine());
            // The chest lands at about z 409.8, between c (about 406.8) and d (about 412.8), so
            // the third leg is blocked.
            Place("piece_chest_wood", new Vector3(400f, 0.5f, 407.8f));
            var d = Place(marker, new Vector3(400f, 0f, 410.8f));
            Assert.StartsWith("Path marker linked to the previous one: blocked by", LastLine());
            // c sits in the middle and is linked to both b and d, one of those legs being blocked;
            // the blocked count is coloured in the hover text.
            Assert.Contains("Linked to 2 marker(s), <color=#FF6060>1 blocked</color>", c.GetComponent<PathMarker>().GetHoverText());

            // While linking, the overlay draws each leg in its status's colour, and the posts and the road being made.
            Session.Step(10);
            var overlay = GameObject.Find("villagers_path_marker_links").GetComponentsInChildren<MeshRenderer>().Select(r => r.sharedMaterial.name);
            // Materials are compared in child order, so the overlay's order of pieces is part of
            // what is tested.
            Assert.Equal(new[] { "villagers_overlay_green", "villagers_overlay_yellow", "villagers_overlay_red", "villagers_overlay_blue" }, overlay);

            // Use on the last marker stops linking, again starts from it, and on the previous one removes their link.
            Assert.Equal("Linking stopped", Reply("use " + marker));
            Assert.Equal("Linking from this marker: use the next marker", Reply("use " + marker));
            // From c's spot, use reaches the previous marker, which removes the c–d link and
            // leaves c with one link.
            Player.m_localPlayer.transform.position = c.transform.position;
            Assert.Equal("Link removed", Reply("use " + marker));
            Assert.Contains("Linked to 1 marker(s)\n", c.GetComponent<PathMarker>().GetHoverText());
            // Ends the linking that the earlier use started.
            Assert.Equal("Linking stopped", Reply("use " + marker));

            // The toggle key hides the markers' discs, and shows them again.
            Input.Press(KeyCode.F8);
            Session.Step();
            Assert.False(ModConfig.MarkersVisible.Value);
            // Every renderer under a, inactive ones included, must be off.
            Assert.DoesNotContain(a.GetComponentsInChildren<Renderer>(true), r => r.enabled);
            Input.Press(KeyCode.F8);
            Session.Step();
            Assert.True(ModConfig.MarkersVisible.Value);
            Assert.All(a.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
        }

        [Fact]
        public void StorehousePropsSwitchOnAsItsStockFills()
        {
            World.Boot();
            var store = Place("VillageStorehouse_Velsavik", new Vector3(-400f, 0f, 400f));
            var inventory = store.GetComponent<Container>().GetInventory();
            // Collects the active state of children named storeprop_<group>_..., sorted by name,
            // so index 0 is the group's first prop.
            Func<string, bool[]> shown = group => store.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("storeprop_" + group + "_"))
                .OrderBy(t => t.name).Select(t => t.gameObject.activeSelf).ToArray();
            // Fifty frame steps give the storehouse time to update its props before each check.
            Session.Step(50);
            Assert.Equal(new[] { false, false }, shown("wood"));

            // 32 slots: a group shows all its props at half of them; any stack shows at least one.
            inventory.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 50);
            inventory.AddItem(ObjectDB.instance.GetItemPrefab("Resin"), 10);
            Session.Step(50);
            Assert.Equal(new[] { true, false }, shown("wood"));
            // The Resin stack counts toward the goods group, which has seven props; a single stack
            // shows only the first of them.
            Assert.Equal(new[] { true, false, false, false, false, false, false }, shown("goods"));
            Assert.Equal(new[] { false, false }, shown("stone"));
            // 400 more Wood takes wood past the half-way mark of 16 slots, so both wood props
            // show, while one stack of Stone shows only the first stone prop.
            inventory.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 400);
            inventory.AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 50);
            Session.Step(50);
            Assert.Equal(new[] { true, true }, shown("wood"));
            Assert.Equal(new[] { true, false }, shown("stone"));
        }

        // The shared settings a config package carries, by key.
        private static System.Collections.Generic.Dictionary<string, string> Unpack(ZPackage package)
        {
            var values = new System.Collections.Generic.Dictionary<string, string>();
            // The package holds an entry count, then a section, key and value for each entry. The
            // section is read and dropped, so a key present in two sections keeps the later value,
            // and a count of zero or less gives an empty dictionary.
            for (int n = package.ReadInt(); n > 0; n--) { package.ReadString(); values[package.ReadString()] = package.ReadString(); }
            return values;
        }

        /// <summary>
        /// Counting reload lines, rather than looking for one, lets a test wait for a new reload
        /// after earlier ones were already logged.
        /// </summary>
        private static int Reloads() { lock (Session.Lines) return Session.Lines.Count(l => l.Contains("Config reloaded.")); }

        [Fact]
        public void ConsoleCommandsAndConfigSync()
        {
            World.Boot();
            Player.m_localPlayer.transform.position = new Vector3(-400f, 0f, -400f);
            Assert.Equal("No villager loaded named Nobody.", Reply("villagers Nobody"));
            // The two commands word their not-found answers differently, and the test pins both
            // wordings.
            Assert.Equal("No villager named Nobody loaded.", Reply("villager_path Nobody"));
            Session.Type("spawn Villager_Velsavik");
            // spawn places the villager 2 m ahead and 1 m up, so the villager nearest
            // (-400,1,-398) is the one just spawned.
            string name = UnityEngine.Object.FindObjectsOfType<Villager>().OrderBy(v => Vector3.Distance(v.transform.position, new Vector3(-400f, 1f, -398f))).First().GetHoverName();
            string path = Reply("villager_path " + name);
            Assert.StartsWith(name + ": at (", path);
            Assert.Contains("; through doors: gets there (", path);
            Assert.Contains("; without opening doors: gets there (", path);
            Assert.Equal("Walking map within 5 m: 81 reachable (green), 0 cut off (red). Shown for 60 s.", Reply("villager_map 5 " + name));

            // A client asks the server for the shared settings; a change in the server's file goes to every client.
            var client = ZNet.instance.Connect(7003, "Sigrid");
            // The request is handled as if it were routed from that peer, and the answer is read
            // from the calls recorded in the peer's m_routed list.
            ZRoutedRpc.instance.HandleRoutedRPC(client.m_uid, "velsavik_villagers_config_request");
            var sent = Unpack((ZPackage)client.m_routed.Last(c => c.method == "velsavik_villagers_config").args[0]);
            Assert.Equal("Wood:20,Stone:6", sent["LodgeRequirements"]);
            // MarkersVisible is local-only, so it is left out of what the server sends.
            Assert.False(sent.ContainsKey("MarkersVisible"));
            int reloads = Reloads();
            // After a new reload, the server must have pushed the changed HornRequirements to the
            // client without being asked.
            EditConfig("HornRequirements", "Wood:4", () => Reloads() > reloads);
            Assert.Equal("Wood:4", Unpack((ZPackage)client.m_routed.Last(c => c.method == "velsavik_villagers_config").args[0])["HornRequirements"]);

            // As a client: the server's values win over the file, a local-only one is not taken, and a reload of the file keeps them.
            var lodge = ZNetScene.instance.GetPrefab("WoodcutterLodge_Velsavik");
            // Built in the layout Unpack reads: a count of 2, then section, key and value for one
            // shared setting and one local-only setting.
            var values = new ZPackage();
            values.Write(2);
            foreach (var (section, key, value) in new[] { ("5 - Woodcutter", "LodgeRequirements", "Wood:3"), ("2 - Behaviour", "MarkersVisible", "false") })
            {
                values.Write(section); values.Write(key); values.Write(value);
            }
            // Setting the node to client mode makes the incoming package apply as server settings;
            // the finally block restores server mode even if an assertion fails.
            ZNet.instance.m_isServer = false;
            try
            {
                ZRoutedRpc.instance.HandleRoutedRPC(client.m_uid, "velsavik_villagers_config", values);
                // Only the shared entry counts, and it differs from the file's Wood:20,Stone:6.
                Assert.True(World.Logged("Server settings received: 1 shared entries, 1 differ from this file."));
                Assert.Equal("Wood:3", Cost(lodge));
                // The local-only false sent with the package was not taken.
                Assert.True(ModConfig.MarkersVisible.Value);
                reloads = Reloads();
                EditConfig("HornRequirements", "Wood:5", () => Reloads() > reloads);
                // A reload of the file while the node is a client keeps the server's Wood:3 over
                // the file's value.
                Assert.Equal("Wood:3", Cost(lodge));
                // The server's value is applied in memory only; the file still holds the default.
                Assert.Contains("LodgeRequirements = Wood:20,Stone:6", File.ReadAllText(Path.Combine(Session.Root, "config", VillagersPlugin.PluginGuid + ".cfg")));
            }
            finally
            {
                ZNet.instance.m_isServer = true;
            }
            reloads = Reloads();
            // Back in server mode, a reload lets the file's value win again.
            EditConfig("HornRequirements", "FineWood:10,DeerHide:2", () => Reloads() > reloads);
            Assert.Equal("Wood:20,Stone:6", Cost(lodge));
        }

        [Fact]
        public void MapPinsDeathPinsPeersAndAnOrphanedHorn()
        {
            World.Boot();
            // The minimap's private pin list is read by reflection so the pins can be checked
            // directly.
            var pins = (System.Collections.Generic.List<Minimap.PinData>)World.Get(Minimap.instance, "m_pins");
            Player.m_localPlayer.transform.position = new Vector3(-400f, 0f, 0f);
            Session.Type("spawn Villager_Velsavik");
            var villager = UnityEngine.Object.FindObjectsOfType<Villager>().OrderBy(v => Vector3.Distance(v.transform.position, new Vector3(-400f, 1f, 2f))).First();
            string name = villager.GetHoverName();
            Session.Step(25);
            // After some frames the villager has an Icon3 pin with its name near its position. The
            // pin object is kept so its removal can be checked by reference.
            var pin = pins.First(p => p.m_type == Minimap.PinType.Icon3 && p.m_name == name && Vector3.Distance(p.m_pos, villager.transform.position) < 5f);

            // Killed: every peer hears of it, a death pin marks the spot, and its map pin goes.
            var hit = new HitData();
            hit.m_damage.m_blunt = 10000f;
            // The position is taken before the hit, because the death pin must mark where the
            // villager fell.
            Vector3 fell = villager.transform.position;
            villager.Damage(hit);
            Session.Step(25);
            Assert.True(World.Logged("Villager " + name + " has died"));
            Assert.Contains(pins, p => p.m_type == Minimap.PinType.Death && p.m_name == name + " (villager)" && Vector3.Distance(p.m_pos, fell) < 0.1f);
            Assert.DoesNotContain(pin, pins);

            // Two players join: one with an older version of the part, one without it.
            var older = ZNet.instance.Connect(7001, "Astrid");
            var without = ZNet.instance.Connect(7002, "Bjorn");
            Session.Step(45);
            // The server greeted the peer without the part, sending the plug-in's own version.
            Assert.Contains(without.m_routed, c => c.method == "velsavik_villagers_hello" && (string)c.args[0] == VillagersPlugin.PluginVersion);
            // The older peer answers with an older version string, which is logged as a mismatch.
            ZRoutedRpc.instance.HandleRoutedRPC(older.m_uid, "velsavik_villagers_hello", "0.23.0");
            Session.Step(45);
            Assert.True(World.Logged("[Villagers] Astrid has Villagers-Velsavik 0.23.0 instead of 0.24.0"));
            // The peer that never answers is not reported after 45 steps; the report comes only
            // after 450 more.
            Assert.False(World.Logged("[Villagers] Bjorn does not have"));
            Session.Step(450);
            Assert.True(World.Logged("[Villagers] Bjorn does not have Villagers-Velsavik"));

            // A horn the older peer owns, with a newcomer on the way: a player nearby takes it over.
            var horn = Place("VillageHorn_Velsavik", new Vector3(-400f, 0f, 10f)).GetComponent<ZNetView>().GetZDO();
            // The horn goes to the older peer with a newcomer pending an hour ahead in ticks, and
            // the local player must take ownership back.
            horn.SetOwner(older.m_uid);
            horn.Set("velsavik_horn_pending", ZNet.instance.GetTime().Ticks + TimeSpan.TicksPerHour);
            Session.Step(45);
            Assert.True(horn.IsOwner());
            Assert.True(World.Logged("taken over: its owner cannot bring the newcomer."));
            // Resets the pending field to 0 for the rest of the test.
            horn.Set("velsavik_horn_pending", 0L);

            // A villager the peer without the part holds: the hall's order to leave its job takes it over first.
            Place("VillageHall_Velsavik", new Vector3(-400f, 0f, 20f));
            Session.Type("spawn Villager_Velsavik");
            var orphan = UnityEngine.Object.FindObjectsOfType<Villager>().OrderBy(v => Vector3.Distance(v.transform.position, new Vector3(-400f, 1f, 22f))).First();
            var orphanZdo = orphan.GetComponent<ZNetView>().GetZDO();
            // The villager's ZDO is handed to the peer without the part.
            orphanZdo.SetOwner(without.m_uid);
            Session.Type("use VillageHall_Velsavik");
            var panel = UnityEngine.Object.FindObjectOfType<Villagers.UI.VillageHallPanel>();
            // Buttons are found by name in the panel's private canvas, inactive ones included.
            Func<string, UnityEngine.UI.Button> button = n => ((GameObject)World.Get(panel, "_canvas")).GetComponentsInChildren<UnityEngine.UI.Button>(true).First(b => b.name == n);
            button("job_button").onClick.Invoke();
            button("no_job").onClick.Invoke();
            // By the time the leave-job order has run, the local node must own the villager's ZDO.
            Assert.True(orphanZdo.IsOwner());
            Assert.True(World.Logged(orphan.GetHoverName() + " leaves its job"));
            button("close").onClick.Invoke();
        }
    }
}
