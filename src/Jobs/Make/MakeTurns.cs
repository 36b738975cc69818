namespace Jalnolor.Jobs.Make
{
    /// <summary>
    /// Crafting, upgrading and mending take turns on a make line, so a long run of one never
    /// starves the others.
    /// </summary>
    internal static class MakeTurns
    {
        /// <summary>
        /// The first activity wanted after <paramref name="last"/>, in the order craft, upgrade,
        /// mend and round again; null when none is wanted. After a mend, a wanted craft comes first.
        /// </summary>
        internal static MakeActivity? Next(MakeActivity last, bool craft, bool upgrade, bool mend)
        {
            for (int step = 1; step <= 3; step++)
            {
                MakeActivity next = (MakeActivity)(((int)last + step) % 3);
                if (next == MakeActivity.Craft && craft) return next;
                if (next == MakeActivity.Upgrade && upgrade) return next;
                if (next == MakeActivity.Mend && mend) return next;
            }
            return null;
        }
    }
}
