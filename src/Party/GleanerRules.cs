namespace Jalnolor.Party
{
    /// <summary>
    /// The distances a Gleaner works to, and what makes a drop worth taking at all.
    /// </summary>
    internal static class GleanerRules
    {
        /// <summary>
        /// The room a gleaner's stand-off always leaves free inside the party radius.
        /// </summary>
        internal const float MinimumBand = 2f;

        /// <summary>
        /// Where a gleaner stands off from their leader: the configured distance, kept between zero and
        /// <see cref="MinimumBand"/> inside the party radius.
        /// </summary>
        /// <param name="configured">The colony's work distance.</param>
        internal static float StandOffFor(float configured, float partyRadius)
        {
            // A party radius under MinimumBand would leave a negative room, so it is clamped to
            // zero.
            float beyond = partyRadius - MinimumBand;
            if (beyond < 0) beyond = 0;
            // Past the room the stand-off is clamped down to it; below zero it is clamped up to
            // zero.
            return configured > beyond ? beyond : configured < 0 ? 0 : configured;
        }

        /// <summary>
        /// Whether a drop on the ground is worth going after: the bag has room, nobody else claims it, it was not
        /// refused as unreachable, and it lies beyond the stand-off and within the party radius.
        /// </summary>
        /// <param name="dropToLeader">How far the drop is from the band's leader.</param>
        /// <param name="standOff">Where this gleaner stands off from them - <see cref="StandOffFor"/>.</param>
        /// <param name="partyRadius">The band's work area.</param>
        internal static bool Eligible(float dropToLeader, float standOff, float partyRadius,
            bool claimedByOther, bool refused, bool bagHasRoom)
        {
            if (!bagHasRoom || claimedByOther || refused) return false;
            // A drop at or inside the stand-off is left alone, so the gleaner only works the ring
            // between the stand-off and the party radius.
            if (dropToLeader <= standOff) return false;
            return dropToLeader <= partyRadius;
        }

        /// <summary>
        /// Whether a gleaner under an order takes a drop: the order picks up everything, or lists the drop.
        /// </summary>
        internal static bool Takes(bool pickUpAll, bool listed) =>
            pickUpAll || listed;
    }
}
