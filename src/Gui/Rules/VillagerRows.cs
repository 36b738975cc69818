/*
 * Per-villager row visibility. Each switch is a small rule, and Count adds them up from a
 * VillagerFacts so the list height matches the rows that are drawn.
 */
namespace Jalnolor.Gui.Rules
{
    internal static class VillagerRows
    {
        internal static bool PartyWork(bool partyEnabled, bool inAParty) => partyEnabled & inAParty;

        /// <summary>
        /// Work and PartyWork are exact opposites, so exactly one of the two rows shows.
        /// </summary>
        internal static bool Work(bool partyEnabled, bool inAParty) => !PartyWork(partyEnabled, inAParty);

        internal static bool Stance(bool combatEnabled) => combatEnabled;

        /// <summary>
        /// Uses the same condition as PartyWork.
        /// </summary>
        internal static bool Following(bool partyEnabled, bool inAParty) => partyEnabled & inAParty;

        internal static bool Bed(bool hasBed, bool anyFreeBed) => hasBed | anyFreeBed;

        internal static bool Comfort(bool hasBed, bool bedMeasurable) => hasBed & bedMeasurable;

        internal static bool Watch(bool findable) => findable;

        /// <summary>
        /// Counts the 4 fixed rows, up to 4 optional ones and then 3 more, giving 7 to 11. Example:
        /// combat on, a bed with comfort measurable, and not in a party gives 4 + 1 + 1 + 1 + 0 + 3
        /// = 10. Watch and PartyWork are not tested here.
        /// </summary>
        internal static int Count(VillagerFacts f)
        {
            int rows = 4;
            if (Stance(f.CombatEnabled))
                rows++;
            if (Bed(f.HasBed, f.AnyFreeBed))
                rows++;
            if (Comfort(f.HasBed, f.BedMeasurable))
                rows++;
            if (Following(f.PartyEnabled, f.InAParty))
                rows++;
            return rows + 3;
        }
    }
}
