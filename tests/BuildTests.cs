using System.Linq;
using BepInEx.Bootstrap;
using Jalnolor.Jobs.Build;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // Build as a player runs it: a piece planned with PlanBuild is filled by a builder from the store and stands.
    public class BuildTests
    {
        [Fact]
        public void ABuilderFillsAPlannedWardFromTheStoreAndRaisesIt()
        {
            Game.Ensure();
            const float x = 41000f, z = 0f;
            var was = Game.Player.transform.position;
            var key = ModConfig.ColonyScreenHotkey.Value;
            GameObject planBuild = null;
            GameHost.Goto(Game.Player, x, z);
            try
            {
                Game.Found(x, z);

                // A registered chest.
                var chest = Content.Spawn("piece_chest_wood", new Vector3(x + 6f, 0f, z)).GetComponent<Container>();
                GameHost.Look(Game.Player, x + 6f, z);
                Press(ModConfig.StructureScreenHotkey.Value, KeyCode.LeftControl);

                // The mistake: without PlanBuild a new Build job is refused, saying what is missing.
                Press(KeyCode.Alpha3);
                Click("+ New job");
                Click("Build  (requires PlanBuild)");
                Assert.Contains(GameHost.Screen(), l => l.StartsWith("Build needs the PlanBuild mod"));
                Press(key);

                // PlanBuild installed (loaded as BepInEx loads a plug-in; the bridge asks again, as on a rescan),
                // the Build job made; a villager hired and given Build (and Haul, which files the materials and
                // the hammer in the chest).
                planBuild = new GameObject(nameof(PlanBuild.PlanBuildPlugin));
                planBuild.AddComponent<PlanBuild.PlanBuildPlugin>();
                PlanBuildBridge.Forget();
                Press(key);
                Press(KeyCode.Alpha3);
                Click("+ New job");
                Click("Build");
                var villager = Game.Hire(x, z);
                Assign(villager.DisplayName(), "Build", "Haul");
                Press(key);

                // Wood, stone and a hammer by the chest, and a ward planned (5 wood, 5 stone).
                for (int i = 0; i < 6; i++)
                {
                    Content.Spawn("Wood", new Vector3(x + 10f, 0f, z + 4f));
                    Content.Spawn("Stone", new Vector3(x + 10f, 0f, z + 5f));
                }
                Content.Spawn("Hammer", new Vector3(x + 9f, 0f, z + 4f));
                Assert.True(GameHost.Place(Game.Player, "guard_stone_planned", x + 4f, z + 8f));

                // Within a day (a night owl sleeps until evening) the ward stands where it was planned, of the store's materials.
                for (int i = 0; i < 120 && Game.Near("guard_stone", x + 4f, z + 8f) == null; i++) PlayerLoop.Seconds(10f);
                Assert.NotNull(Game.Near("guard_stone", x + 4f, z + 8f));
                Assert.Null(Game.Near("guard_stone_planned", x + 4f, z + 8f));
                var bag = villager.Bag.GetInventory();
                Assert.Equal(1, chest.GetInventory().CountItems("$item_wood") + bag.CountItems("$item_wood"));
                Assert.Equal(1, chest.GetInventory().CountItems("$item_stone") + bag.CountItems("$item_stone"));
            }
            finally
            {
                Chainloader.PluginInfos.Remove(PlanBuildBridge.PluginId);
                if (planBuild != null) Object.Destroy(planBuild);
                PlanBuildBridge.Forget();
                Jalnolor.Colonies.Stations.PlanTotemBridge.Forget();
                Game.Clear(x, z, 50f, was);
            }
        }
    }
}
