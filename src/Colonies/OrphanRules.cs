/*
 * Decides whether colony-marked work whose colony is gone is skipped, waited on or reaped.
 */
namespace Jalnolor.Colonies
{
    internal static class OrphanRules
    {
        internal const int MissesRequired = 2;

        internal static OrphanVerdict Assess(bool hasToken, bool hasRawPointer, bool colonyExists, int priorMisses, bool inParty)
        {
            // Work whose colony still exists is always skipped.
            if (colonyExists) return OrphanVerdict.Skip;

            bool markedWork = hasToken || hasRawPointer;
            if (!markedWork) return OrphanVerdict.Skip;

            // Work marked only by a raw pointer is never reaped.
            if (!hasToken)
            {
                return OrphanVerdict.Skip;
            }

            // With MissesRequired 2: no prior miss gives Wait, one prior miss gives Reap.
            return priorMisses + 1 >= MissesRequired ? OrphanVerdict.Reap : OrphanVerdict.Wait;
        }
    }
}
