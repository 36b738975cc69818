namespace Jalnolor.Core
{
    /// <summary>
    /// A nestable switch that silences game chat: while active, the chat gate drops what would
    /// otherwise be said - no chat box entry, no speech bubble.
    /// </summary>
    /// <remarks>
    /// The switch is a counter, not a flag, so nested quiet stretches stay quiet until the outermost
    /// one ends - and every caller must Exit() on every path or the village would go permanently
    /// silent.
    /// </remarks>
    internal static class Mute
    {
        /// <summary>
        /// Depth counts unmatched Enter calls; Exit never lets it go below zero.
        /// </summary>
        private static int _depth;

        /// <summary>True between an unbalanced entry and exit - the chat gate's whole question.</summary>
        internal static bool Active => _depth > 0;

        /// <summary>Opens one level of silence - pair every call with an Exit on every path.</summary>
        internal static void Enter() => _depth++;

        /// <summary>Closes one level of silence - a stray extra Exit floors at zero.</summary>
        internal static void Exit() => _depth = _depth > 0 ? _depth - 1 : 0;

        // A quiet stretch left open in one world does not silence the next.
        static Mute() => WorldScoped.OnReset(Reset);

        /// <summary>Clears the counter - for a caller that cannot be trusted to balance its own entries.</summary>
        internal static void Reset() => _depth = 0;
    }
}
