using System.Linq;
using UnityEngine;
using Villagers.Example;
using Xunit;

namespace Villagers.Tests
{
    public class DefenseTests
    {
        private static bool StepUntil(System.Func<bool> done, int frames = 1200)
        {
            for (int i = 0; i < frames && !done(); i++) Session.Step();
            return done();
        }

        [Fact]
        public void VillagerFightsAThreatInReachOrRetreatsToShelterWhenHurt()
        {
            World.Boot();
            Assert.True(World.Logged("Villagers.Defense loaded (everyone defends)"));
            // One housed villager at a Village Stone (a homeless one never reaches the hook).
            Session.Type("vv_clear");
            bool ownStone = !VillageStone.Nearest(Player.m_localPlayer.transform.position);
            if (ownStone) Session.Type("spawn vv_village_stone");
            Session.Type("spawn bed");
            var bed = Object.FindObjectsOfType<Bed>().Last();
            Session.Type("vv_spawn 1");
            var v = VillagersApi.AllVillagers().Single();

            // No threat: Tick returns false and the core's own work loop runs.
            Session.Step(40);
            Assert.NotEqual(State.Addon, v.St);
            Assert.False(World.Logged(v.Npc + " sees"));

            // A greyling in reach: the villager arms itself as a guard and strikes with the held club.
            Session.Type("vv_spawncreature Greyling");
            var greyling = Character.GetAllCharacters().Single(c => c.m_name == "$enemy_greyling");
            Assert.True(StepUntil(() => greyling.GetHealth() < greyling.GetMaxHealth()), "the greyling was never hit");
            Assert.True(World.Logged("[Villagers] " + v.Npc + " sees $enemy_greyling -> defend"));
            Assert.Equal(State.Addon, v.St);
            Assert.Equal(Job.Guard, v.Job);
            Assert.Equal(greyling.gameObject, v.Target);
            Assert.Equal("$item_club", v.Held.m_shared.m_name);
            Assert.Equal(20f - 12f, greyling.GetHealth());
            Assert.True(v.Held.m_durability < v.Held.GetMaxDurability());

            // Below FleeHealthFraction it retreats to the village's free bed instead.
            v.Body.SetHealth(v.Body.GetMaxHealth() * 0.1f);
            Session.Step(40);
            Assert.Equal(Job.Retreat, v.Job);
            Assert.Equal(bed.gameObject, v.Target);
            Assert.Equal(20f - 12f, greyling.GetHealth());

            // Healed, it fights on; once the threat is dead the core takes the villager back.
            v.Body.SetHealth(v.Body.GetMaxHealth());
            Assert.True(StepUntil(() => !greyling), "the greyling was never killed");
            Session.Step(20);
            Assert.NotEqual(State.Addon, v.St);

            Session.Type("vv_clear");
            bed.GetComponent<ZNetView>().Destroy();
            if (ownStone) VillageStone.Nearest(Player.m_localPlayer.transform.position).GetComponent<ZNetView>().Destroy();
            Session.Step();
        }
    }
}
