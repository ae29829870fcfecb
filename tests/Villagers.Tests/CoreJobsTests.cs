/*
 * Integration tests for the villager systems, each of which starts with World.Boot and builds a
 * small village at its own x coordinate. Each test stands the local player at a point with
 * StandAt, types `spawn` through Spawn to place pieces relative to that point, and then advances
 * game time with Session.Step, Run or RunUntil before it checks component state, ZDO values and
 * World.Logged lines. Spawn finds the new instance by comparing the objects of the requested type
 * before and after the command, so StandAt must come first. Static switches such as
 * Death.Permadeath, AutoDoor.Enabled, Crafting.Enabled and ZNet.m_dedicated, and the VillagersApi
 * event handlers, are shared across tests, so the tests that change them restore them in finally
 * blocks. Graves that a test queues are removed again with ForgetGrave.
 */
using System.Linq;
using UnityEngine;
using Villagers.Example;
using Xunit;

namespace Villagers.Tests
{
    // Each job runs around its own spot, far (over 250 m) from the others, so villages never meet.
    public class CoreJobsTests : System.IDisposable
    {
        // Each test hands the player back at the origin, where the world started.
        public void Dispose() => StandAt(0f);

        // Stands the player at a spot facing north; `spawn` then places things 2 m ahead.
        private static void StandAt(float x, float z = 0f)
        {
            var p = Player.m_localPlayer;
            p.transform.position = new Vector3(x, 0f, z);
            // The rotation is reset as well as the position, because `spawn` places pieces along
            // the player's facing. With the identity rotation, forward is +z, so standing at
            // (1000, 0) puts the next piece near (1000, 2).
            p.transform.rotation = Quaternion.identity;
        }

        // Types `spawn <prefab>` and returns the new instance's component, nearest the player.
        private static T Spawn<T>(string prefab) where T : Component
        {
            // This snapshot is what separates the new object from every earlier one of the same
            // type. Without it, Spawn could return a bed or chest left behind by another test.
            var before = Object.FindObjectsOfType<T>().ToList();
            Session.Type("spawn " + prefab);
            // If the command creates no new T, First throws and the test fails at this line. If
            // several new T appear, the one closest to the player is returned.
            return Object.FindObjectsOfType<T>().Where(c => !before.Contains(c))
                .OrderBy(c => Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position)).First();
        }

        // Takes a grave this test queued off its stone and out of the census, so it never returns into another test.
        private static void ForgetGrave(VillageStone stone, string name)
        {
            // The stone's grave list is kept as one ZDO string: each grave is serialized and the
            // entries are joined with ';'. Rewriting that string without the named entry removes
            // every grave with that name. If none remain, an empty string is written.
            stone.Nv.GetZDO().Set("vv_graves", string.Join(";", stone.Graves().Where(g => g.name != name).Select(g => g.Ser())));
            // The census keeps its own record of the name. If it were not cleared too, that record
            // could later re-queue the villager in a test that does not expect it.
            Census.Forget(name);
        }

        /// <summary>
        /// Finds the shared display token of an item prefab, the same string that
        /// Inventory.CountItems matches against. It is used where a test does not spell the token
        /// out, as with the seidr offerings.
        /// </summary>
        private static string ItemName(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;

        /// <summary>
        /// The `v &amp;&amp;` test uses Unity's truthiness to skip villagers whose objects have
        /// been destroyed. The 100 m radius is well under the spacing between test villages, so
        /// only the calling test's villagers are returned.
        /// </summary>
        private static VillagerBrain[] VillagersNear(Vector3 at) =>
            VillagersApi.AllVillagers().Where(v => v && Vector3.Distance(v.transform.position, at) < 100f).ToArray();

        [Fact]
        public void VillageStoneClaimsItsRadiusAndFindsBedsChestsVillagersAndGraves()
        {
            World.Boot();
            StandAt(1000f);
            // The stone lands about 2 m ahead of the player, near (1000, 2). Every distance
            // checked below is measured from that point.
            var stone = Spawn<VillageStone>("vv_village_stone");
            StandAt(1010f);
            var bed = Spawn<Bed>("bed");
            var chest = Spawn<Container>("piece_chest_wood");
            StandAt(1000f, -90f);
            // This chest lands near (1000, -88), roughly 90 m from the stone, so it should fall
            // outside the area the stone claims.
            var farChest = Spawn<Container>("piece_chest_wood");
            StandAt(1000f);
            Session.Type("vv_spawn 1");
            // Single also proves that `vv_spawn 1` recruited exactly one villager.
            var v = VillagersNear(stone.transform.position).Single();

            Assert.Same(stone, VillageStone.Nearest(v.transform.position));
            // This point is about 68 m north of the stone, and no stone is expected to claim it.
            // The stone's claim radius is therefore less than 68 m, which is also why the chest 90
            // m away is excluded.
            Assert.Null(VillageStone.Nearest(new Vector3(1000f, 0f, 70f)));
            Assert.Contains(bed, stone.VillageBeds());
            Assert.Contains(chest, stone.Chests());
            Assert.DoesNotContain(farChest, stone.Chests());
            // The hover text counts both villagers and beds, and the bed spawned at x=1010 is
            // counted.
            Assert.Contains("Villagers: 1 / beds: 1", stone.GetHoverText());

            // The console command queues a grave named Ghostly on this stone. The hover text then
            // shows its countdown, and ForgetGrave removes it before the test ends.
            Session.Type("vv_grave Ghostly 5");
            Assert.Contains(stone.Graves(), g => g.name == "Ghostly");
            Assert.Contains("Ghostly: back in", stone.GetHoverText());
            ForgetGrave(stone, "Ghostly");
        }

        [Fact]
        public void SummoningAltarRecruitsIntoAFreeBedAndRefundsWithoutOne()
        {
            World.Boot();
            StandAt(1300f);
            // The layout is a stone near (1300, 2), one bed near (1305, 2) and the altar near
            // (1300, -4). Having a single bed is what makes the later summons fail.
            var stone = Spawn<VillageStone>("vv_village_stone");
            StandAt(1305f);
            Spawn<Bed>("bed");
            StandAt(1300f, -6f);
            Spawn<SummonAltar>("vv_summon_altar");
            var inv = Player.m_localPlayer.GetInventory();
            inv.AddItem(ObjectDB.instance.GetItemPrefab("vv_seidr_swamp"), 1);
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 20);
            // These are the costs of one summon. After the first recruit the player keeps 10 of
            // the 20 wood, so the first summon takes 10 wood.
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Resin"), 10);

            Session.Type("use vv_summon_altar");
            var v = VillagersNear(stone.transform.position).Single();
            // The swamp offering produces a tier 3 villager, and the appearance values chosen at
            // recruitment are written to the ZDO.
            Assert.Equal(3, v.Tier);
            Assert.Contains(v.Npc, Recruitment.Male.Concat(Recruitment.Female));
            Assert.False(string.IsNullOrEmpty(v.NView.GetZDO().GetString("vv_hair", "")));
            Assert.Equal(v.Trait, v.NView.GetZDO().GetInt("vv_trait", -1));
            // The offering is taken along with the wood, and ItemName resolves its token.
            Assert.Equal(0, inv.CountItems(ItemName("vv_seidr_swamp")));
            Assert.Equal(10, inv.CountItems("$item_wood"));

            // The only bed is now taken: the altar turns the next offering away before taking it.
            inv.AddItem(ObjectDB.instance.GetItemPrefab("vv_seidr_meadows"), 1);
            Session.Type("use vv_summon_altar");
            // There is still only one villager, and the wood count of 10 shows that nothing was
            // charged for the refused attempt.
            Assert.Single(VillagersNear(stone.transform.position));
            Assert.Equal(10, inv.CountItems("$item_wood"));
            Assert.True(World.Logged("No free bed"));

            // A summon that reaches the server while no bed is free (a client's stale view) is refused and refunded.
            Session.Type("vv_stone 1");
            // After `vv_stone 1` the player holds two meadows offerings: the one the altar refused
            // and one more.
            Assert.Equal(2, inv.CountItems(ItemName("vv_seidr_meadows")));
            // The RPC is sent straight to the altar within 20 m of the stone (about 6 m away
            // here). This skips the client-side bed check that refused the last use. The argument
            // 5 is the tier requested.
            Object.FindObjectsOfType<SummonAltar>().Single(a => Vector3.Distance(a.transform.position, stone.transform.position) < 20f)
                .GetComponent<ZNetView>().InvokeRPC("vv_summon", 5);
            // No villager is added, because the server also finds no free bed.
            Assert.Single(VillagersNear(stone.transform.position));
            // The refund returns a plains offering for the tier 5 request and brings the wood back
            // from 10 to 20. The resin stands at 10 afterwards.
            Assert.Equal(1, inv.CountItems(ItemName("vv_seidr_plains")));
            Assert.Equal(20, inv.CountItems("$item_wood"));
            Assert.Equal(10, inv.CountItems("$item_resin"));
        }

        // Steps game time in frames of dt seconds.
        private static void Run(float seconds, float dt = 0.2f)
        {
            // This takes about seconds/dt steps. For example, Run(2.5f) at 0.2 s steps at t = 0,
            // 0.2, … 2.4, which is 13 frames.
            for (float t = 0f; t < seconds; t += dt) Loop.Step(dt);
        }

        // Steps game time in frames of dt seconds until the condition holds (or the time runs out).
        private static bool RunUntil(System.Func<bool> done, float seconds, float dt = 0.2f)
        {
            // The condition is checked before each step, so a condition that is already true costs
            // no frames at all.
            for (float t = 0f; t < seconds && !done(); t += dt) Loop.Step(dt);
            // The condition is evaluated once more after the loop. The result therefore reflects
            // the final state both on success and on timeout.
            return done();
        }

        [Fact]
        public void VillagerChopsMinesCollectsAndHaulsIntoStorage()
        {
            World.Boot();
            StandAt(1600f);
            // The layout is a stone near (1600, 2), a chest near (1604, 2), a bed near (1608, 2),
            // the beech near (1600, 12) and the rock near (1590, 10).
            var stone = Spawn<VillageStone>("vv_village_stone");
            StandAt(1604f);
            var chest = Spawn<Container>("piece_chest_wood");
            StandAt(1608f);
            Spawn<Bed>("bed");
            StandAt(1600f, 10f);
            var tree = Spawn<TreeBase>("Beech1");
            StandAt(1590f, 8f);
            var rock = Spawn<MineRock>("rock1");
            // A Storage Box for wood, out of ground-pickup range of the tree, that the player starts with one piece.
            StandAt(1600f, -30f);
            var box = Spawn<StorageBox>("vv_storage_box");
            var inv = Player.m_localPlayer.GetInventory();
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 1);
            // A deposit goes through the box's RPCs, so the step below is needed before Amount
            // shows it.
            box.UseItem(Player.m_localPlayer, inv.GetAllItems().First(i => i.m_shared.m_name == "$item_wood"));
            Session.Step(5);
            Assert.Equal(1, box.Amount);

            StandAt(1600f);
            // This forces daytime for an hour of game time, so the villager goes to work instead
            // of to bed.
            Session.Type("vv_wake 3600");
            Session.Type("vv_spawn 1");
            var v = VillagersNear(stone.transform.position).Single();
            // The blow that fells the tree is seen as one, and the villager steps out of the fall line.
            Assert.True(RunUntil(() => !tree, 240f), v.Status());
            Assert.True(World.Logged(v.Npc + ": felling blow on Beech1, stepping clear"));
            Assert.True(RunUntil(() => !TreeSafety.Danger(v.transform.position, out _), 5f));
            // This waits until every chore is done: both resources are gone, wood is in the box
            // and stone is in the chest, and the villager holds no wood.
            Assert.True(RunUntil(() => !tree && !rock && box.Amount > 1 && chest.GetInventory().CountItems("$item_stone") > 0 && v.CarriedWood == 0, 240f),
                $"{v.Status()} box={box.Amount} chest={chest.GetInventory().NrOfItems()}");
            // The starter tools wore with use; the wood went to the box, the stone to the chest.
            Assert.Contains(v.Body.GetInventory().GetAllItems(), i => HumanBody.IsTool(i, Job.Woodcutter) && i.m_durability < i.GetMaxDurability());
            Assert.Contains(v.Body.GetInventory().GetAllItems(), i => HumanBody.IsTool(i, Job.Miner) && i.m_durability < i.GetMaxDurability());
            Assert.True(World.Logged("Wood by " + v.Npc));
            // No wood reaches the chest, because the box already holds Wood and takes it all.
            Assert.Equal(0, chest.GetInventory().CountItems("$item_wood"));
            // The box holds 4: the starting piece plus the 3 wood that felling and processing this
            // Beech1 produced.
            Assert.Equal(4, box.Amount);
            Assert.Equal(3, chest.GetInventory().CountItems("$item_stone"));

            // A villager a metre off a felling strip's centre line steps out on its own side.
            var at = new Vector3(1700f, 0f, 0f);
            // This marks a felling strip running north from (1700, 0, 0).
            TreeSafety.Felling(at, Vector3.forward);
            // The test point is 1 m east of the centre line and 5 m along the strip, which lies
            // inside the danger zone.
            Assert.True(TreeSafety.Danger(at + new Vector3(1f, 0f, 5f), out Vector3 safe));
            // The safe spot ends up more than 2.5 m east of the centre line, so the villager is
            // pushed out on the east side, where it already was, and never across the fall line.
            Assert.True(safe.x > at.x + 2.5f, safe.ToString());
        }

        [Fact]
        public void StorageBoxTakesOneItemTypeThroughItsRpcsAndPicksUpMatchingDrops()
        {
            World.Boot();
            StandAt(2200f);
            var box = Spawn<StorageBox>("vv_storage_box");
            var player = Player.m_localPlayer;
            var inv = player.GetInventory();
            // Emptying the inventory makes each CountItems below count only what this test added.
            inv.RemoveAll();
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Flint"), 30);
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Resin"), 4);

            // Deposit: the hotbar item goes in whole and sets the box's type; another type is turned away.
            box.UseItem(player, inv.GetAllItems().First(i => i.m_shared.m_name == "$item_flint"));
            Session.Step(5);
            // The first deposit decides the box's item type, and it is recorded by prefab name.
            Assert.Equal("Flint", box.Prefab);
            Assert.Equal(30, box.Amount);
            Assert.Equal(0, inv.CountItems("$item_flint"));
            box.UseItem(player, inv.GetAllItems().First(i => i.m_shared.m_name == "$item_resin"));
            Session.Step(5);
            Assert.Equal(30, box.Amount);
            Assert.Equal(4, inv.CountItems("$item_resin"));
            // The refused resin deposit leaves both the box amount and the player's 4 resin
            // unchanged.
            Assert.True(World.Logged("This box holds"));

            // Withdraw (Use): a stack comes out in front of the box and into the player's inventory.
            Session.Type("use vv_storage_box");
            Assert.Equal(0, box.Amount);
            // All 30 flint come back out in one use, and none of them are left in the box.
            Assert.Equal(30, inv.CountItems("$item_flint"));

            // Matching drops on the ground nearby go into the box once they have lain for the delay; others stay.
            var flint = Object.Instantiate(ObjectDB.instance.GetItemPrefab("Flint"), box.transform.position + new Vector3(6f, 0f, 0f), Quaternion.identity);
            flint.GetComponent<ItemDrop>().SetStack(7);
            var resin = Object.Instantiate(ObjectDB.instance.GetItemPrefab("Resin"), box.transform.position + new Vector3(6f, 0f, 1f), Quaternion.identity);
            Session.Step(20);
            // After 20 session steps the flint has not been taken yet, which shows the pickup
            // delay at work.
            Assert.Equal(0, box.Amount);
            Assert.True(RunUntil(() => box.Amount == 7, 10f));
            // The picked-up drop object is destroyed, so Unity's truthiness reports false.
            Assert.False(flint);
            Assert.True(resin);
            // The leftover resin drop is removed through its ZNetView, so it does not linger in
            // the shared world.
            resin.GetComponent<ZNetView>().Destroy();
        }

        [Fact]
        public void VillagersTakeBedsSleepAtNightHealThereAndRestWhenHurt()
        {
            World.Boot();
            StandAt(2500f);
            var stone = Spawn<VillageStone>("vv_village_stone");
            StandAt(2506f);
            var bedA = Spawn<Bed>("bed");
            StandAt(2494f);
            var bedB = Spawn<Bed>("bed");
            StandAt(2500f);
            Session.Type("vv_wake 3600");
            Session.Type("vv_spawn 2");
            var vs = VillagersNear(stone.transform.position);
            Assert.Equal(2, vs.Length);
            // Reads the bed ID that the villager has claimed, which is 0 when the key is missing.
            long BedOf(VillagerBrain v) => v.NView.GetZDO().GetLong("vv_bed", 0);

            // Badly hurt by day: he rests at his bed until healed, then goes back to work.
            var hurt = vs[0];
            // 40% of maximum health counts as badly hurt. Within 5 s the villager enters Rest,
            // even though it is daytime.
            hurt.Body.SetHealth(hurt.Body.GetMaxHealth() * 0.4f);
            Assert.True(RunUntil(() => hurt.St == State.Rest, 5f));
            Assert.True(RunUntil(() => hurt.St != State.Rest, 60f));
            // He leaves Rest only when he is fully healed, with 0.999 allowing for float rounding.
            Assert.True(hurt.Body.GetHealthPercentage() >= 0.999f);

            // At night both walk to their own beds, lie down and heal there.
            vs[1].Body.SetHealth(vs[1].Body.GetMaxHealth() * 0.7f);
            // This forces night for 600 s of game time.
            Session.Type("vv_sleep 600");
            Assert.True(RunUntil(() => vs.All(v => v.St == State.Sleep && v.Status().Contains("(asleep)")), 60f), vs[0].Status() + " / " + vs[1].Status());
            // Both sequences are sorted before they are compared, so the result does not depend on
            // which villager took which bed. It checks that the two villagers claimed the two
            // distinct beds.
            Assert.Equal(new[] { bedA, bedB }.Select(b => (long)b.GetComponent<ZNetView>().GetZDO().m_uid.ID).OrderBy(x => x), vs.Select(BedOf).OrderBy(x => x));
            foreach (var v in vs)
            {
                // The bed ZDO IDs are matched with the long value that BedOf stores, to find each
                // villager's own bed.
                var bed = new[] { bedA, bedB }.Single(b => b.GetComponent<ZNetView>().GetZDO().m_uid.ID == BedOf(v));
                Assert.True(Vector3.Distance(v.transform.position, bed.transform.position) < 1.5f);
            }
            // The second villager came in at 70% health and heals while asleep.
            Assert.True(RunUntil(() => vs[1].Body.GetHealthPercentage() >= 0.999f, 30f));
            Session.Type("vv_wake 3600");
            // Forcing day again wakes both villagers within 5 s.
            Assert.True(RunUntil(() => vs.All(v => v.St != State.Sleep), 5f));
        }

        [Fact]
        public void DeadVillagerLeavesACrateAndAGraveReturnsWeakenedAndTheCensusRequeuesTheLost()
        {
            World.Boot();
            StandAt(2800f);
            var stone = Spawn<VillageStone>("vv_village_stone");
            StandAt(2805f);
            Spawn<Bed>("bed");
            StandAt(2795f);
            // Two beds are spawned so that a bed stays free for the villager when it is later
            // re-queued by the census and comes back.
            Spawn<Bed>("bed");
            StandAt(2800f);
            Session.Type("vv_wake 3600");
            Session.Type("vv_spawn 1");
            var v = VillagersNear(stone.transform.position).Single();
            string name = v.Npc;
            v.Body.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 5);
            var at = v.transform.position;

            var hit = new HitData();
            hit.m_damage.m_slash = 1000f;
            // 1000 slash damage is enough to kill the villager outright.
            v.Body.Damage(hit);
            Session.Step(5);
            Assert.False(v);
            // The crate is found by the vv_deathcrate ZDO tag, which is set to the dead villager's
            // name.
            var crate = Object.FindObjectsOfType<Container>().Single(c => c.GetComponent<ZNetView>().GetZDO().GetString("vv_deathcrate", "") == name);
            Assert.True(Vector3.Distance(crate.transform.position, at) < 1f);
            // The crate receives the 5 wood the villager was carrying when it died.
            Assert.Equal(5, crate.GetInventory().CountItems("$item_wood"));
            var grave = stone.Graves().Single(g => g.name == name);
            double wait = Death.RespawnDays * EnvMan.instance.m_dayLengthSec;
            // The return time is now plus RespawnDays game days. The lower bound allows up to 1 s
            // to have passed during Step(5).
            Assert.InRange(grave.due - ZNet.instance.GetTimeSeconds(), wait - 1, wait);

            // After RespawnDays the villager is back at the stone, weakened.
            Assert.True(RunUntil(() => VillagersNear(stone.transform.position).Any(x => x.Npc == name), (float)wait + 30f, 1f));
            var back = VillagersNear(stone.transform.position).Single(x => x.Npc == name);
            Assert.True(back.Weakened);
            // This assumes a full maximum health of 100, and allows 1 point of margin over 100
            // times WeakHealth.
            Assert.True(back.Body.GetMaxHealth() < 100f * Death.WeakHealth + 1f, back.Body.GetMaxHealth().ToString());
            Session.Step(120);
            // The grave entry is cleared once its villager has come back.
            Assert.DoesNotContain(stone.Graves(), g => g.name == name);

            // A villager whose body is lost without dying is re-queued by the census.
            Session.Type("vv_census");
            back.NView.Destroy();
            Session.Type("vv_census");
            // A due time of 0 means the lost villager is queued to return at once, as the next
            // RunUntil confirms within 30 s.
            Assert.Contains(Census.Keeper().Graves(), g => g.name == name && g.due == 0);
            Assert.True(RunUntil(() => VillagersApi.AllVillagers().Any(x => x.Npc == name), 30f, 1f));
            Assert.True(RunUntil(() => !Census.Keeper().Graves().Any(g => g.name == name), 30f, 1f));

            // With Permadeath a dead villager is gone: no grave, no return.
            Death.Permadeath = true;
            try
            {
                var again = VillagersApi.AllVillagers().Single(x => x.Npc == name);
                again.Body.Damage(hit);
                Session.Step(5);
                // No stone holds a grave under the name.
                Assert.DoesNotContain(VillageStone.All.SelectMany(s => s.Graves()), g => g.name == name);
                Session.Type("vv_census");
                Run(60f, 1f);
                // Even a census pass followed by 60 s of game time does not bring the villager
                // back.
                Assert.DoesNotContain(VillagersApi.AllVillagers(), x => x && x.Npc == name);
            }
            finally { Death.Permadeath = false; }
        }

        [Fact]
        public void AddOnApiReportsSpawnsDepositsAndCanTakeOverATick()
        {
            World.Boot();
            StandAt(3100f);
            var stone = Spawn<VillageStone>("vv_village_stone");
            StandAt(3105f);
            Spawn<Bed>("bed");
            var chest = Spawn<Container>("piece_chest_wood");
            StandAt(3100f);
            Session.Type("vv_wake 3600");
            var spawned = new System.Collections.Generic.List<VillagerBrain>();
            var deposits = new System.Collections.Generic.List<int>();
            int overridden = 0;
            System.Action<VillagerBrain> onSpawn = b => spawned.Add(b);
            System.Action<VillagerBrain, int> onDeposit = (b, n) => deposits.Add(n);
            // The handler counts each call and claims the tick only for villagers of this test's
            // stone. Once the counter has been incremented, the comparison is true.
            System.Func<VillagerBrain, VillageStone, bool> takeOver = (b, s) => s == stone && ++overridden > 0;
            VillagersApi.VillagerSpawned += onSpawn;
            VillagersApi.WoodDeposited += onDeposit;
            try
            {
                Session.Type("vv_spawn 1");
                var v = VillagersNear(stone.transform.position).Single();
                Assert.Equal(new[] { v }, spawned);
                Assert.Contains(v, VillagersApi.AllVillagers());
                Assert.Same(stone, VillagersApi.NearestVillage(v.transform.position));
                // In this test the server runs locally, so the server peer ID is the local UID.
                Assert.Equal(ZNet.GetUID(), VillagersApi.ServerPeerId());

                // Cargo in hand goes to the chest, and the deposit is reported.
                v.Body.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 6);
                // The villager carries the 6 wood to the nearby chest. WoodDeposited reports how
                // much was deposited, and the total across all reports is 6.
                Assert.True(RunUntil(() => deposits.Count > 0, 60f), v.Status());
                Assert.Equal(6, deposits.Sum());
                Assert.Equal(6, chest.GetInventory().CountItems("$item_wood"));

                // An add-on that takes over the tick holds the villager in its own state.
                VillagersApi.OverrideTick += takeOver;
                // While the handler returns true, the villager is held in State.Addon.
                Assert.True(RunUntil(() => v.St == State.Addon, 5f));
                Assert.True(overridden > 0);
                VillagersApi.OverrideTick -= takeOver;
                // Removing the handler hands the tick back, and the villager leaves State.Addon.
                Assert.True(RunUntil(() => v.St != State.Addon, 5f));
            }
            finally
            {
                VillagersApi.VillagerSpawned -= onSpawn;
                VillagersApi.WoodDeposited -= onDeposit;
                // Removing a delegate that is already gone does nothing. The handler is removed
                // here again so that a failed assertion cannot leave it attached.
                VillagersApi.OverrideTick -= takeOver;
            }
        }

        [Fact]
        public void JobBoardPanelShowsStockAndSavesTargetsThatTheServerApplies()
        {
            World.Boot();
            StandAt(3400f);
            var stone = Spawn<VillageStone>("vv_village_stone");
            StandAt(3404f);
            var chest = Spawn<Container>("piece_chest_wood");
            chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 12);
            StandAt(3400f, 6f);
            var board = Spawn<JobBoard>("vv_job_board");
            // These steps give the server time to count the 12 wood in the chest before the panel
            // is opened.
            Session.Step(80);

            Session.Type("use vv_job_board");
            Assert.True(JobBoardUI.IsOpen);
            // Each row's label uses rich-text markup, so the Wood row is found by the end of its
            // label text. Inactive leftovers from earlier panels are skipped. The row is the
            // label's parent.
            var row = Object.FindObjectsOfType<UnityEngine.UI.Text>().Single(t => t.text.EndsWith(">Wood</size></color>") && t.gameObject.activeInHierarchy).transform.parent;
            var texts = row.GetComponentsInChildren<UnityEngine.UI.Text>();
            var fields = row.GetComponentsInChildren<UnityEngine.UI.InputField>();
            // The second Text in the row shows the current stock.
            Assert.Equal("12", texts[1].text);
            // The two fields are Max and then Min, and they show the defaults of 200 and 50.
            Assert.Equal(new[] { "200", "50" }, fields.Select(f => f.text));

            // Edit Max and Min and Save: the board's targets change through vv_setTargets and the panel closes.
            fields[0].text = "20";
            fields[1].text = "5";
            Object.FindObjectsOfType<UnityEngine.UI.Button>().Single(b => b.GetComponentInChildren<UnityEngine.UI.Text>().text == "Save").onClick.Invoke();
            Session.Step(2);
            Assert.False(JobBoardUI.IsOpen);
            Assert.Equal(20, board.Targets()["Wood"].max);
            Assert.Equal(5, board.Targets()["Wood"].min);
            // With 12 wood against a Max of 20, Need reports 1 for Wood.
            Assert.Equal(1, JobBoard.Need(stone, "Wood"));

            // Opened again, the board shows the saved targets.
            Session.Type("use vv_job_board");
            Assert.True(JobBoardUI.IsOpen);
            row = Object.FindObjectsOfType<UnityEngine.UI.Text>().Single(t => t.text.EndsWith(">Wood</size></color>") && t.gameObject.activeInHierarchy).transform.parent;
            Assert.Equal(new[] { "20", "5" }, row.GetComponentsInChildren<UnityEngine.UI.InputField>().Select(f => f.text));
            // Only the active Close button is taken. Another panel's Close button can be present
            // but inactive.
            Object.FindObjectsOfType<UnityEngine.UI.Button>().Single(b => b.gameObject.activeInHierarchy && b.GetComponentInChildren<UnityEngine.UI.Text>().text == "Close").onClick.Invoke();
            Session.Step(2);
            Assert.False(JobBoardUI.IsOpen);

            // The server recounts the village's stock.
            chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 10);
            Session.Step(80);
            // After 10 more wood the village holds 22. That is at or above the Max of 20, so Need
            // drops to 0.
            Assert.Equal(22, board.Current("Wood"));
            Assert.Equal(0, JobBoard.Need(stone, "Wood"));
        }

        [Fact]
        public void RosterBoardListsEachVillagerAndResetsAStuckOne()
        {
            World.Boot();
            StandAt(3700f);
            var stone = Spawn<VillageStone>("vv_village_stone");
            StandAt(3705f);
            Spawn<Bed>("bed");
            StandAt(3700f, 6f);
            var board = Spawn<RosterBoard>("vv_roster_board");
            Session.Type("vv_wake 3600");
            // The second argument asks for a tier 4 villager, which the roster labels as Mountain.
            Session.Type("vv_spawn 1 4");
            var v = VillagersNear(stone.transform.position).Single();
            v.Body.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Resin"), 3);

            Session.Type("use vv_roster_board");
            Assert.True(RosterUI.IsOpen);
            // The roster's body text begins with the villager count. Single fails if that text
            // occurs twice.
            string text = Object.FindObjectsOfType<UnityEngine.UI.Text>().Select(t => t.text).Single(t => t.StartsWith("1 villager(s)"));
            Assert.Contains($"<b>{v.Npc}</b>   HP {v.Body.GetHealth():0} / max {v.Body.GetMaxHealth():0}", text);
            Assert.Contains($"{v.St} - job {v.Job}", text);
            // The roster shows "None" for trait 0 and otherwise the trait's name.
            Assert.Contains("Tier 4 (Mountain)  Perk: " + (v.Trait == 0 ? "None" : v.TraitName), text);
            Assert.Contains("Gear: ", text);
            Assert.Contains("armorragschest", text);
            // The Carrying line must mention 3 resin before the next comma or line break.
            Assert.Matches("Carrying: [^\\n]*\\b3 [^,\\n]*resin", text);

            // The window's Reset button sends a villager stuck far out back to the stone.
            v.transform.position = stone.transform.position + new Vector3(120f, 0f, 0f);
            Object.FindObjectsOfType<UnityEngine.UI.Button>().Single(b => b.GetComponentInChildren<UnityEngine.UI.Text>().text == "Reset " + v.Npc).onClick.Invoke();
            // The button handler runs synchronously, so the villager is already back within 5 m of
            // the stone without any stepping.
            Assert.True(Vector3.Distance(v.transform.position, stone.transform.position) < 5f);
            Assert.Contains(v.Npc, RosterUI.Status);

            // A reset request over vv_roster_reset, as a remote player near the board sends it.
            v.transform.position = stone.transform.position + new Vector3(120f, 0f, 0f);
            var pkg = new ZPackage();
            // The package holds the villager's name, the board's position and a sender name,
            // written in that order.
            pkg.Write(v.Npc); pkg.Write(board.transform.position); pkg.Write("Remote");
            ((Jotunn.Entities.CustomRPC)typeof(RosterBoard).GetField("_reset", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null))
                .SendPackage(VillagersApi.ServerPeerId(), pkg);
            Session.Step(5);
            Assert.True(Vector3.Distance(v.transform.position, stone.transform.position) < 5f);
            Assert.Contains(v.Npc, RosterUI.Status);

            // The roster's own Close button is identified by its parent object, vv_roster.
            Object.FindObjectsOfType<UnityEngine.UI.Button>().Single(b => b.GetComponentInChildren<UnityEngine.UI.Text>().text == "Close" && b.transform.parent.name == "vv_roster").onClick.Invoke();
            Assert.False(RosterUI.IsOpen);
        }

        [Fact]
        public void VillagersHarvestAndReplantCropsFeedTheFireAndRunTheSmelter()
        {
            World.Boot();
            StandAt(4000f);
            var stone = Spawn<VillageStone>("vv_village_stone");
            StandAt(4005f);
            Spawn<Bed>("bed");
            StandAt(4000f, 4f);
            var chest = Spawn<Container>("piece_chest_wood");
            // The chest holds the fuel and the ore that the fire and the smelter draw on.
            foreach (var (item, n) in new[] { ("Wood", 20), ("CopperOre", 3), ("Coal", 10) })
                chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), n);
            StandAt(3990f, 6f);
            // The layout is the fire near (3990, 8), the smelter near (4010, 8) and the carrot
            // near (4000, 16). All three lie within about 15 m of the stone.
            var fire = Spawn<Fireplace>("fire_pit");
            StandAt(4010f, 6f);
            var smelter = Spawn<Smelter>("smelter");
            StandAt(4000f, 14f);
            var crop = Spawn<Pickable>("Pickable_Carrot");
            var cropAt = crop.transform.position;
            StandAt(4000f);
            Session.Type("vv_wake 3600");
            Session.Type("vv_spawn 1");
            var v = VillagersNear(stone.transform.position).Single();
            var inv = chest.GetInventory();

            // This waits for the full cycle: 3 copper bars smelted from 3 ore, the carrot stored,
            // and nothing left in hand. The timeout is 300 s.
            Assert.True(RunUntil(() => inv.CountItems("$item_copper") == 3 && inv.CountItems("$item_carrot") == 1 && v.CarriedWood == 0, 300f), v.Status());
            // The crop was picked and a seedling planted in its place.
            Assert.False(crop);
            // The seedling must stand within 10 cm of the picked carrot's position.
            Assert.Contains(Object.FindObjectsOfType<Plant>(), p => Vector3.Distance(p.transform.position, cropAt) < 0.1f);
            // The smelter took the ore and coal from the chest and its output was emptied and stored.
            Assert.Equal(0, inv.CountItems("$item_copperore"));
            Assert.True(inv.CountItems("$item_coal") < 10);
            // Zero output is queued in the smelter, so every smelted bar has been taken out.
            Assert.Equal(0, smelter.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_spawnAmount));
            // The fire was fed with wood from storage.
            Assert.True(World.Logged(v.Npc + " at fire_pit: added "));
            Assert.True(inv.CountItems("$item_wood") < 20);
        }

        [Fact]
        public void OpenDoorsCloseAfterTheDelayWhenNobodyIsNearAndTheMapShowsVillagersAndGraves()
        {
            World.Boot();
            StandAt(4300f);
            var door = Spawn<Door>("wood_door");
            var state = door.GetComponent<ZNetView>().GetZDO();
            Session.Type("use wood_door");
            // A door state of 1 is open and 0 is closed.
            Assert.Equal(1, state.GetInt(ZDOVars.s_state));
            // Someone standing in the doorway holds it open.
            var player = Player.m_localPlayer;
            // The player stands 1 m below the door's origin, inside the doorway, which counts as
            // someone near the door.
            player.transform.position = door.transform.position - Vector3.up;
            // The door is held open for 3 s longer than the close delay.
            Run(AutoDoor.Delay + 3f);
            Assert.Equal(1, state.GetInt(ZDOVars.s_state));
            StandAt(4300f);
            // Once the player has moved away, the door closes within 3 s.
            Assert.True(RunUntil(() => state.GetInt(ZDOVars.s_state) == 0, 3f));
            Assert.True(World.Logged("[Villagers][door] auto-closed wood_door"));

            // Map pins: one per villager, one per grave with its countdown.
            StandAt(4320f);
            var stone = Spawn<VillageStone>("vv_village_stone");
            StandAt(4325f);
            Spawn<Bed>("bed");
            // Both beds spawn at the same spot, near (4325, 2).
            Spawn<Bed>("bed");
            StandAt(4320f);
            Session.Type("vv_spawn 1");
            var v = VillagersNear(stone.transform.position).Single();
            Session.Type("vv_grave Hrafn 10");
            Session.Step(50);
            // The minimap's pin list is private, so World.Get reads it.
            var pins = (System.Collections.Generic.List<Minimap.PinData>)World.Get(Minimap.instance, "m_pins");
            var pin = pins.Single(p => p.m_name == v.Npc);
            // Villager pins use the Icon3 pin type.
            Assert.Equal(Minimap.PinType.Icon3, pin.m_type);
            // The server sends the pins every 2 s: right after a send the pin stands where the villager is.
            Assert.True(RunUntil(() => Vector3.Distance(pin.m_pos, v.transform.position) < 3f, 5f, Session.FrameSeconds));
            var grave = pins.Single(p => p.m_name.StartsWith("Hrafn (dead, back in "));
            Assert.Equal(Minimap.PinType.Death, grave.m_type);
            // The grave pin is placed exactly on its stone.
            Assert.Equal(stone.transform.position, grave.m_pos);
            ForgetGrave(stone, "Hrafn");

            // With AutoClose off, a villager that opens a door on its way to bed closes it behind itself.
            AutoDoor.Enabled = false;
            try
            {
                StandAt(4300f, 400f);
                // The hut runs north: the stone near (4300, 402), the door near (4300, 407) and
                // the bed near (4300, 412).
                var hutStone = Spawn<VillageStone>("vv_village_stone");
                StandAt(4300f, 405f);
                var hutDoor = Spawn<Door>("wood_door");
                StandAt(4300f, 410f);
                Spawn<Bed>("bed");
                StandAt(4300f, 400f);
                Session.Type("vv_spawn 1");
                var sleeper = VillagersNear(hutStone.transform.position).Single();
                Session.Type("vv_sleep 600");
                // Wherever it wandered, it walks to bed from 2 m short of the door.
                Assert.True(RunUntil(() => sleeper.St == State.Sleep, 30f), sleeper.Status());
                // Placing the sleeper 2 m south of the door, on the stone's side, forces it
                // through the door to reach the bed on the north side.
                sleeper.transform.position = hutDoor.transform.position - 2f * Vector3.forward;
                Assert.True(RunUntil(() => World.Logged(sleeper.Npc + ": closed wood_door behind me"), 60f), sleeper.Status());
                // The door's state is 0, so it is closed.
                Assert.Equal(0, hutDoor.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state));
                Session.Type("vv_wake 3600");
            }
            finally { AutoDoor.Enabled = true; }
        }

        [Fact]
        public void DedicatedServerPicksUpFlagFilesFromTheConfigFolder()
        {
            World.Boot();
            StandAt(4600f);
            Spawn<VillageStone>("vv_village_stone");
            StandAt(4605f);
            Spawn<Bed>("bed");
            Spawn<Bed>("bed");
            // Flag writes a flag file into the BepInEx config folder, runs 2.5 s of game time so
            // the server can poll for it, and returns the path. A caller can then check that the
            // file was consumed.
            string Flag(string name, string text = "")
            {
                System.IO.File.WriteAllText(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, name), text);
                Run(2.5f);
                return System.IO.Path.Combine(BepInEx.Paths.ConfigPath, name);
            }
            // The flags are only picked up as a dedicated server, so the flag is forced on and
            // reset in finally.
            ZNet.instance.m_dedicated = true;
            try
            {
                // The sleep flag file is removed once it has been read, and forced night applies
                // at once.
                Assert.False(System.IO.File.Exists(Flag("vv_sleep.flag", "300")));
                Assert.True(VillagerBrain.IsSleepTime());
                Flag("vv_wake.flag", "3600");
                Assert.False(VillagerBrain.IsSleepTime());
                Assert.True(World.Logged("test flag vv_wake.flag: forcing wake for 3600 s"));

                var keeper = Census.Keeper();
                // This snapshot lets Except isolate the one villager that the spawn flag adds.
                var before = VillagersApi.AllVillagers();
                // The flag text "1 2" asks for one recruit of tier 2.
                Flag("vv_spawn.flag", "1 2");
                var recruit = VillagersApi.AllVillagers().Except(before).Single();
                Assert.Equal(2, recruit.Tier);
                // The recruit is placed at the census keeper's stone.
                Assert.Same(keeper, VillageStone.Nearest(recruit.transform.position));
                Assert.True(World.Logged($"spawn flag: recruited {recruit.Npc} (tier 2)"));

                Flag("vv_roster.flag");
                Assert.True(World.Logged("[Villagers][roster] test dump:"));
                Assert.True(World.Logged("[Villagers][census] census: "));

                Flag("vv_requeue.flag", "Ormhild f");
                // The trailing "f" queues the grave as female.
                Assert.Contains(keeper.Graves(), g => g.name == "Ormhild" && g.female == 1);
                ForgetGrave(keeper, "Ormhild");

                Flag("vv_expedition.flag", "recall " + recruit.Npc);
                Assert.True(World.Logged("[Villagers][expedition] test flag: recall " + recruit.Npc + " -> "));

                // The shutdown flag is consumed, saves the world synchronously and starts the
                // application quitting.
                Assert.False(System.IO.File.Exists(Flag("vv_shutdown.flag")));
                Assert.True(World.Logged("World saved"));
                Assert.True(World.Logged("[Villagers] world saved (sync) for shutdown"));
                Assert.True(Application.quitting);
            }
            finally { ZNet.instance.m_dedicated = false; }
        }

        [Fact]
        public void ExpeditionPortalSendsVillagersAwayAndTheyReturnWithAHaul()
        {
            World.Boot();
            StandAt(4900f);
            var stone = Spawn<VillageStone>("vv_village_stone");
            StandAt(4905f);
            Spawn<Bed>("bed");
            Spawn<Bed>("bed");
            var chest = Spawn<Container>("piece_chest_wood");
            chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 50);
            // 100 wood are stocked in two adds of 50.
            chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 50);
            StandAt(4895f, 10f);
            var portal = Spawn<ExpeditionPortal>("vv_expedition_portal");
            StandAt(4900f);
            Session.Type("vv_wake 3600");
            Session.Type("vv_spawn 2");
            var vs = VillagersNear(stone.transform.position);
            // Reads a villager's expedition state from its ZDO. In this test, 1 follows a send
            // order, 2 follows departure through the portal and 0 follows the return.
            int State(VillagerBrain x) => x.NView.GetZDO().GetInt(ExpeditionPortal.KState, 0);

            // Forced: the villager walks to the portal, is away for the trip, and comes back with a haul.
            // A trip cancelled on the way leaves no walk clock behind: sent again later, it walks in.
            var a = vs[0];
            Session.Type($"vv_expedition send {a.Npc} 20");
            Run(1f);
            // This recall comes 1 s into the first trip, before the villager reaches the portal.
            Session.Type($"vv_expedition recall {a.Npc}");
            // 91 s pass before the second send order.
            Run(91f);
            Session.Type($"vv_expedition send {a.Npc} 20");
            // A new send order sets the state to 1 immediately, without any stepping.
            Assert.Equal(1, State(a));
            Assert.True(RunUntil(() => State(a) == 2, 60f));
            // Session.Lines is read under its own lock. The departure line must carry "(walked
            // in)", so the villager walked to the portal on the second send.
            lock (Session.Lines) Assert.Contains(Session.Lines, l => l.Contains($"[Villagers][expedition] {a.Npc}: DEPARTED through the portal") && l.Contains("(walked in)"));
            Assert.True(RunUntil(() => State(a) == 0, 30f));
            Assert.True(World.Logged($"[Villagers][expedition] {a.Npc}: RETURNED through the portal"));
            // After the return, the KCd value stored in the ZDO is positive.
            Assert.True(a.NView.GetZDO().GetFloat(ExpeditionPortal.KCd, 0f) > 0f);
            // The villager reappears within 3 m of the portal.
            Assert.True(Vector3.Distance(a.transform.position, portal.transform.position) < 3f);
            // The haul is either still in the villager's hands or already logged as deposited.
            Assert.True(a.CarriedWood > 0 || World.Logged($"{a.Npc} deposited"));

            // Automatic: with a Job Board, the other villager goes for the board's biggest shortfall (stone; wood is stocked).
            StandAt(4900f, 6f);
            Spawn<JobBoard>("vv_job_board");
            var b = vs[1];
            Assert.True(RunUntil(() => State(b) != 0, 40f));
            // The board's default targets make Stone the chosen target for the second villager.
            Assert.Equal("Stone", b.NView.GetZDO().GetString(ExpeditionPortal.KTarget, ""));
            Assert.True(RunUntil(() => State(b) == 2, 60f));
            Session.Type($"vv_expedition recall {b.Npc}");
            // A recall during the trip brings the villager back within 5 s.
            Assert.True(RunUntil(() => State(b) == 0, 5f));
            Assert.True(World.Logged($"[Villagers][expedition] {b.Npc}: RETURNED through the portal"));
        }

        [Fact]
        public void WhenEnabledVillagersCraftAtTheWorkbenchAndBuildTheHut()
        {
            World.Boot();
            var placed = new System.Collections.Generic.List<GameObject>();
            // Each placed piece is recorded in order, so the checks below can compare names, order
            // and position.
            System.Action<VillageStone, GameObject> onPlaced = (st, go) => placed.Add(go);
            // The config's Crafting.Enabled and Building.Enabled, and a two-piece hut blueprint as read from Blueprints/hut4x4.vvbp.
            Crafting.Enabled = true;
            VillageStone.BuildingEnabled = true;
            // The blueprint is parsed from an inline string. Its first line is a comment, and each
            // of the other two lines is one piece.
            CorePlugin.Hut = Blueprint.Parse("hut4x4", "# floor, then a beam on it\nwood_floor_1x1;0;0;0;0\nwood_beam_1;0;1;0;90\n");
            VillagersApi.PiecePlaced += onPlaced;
            try
            {
                StandAt(5200f);
                var stone = Spawn<VillageStone>("vv_village_stone");
                StandAt(5205f);
                Spawn<Bed>("bed");
                StandAt(5200f, -6f);
                var chest = Spawn<Container>("piece_chest_wood");
                chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 20);
                // The chest stocks the materials that both the crafting and the building draw
                // from.
                chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Flint"), 5);
                StandAt(5190f, -6f);
                Spawn<CraftingStation>("piece_workbench");
                StandAt(5200f);
                Session.Type("vv_wake 3600");
                Session.Type("vv_spawn 1");
                var v = VillagersNear(stone.transform.position).Single();
                var inv = chest.GetInventory();

                Assert.True(RunUntil(() => inv.CountItems("$item_axeflint") == 1 && placed.Count == 2, 200f), v.Status() + " placed " + placed.Count);
                // Together the axe and the two pieces use 4 of the 20 wood and 2 of the 5 flint.
                Assert.Equal(16, inv.CountItems("$item_wood"));
                Assert.Equal(3, inv.CountItems("$item_flint"));
                // The villager's name is recorded as the crafter of the flint axe.
                Assert.Equal(v.Npc, inv.GetAllItems().Single(i => i.m_shared.m_name == "$item_axeflint").m_crafterName);
                // The pieces are placed in blueprint order.
                Assert.Equal(new[] { "wood_floor_1x1", "wood_beam_1" }, placed.Select(Utils.GetPrefabName));
                // The floor piece must stand within 1 cm of a point 8 m ahead of the stone.
                Assert.True(Vector3.Distance(placed[0].transform.position, stone.transform.position + stone.transform.forward * 8f) < 0.01f);
                Assert.Equal("2/2", stone.BuildProgress());
            }
            finally
            {
                Crafting.Enabled = false;
                VillageStone.BuildingEnabled = false;
                // These restores put the config switches, the hut blueprint and the handler back
                // as they were, for the other tests.
                CorePlugin.Hut = null;
                VillagersApi.PiecePlaced -= onPlaced;
            }
        }
    }
}
