/*
 * Immutable bundle of the facts about one villager that VillagerRows needs to count its rows.
 */
namespace Jalnolor.Gui.Rules
{
    internal readonly struct VillagerFacts
    {
        /// <summary>
        /// bedMeasurable is optional and defaults to false. Callers that leave it out hide the
        /// Comfort row even when the villager has a bed.
        /// </summary>
        internal VillagerFacts(bool inAParty, bool partyEnabled, bool combatEnabled, bool loaded, bool hasBed, bool anyFreeBed, bool bedMeasurable = false)
        {
            BedMeasurable = bedMeasurable;
            InAParty = inAParty;
            PartyEnabled = partyEnabled;
            CombatEnabled = combatEnabled;
            Loaded = loaded;
            HasBed = hasBed;
            AnyFreeBed = anyFreeBed;
        }

        internal bool InAParty { get; }

        internal bool PartyEnabled { get; }

        internal bool CombatEnabled { get; }

        internal bool Loaded { get; }

        internal bool HasBed { get; }

        internal bool AnyFreeBed { get; }

        internal bool BedMeasurable { get; }
    }
}
