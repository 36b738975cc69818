using System.Linq;
using Jalnolor.Villagers;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // Dressing as a player runs it: a job's gear names a helmet and a chest piece, and its villager fetches them
    // from the registered chest and wears them.
    public class DressTests
    {
        [Fact]
        public void AVillagerFetchesTheArmourItsJobNamesFromTheChestAndWearsIt()
        {
            Game.Ensure();
            const float x = 45000f, z = 0f;
            var was = Game.Player.transform.position;
            var key = ModConfig.ColonyScreenHotkey.Value;
            var pack = Game.Player.GetInventory();
            GameHost.Goto(Game.Player, x, z);
            try
            {
                Game.Found(x, z);

                // A registered chest, empty for now.
                var chest = Content.Spawn("piece_chest_wood", new Vector3(x + 6f, 0f, z)).GetComponent<Container>();
                GameHost.Look(Game.Player, x + 6f, z);
                Press(ModConfig.StructureScreenHotkey.Value, KeyCode.LeftControl);

                // Haul's gear, picked by keyboard on its card (Tab to the gear row, Enter, Tab to the slot, Enter):
                // a leather helmet and a leather chest, known once they have been in the player's hands.
                Assert.True(GameHost.Give(Game.Player, "HelmetLeather", 1));
                Assert.True(GameHost.Give(Game.Player, "ArmorLeatherChest", 1));
                foreach (var (slot, piece) in new[] { (14, "$item_helmet_leather"), (15, "$item_chest_leather") })
                {
                    for (int e = 0; e < 6 && GameHost.Screen().Contains("Home"); e++) Press(KeyCode.Escape);
                    Press(key);
                    Press(KeyCode.Alpha3);
                    Click("Haul");
                    for (int t = 0; t < 8; t++) Press(KeyCode.Tab);
                    Press(KeyCode.Return);
                    for (int t = 0; t < slot; t++) Press(KeyCode.Tab);
                    Press(KeyCode.Return);
                    Click(piece);
                }
                Assert.Contains("$item_helmet_leather", GameHost.Screen());
                Assert.Contains("$item_chest_leather", GameHost.Screen());

                // Hired and given Haul, a villager dresses at the hearth before work; wood dropped by the chest keeps
                // the hauler at the hearth, where gear is fetched.
                var villager = Game.Hire(x, z);
                var zdo = villager.GetComponent<ZNetView>().GetZDO();
                Assign(villager.DisplayName(), "Haul");
                for (int i = 0; i < 3; i++) Content.Spawn("Wood", new Vector3(x + 10f, 0f, z + 4f));

                // The mistake: no chest holds them yet, and the villager says so.
                var told = villager.DisplayName() + " was told to use $item_helmet_leather, but no Kolony chest has one.";
                for (int i = 0; i < 240 && Jalnolor.Core.Report.Last != told; i++) PlayerLoop.Seconds(1f);
                Assert.Equal(told, Jalnolor.Core.Report.Last);
                Assert.Equal(0, VillagerWardrobe.Worn(zdo, WearSlot.Helmet));

                // Both pieces put from the player's pack into the chest (more wood dropped meanwhile): fetched into
                // the villager's gear and worn.
                foreach (var piece in pack.GetAllItems().Where(i => i.m_shared.m_name.Contains("leather")).ToList())
                {
                    pack.RemoveItem(piece);
                    chest.GetInventory().AddItem(piece);
                }
                for (int i = 0; i < 120 && VillagerWardrobe.Worn(zdo, WearSlot.Chest) == 0; i++)
                {
                    Content.Spawn("Wood", new Vector3(x + 10f, 0f, z - 4f));
                    PlayerLoop.Seconds(5f);
                }
                Assert.Equal(0, Game.Held(chest, "$item_helmet_leather") + Game.Held(chest, "$item_chest_leather"));
                Assert.Equal(1, Game.Held(GearStore.Stored(zdo), "$item_helmet_leather"));
                Assert.Equal(1, Game.Held(GearStore.Stored(zdo), "$item_chest_leather"));
                Assert.Equal("HelmetLeather".GetStableHashCode(), VillagerWardrobe.Worn(zdo, WearSlot.Helmet));
                Assert.Equal("ArmorLeatherChest".GetStableHashCode(), VillagerWardrobe.Worn(zdo, WearSlot.Chest));
                Press(key);
            }
            finally
            {
                pack.RemoveAll();
                Game.Player.m_knownMaterial.ExceptWith(new[] { "$item_helmet_leather", "$item_chest_leather" });
                Game.Clear(x, z, 50f, was);
            }
        }
    }
}
