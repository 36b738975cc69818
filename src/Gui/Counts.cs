using Jalnolor.Colonies;
using Jalnolor.Jobs;
using Jalnolor.Net;

namespace Jalnolor.Gui
{
    /// <summary>
    /// One way of counting a settlement's parts, whoever holds its state (4.140).
    ///
    /// A panel that counted a remote colony by reaching for its state took an empty
    /// settlement's word that it was empty, because nothing of it was here to be reached.
    /// The mirror says how many there are; this says so in one place, so the panel and the
    /// plaque on its wall cannot disagree about how many villagers it has.
    /// </summary>
    internal static class Counts
    {
        internal static int Villagers(Settlement colony)
        {
            // An invalid settlement counts as zero before either the mirror or the state is
            // touched.
            if (!colony.IsValid) return 0;
            ColonyGlimpse seen = Mirrored(colony);
            // A mirror entry wins even when local state exists; only with no entry is local state
            // counted.
            return seen != null ? seen.Population : colony.State.CountMembers(ColonyMemberKind.Villager);
        }

        internal static int Structures(Settlement colony)
        {
            if (!colony.IsValid) return 0;
            ColonyGlimpse seen = Mirrored(colony);
            return seen != null ? seen.Structures : colony.State.GetStructures().Count;
        }

        internal static int Jobs(Settlement colony)
        {
            if (!colony.IsValid) return 0;
            ColonyGlimpse seen = Mirrored(colony);
            return seen != null ? seen.Jobs : JobsIndex.Current(colony).Count;
        }

        // When the mirror is in use this is the mirror's word about someone else's colony,
        // and only its word — nothing of theirs is ours to count (4.140).
        private static ColonyGlimpse Mirrored(Settlement colony) =>
            ColonyMirror.InUse ? ColonyMirror.Colony(colony.Id.ToString()) : null;
    }
}
