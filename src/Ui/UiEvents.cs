using System;

namespace Jalnolor.Ui
{
    /// <summary>What the widgets tell the open surface. Shared by every surface; the last one opened
    /// sets them, and clears <see cref="Input"/> when it closes.</summary>
    internal static class UiEvents
    {
        /// <summary>A player used a node: pressed, picked or committed it.</summary>
        internal static Action<Node> Input;

        /// <summary>Something the surface draws has changed behind its back; it redraws.</summary>
        internal static Action Refresh;
    }
}
