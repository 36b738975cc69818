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
                var capital = Game.Found(x, 0f);
                Assert.True(Kolony.Sorted(capital));
                string name = new ColonyState(capital).Name;
                Assert.Equal("You founded " + name + ".", MessageHud.instance.Last);

                // A villager hired at the capital lives there.
                var villager = Game.Hire(x, 0f, open: true, close: true).GetComponent<ZNetView>().GetZDO();
                Assert.Equal(capital.m_uid, ColonyMembership.GetColony(villager));

                // The same player's second hearth joins the Kolony as a base with a name of its own.
                Assert.True(GameHost.Place(Game.Player, "Jalnolor_ColonyHearth", x + 60f, 0f));
                var based = Game.Near("Jalnolor_ColonyHearth", x + 60f, 0f).GetComponent<ZNetView>().GetZDO();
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
                Game.Clear(x + 30f, 0f, 80f, was, close: true);
            }
        }
    }
}
