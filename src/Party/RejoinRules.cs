namespace Jalnolor.Party;

/// <summary>
/// How a person who has fallen behind gets back to the deck, as arithmetic over a distance and a pair of flags. No Unity and no
/// save underneath, so it can be tested.
/// </summary>
internal static class RejoinRules
{
    /// <summary>
    /// Metres a second for the walk back.
    /// </summary>
    internal const float TravelSpeed = 5f;

    /// <summary>
    /// The floor on the walk however close it is.
    /// </summary>
    internal const float ShortestSeconds = 3f;

    /// <summary>
    /// What the trip costs when it goes through a door: nothing.
    /// </summary>
    internal const float DoorSeconds = 0f;

    internal enum Rejoin
    {
        /// <summary>Close and on the same side of a door - move the body to the leader.</summary>
        Go,

        /// <summary>Across a door or too far - say how long and what it costs before anything moves.</summary>
        Offer,
    }

    /// <summary>
    /// Whether the two are on opposite sides of a door: one indoors and the other out.
    /// </summary>
    internal static bool AcrossDoor(bool oneIndoors, bool otherIndoors)
    {
        // Both indoors or both outdoors counts as the same side.
        return oneIndoors != otherIndoors;
    }

    /// <summary>
    /// How long the person is asked to be away, in seconds. Across a door it is DoorSeconds; otherwise it is the walk.
    /// </summary>
    internal static float ArrivalSeconds(float flatDistance, float longestSeconds, bool acrossDoor)
    {
        // Across a door the trip costs DoorSeconds, zero, whatever the distance, and the floor and
        // cap are not applied.
        return acrossDoor ? DoorSeconds : ArrivalSeconds(flatDistance, longestSeconds);
    }

    /// <summary>
    /// Which of the two ways back applies: an offer when they are on opposite sides of a door or farther apart than walkMeters,
    /// and a direct move otherwise.
    /// </summary>
    internal static Rejoin Mode(float flatDistance, bool leaderIndoors, bool memberIndoors, float walkMeters)
    {
        // Exactly walkMeters away is still a direct move.
        return AcrossDoor(leaderIndoors, memberIndoors) || flatDistance > walkMeters ? Rejoin.Offer : Rejoin.Go;
    }

    /// <summary>
    /// How long until the trip home is over, in seconds, for a walk at TravelSpeed. Never shorter than ShortestSeconds, never
    /// longer than longestSeconds.
    /// </summary>
    internal static float ArrivalSeconds(float flatDistance, float longestSeconds)
    {
        // At 5 m/s, 10 m gives 2 s and is raised to 3 s; 100 m gives 20 s.
        float time = flatDistance / TravelSpeed;
        if (time < ShortestSeconds)
        {
            time = ShortestSeconds;
        }

        // The cap is applied after the floor, so a longestSeconds below 3 wins over
        // ShortestSeconds.
        return time > longestSeconds ? longestSeconds : time;
    }
}
