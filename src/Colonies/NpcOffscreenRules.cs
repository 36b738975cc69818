namespace Jalnolor.Colonies
{
    /// <summary>Which village sim may hold which circle.</summary>
    /// <remarks>
    /// NPC-owned circles, structures and villagers all hold the same way player-owned ones do;
    /// only the starvation switch tells the two owner kinds apart.
    /// </remarks>
    internal static class NpcOffscreenRules
    {
        /// <summary>True when an NPC-owned HEARTH circle may hold - always.</summary>
        internal static bool HoldsHearthCircle(bool isNpc) => true;

        /// <summary>True when an NPC-owned FLAG circle may hold - always.</summary>
        internal static bool HoldsFlagCircle(bool isNpc) => true;

        /// <summary>True when structures of this members-group may hold - always.</summary>
        internal static bool HoldsStructure(bool isNpc) => true;

        /// <summary>True for a loaded villager with NPC bookkeeping - always.</summary>
        internal static bool HoldsLoadedVillager(bool isNpc) => true;

        /// <summary>True for an unloaded villager record - always.</summary>
        internal static bool HoldsUnloadedVillager(bool isNpc) => true;

        /// <summary>The death-switch truth table: each owner kind follows its own switch.</summary>
        internal static bool StarvingKills(bool isNpc, bool playerSwitch, bool npcSwitch) =>
            isNpc ? npcSwitch : playerSwitch;
    }
}
