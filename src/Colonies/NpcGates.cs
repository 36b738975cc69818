namespace Jalnolor.Colonies
{
    /// <summary>
    /// The "human surface" gates - one-line predicates so the boundary between human participation
    /// and NPC autonomy stays explicit and auditable. Colonies are either human-managed or NPC
    /// colonies hosted by the world. Every human-facing action calls exactly one predicate here.
    /// </summary>
    internal static class NpcGates
    {
        /// <summary>Full conductor UI (rename/priorities/workers) - human-managed colonies only.</summary>
        internal static bool CanManage(bool isNpc) => !isNpc;

        /// <summary>Recruit targeting - never an NPC colony (aligned with every other human verb).</summary>
        internal static bool CanRecruit(bool isNpc) => !isNpc;

        /// <summary>Tool transfer to/from - human-managed colonies only.</summary>
        internal static bool CanTransfer(bool isNpc) => !isNpc;

        /// <summary>Opens the colony detail panel - human-managed colonies only.</summary>
        internal static bool CanOpenDetail(bool isNpc) => !isNpc;

        /// <summary>
        /// Ledger pin visibility for an NPC colony - revealed only once discovered. Human pins always show.
        /// </summary>
        internal static bool ShowPin(bool isNpc, bool discovered) => !isNpc || discovered;
    }
}
