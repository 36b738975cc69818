using System.Linq;
using Jalnolor.Colonies;
using Jalnolor.Gui;
using UnityEngine;
using Xunit;
using static Jalnolor.Tests.Hands;

namespace Jalnolor.Tests
{
    // The settings on the Kolony panel, as a player changes them: a value typed in holds and is
    // there again when the panel is reopened; what is not a value is refused; a world setting is
    // the server's, so a player joined to another's server only sees it. Works at its own x and
    // takes down what it made.
    public class SettingsTests
    {
        private static string Screen() => string.Join("\n", GameHost.Screen());

        private static void Type(string text)
        {
            Assert.True(GameHost.Type(text), "no field has the keyboard");
            PlayerLoop.Frame();
        }

        [Fact]
        public void AWorldSettingTypedInHoldsABadOneIsRefusedAndAPlayerOnAnotherServerOnlySeesIt()
        {
            Game.Ensure();
            const float x = 57000f;
            var was = Game.Player.transform.position;
            var key = ModConfig.ColonyScreenHotkey.Value;
            var cooldown = ModConfig.ColonyReplaceCooldownMinutes;
            try
            {
                GameHost.Goto(Game.Player, x, 0f);
                Game.Found(x, 0f);

                // Settings → Kolony: the cooldown's field. Words that are no number are refused.
                Press(key);
                Press(KeyCode.Alpha9);
                Click("Kolony");
                Assert.Contains("Colony replace cooldown minutes (world)", Screen());
                Click("30");
                Type("soon");
                Press(KeyCode.Return);
                Assert.Contains("'soon' is not a value this setting takes.", Screen());
                Assert.Equal(30d, cooldown.Value);

                // The host is the server: its world setting takes, and is there on reopening.
                Click("30");
                Type("45");
                Press(KeyCode.Return);
                Assert.Equal(45d, cooldown.Value);
                Press(key);
                Press(key);
                Press(KeyCode.Alpha9);
                Click("Kolony");
                Assert.Contains("45", GameHost.Screen());

                // Joined to another's server, the same row is only shown, set by the server.
                ZNet.SetServer(false);
                Press(key);
                Press(key);
                Press(KeyCode.Alpha9);
                Click("Kolony");
                Assert.False(GameHost.Click("45"));
                Assert.Equal(45d, cooldown.Value);
            }
            finally
            {
                ZNet.SetServer(true);
                cooldown.Value = (double)cooldown.DefaultValue;
                Game.Clear(x, 0f, 50f, was, close: true);
            }
        }
    }
}
