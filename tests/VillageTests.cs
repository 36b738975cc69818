using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Npc;
using Jalnolor.Villagers;
using UnityEngine;
using Xunit;

namespace Jalnolor.Tests
{
    // NPC villages, reserved and previewed from the console as a player with the cheats on types
    // it, then built and peopled by their drivers when the player goes there. Works at its own x
    // and takes down the village it made.
    public class VillageTests
    {
        private const float X = 49000f;

        [Fact]
        public void AVillageReservedFromTheConsoleIsBuiltAndPeopledWhenThePlayerGoesThere()
        {
            Game.Ensure();
            var was = Game.Player.transform.position;
            Vector3 village = default;
            try
            {
                GameHost.Goto(Game.Player, X, 0f);
                GameHost.Look(Game.Player, X, 10f);

                // A bad count previews nothing; a village is reserved 200 m ahead, and once more
                // into the same zone is refused.
                var said = Game.Cheating("jalnolor_npcseed abc", "jalnolor_village 200", "jalnolor_village 200");
                Assert.True(ZoneSystem.instance.FindClosestLocation(NpcVillageLocation.LocationName, Game.Player.transform.position, out var reserved));
                village = reserved.m_position;
                Assert.Contains("0 spot(s) would take a village", said);
                Assert.Contains($"a village is reserved at ({village.x:F0}, {village.z:F0}) - walk there to see it build", said);
                Assert.Contains("that zone already holds a location - aim somewhere else or farther", said);
                Assert.Equal(200f, Utils.DistanceXZ(village, Game.Player.transform.position), 1);
                Assert.DoesNotContain(Colony.Instances, c => c != null && Utils.DistanceXZ(c.transform.position, village) < 30f);

                // The player goes there: the zone loads, the hearth stands, and the bootstrap lays
                // the hamlet around it and peoples it.
                said = Game.Cheating("jalnolor_gotovillage");
                Assert.Contains($"off to a village at ({village.x:F0}, {village.z:F0}) - it will build as you arrive", said);
                Assert.Equal(20f, Utils.DistanceXZ(Game.Player.transform.position, village), 1);
                Colony colony = null;
                for (int i = 0; i < 30 && (colony == null || colony.State.BootstrapVersion == 0 || colony.State.DiscoveredAt == 0L); i++)
                {
                    PlayerLoop.Seconds(1f);
                    colony = Colony.Instances.SingleOrDefault(c => c != null && Utils.DistanceXZ(c.transform.position, village) < 1f);
                }
                Assert.NotNull(colony);
                var state = colony.State;
                Assert.True(state.IsNpc);
                Assert.NotEqual(0, state.BootstrapVersion);
                Assert.NotEqual(0L, state.DiscoveredAt);
                Assert.Equal(NpcHearthPrefab.PrefabName, colony.GetComponent<ZNetView>().GetPrefabName());

                // Its chests stand, registered with the village and stocked.
                var chests = GameHost.Objects("piece_chest_wood").Where(c => Utils.DistanceXZ(c.transform.position, village) <= HamletPlan.Radius).ToList();
                Assert.NotEmpty(chests);
                var registered = state.GetStructures().Select(s => s.Id).ToList();
                Assert.All(chests, c => Assert.Contains(c.GetComponent<ZNetView>().GetZDO().m_uid, registered));
                Assert.True(chests.Sum(c => c.GetComponent<Container>().GetInventory().NrOfItems()) > 0);

                // Its villagers are its members, each with the village's work queued.
                var folk = state.GetMembers(ColonyMemberKind.Villager);
                var villagers = GameHost.Objects(VillagerLifecycle.PrefabName).Where(v => Utils.DistanceXZ(v.transform.position, village) < 30f).ToList();
                Assert.InRange(folk.Count, 1, 5);
                Assert.Equal(folk.OrderBy(id => id.ID), villagers.Select(v => v.GetComponent<ZNetView>().GetZDO().m_uid).OrderBy(id => id.ID));
                Assert.All(villagers, v => Assert.Contains(new VillagerState(v.GetComponent<ZNetView>().GetZDO()).GetQueue(), job => job.StartsWith("npc-")));
            }
            finally
            {
                if (village != default)
                {
                    Game.Sweep(village.x, village.z, 60f);
                    ZoneSystem.instance.m_locationInstances.Remove(ZoneSystem.GetZone(village));
                }
                Game.Player.transform.position = was;
                PlayerLoop.Frame();
            }
        }
    }
}
