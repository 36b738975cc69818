using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Villagers;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // The jobs as a player runs them: building, pressing keys, using the panel.
    public class JobTests
    {
        private static GameObject Near(string prefab, float x, float z) =>
            GameHost.Objects(prefab).FirstOrDefault(o => Utils.DistanceXZ(o.transform.position, new Vector3(x, 0f, z)) < 1f);

        [Fact]
        public void AHiredHaulerCarriesWoodFromTheGroundIntoTheRegisteredChest()
        {
            Game.Ensure();
            const float x = 5000f, z = 0f;
            var was = Game.Player.transform.position;
            var key = ModConfig.ColonyScreenHotkey.Value;
            GameHost.Goto(Game.Player, x, z);
            try
            {
                PlayerLoop.Seconds(12f);
                Assert.True(GameHost.Place(Game.Player, "Jalnolor_ColonyHearth", x, z));
                var hearth = Near("Jalnolor_ColonyHearth", x, z).GetComponent<ZNetView>().GetZDO();
                for (int frame = 0; frame < 1500 && !Kolony.Sorted(hearth); frame++) PlayerLoop.Frame();

                // Hired for coins, given the Haul job on its card.
                Assert.True(GameHost.Give(Game.Player, "Coins", 50));
                Press(key);
                Press(KeyCode.Alpha2);
                Press(KeyCode.N, KeyCode.LeftControl);
                var villager = Villager.Instances.Single(v => Utils.DistanceXZ(v.transform.position, new Vector3(x, 0f, z)) < 20f);
                Click(villager.DisplayName());
                Click("Work");
                Click("+ Add job");
                Click("Haul");
                Press(key);

                // A chest, registered by looking at it with Ctrl and the structure key, and wood lying about.
                var chest = Content.Spawn("piece_chest_wood", new Vector3(x + 6f, 0f, z));
                GameHost.Look(Game.Player, x + 6f, z);
                Press(ModConfig.StructureScreenHotkey.Value, KeyCode.LeftControl);
                Press(key);
                for (int i = 0; i < 3; i++) Content.Spawn("Wood", new Vector3(x + 10f, 0f, z + 4f));

                // Within a day (a night owl sleeps until evening) the wood is in the chest.
                var held = chest.GetComponent<Container>().GetInventory().GetAllItems();
                for (int i = 0; i < 120 && held.Where(i2 => i2.m_shared.m_name == "$item_wood").Sum(i2 => i2.m_stack) < 3; i++)
                    PlayerLoop.Seconds(10f);
                Assert.Null(Near("Wood", x + 10f, z + 4f));
                Assert.Equal(3, held.Where(i => i.m_shared.m_name == "$item_wood").Sum(i => i.m_stack));
            }
            finally
            {
                foreach (var thing in GameHost.Objects())
                    if (thing != Game.Player.gameObject && Utils.DistanceXZ(thing.transform.position, new Vector3(x, 0f, z)) < 50f)
                        ZNetScene.instance.Destroy(thing);
                Game.Player.transform.position = was;
                PlayerLoop.Frame();
            }
        }
    }
}
