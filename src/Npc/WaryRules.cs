namespace Jalnolor.Npc
{
    /// <summary>
    /// When a visitor backs off from the player. Pure rules over the distances given, so a test can hold them:
    /// a visitor starts backing within the trigger distance, and once backing keeps at it until it is beyond
    /// the rest distance.
    /// </summary>
    internal static class WaryRules
    {
        /// <summary>Closer than this and a visitor starts backing off.</summary>
        internal const float DefaultTriggerWithin = 8f;

        /// <summary>
        /// Beyond this a backing visitor goes back to its path. Farther than the start on purpose, so it does
        /// not flip back and forth at one distance.
        /// </summary>
        internal const float DefaultRestBeyond = 16f;

        /// <summary>
        /// What a visitor should do about the player: back off, or carry on along its path.
        /// </summary>
        internal static Wariness Decide(
            float distanceToPlayer, float triggerWithin, float restBeyond, bool alreadyBacking)
        {
            // The rest distance is never below the trigger distance, even when the caller passes
            // them the other way round.
            float give = restBeyond > triggerWithin ? restBeyond : triggerWithin;
            // Two thresholds give a band between 8 and 16 by default, where a visitor keeps doing
            // what it was already doing.
            return alreadyBacking
                ? (distanceToPlayer < give ? Wariness.Backing : Wariness.AtEase)
                : (distanceToPlayer < triggerWithin ? Wariness.Backing : Wariness.AtEase);
        }
    }
}
