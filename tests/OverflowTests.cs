using System.Linq;
using Jalnolor.Colonies;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // The Kolony's overflow as a player meets it: a hauler with no chest to file into holds what it picks up in the overflow,
    // the Items screen lists it, and once a chest is registered Move files a line there and the automatic move the rest by itself.
    public class OverflowTests
    {
        [Fact]
        public void WhatNoChestTakesIsHeldInTheOverflowAndTheAutomaticMoveFilesItIntoANewChest()
        {
            Game.Ensure();
            const float x = 43000f, z = 0f;
            var was = Game.Player.transform.position;
            var key = ModConfig.ColonyScreenHotkey.Value;
            GameHost.Goto(Game.Player, x, z);
            try
            {
                var hearth = Game.Found(x, z);
                var colony = Colony.ById(hearth.m_uid);
                Assert.NotNull(colony);

                // A hauler, hired and given Haul; no chest registered yet.
                var villager = Game.Hire(x, z, open: true);
                Assign(villager.DisplayName(), "Haul");
                Press(key);

                // Wood and stone lying about: with no chest to take them, the hauler puts them in the Kolony's overflow.
                for (int i = 0; i < 3; i++) Content.Spawn("Wood", new Vector3(x + 10f, 0f, z + 4f));
                for (int i = 0; i < 2; i++) Content.Spawn("Stone", new Vector3(x + 10f, 0f, z - 4f));
                for (int i = 0; i < 120 && OverflowStore.Of(colony.State, out _).Total < 5; i++) PlayerLoop.Seconds(10f);
                var held = OverflowStore.Of(colony.State, out _);
                Assert.Equal(3, held.CountOf("Wood"));
                Assert.Equal(2, held.CountOf("Stone"));
                Assert.Null(Game.Near("Wood", x + 10f, z + 4f));

                // The Items screen's Overflow lists them.
                Press(key);
                Click("Items");
                Click("Overflow");
                Assert.Contains("5 held", GameHost.Screen());
                Press(key);

                // The harmless case: a whole interval of the automatic move with no chest anywhere moves nothing and loses nothing.
                PlayerLoop.Seconds(ModConfig.OverflowAutoMoveMinutes.Value * 60f + 10f);
                Assert.Equal(5, OverflowStore.Of(colony.State, out _).Total);

                // A chest registered: within one interval the automatic move files both kinds into it and the overflow is empty.
                var chest = Content.Spawn("piece_chest_wood", new Vector3(x + 6f, 0f, z)).GetComponent<Container>();
                GameHost.Look(Game.Player, x + 6f, z);
                Press(ModConfig.StructureScreenHotkey.Value, KeyCode.LeftControl);

                // Move on the wood's line files the wood at once; the stone waits for the automatic move.
                Click("Items");
                Click("Overflow");
                Click("$item_wood");
                Click("Move");
                Assert.Equal(3, Game.Held(chest, "$item_wood"));
                Assert.Equal(2, OverflowStore.Of(colony.State, out _).Total);
                Press(key);
                for (int i = 0; i < 70 && !OverflowStore.Of(colony.State, out _).Empty; i++) PlayerLoop.Seconds(10f);
                Assert.True(OverflowStore.Of(colony.State, out _).Empty);
                Assert.Equal(3, Game.Held(chest, "$item_wood"));
                Assert.Equal(2, Game.Held(chest, "$item_stone"));
            }
            finally
            {
                Game.Clear(x, z, 50f, was);
            }
        }
    }
}
