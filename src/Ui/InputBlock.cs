using System.Collections.Generic;
using Jotunn.Managers;
using Jalnolor.Core;

namespace Jalnolor.Ui
{
    /// <summary>Jotunn's stand-down on world input, reference counted.
    ///
    /// <para>Each claim names its owner and may only be registered once, so one owner closing cannot
    /// release the block under another. Held in memory only and reset with the world: a block left
    /// over from a closed session would stand input down with nothing to restore it.</para></summary>
    internal static class InputBlock
    {
        private static readonly HashSet<object> Owners = new HashSet<object>();
        private static bool _blocked;

        static InputBlock()
        {
            // A fresh world is a fresh count.
            WorldScoped.OnReset(ReleaseAll);
        }

        /// <summary>Whether any claim is held.</summary>
        internal static bool Held => _blocked;

        internal static bool IsHeldBy(object owner) => Owners.Contains(owner);

        internal static void Acquire(object owner)
        {
            // A null or already-registered owner changes nothing, so acquiring twice needs only
            // one release.
            if (owner == null || !Owners.Add(owner)) return;
            Apply();
        }

        internal static void Release(object owner)
        {
            if (owner == null || !Owners.Remove(owner)) return;
            Apply();
        }

        internal static void ReleaseAll()
        {
            Owners.Clear();
            Apply();
        }

        private static void Apply()
        {
            bool want = Owners.Count > 0;
            // Jotunn is only called when the blocked state flips.
            if (want == _blocked) return;
            _blocked = want;
            // Without a GUI manager the state is still recorded but nothing is told to block.
            if (GUIManager.Instance != null) GUIManager.BlockInput(want);
        }
    }
}
