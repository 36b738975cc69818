using Jalnolor.Jobs.Lines;

namespace Jalnolor.Jobs.Herd;

/// <summary>Decisions only; no game in here, so they are tested without one.</summary>
internal static class HerdRules
{
    internal const int DefaultKeep = 6;
    internal const int NeverBelow = 2;
    internal const float ChaseSeconds = 30f;
    internal const float CullSeconds = 20f;
    internal const float ReachMeters = 2.2f;

    /// <summary>
    /// A target below 1 means no target set, and the default is used.
    /// </summary>
    internal static int Keep(int target) => target < 1 ? DefaultKeep : target;

    /// <summary>What the herder should do right now - feed, then collect eggs, then thin.</summary>
    internal static HerdTask Next(HerdFacts f)
    {
        if (!f.Tamed && !f.Eggs) return HerdTask.None; // nothing living here at all
        // Feeding comes first: a hungry pen with food is fed even when eggs or a cull are waiting.
        if (f.Hungry && f.Food) return HerdTask.Feed;
        // Eggs are left while the herd is under its keep, so they can hatch and fill it up.
        if (f.Eggs && f.Count >= f.Keep) return HerdTask.Eggs;
        // A cull needs more than keep and more than NeverBelow grown ones; with keep 6 and 7
        // animals, but only 2 grown, nothing is culled.
        if (f.Cull && f.Count > f.Keep && f.Grown > NeverBelow && f.Cullable > 0) return HerdTask.Cull;
        return HerdTask.None;
    }

    /// <summary>What the line says out loud about this pen, for the hearth panel.</summary>
    internal static LineVerdict Verdict(HerdFacts f, string animal, string food)
    {
        if (!f.Tamed && !f.Eggs) return new LineVerdict(LineState.Blocked, LineWhy.NoAnimals, animal);
        // Anything Next would do reads as Go; the blocked reasons below only show when there is
        // nothing to do.
        if (Next(f) != HerdTask.None) return LineVerdict.Go;
        if (f.Hungry && !f.Food) return new LineVerdict(LineState.Blocked, LineWhy.NoFeed, food);
        if (f.HungryOutOfReach) return new LineVerdict(LineState.Blocked, LineWhy.OutOfReach, animal);
        return new LineVerdict(LineState.Enough, LineWhy.None, $"{f.Count}/{f.Keep}, all fed");
    }

    /// <summary>Only grown stock may be culled, and never one named, saddled, or following.</summary>
    internal static bool Cullable(bool grown, bool named, bool saddled, bool following) =>
        grown && !named && !saddled && !following;

    /// <summary>Of two animals, the one of lower level goes first.</summary>
    internal static bool BetterCull(int level, int bestLevel) => level < bestLevel;
}
