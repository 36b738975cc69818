/*
 * Checks the mod's hearth, field, flag and villager first as prefabs, then as the local player
 * places and uses them in the world. Each world test works at its own x, 200 m from the next, so
 * the 50 m cleared after one leaves the others' ground alone, and reads what was made through the
 * piece's ZDO. Hearths go through Found so a test looks at a Kolony only once the sorter has it.
 * The last test fills the world-scoped stores, leaves the world and checks each is empty.
 */
using System;
using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.KeepAlive;
using Jalnolor.Npc;
using Jalnolor.Villagers;
using UnityEngine;
using Xunit;

namespace Jalnolor.Tests
{
    public class PieceTests
    {
        // The local player goes to x, z (so the ground there is loaded) and does what is asked; what
        // stands within 50 m afterwards is taken away and the player put back.
        private static void There(float x, float z, Action act)
        {
            var was = Game.Player.transform.position;
            GameHost.Goto(Game.Player, x, z);
            try { act(); }
            finally
            {
                Game.Clear(x, z, 50f, was);
            }
        }

        private static ZDO Zdo(GameObject thing) => thing.GetComponent<ZNetView>().GetZDO();

        // The local player builds a hearth, and frames run until the sorter has taken it up: it
        // waits about ten seconds after the world loads, then passes every two.
        private static GameObject Found(float x, float z)
        {
            Assert.True(GameHost.Place(Game.Player, "Jalnolor_ColonyHearth", x, z));
            var hearth = Game.Near("Jalnolor_ColonyHearth", x, z);
            for (int frame = 0; frame < 1500 && !Kolony.Sorted(Zdo(hearth)); frame++) PlayerLoop.Frame();
            // The loop stops at 1500 frames whether sorted or not, so this assert is what fails
            // the test when the sorter never takes the hearth up.
            Assert.True(Kolony.Sorted(Zdo(hearth)));
            return hearth;
        }

        [Fact]
        public void ThePiecesAndTheVillagerAreBuiltAsTheirCodeAsks()
        {
            Game.Ensure();
            // The prefab from ZNetScene is checked, not a placed copy: it carries Colony but no
            // PrivateArea, and no CircleProjector in any child, inactive ones included by the true
            // argument.
            var hearth = ZNetScene.instance.GetPrefab("Jalnolor_ColonyHearth");
            Assert.NotNull(hearth.GetComponent<Colony>());
            Assert.Null(hearth.GetComponent<PrivateArea>());
            Assert.Empty(hearth.GetComponentsInChildren<CircleProjector>(true));
            Assert.Equal("Kolony Hearth", Localization.instance.Localize(hearth.GetComponent<Piece>().m_name));
            Assert.NotNull(ZNetScene.instance.GetPrefab("Jalnolor_Field").GetComponent<Field>());
            Assert.NotNull(ZNetScene.instance.GetPrefab("Jalnolor_WorkFlag").GetComponent<WorkFlag>());
            // A field stake and a flag cost what their conversion gives back.
            var stake = ZNetScene.instance.GetPrefab("Jalnolor_Field").GetComponent<Piece>().m_resources.Single();
            // Single throws unless the field has exactly one resource; that one must be three
            // Wood.
            Assert.Equal(("Wood", 3), (stake.m_resItem.name, stake.m_amount));
            Assert.Equal("Kolony Field", Field.UnnamedLabel);
            Assert.Equal("Kolony Flag", WorkFlag.UnnamedLabel);
            Assert.Equal("A village", Localization.instance.Localize("$jalnolor_village_found"));

            var villager = ZNetScene.instance.GetPrefab(VillagerLifecycle.PrefabName);
            var bag = villager.GetComponent<Container>();
            // The villager's Container must be as wide and high as VillagerInventory's grid, and
            // its death effects must hold exactly one prefab, the ragdoll.
            Assert.Equal((VillagerInventory.Width, VillagerInventory.Height), (bag.m_width, bag.m_height));
            Assert.NotNull(villager.GetComponent<Villager>());
            Assert.True(villager.GetComponent<Humanoid>().m_runSpeed > 0f);
            Assert.Equal(VillagerRagdoll.PrefabName, villager.GetComponent<Humanoid>().m_deathEffects.m_effectPrefabs.Single().m_prefab.name);
        }

        [Fact]
        public void AHearthThePlayerPlacesFoundsTheirKolony()
        {
            Game.Ensure();
            There(3000f, 0f, () =>
            {
                // A founded Kolony has a non-empty name, the placer as a member, and the founding
                // message as the last one shown.
                var kolony = new ColonyState(Zdo(Found(3000f, 0f)));
                Assert.NotEqual(string.Empty, kolony.Name);
                Assert.True(Membership.IsMember(kolony, Game.Player.GetPlayerID()));
                Assert.Equal("You founded " + kolony.Name + ".", MessageHud.instance.Last);
            });
        }

        [Fact]
        public void AHearthOnAnotherKolonysGroundOrOverTheWorldsLimitIsRefused()
        {
            Game.Ensure();
            There(3200f, 0f, () =>
            {
                Found(3200f, 0f);
                // Somebody of no Kolony plays on this machine.
                var visitor = new GameObject("Visitor", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
                visitor.SetPlayerID(4242, "Visitor");
                var local = Player.m_localPlayer;
                // The local player is swapped to the visitor so the placements below are made as
                // them; it is put back in finally before the visitor object is destroyed.
                Player.m_localPlayer = visitor;
                try
                {
                    // 20 m from the first hearth is refused as another Kolony's ground; at 3290,
                    // 90 m away, the refusal comes from the one-Kolony limit instead.
                    Assert.False(GameHost.Place(visitor, "Jalnolor_ColonyHearth", 3220f, 0f));
                    Assert.Equal("That ground belongs to another Kolony.", MessageHud.instance.Last);
                    Assert.False(GameHost.Place(visitor, "Jalnolor_ColonyHearth", 3290f, 0f));
                    Assert.StartsWith("This edition keeps one Kolony per world.", MessageHud.instance.Last);
                    // Exactly one hearth stands east of x 3100, the one Found placed, so neither
                    // refusal left a piece behind.
                    Assert.Single(GameHost.Objects("Jalnolor_ColonyHearth"), h => h.transform.position.x > 3100f);
                }
                finally
                {
                    Player.m_localPlayer = local;
                    ZNetScene.instance.Destroy(visitor.gameObject);
                }
            });
        }

        [Fact]
        public void AFieldIsKeptOnHoedGroundAndRefusedElsewhere()
        {
            Game.Ensure();
            There(3400f, 0f, () =>
            {
                // cultivate_v2 hoes the ground at 3400, and a frame passes before the field is
                // staked there.
                Assert.True(GameHost.Place(Game.Player, "cultivate_v2", 3400f, 0f));
                PlayerLoop.Frame();
                Assert.True(GameHost.Place(Game.Player, "Jalnolor_Field", 3400f, 0f));
                Assert.Equal(Game.Player.GetPlayerID(), Game.Near("Jalnolor_Field", 3400f, 0f).GetComponent<Piece>().GetCreator());

                // 20 m away the ground is not hoed, so the field is refused and nothing stands
                // there; a second later the field on hoed ground is still kept.
                Assert.False(GameHost.Place(Game.Player, "Jalnolor_Field", 3420f, 0f));
                Assert.Equal("A field is staked in cultivated ground - hoe it first.", MessageHud.instance.Last);
                Assert.Null(Game.Near("Jalnolor_Field", 3420f, 0f));
                PlayerLoop.Seconds(1f);
                Assert.NotNull(Game.Near("Jalnolor_Field", 3400f, 0f));
            });
        }

        [Fact]
        public void HiringForCoinsMakesAVillagerFromThePrefabAtTheHearth()
        {
            Game.Ensure();
            There(3600f, 0f, () =>
            {
                var hearth = Found(3600f, 0f);
                int cost = ModConfig.NewVillagerCost.Value;
                // The player is given exactly the cost, so zero coins afterwards shows the whole
                // price was taken.
                Assert.True(GameHost.Give(Game.Player, "Coins", cost));
                KolonyApp.Open(hearth.GetComponent<Colony>(), "villagers");
                PlayerLoop.Frame();
                // Close runs in finally so a failed click does not leave the panel open.
                try { Assert.True(GameHost.Click($"Hire ({cost})")); }
                finally { KolonyApp.Close(); }
                PlayerLoop.Frame();

                // Single with the 10 m bound asserts one villager appeared at the hearth, and it
                // must be on the hearth's roster as a Villager member.
                var villager = GameHost.Objects(VillagerLifecycle.PrefabName).Single(v => Utils.DistanceXZ(v.transform.position, hearth.transform.position) < 10f);
                Assert.Contains(Zdo(villager).m_uid, new ColonyState(Zdo(hearth)).GetMembers(ColonyMemberKind.Villager));
                Assert.NotEqual(string.Empty, villager.GetComponent<Villager>().State.Name);
                Assert.Equal(0, Game.Player.GetInventory().CountItems("$item_coins"));
            });
        }

        [Fact]
        public void LeavingTheWorldEmptiesWhatWorldScopedHolds()
        {
            Game.Ensure();
            // Each store is filled first, and the allowlist checked non-empty, so the zeros after
            // Leave show them emptied rather than never filled.
            WorldNews.Add("A caravan left.");
            Mute.Enter();
            LoadAllowlist.Rebuild();
            Assert.True(LoadAllowlist.Count > 0);
            try
            {
                Game.Leave();
                Assert.Empty(WorldNews.Recent);
                Assert.False(Mute.Active);
                Assert.Equal(0, LoadAllowlist.Count);
                Assert.False(KolonySorter.Settled);
            }
            finally
            {
                // Game.Ensure runs again in finally, whatever the asserts did, since Leave was
                // called above.
                Game.Ensure();
            }
        }
    }
}
