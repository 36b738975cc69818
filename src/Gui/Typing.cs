using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Jalnolor.Gui
{
    // A text field is focused, so keys must go to the text, not to bound actions: the console,
    // the chat, the game's text input, or any focused InputField of the EventSystem.
    internal static class Typing
    {
        /// <summary>
        /// Any one of these sources counts as typing; each check returns early, so later sources
        /// are only read when earlier ones are idle.
        /// </summary>
        internal static bool Now()
        {
            if (Console.IsVisible()) return true;
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            // TextInput only counts while Ui.InputBlock is not held.
            if (!Ui.InputBlock.Held && TextInput.IsVisible()) return true;
            var ui = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            // A selected field that is inactive in the hierarchy is ignored.
            var f = ui != null && ui.activeInHierarchy ? ui.GetComponent<InputField>() : null;
            return f != null && f.isFocused;
        }
    }
}
