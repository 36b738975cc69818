namespace Jalnolor.Party;

/// <summary>
/// What decides that a raider, or the ship it sailed in on, is no longer needed.
///
/// Raiders come in with the boats they arrived on and mark their records (<c>Raiders</c>);
/// left alone, a save would accumulate them.
/// </summary>
internal static class RaiderRules
{
    /// <summary>The longest a raider is kept, in seconds.</summary>
    internal const double MostSeconds = 1200d;

    /// <summary>
    /// A ship further than this from every player is cleared.
    /// </summary>
    internal const float GoneMeters = 400f;

    /// <summary>One beat is 10 s; this is six of them.</summary>
    internal const double DerelictSeconds = 60d;

    /// <param name="loading">True on the sweep that finds whatever the previous session
    /// left behind - which no amount of <c>Time.time - since</c> can decide, because
    /// <c>Time.time</c> starts again from zero.</param>
    internal static bool Remove(RaiderFacts f, bool loading) => Why(f, loading) != null;

    /// <summary>What the ruling was, in the words the log uses - or null when the raider
    /// stays.</summary>
    internal static string Why(RaiderFacts f, bool loading)
    {
        // Checked first: on the loading sweep every raider goes, whatever its age.
        if (loading) return "the world loaded";
        // Twenty minutes. A negative age, a birth later than now, is also treated as too old.
        if (f.Age > MostSeconds || f.Age < 0d) return "too old";
        if (f.NearestPlayer > GoneMeters) return "nobody near";

        // A ship goes once nobody has been alive aboard it for a while.
        if (f.Ship) return f.CrewAlive == 0 && f.EmptyFor >= DerelictSeconds ? "nobody alive aboard" : null;

        // A crewman goes once the ship he was aboard is gone.
        return f.ShipExists ? null : "her ship is gone";
    }
}
