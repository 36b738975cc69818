using System.Linq;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // The jobs as a player runs them: building, pressing keys, using the panel.
    public class JobTests
    {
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
                Game.Found(x, z);

                // Hired for coins, given the Haul job on its card.
                var villager = Game.Hire(x, z, open: true);
                Assign(villager.DisplayName(), "Haul");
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
                Assert.Null(Game.Near("Wood", x + 10f, z + 4f));
                Assert.Equal(3, held.Where(i => i.m_shared.m_name == "$item_wood").Sum(i => i.m_stack));
            }
            finally
            {
                Game.Clear(x, z, 50f, was);
            }
        }
    }
}
