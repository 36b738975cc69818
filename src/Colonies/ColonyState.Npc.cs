using Jalnolor.Npc;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// What an NPC village keeps on its hearth record besides what every colony keeps. All of it
    /// belongs to the one hearth, so none of these keys is Kolony-wide.
    /// </summary>
    internal readonly partial struct ColonyState
    {
        /// <summary>
        /// The old villages were marked under "jalnolor.colony.npc.v1", and LegacyVillageCleanup
        /// removes every hearth carrying that mark. A village of this format is marked under its
        /// own key, so it is never taken for one of them.
        /// </summary>
        private static readonly int NpcKey = "jalnolor.colony.npc.v2".GetStableHashCode();
        private static readonly int BootstrapKey = "jalnolor.colony.npc.bootstrap.v1".GetStableHashCode();
        private static readonly int DispositionKey = "jalnolor.colony.npc.disposition.v1".GetStableHashCode();
        private static readonly int LastVisitKey = "jalnolor.colony.npc.last-visit.v1".GetStableHashCode();
        private static readonly int DiscoveredKey = "jalnolor.colony.npc.discovered-at.v1".GetStableHashCode();

        internal bool IsNpc => Number(NpcKey, 0) != 0;

        internal void SetNpc(bool npc)
            => ToWrite()?.Set(NpcKey, npc ? 1 : 0);

        /// <summary>
        /// Zero until the village has been given its first people; the bootstrap writes its plan's
        /// format here as its last step.
        /// </summary>
        internal int BootstrapVersion => Number(BootstrapKey, 0);

        internal void SetBootstrapVersion(int version)
            => ToWrite()?.Set(BootstrapKey, version);

        internal NpcDisposition Disposition => (NpcDisposition)Number(DispositionKey, (int)NpcDisposition.None);

        internal void SetDisposition(NpcDisposition disposition)
            => ToWrite()?.Set(DispositionKey, (int)disposition);

        /// <summary>
        /// World seconds of the last time a player was near; zero when nobody has been.
        /// </summary>
        internal long LastVisit => Stamp(LastVisitKey, 0L);

        internal void SetLastVisit(long seconds)
            => ToWrite()?.Set(LastVisitKey, seconds);

        /// <summary>
        /// World seconds of the first time a player came near; zero means never.
        /// </summary>
        internal long DiscoveredAt => Stamp(DiscoveredKey, 0L);

        internal void SetDiscovered(long seconds)
            => ToWrite()?.Set(DiscoveredKey, seconds);
    }
}
