using System.Linq;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // Farm as a player runs it: a field staked in hoed earth, seed brought to the store, a farmer sows, the crop
    // grows and is reaped, and the harvest ends in the chest.
    public class FarmTests
    {
        [Fact]
        public void AFarmerSowsTheFieldFromTheStoreAndReapsIntoTheChest()
        {
            Game.Ensure();
            const float x = 23000f, z = 0f;
            var was = Game.Player.transform.position;
            var key = ModConfig.ColonyScreenHotkey.Value;
            GameHost.Goto(Game.Player, x, z);
            try
            {
                Game.Found(x, z);

                // A chest and a field staked in hoed earth, both registered.
                var chest = Content.Spawn("piece_chest_wood", new Vector3(x - 6f, 0f, z)).GetComponent<Container>();
                GameHost.Look(Game.Player, x - 6f, z);
                Press(ModConfig.StructureScreenHotkey.Value, KeyCode.LeftControl);
                Press(key);
                Assert.True(GameHost.Place(Game.Player, "cultivate_v2", x + 8f, z));
                Assert.True(GameHost.Place(Game.Player, "Jalnolor_Field", x + 8f, z));
                GameHost.Look(Game.Player, x + 8f, z);
                Press(ModConfig.StructureScreenHotkey.Value, KeyCode.LeftControl);

                // Hired, given Farm (and Haul, which files what it carries), carrots chosen to grow.
                var villager = Game.Hire(x, z);
                Assign(villager.DisplayName(), "Farm", "Haul");
                Press(KeyCode.Alpha3);
                Click("Farm");
                Click("Choose items ›");
                Click("$item_carrot");

                // The mistake: no seed in store. Once at work (a night owl sleeps until evening) the card says
                // what is missing, and nothing is sown.
                Press(KeyCode.Alpha2);
                Click(villager.DisplayName());
                for (int i = 0; i < 240 && !GameHost.Screen().Any(l => l.Contains("needs $item_ca")); i++) PlayerLoop.Seconds(5f);
                Assert.Contains(GameHost.Screen(), l => l.Contains("needs $item_ca"));
                Assert.Empty(GameHost.Objects("sapling_carrot"));
                Press(key);

                // Seed by the chest: hauled in, drawn, sown; within a day the carrots are reaped into the chest.
                Content.Spawn("CarrotSeeds", new Vector3(x - 4f, 0f, z + 3f));
                Content.Spawn("CarrotSeeds", new Vector3(x - 4f, 0f, z + 3.5f));
                Content.Spawn("CarrotSeeds", new Vector3(x - 3.5f, 0f, z + 3f));
                for (int i = 0; i < 120 && Game.Held(chest, "$item_carrot") < 3; i++) PlayerLoop.Seconds(10f);
                Assert.InRange(Game.Held(chest, "$item_carrot"), 3, 6);
                Assert.Equal(0, Game.Held(chest, "$item_carrotseeds"));
            }
            finally
            {
                Game.Clear(x, z, 50f, was);
            }
        }
    }
}
