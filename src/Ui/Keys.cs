using System;
using Jalnolor.Ui.Rules;
using UnityEngine;
using UnityEngine.EventSystems;
using UI = UnityEngine.UI;

namespace Jalnolor.Ui
{
    /// <summary>Keyboard focus, for every key both panels otherwise read directly.
    ///
    /// <para>While an input field is focused, keystrokes are text and not shortcuts, so readers ask
    /// <see cref="Keys.Typing"/> and stand down.</para></summary>
    internal static class Keys
    {
        /// <summary>True while anything is accepting keystrokes as text: the game's console, the chat,
        /// the game's text input popup while no input block is held, or a focused input field.</summary>
        internal static bool Typing()
        {
            if (Console.IsVisible()) return true;
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            // While this mod holds a block, the game's text popup is not counted as typing.
            if (!InputBlock.Held && TextInput.IsVisible()) return true;
            return FocusedField() != null;
        }

        internal static UI.InputField FocusedField()
        {
            GameObject go = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            // A selected object that is inactive cannot be typing, so it counts as no field.
            if (go == null || !go.activeInHierarchy) return null;
            UI.InputField field = go.GetComponent<UI.InputField>();
            return field != null && field.isFocused ? field : null;
        }

        // Enum.GetValues allocates, and capture runs every frame while somebody is rebinding.
        private static KeyCode[] _all;

        /// <summary>The key pressed this frame, for rebinding one.
        ///
        /// <para>First capturable key wins rather than insisting on exactly one.</para></summary>
        internal static bool Captured(out KeyCode key)
        {
            if (_all == null) _all = (KeyCode[])Enum.GetValues(typeof(KeyCode));
            key = default;
            // Skips the scan of every key code on frames where nothing went down.
            if (!Input.anyKeyDown) return false;
            foreach (KeyCode k in _all)
            {
                // Keys go in enum order, so when two go down together the lower code wins.
                if (!Input.GetKeyDown(k) || !KeyGlyphs.Capturable(k.ToString())) continue;
                key = k;
                return true;
            }
            return false;
        }

        /// <summary>Release whichever field the panel stops drawing, so keystrokes go back to the game.</summary>
        internal static void Blur()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        }
    }
}
