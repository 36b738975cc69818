namespace Jalnolor.Party
{
    /// <summary>
    /// What changes about keeping a villager close when the place itself is enclosed.
    /// </summary>
    internal static class IndoorRules
    {
        /// <summary>The distance a member must be within indoors.</summary>
        internal const float Comfort = 2f;

        /// <summary>The leash a member's work area may never exceed indoors.</summary>
        internal const float Leash = 8f;

        /// <summary>
        /// How much height may separate two party members indoors before they count as on another floor - see
        /// <see cref="Distance"/>.
        /// </summary>
        internal const float FloorGap = 3f;

        /// <summary>
        /// How long a member outside the comfort distance must have made no gain toward the leader before they count
        /// as stranded.
        /// </summary>
        internal const float StrandedSeconds = 6f;

        /// <summary>Beyond this distance a member counts as stranded after only <see cref="LostSeconds"/>.</summary>
        internal const float StrandedMeters = 12f;

        /// <summary>How long a member beyond <see cref="StrandedMeters"/> must have made no gain before they count as stranded.</summary>
        internal const float LostSeconds = 2f;

        /// <summary>The refresh distance indoors.</summary>
        internal const float RefreshMeters = 1.5f;

        /// <summary>Slack past the leash or comfort distance that still counts as having arrived.</summary>
        internal const float ArriveSlack = 1f;

        /// <summary>
        /// How far a villager must have gained on the member they are heading for before the wait is considered spent.
        /// </summary>
        internal const float GainMeters = 0.5f;

        /// <summary>The distance beyond which two members are clear of a door between them.</summary>
        internal const float DoorClearMeters = 4f;

        /// <summary>Whether the villager counts as indoors: inside an interior or under cover.</summary>
        internal static bool Indoors(bool inInterior, bool underCover) => inInterior || underCover;

        /// <summary>The comfort distance for a context, given its settled band.</summary>
        internal static float ComfortOf(bool indoors, float band) =>
            indoors && band > Comfort ? Comfort : band;

        /// <summary>The follow leash for a context, given its settled band.</summary>
        internal static float LeashOf(bool indoors, float band) =>
            indoors && band > Leash ? Leash : band;

        /// <summary>The work radius for a context, given its settled band - work is bounded by the leash it hangs off.</summary>
        internal static float WorkRadiusOf(bool indoors, float band) =>
            indoors && band > Leash ? Leash : band;

        /// <summary>
        /// The distance a member counts as separating them from another - and what gets compared with the leash.
        /// Indoors, a member on another floor counts as at least just beyond the leash.
        /// </summary>
        internal static float Distance(bool indoors, float flat, float heightGap, float leash)
        {
            if (!indoors) return flat;
            float gap = heightGap < 0 ? -heightGap : heightGap;
            // Up to FloorGap of height difference counts as the same floor. Past it, the distance
            // becomes at least the leash plus ArriveSlack, so a member upstairs never counts as
            // arrived.
            return gap <= FloorGap
                   ? flat
                   : (flat > leash + ArriveSlack ? flat : leash + ArriveSlack);
        }

        /// <summary>
        /// Whether a member has been left behind long enough to stop waiting.
        /// </summary>
        internal static bool Stranded(float distance, float comfort, float noGainSeconds) =>
            (distance > StrandedMeters && noGainSeconds >= LostSeconds)
            || (distance > comfort + ArriveSlack && noGainSeconds >= StrandedSeconds);

        /// <summary>The refresh distance for a context: indoors it is at most <see cref="RefreshMeters"/>.</summary>
        internal static float Refresh(bool indoors, float outdoors) =>
            indoors && outdoors > RefreshMeters ? RefreshMeters : outdoors;

        /// <summary>
        /// Whether the nearest member of the party is far enough, beyond <see cref="DoorClearMeters"/>, to close on.
        /// </summary>
        internal static bool MayClose(float nearestOfPartyMeters) => nearestOfPartyMeters > DoorClearMeters;
    }
}
