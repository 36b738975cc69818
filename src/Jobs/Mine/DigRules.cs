namespace Jalnolor.Jobs.Mine
{
    // What the pick does about a vein that is not in the open, stated on its own so the
    // rule is pinned. The vein must be buried deep enough, must not be near built
    // pieces, and must not be indoors. These rules are kept apart from part positions,
    // colliders and ZoneSystem.

    internal static class DigRules
    {
        // How far below the ground the top of the part has to be.
        internal const float BuriedMeters = 0.3f;
        // The most spots dug for one vein.
        internal const int MostDigs = 6;
        // Clearance from built pieces, in metres: a buried part near a built piece is
        // left alone.
        internal const float PieceClearance = 5f;

        /// <summary>
        /// Strictly greater: ground at 10 with the top at 9.5 is 0.5 deep and buried.
        /// </summary>
        internal static bool Buried(float partTopY, float groundY)
            => groundY - partTopY > BuriedMeters;

        /// <summary>
        /// Counts 0 to 5 allow a dig, so a vein gets at most 6.
        /// </summary>
        internal static bool Digs(bool buried, int dugAlready, bool nearPiece, bool indoors)
            => buried && dugAlready < MostDigs && !nearPiece && !indoors;
    }
}
