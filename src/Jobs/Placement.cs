namespace Jalnolor.Jobs
{
    /// <summary>
    /// Where a deposit goes and whether a load may be MOVED - the judgements the carry and the
    /// sweep share. Game-free and pure:
    /// <list type="bullet">
    /// <item><see cref="Score"/>: an excluded chest is refused ZERO, and so is a chest that
    /// takes nothing;</item>
    /// <item><see cref="MayMove"/>: only a STRICTLY better chest moves a load - refusal is 0,
    /// and <c>0 &gt; 0</c> is false, so a refused chest never counts as a destination
    /// (<see cref="Improvement"/> zero too).</item>
    /// </list>
    /// </summary>
    internal static class Placement
    {
        /// <summary>Best a villager settles for with nothing of the load anywhere (the input slot).</summary>
        internal const int Ground = -1;

        /// <summary>No chest claims - what an EXCLUDED one is scored, so it can never win.</summary>
        internal const int Refused = 0;

        /// <summary>A chest that takes anything - better than none.</summary>
        internal const int Overflow = 1;

        /// <summary>A claim over a chest already holding load of that item - the best claim.</summary>
        internal const int Kind = 2;

        /// <summary>
        /// What a chest scores: an excluded one is refused outright (<see cref="Refused"/>),
        /// <paramref name="ofKind"/> a chest holding load of the item, otherwise
        /// <paramref name="takesAnything"/> decides between <see cref="Overflow"/> and none at all.
        /// </summary>
        internal static int Score(bool excludedByKind, bool ofKind, bool takesAnything)
            => excludedByKind ? Refused : ofKind ? Kind : takesAnything ? Overflow : Refused;

        /// <summary>True only when <paramref name="to"/> is a STRICTLY better destination than
        /// <paramref name="from"/> - so a load never moves for a tie or for less, and a refused
        /// chest (score 0, <see cref="Refused"/>) never qualifies because 0 is not greater than 0.</summary>
        internal static bool MayMove(int from, int to) => to > 0 && to > from;

        /// <summary>How much the move improves the find - zero when the move is refused.</summary>
        internal static int Improvement(int from, int to) => MayMove(from, to) ? to - from : 0;
    }
}
