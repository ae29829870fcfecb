using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Villagers.Example;
using Xunit;

namespace Villagers.Tests
{
    // The village's jobs from the start, each test in its own corner of the shared world.
    public class VillagersJobsTests : System.IDisposable
    {
        private static Player Me => Player.m_localPlayer;
        private readonly Vector3 _home;

        // Each test runs in daylight with the villagers' activity logged, and leaves the player where it found it.
        public VillagersJobsTests()
        {
            World.Boot();
            _home = Me.transform.position;
            Villagers.ModConfig.VerboseLog.Value = true;
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
        }

        public void Dispose()
        {
            Me.transform.position = _home;
            EnvMan.instance.m_debugTimeOfDay = false;
        }

        /// <summary>Stands the player two metres short of a spot and spawns the prefab there, as the console does.</summary>
        private static GameObject Place(string prefab, Vector3 at)
        {
            Me.transform.rotation = Quaternion.identity;
            Me.transform.position = at - Vector3.forward * 2f - Vector3.up;
            Session.Type("spawn " + prefab);
            return Object.FindObjectsOfType<ZNetView>().Select(v => v.gameObject)
                .Where(g => g.transform.parent == null && Utils.GetPrefabName(g) == prefab)
                .OrderBy(g => Vector3.Distance(g.transform.position, at)).First();
        }

        private static void Put(GameObject chest, string item, int amount) =>
            chest.GetComponent<Container>().GetInventory().AddItem(ZNetScene.instance.GetPrefab(item), amount);

        private static Button[] Buttons(object panel, string name) =>
            ((GameObject)World.Get(panel, "_canvas")).GetComponentsInChildren<Button>(true).Where(b => b.name == name).ToArray();

        [Fact]
        public void HornRecruitsAHiredNewcomer()
        {
            var at = new Vector3(3000f, 0f, 0f);
            var horn = Place("VillageHorn_Velsavik", at);
            Place("bed", at + new Vector3(6f, 0f, 0f));
            var pantry = Place("VillagePantry_Velsavik", at + new Vector3(0f, 0f, 6f));
            Me.transform.position = at + new Vector3(-3f, 0f, 0f);

            // Without food in the pantry the horn's panel says what is missing.
            Session.Type("use VillageHorn_Velsavik");
            var panel = Object.FindObjectOfType<Villagers.UI.RecruitPanel>();
            Assert.Contains("No food", ((TMPro.TextMeshProUGUI)World.Get(panel, "_status")).text);
            Put(pantry, "Raspberry", 10);
            Me.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Coins"), 900);

            // Three candidates answer; hiring the first takes its price in coins.
            Session.Step(5);
            var cards = (System.Collections.IList)World.Get(panel, "_cards");
            Assert.Equal(3, cards.Count);
            var first = (RecruitProfile)World.Get(cards[0], "Profile");
            var second = (RecruitProfile)World.Get(cards[1], "Profile");
            Buttons(panel, "hire")[0].onClick.Invoke();
            Assert.Equal(900 - first.Cost, VillageHorn.CountCoins(Me));
            Assert.True(World.Logged(first.Name + " hired for " + first.Cost + " coins"));

            // The newcomer comes after the arrival time and joins the village at once.
            Session.Step((int)(Villagers.ModConfig.WandererArrivalSeconds.Value / Session.FrameSeconds) + 60);
            var newcomer = Villager.All.Single(v => v.GetHoverName() == first.Name);
            Assert.False(newcomer.IsWanderer);
            Assert.True(World.Logged("'" + first.Name + "' reaches the horn and joins the village."));

            // An offer another peer saw before it was taken is stale: its coins come back.
            horn.GetComponent<ZNetView>().InvokeRPC("velsavik_horn_hire", 1, second.Pack());
            Assert.Equal(900 - first.Cost + second.Cost, VillageHorn.CountCoins(Me));
        }

        /// <summary>Steps frames until the condition holds (at most the given seconds); whether it held.</summary>
        private static bool Until(System.Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds && !done(); t += Session.FrameSeconds) Session.Step();
            return done();
        }

        [Fact]
        public void VillagerEatsSitsAndSleepsInItsBed()
        {
            var env = EnvMan.instance;
            var at = new Vector3(3000f, 0f, 300f);
            var pantry = Place("VillagePantry_Velsavik", at + new Vector3(6f, 0f, 0f));
            Put(pantry, "Raspberry", 10);
            var villager = Place("Villager_Velsavik", at).GetComponent<Villager>();
            Me.transform.position = at + new Vector3(0f, 0f, -20f);

            // Hungry, it walks to the pantry and eats the berries, humblest food first.
            villager.SetFood(20f);
            Assert.True(Until(() => villager.GetFood() >= 40f, 60f));
            Assert.True(pantry.GetComponent<Container>().GetInventory().CountItems("$item_raspberry") < 10);
            Assert.True(World.Logged("'" + villager.GetHoverName() + "' eats"));

            // At leisure it takes the free chair near home.
            var chair = Place("piece_chair", at + new Vector3(-4f, 0f, 0f)).GetComponent<Chair>();
            Me.transform.position = at + new Vector3(0f, 0f, -20f);
            Assert.True(Until(() => villager.IsSeated(), 60f));
            Assert.True(chair.IsInUse());

            // Given a job, it gets up and walks to its workplace.
            var lodge = Place("WoodcutterLodge_Velsavik", at + new Vector3(-6f, 0f, -8f)).GetComponent<Workplace>();
            Put(lodge.gameObject, "AxeStone", 1);
            villager.OrderJob(Villagers.VillageWorld.GetId(lodge));
            Me.transform.position = at + new Vector3(0f, 0f, -20f);
            Assert.True(Until(() => villager.GetState() == VillagerState.Chopping, 60f));
            Assert.False(villager.IsSeated());
            Assert.False(chair.IsInUse());
            float morale = villager.GetMorale(), warmth = villager.GetWarmth();

            // At night it claims the free bed, lies down in it and rests; needs keep moving.
            var bed = Place("bed", at + new Vector3(0f, 0f, 8f)).GetComponent<Bed>();
            Me.transform.position = at + new Vector3(0f, 0f, -20f);
            env.m_debugTime = 0.9f;
            Assert.True(Until(() => villager.InBed(), 60f));
            Assert.Equal(Villagers.VillageWorld.GetId(bed), villager.GetBedId());
            Assert.StartsWith(villager.GetHoverName() + "'s bed", bed.GetHoverText());
            Assert.False(chair.IsInUse());
            Session.Step(40);
            Assert.NotEqual(morale, villager.GetMorale());
            Assert.True(villager.GetWarmth() < warmth);

            // Morning gets it up again.
            env.m_debugTime = 0.4f;
            Assert.True(Until(() => !villager.InBed(), 5f));
        }

        [Fact]
        public void HallAssignsJobsAndCallsToTheHorn()
        {
            var at = new Vector3(3000f, 0f, 600f);
            Place("VillageHall_Velsavik", at);
            var horn = Place("VillageHorn_Velsavik", at + new Vector3(15f, 0f, 0f));
            var lodge = Place("WoodcutterLodge_Velsavik", at + new Vector3(-8f, 0f, 0f)).GetComponent<Workplace>();
            var villager = Place("Villager_Velsavik", at + new Vector3(0f, 0f, 6f)).GetComponent<Villager>();
            Me.transform.position = at + new Vector3(0f, 0f, -3f);

            // The hall lists the villager; Job then the lodge gives it the woodcutter's job.
            Session.Type("use VillageHall_Velsavik");
            var panel = Object.FindObjectOfType<Villagers.UI.VillageHallPanel>();
            Assert.Equal(villager.GetHoverName(), ((TMPro.TextMeshProUGUI)World.Get(((System.Collections.IList)World.Get(panel, "_rows"))[0], "Name")).text);
            Buttons(panel, "job_button")[0].onClick.Invoke();
            Buttons(panel, "choice_0")[0].onClick.Invoke();
            Session.Step(5);
            Assert.Equal(Villagers.VillageWorld.GetId(lodge), villager.GetJobId());
            Assert.Contains("Woodcutter: " + villager.GetHoverName(), lodge.GetComponent<Container>().GetHoverText());

            // Leave its job: no job, and it stays idle.
            Buttons(panel, "job_button")[0].onClick.Invoke();
            Buttons(panel, "no_job")[0].onClick.Invoke();
            Session.Step(5);
            Assert.False(villager.HasJob());
            Assert.True(villager.ManualIdle);

            // Call: it walks to the horn and waits there.
            Buttons(panel, "call_button")[0].onClick.Invoke();
            Assert.True(Until(() => villager.GetState() == VillagerState.WaitingAtHorn, 60f));
            Assert.True(Utils.DistanceXZ(villager.transform.position, horn.transform.position) < 6f);
        }

        [Fact]
        public void WoodcutterMakesTheChosenProductAndCatchesUp()
        {
            string products = Villagers.ModConfig.WoodProducts.Value;
            Villagers.ModConfig.WoodProducts.Value = "Wood:4, FineWood:6@1";
            try
            {
                var at = new Vector3(3000f, 0f, 900f);
                var lodge = Place("WoodcutterLodge_Velsavik", at).GetComponent<Workplace>();
                Put(lodge.gameObject, "AxeStone", 1);
                var store = Place("VillageStorehouse_Velsavik", at + new Vector3(10f, 0f, 0f));
                var villager = Place("Villager_Velsavik", at + new Vector3(0f, 0f, 5f)).GetComponent<Villager>();
                villager.OrderJob(Villagers.VillageWorld.GetId(lodge));
                Me.transform.position = at + new Vector3(0f, 0f, -3f);

                // Alt+Use opens the work panel; fine wood needs a better axe than the stone one.
                lodge.GetComponent<Container>().Interact(Me, false, true);
                var panel = Object.FindObjectOfType<Villagers.UI.WorkPanel>();
                Buttons(panel, "choose")[1].onClick.Invoke();
                Assert.Equal("FineWood", lodge.SelectedProduct.Name);
                Assert.True(Until(() => villager.GetState() == VillagerState.NoTrees, 20f));
                Assert.Contains("Needs a better axe (tier 1)", lodge.GetComponent<Container>().GetHoverText());

                // Wood it can make: it swings at the work spot and the lodge fills.
                Buttons(panel, "choose")[0].onClick.Invoke();
                Assert.True(Until(() => lodge.CountItem("Wood") >= 2, 60f));
                Assert.Equal(VillagerState.Chopping, villager.GetState());

                // Back after three days away: one day (OfflineMaxDays) of work is made up.
                var ai = villager.GetComponent<VillagerAI>();
                float worked = 1f * EnvMan.instance.m_dayLengthSec * 0.5f * villager.Efficiency() * villager.JobSpeed * villager.TraitWorkPower;
                int expected = 0;
                var axe = lodge.GetBestTool();
                int strokes = Mathf.FloorToInt(axe.m_durability / (axe.m_shared.m_useDurabilityDrain * Villagers.ModConfig.ToolWearPerItem.Value));
                while (worked >= 4f && expected < strokes) { worked -= 4f; expected++; }
                villager.SetLastActive(ZNet.instance.GetTime().AddDays(-3).Ticks);
                typeof(VillagerAI).GetField("_catchUpDone", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(ai, false);
                Session.Step(2);
                Assert.True(World.Logged(villager.GetHoverName() + " worked while nobody was around: " + expected + " "));

                // In the evening the lodge's wood is carried to the storehouse.
                EnvMan.instance.m_debugTime = 0.85f;
                Assert.True(Until(() => store.GetComponent<Container>().GetInventory().CountItems("$item_wood") >= expected, 60f));
                Assert.Equal(0, lodge.CountItem("Wood"));
            }
            finally
            {
                Villagers.ModConfig.WoodProducts.Value = products;
            }
        }

        [Fact]
        public void VillagerArmsFightsFleesAndDies()
        {
            var at = new Vector3(3000f, 0f, 1200f);
            var armory = Place("VillageArmory_Velsavik", at + new Vector3(5f, 0f, 0f));
            Put(armory, "Club", 1);
            var lodge = Place("WoodcutterLodge_Velsavik", at + new Vector3(-6f, 0f, 0f)).GetComponent<Workplace>();
            var villager = Place("Villager_Velsavik", at).GetComponent<Villager>();
            villager.OrderJob(Villagers.VillageWorld.GetId(lodge));
            Me.transform.position = at + new Vector3(0f, 0f, -10f);

            // It fetches the club from the armory, then meets a greyling with it.
            Assert.True(Until(() => villager.GetBest(Villagers.Gear.IsMeleeWeapon) != null, 30f));
            Assert.Equal(0, armory.GetComponent<Container>().GetInventory().NrOfItems());
            var greyling = Place("Greyling", villager.transform.position + new Vector3(0f, 0f, 6f)).GetComponent<Character>();
            Me.transform.position = at + new Vector3(0f, 0f, -10f);
            Assert.True(Until(() => greyling.IsDead(), 30f));
            Assert.True(World.Logged("'" + villager.GetHoverName() + "' hits"));

            // One too strong for it is fled from.
            var troll = Place("Greyling", villager.transform.position + new Vector3(0f, 0f, 6f)).GetComponent<Character>();
            troll.SetMaxHealth(villager.GetMaxHealth() * 10f);
            troll.SetHealth(troll.GetMaxHealth());
            Me.transform.position = at + new Vector3(0f, 0f, -10f);
            Assert.True(Until(() => villager.GetState() == VillagerState.Fleeing, 5f));
            Assert.True(Until(() => Vector3.Distance(troll.transform.position, villager.transform.position) > 15f, 20f));

            // Killed, it drops its gear, frees its workplace and every peer hears of it, with a death pin.
            string name = villager.GetHoverName();
            Vector3 where = villager.transform.position;
            villager.Damage(new HitData { m_damage = new DamageTypes { m_blunt = 10000f } });
            Session.Step(2);
            Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => d.m_itemData.m_shared.m_name == "$item_club" && Vector3.Distance(d.transform.position, where) < 3f);
            Assert.Equal("", Villagers.VillageWorld.WorkClaim.GetHolderName(lodge));
            Assert.True(World.Logged("Villager '" + name + "' died at"));
            var pins = (System.Collections.IEnumerable)World.Get(Minimap.instance, "m_pins");
            Assert.Contains(pins.Cast<Minimap.PinData>(), p => p.m_type == Minimap.PinType.Death && p.m_name == name + " (villager)");
            Object.Destroy(troll.gameObject);
        }

        [Fact]
        public void VillagerWalksThroughDoorsAndGetsUnstuck()
        {
            float delay = Villagers.ModConfig.UnstuckTeleportDelay.Value;
            try
            {
                var at = new Vector3(3000f, 0f, 1500f);
                var door = Place("wood_door", at + new Vector3(0f, 0f, 5f));
                var villager = Place("Villager_Velsavik", at).GetComponent<Villager>();
                Me.transform.position = at + new Vector3(10f, 0f, 0f);

                // Called through a doorway: on its own agent's map, it opens the door, passes and closes it behind itself.
                villager.Warp(at);
                villager.OrderRecall(at + new Vector3(0f, 0f, 14f));
                Session.Step(2);
                Assert.Equal(Villagers.VillagerNavMesh.Agent, villager.GetComponent<VillagerAI>().m_pathAgentType);
                string name = "'" + villager.GetHoverName() + "'";
                Assert.True(Until(() => villager.GetState() == VillagerState.WaitingAtHorn, 30f));
                Assert.True(World.Logged(name + " opens wood_door."));
                Assert.True(Until(() => World.Logged(name + " closes wood_door behind itself."), 5f));
                Assert.Equal(0, door.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state));

                // Hobbled, it is stuck: it steps aside, then jumps, then appears at its goal after UnstuckTeleportDelay.
                Villagers.ModConfig.UnstuckTeleportDelay.Value = 15f;
                villager.m_walkSpeed = villager.m_runSpeed = 0f;
                var spot = at + new Vector3(20f, 0f, 14f);
                villager.OrderRecall(spot);
                Assert.True(Until(() => Utils.DistanceXZ(villager.transform.position, spot) < 5f, 30f));
                Assert.True(World.Logged(name + " is stuck at"));
                Assert.True(World.Logged("(try 1): steps aside."));
                Assert.True(World.Logged("(try 2): steps aside and jumps."));
                Assert.True(World.Logged(name + " makes no progress for 15 s: appears at"));

                // A chain of path markers, each placed by the player and linked to the one before, is followed.
                villager.m_walkSpeed = 1.6f;
                villager.m_runSpeed = 7f;
                for (int i = 0; i < 3; i++)
                    Place("VillagePathMarker_Velsavik", at + new Vector3(12f - 6f * i, 0f, 20f)).GetComponent<Piece>().SetCreator(Me.GetPlayerID());
                Me.transform.position = at + new Vector3(10f, 0f, 0f);
                villager.OrderRecall(at + new Vector3(-15f, 0f, 22f));
                Assert.True(Until(() => World.Logged(name + " follows the path markers to"), 5f));
                Assert.True(Until(() => villager.GetState() == VillagerState.WaitingAtHorn, 30f));
            }
            finally
            {
                Villagers.ModConfig.UnstuckTeleportDelay.Value = delay;
            }
        }

        [Fact]
        public void WanderersWaitAtTheHornAndAreWelcomedOrSentAway()
        {
            var at = new Vector3(3000f, 0f, 1800f);
            var horn = Place("VillageHorn_Velsavik", at);
            var panel = Object.FindObjectOfType<Villagers.UI.VillagerPanel>();
            foreach (bool welcome in new[] { true, false })
            {
                // A hire whose profile cannot be read brings a wanderer from afar, who walks to the horn and waits.
                var zdo = horn.GetComponent<ZNetView>().GetZDO();
                zdo.Set("velsavik_horn_hired", "?");
                zdo.Set("velsavik_horn_pending", ZNet.instance.GetTime().Ticks);
                var known = Villager.All.ToList();
                Assert.True(Until(() => Villager.All.Any(v => !known.Contains(v)), 5f));
                var wanderer = Villager.All.Single(v => !known.Contains(v));
                Assert.True(wanderer.IsWanderer);
                Assert.True(Utils.DistanceXZ(wanderer.transform.position, at) > 40f);
                Assert.True(Until(() => wanderer.GetState() == VillagerState.WaitingAtHorn, 90f));
                Assert.True(Utils.DistanceXZ(wanderer.transform.position, at) < 8f);

                // Use on it opens its panel: welcome it, or send it away.
                Me.transform.position = wanderer.transform.position + new Vector3(0f, 0f, -2f);
                Session.Type("use Villager_Velsavik");
                ((Button)World.Get(panel, welcome ? "_welcome" : "_sendAway")).onClick.Invoke();
                Session.Step(2);
                if (welcome)
                {
                    Assert.False(wanderer.IsWanderer);
                    Assert.True(World.Logged("'" + wanderer.GetHoverName() + "' is welcomed into the village."));
                }
                else
                    Assert.True(Until(() => wanderer == null, 150f));
                Me.transform.position = at + new Vector3(0f, 0f, -3f);
            }
        }

        [Fact]
        public void StokerFeedsTheSmelterAndBringsBackItsOutput()
        {
            var at = new Vector3(3000f, 0f, 2100f);
            var shed = Place("StokerShed_Velsavik", at).GetComponent<Workplace>();
            Put(shed.gameObject, "CopperOre", 2);
            Put(shed.gameObject, "Coal", 4);
            var smelter = Place("smelter", at + new Vector3(6f, 0f, 0f)).GetComponent<Smelter>();
            var villager = Place("Villager_Velsavik", at + new Vector3(0f, 0f, 4f)).GetComponent<Villager>();
            villager.OrderJob(Villagers.VillageWorld.GetId(shed));
            Me.transform.position = at + new Vector3(0f, 0f, -3f);

            // Alt+Use: the shed's panel lists the smelter; a machine can be ignored and tended again.
            shed.GetComponent<Container>().Interact(Me, false, true);
            var panel = Object.FindObjectOfType<Villagers.UI.WorkPanel>();
            var row = ((GameObject)World.Get(panel, "_canvas")).GetComponentsInChildren<Button>(true).Single(b => b.name == "station_0");
            row.onClick.Invoke();
            Assert.False(shed.IsTended(smelter));
            Session.Step(60);
            Assert.Equal(0f, smelter.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel));
            row.onClick.Invoke();
            Assert.True(shed.IsTended(smelter));

            // Tended, it carries coal and ore to the smelter, and brings the copper back to the shed.
            Assert.True(Until(() => shed.CountItem("Copper") >= 2, 120f));
            Assert.Equal(0, shed.CountItem("CopperOre"));
            Assert.True(shed.CountItem("Coal") < 4);

            // The shed is torn down while its panel is open: the panel closes.
            ZNetScene.instance.Destroy(shed.gameObject);
            Session.Step(1);
            Assert.False(((GameObject)World.Get(panel, "_canvas")).activeSelf);
        }

        [Fact]
        public void CaretakerFuelsFiresRepairsPiecesAndToolsAndSortsTheDrawers()
        {
            var at = new Vector3(3000f, 0f, 2400f);
            var workshop = Place("CaretakerWorkshop_Velsavik", at).GetComponent<Workplace>();
            Put(workshop.gameObject, "Coal", 10);
            // A brazier low on coal and a worn floor, both built by the player.
            var brazier = Place("piece_brazierfloor01", at + new Vector3(6f, 0f, 0f));
            var floor = Place("wood_floor_1x1", at + new Vector3(-6f, 0f, 0f));
            brazier.GetComponent<Piece>().SetCreator(Me.GetPlayerID());
            floor.GetComponent<Piece>().SetCreator(Me.GetPlayerID());
            floor.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, 20f);
            var villager = Place("Villager_Velsavik", at + new Vector3(0f, 0f, 4f)).GetComponent<Villager>();
            villager.OrderJob(Villagers.VillageWorld.GetId(workshop));
            Me.transform.position = at + new Vector3(0f, 0f, -3f);

            // It fetches coal from the workshop for the brazier, then mends the floor.
            float fuel = brazier.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel);
            Assert.True(Until(() => brazier.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel) > fuel + 1f, 60f));
            Assert.True(workshop.CountItem("Coal") < 10);
            Assert.True(Until(() => floor.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health) >= 100f, 60f));
            Assert.True(World.Logged("'" + villager.GetHoverName() + "' repairs wood_floor_1x1."));

            // A worn axe in a lodge nearby is taken to the workshop, mended and put back.
            var lodge = Place("WoodcutterLodge_Velsavik", at + new Vector3(0f, 0f, 12f)).GetComponent<Workplace>();
            Put(lodge.gameObject, "AxeStone", 1);
            var axe = lodge.GetBestTool();
            axe.m_durability = 5f;
            Me.transform.position = at + new Vector3(0f, 0f, -3f);
            Assert.True(Until(() => lodge.GetBestTool() is { } back && back.m_durability >= back.GetMaxDurability(), 90f));
            // Worn again, and the lodge filled up while the axe is away: the mended axe ends in the workshop.
            lodge.GetBestTool().m_durability = 5f;
            Assert.True(Until(() => lodge.GetBestTool() == null, 90f));
            while (lodge.GetComponent<Container>().GetInventory().GetEmptySlots() > 0) Put(lodge.gameObject, "Wood", 50);
            Assert.True(Until(() => workshop.GetComponent<Container>().GetInventory().GetAllItems()
                .Any(i => i.m_shared.m_name == axe.m_shared.m_name && i.m_durability >= i.GetMaxDurability()), 90f));
            ZNetScene.instance.Destroy(lodge.gameObject);

            // In the evening what the storehouse holds goes into the drawer slot stocked with it.
            var store = Place("VillageStorehouse_Velsavik", at + new Vector3(-10f, 0f, 8f));
            Put(store, "Wood", 30);
            var drawer = Place("piece_chest_wood", at + new Vector3(-10f, 0f, 14f)).AddComponent<ItemDrawers.Drawer>();
            drawer.m_items[0] = "Wood";
            Me.transform.position = at + new Vector3(0f, 0f, -3f);
            EnvMan.instance.m_debugTime = 0.85f;
            Assert.True(Until(() => drawer.m_counts[0] == 30, 200f));
            Assert.Equal(0, store.GetComponent<Container>().GetInventory().CountItems("$item_wood"));
            Assert.True(Until(() => World.Logged("'" + villager.GetHoverName() + "' sorted 30 item(s) into the drawers tonight."), 30f));
        }

        [Fact]
        public void FarmerHarvestsAndSowsByCropPriority()
        {
            var at = new Vector3(3000f, 0f, 2700f);
            var farm = Place("VillageFarm_Velsavik", at).GetComponent<Workplace>();
            Put(farm.gameObject, "Cultivator", 1);
            Put(farm.gameObject, "TurnipSeeds", 5);
            // Tilled ground beside the farm, with one ripe turnip on it.
            Heightmap.FindHeightmap(at).Cultivate(at + new Vector3(6f, 0f, 0f), 2f);
            var ripe = Place("Pickable_Turnip", at + new Vector3(6f, 0f, 0f));
            var villager = Place("Villager_Velsavik", at + new Vector3(0f, 0f, 4f)).GetComponent<Villager>();
            villager.OrderJob(Villagers.VillageWorld.GetId(farm));
            Me.transform.position = at + new Vector3(0f, 0f, -3f);

            // Alt+Use: the farm's crop priorities, one step up for turnips.
            farm.GetComponent<Container>().Interact(Me, false, true);
            var panel = Object.FindObjectOfType<Villagers.UI.WorkPanel>();
            var turnips = Villagers.FarmCrops.All.Single(c => c.SeedName == "TurnipSeeds");
            int priority = farm.CropPriority(turnips);
            Buttons(panel, "more")[0].onClick.Invoke();
            Assert.Equal(priority + 1, farm.CropPriority(turnips));

            // The farmer picks the ripe turnip and sows the tilled ground from the farm's seeds.
            Assert.True(Until(() => ripe == null || !ripe.GetComponent<Pickable>().CanBePicked(), 60f));
            Assert.True(Until(() => Object.FindObjectsOfType<Plant>().Any(p => Utils.DistanceXZ(p.transform.position, at + new Vector3(6f, 0f, 0f)) < 2.5f), 60f));
            Assert.True(farm.CountItem("TurnipSeeds") < 5);
        }
    }
}
