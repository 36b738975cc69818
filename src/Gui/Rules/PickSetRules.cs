/*
 * Decides what toggling an item in a pick set does. Removing comes first, so a full set can still
 * shrink. Adding needs a kind of 0 or more, must match the set's kind once the set is non-empty,
 * and stops at 64 items.
 */
namespace Jalnolor.Gui.Rules
{
    internal static class PickSetRules
    {
        internal const int Most = 64;

        internal static PickAnswer Toggle(int setKind, int kind, bool picked, int count)
        {
            if (picked)
                return PickAnswer.Removed;
            if (kind < 0)
                return PickAnswer.NoKind;
            // An empty set (count 0) takes any kind, so setKind is ignored until the first item is
            // in.
            if (count > 0 && setKind != kind)
                return PickAnswer.OtherKind;
            return count >= Most ? PickAnswer.Full : PickAnswer.Added;
        }
    }
}
