using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Gui;
using Jalnolor.Villagers;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // A Kolony's bases and its capital as a player runs them: a second hearth of the same player
    // joins as a base, and when the capital's hearth is taken down the other base keeps the Kolony.
    public class BasesTests
    {
        private static string Screen() => string.Join("\n", GameHost.Screen());

        private static ZDO Hearth(float x) =>
            GameHost.Objects("Jalnolor_ColonyHearth").First(o => Utils.DistanceXZ(o.transform.position, new Vector3(x, 0f, 0f)) < 1f)
                .GetComponent<ZNetView>().GetZDO();

        private static void Until(System.Func<bool> done)
        {
            for (int frame = 0; frame < 1500 && !done(); frame++) PlayerLoop.Frame();
            Assert.True(done());
        }

        [Fact]
        public void ASecondHearthJoinsAsABaseAndKeepsTheKolonyWhenTheCapitalsHearthIsTakenDown()
        {
            Game.Ensure();
            const float x = 9000f;
            var was = Game.Player.transform.position;
            var key = ModConfig.ColonyScreenHotkey.Value;
            try
            {
                GameHost.Goto(Game.Player, x, 0f);
                PlayerLoop.Seconds(12f);
                Assert.True(GameHost.Place(Game.Player, "Jalnolor_ColonyHearth", x, 0f));
                var capital = Hearth(x);
                Until(() => Kolony.Sorted(capital));
                string name = new ColonyState(capital).Name;
                Assert.Equal("You founded " + name + ".", MessageHud.instance.Last);

                // A villager hired at the capital lives there.
                Assert.True(GameHost.Give(Game.Player, "Coins", 50));
                Press(key);
                Press(KeyCode.Alpha2);
                Press(KeyCode.N, KeyCode.LeftControl);
                Press(key);
                var villager = Villager.Instances.Single(v => Utils.DistanceXZ(v.transform.position, new Vector3(x, 0f, 0f)) < 20f)
                    .GetComponent<ZNetView>().GetZDO();
                Assert.Equal(capital.m_uid, ColonyMembership.GetColony(villager));

                // The same player's second hearth joins the Kolony as a base with a name of its own.
                Assert.True(GameHost.Place(Game.Player, "Jalnolor_ColonyHearth", x + 60f, 0f));
                var based = Hearth(x + 60f);
                Until(() => Kolony.Sorted(based));
                string label = new ColonyState(based).BaseLabel;
                Assert.NotEqual(name, label);
                Assert.Equal(label + " is a new base of " + name + ".", MessageHud.instance.Last);
                Assert.Same(capital, Kolony.CapitalOf(based));
                Assert.Equal(name, new ColonyState(based).Name);
                Press(key);
                Press(KeyCode.Alpha1);
                Click("Bases (2)");
                Assert.Contains(name + "\n1 villager\nyou are here\n" + label + "\n0 villagers\n60 m away E", Screen());
                Press(key);

                // The capital's hearth is taken down: the base is the capital now, with the
                // Kolony's name and member, and the villager moves there.
                GameHost.Look(Game.Player, x, 0f);
                Assert.True(Game.Player.RemovePiece());
                Until(() => !Kolony.HasCapital(based));
                Assert.Equal(name + " lost its base " + name + ". 1 of its people are moving to " + label + ".", MessageHud.instance.Last);
                var now = new ColonyState(based);
                Assert.Equal(based.m_uid, Kolony.IdOf(based));
                Assert.Equal(name, now.Name);
                Assert.True(Membership.IsMember(now, Game.Player.GetPlayerID()));
                Assert.Equal(based.m_uid, ColonyMembership.GetColony(villager));
                Assert.Equal(Kolony.Beside(based), new VillagerState(villager).Home);
                Press(key);
                Press(KeyCode.Alpha1);
                Assert.Contains(name + " - " + label, Screen());
                Click("Bases (1)");
                Assert.Contains(label + "\n1 villager\n60 m away E\nPlace another Kolony Hearth anywhere", Screen());
            }
            finally
            {
                if (KolonyApp.IsOpen) KolonyApp.Close();
                foreach (var thing in GameHost.Objects())
                    if (thing != Game.Player.gameObject && Utils.DistanceXZ(thing.transform.position, new Vector3(x + 30f, 0f, 0f)) < 80f)
                        ZNetScene.instance.Destroy(thing);
                Game.Player.transform.position = was;
                PlayerLoop.Frame();
            }
        }
    }
}
