using System.Collections.Generic;

namespace Jalnolor.Npc
{
    /// <summary>
    /// What the lords did lately: raids marched, caravans sent, help called, aid sent.
    ///
    /// A few lines, newest first, kept in memory only.
    /// </summary>
    internal static class WorldNews
    {
        internal const int Keep = 24;
        private static readonly List<string> Lines = new List<string>();

        // What the lords of this world did.
        static WorldNews() => Jalnolor.Core.WorldScoped.OnReset(Clear);

        internal static IReadOnlyList<string> Recent => Lines;

        internal static void Add(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            // Newest first; once the list passes 24 lines the oldest is dropped, one at a time.
            Lines.Insert(0, line);
            if (Lines.Count > Keep) Lines.RemoveAt(Lines.Count - 1);
        }

        internal static void Clear() => Lines.Clear();
    }
}
