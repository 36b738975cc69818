/*
 * Two small boolean rules: a slot is free when the count stays within Slot or the slot is
 * unoccupied, and use needs both flags set.
 */
namespace Jalnolor.Villagers.Navigation
{
    internal static class AgentRules
    {
        internal const int Slot = 77;

        internal static bool SlotFree(int count, bool occupied) => Slot >= count || !occupied;

        internal static bool Use(bool switchOn, bool registered) => switchOn && registered;
    }
}
