namespace Jalnolor.Villagers;

/// <summary>
/// The pace of conversation, with no engine in the way so it can be tested.
/// </summary>
internal static class SmallTalkRules
{
    /// <summary>
    /// How many conversations at once.
    /// </summary>
    internal const int AtOnce = 2;

    /// <summary>
    /// How long after one conversation ends before another may begin.
    /// </summary>
    internal const float WorldRestSeconds = 30f;

    /// <summary>
    /// How long a villager rests after speaking.
    /// </summary>
    internal const float SpeakerRestSeconds = 150f;

    /// <summary>
    /// Not used by the rules here; the greeting's range is separate and larger.
    /// </summary>
    internal const float NoticeMeters = 5f;

    /// <summary>
    /// The greeting's range.
    /// </summary>
    internal const float GreetMeters = 8f;

    /// <summary>
    /// How long a greeting waits for the other side.
    /// </summary>
    internal const float ReplySeconds = 2.2f;

    /// <summary>
    /// How long one of their words is on screen.
    /// </summary>
    internal const float LineSeconds = 4.5f;

    /// <summary>
    /// Whether the world is allowed to converse again.
    /// </summary>
    internal static bool WorldAllows(int running, float sinceAnywhere)
    {
        // Both limits must hold: fewer than two conversations running, and at least thirty seconds
        // since any one ended. Exactly thirty seconds already counts as rested.
        return running < AtOnce && sinceAnywhere >= WorldRestSeconds;
    }

    /// <summary>
    /// Whether a speaker has rested since last speaking.
    /// </summary>
    internal static bool Rested(float sinceSpoke, float rest)
    {
        return sinceSpoke >= rest;
    }

    /// <summary>
    /// Whether the pair are close enough together to talk.
    /// </summary>
    internal static bool CloseEnough(float metres, float within)
    {
        // A negative distance is refused rather than counted as close, so an unset or bad measure
        // cannot open a talk.
        return metres >= 0f && metres <= within;
    }

    /// <summary>
    /// Whether two villagers may speak right now, given everything.
    /// </summary>
    internal static bool Opens(
        bool canSpeak,
        bool fighting,
        bool resting,
        bool partnerReady,
        int running,
        float sinceAnywhere,
        float speakerSinceSpoke,
        float listenerSinceSpoke,
        float rest,
        float metres,
        float within)
    {
        // Cheapest checks first; the world and rest checks only matter once both sides are free.
        // Both speaker and listener must have rested the same span.
        if (!canSpeak || fighting || resting || !partnerReady) return false;
        if (!WorldAllows(running, sinceAnywhere)) return false;
        if (!Rested(speakerSinceSpoke, rest) || !Rested(listenerSinceSpoke, rest)) return false;
        return CloseEnough(metres, within);
    }
}
