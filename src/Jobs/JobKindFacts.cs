namespace Jalnolor.Jobs
{
    /// <summary>
    /// One row of <see cref="JobKindTable"/>: what a kind of work is called, and how it behaves
    /// away from home. Every flag is false in a row that does not name it.
    /// </summary>
    internal sealed class JobKindFacts
    {
        internal JobKind Kind;
        internal string Name = string.Empty;
        /// <summary>The kind carries a load of its own in the bag while it works.</summary>
        internal bool KeepsLoad;
        /// <summary>
        /// Why the kind is refused away from a settlement; empty falls back to
        /// <see cref="JobKindTable.CannotAway"/>.
        /// </summary>
        internal string WhyNotAway = string.Empty;
        /// <summary>Run only inside another kind's work, never offered on its own.</summary>
        internal bool Internal;
        internal bool HoldsTool;
        internal bool SweepsGround;
        internal bool AllowedAway;
        internal bool NeedsPlanBuild;
        internal bool NeedsCombat;
        internal KindTool Tool;
    }
}
