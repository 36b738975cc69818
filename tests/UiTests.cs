/*
 * Opens the widget gallery and checks that its title, section count and a row are drawn. It then
 * works the gallery with the keyboard and a click: arrows move the list focus, Return opens a
 * demo, and its Primary button reports being pressed. The surface is closed in the finally block
 * whether or not an assert fails.
 */
using Jalnolor.Ui.Kit;
using UnityEngine;
using Xunit;

namespace Jalnolor.Tests
{
    public class UiTests
    {
        /// <summary>
        /// Feeds one key to the input layer and runs a frame, so the gallery handles it before the
        /// next check reads the screen.
        /// </summary>
        private static void Press(KeyCode key)
        {
            Input.Press(key);
            PlayerLoop.Frame();
        }

        [Fact]
        public void TheGalleryOpensOnScreenAndTheKeysAndButtonsWorkIt()
        {
            Game.Ensure();
            var surface = GalleryApp.Open();
            PlayerLoop.Frame();
            try
            {
                var screen = GameHost.Screen();
                Assert.Contains("Widget gallery", screen);
                Assert.Contains("Controls · 4", screen);
                Assert.Contains("Buttons", screen);

                // The first arrow places the focus, the next one moves it down the list.
                Press(KeyCode.DownArrow);
                string first = surface.Ui.FocusKey;
                Assert.NotNull(first);
                Press(KeyCode.DownArrow);
                Assert.NotEqual(first, surface.Ui.FocusKey);

                // Back up to the first demo and open it; its buttons answer a press.
                Press(KeyCode.UpArrow);
                Press(KeyCode.Return);
                PlayerLoop.Frame();
                Assert.Contains("Looks", GameHost.Screen());
                Assert.True(GameHost.Click("Primary"));
                PlayerLoop.Frame();
                Assert.Contains("Primary pressed.", GameHost.Screen());
            }
            finally
            {
                surface.Close();
            }
        }
    }
}
