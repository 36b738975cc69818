namespace Jalnolor.Party;

using System;
using System.Collections.Generic;

/// <summary>What one expedition goal means for the party sent out on it.</summary>
internal readonly struct ExpeditionGoalFacts
{
    internal ExpeditionGoalFacts(ExpeditionGoal goal, string name, bool worksTasks, bool comesHomeWhenFull,
        bool loopsRoute, bool holdsAtDestination, bool marksFinds, bool carriesGoods, bool endsAtBase)
    {
        Goal = goal;
        Name = name;
        WorksTasks = worksTasks;
        ComesHomeWhenFull = comesHomeWhenFull;
        LoopsRoute = loopsRoute;
        HoldsAtDestination = holdsAtDestination;
        MarksFinds = marksFinds;
        CarriesGoods = carriesGoods;
        EndsAtBase = endsAtBase;
    }

    internal ExpeditionGoal Goal { get; }

    internal string Name { get; }

    internal bool WorksTasks { get; }

    /// <summary>A full load at the work means the way home.</summary>
    internal bool ComesHomeWhenFull { get; }

    internal bool LoopsRoute { get; }

    internal bool HoldsAtDestination { get; }

    internal bool MarksFinds { get; }

    /// <summary>Hauls goods and delivers them, instead of bringing things home.</summary>
    internal bool CarriesGoods { get; }

    internal bool EndsAtBase { get; }
}

/// <summary>Every goal's facts in one table.</summary>
internal static class ExpeditionGoalTable
{
    /// <summary>
    /// Columns follow the constructor: works, home when full, loops, holds, marks, carries, ends at
    /// base. Of() falls back to the first row, so Scout must stay first.
    /// </summary>
    private static readonly ExpeditionGoalFacts[] Rows =
    {
        new(ExpeditionGoal.Scout, "Scout", false, false, false, false, true, false, false),
        new(ExpeditionGoal.Gather, "Gather", true, true, false, true, true, false, false),
        new(ExpeditionGoal.Patrol, "Patrol", false, false, true, false, true, false, false),
        new(ExpeditionGoal.Guard, "Guard", false, false, false, true, false, false, false),
        new(ExpeditionGoal.Supply, "Supply", false, false, false, false, false, true, true),
    };

    internal static IReadOnlyList<ExpeditionGoalFacts> All => Rows;

    internal static ExpeditionGoalFacts Of(ExpeditionGoal goal)
    {
        foreach (ExpeditionGoalFacts facts in Rows) if (facts.Goal == goal) return facts;

        // An unknown goal, as from an odd save, reads as the first row rather than failing.
        return Rows[0];
    }

    internal static PartyKind KindOf(ExpeditionGoal goal) => Of(goal).CarriesGoods ? PartyKind.Route : PartyKind.Expedition;
}

/// <summary>The rules of sending a band out - what the captain may order, and what the road and the day say of it.</summary>
internal static class ExpeditionRules
{
    /// <summary>The smallest zone radius the captain may give.</summary>
    internal const float LeastRadius = 24f;

    /// <summary>The largest zone radius the captain may give.</summary>
    internal const float MostRadius = 96f;

    internal const float RecalledFromSeconds = 180f;

    /// <summary>How far a travelling band looks for work on the way.</summary>
    internal const float OnTheWayMeters = 30f;

    /// <summary>The length of a flat x,z path.</summary>
    internal static float Length(global::System.Collections.Generic.IReadOnlyList<float> path)
    {
        float length = 0f;

        // Points are flat x,z pairs. For [0,0, 3,4, 3,10] the length is 5 + 6 = 11. A single point
        // gives 0.
        for (int at = 2; at + 1 < path.Count; at += 2) length += Span(path, at - 2, at);

        return length;
    }

    /// <summary>Where the band is at a distance along the road, and its heading there.</summary>
    internal static void PointAlong(global::System.Collections.Generic.IReadOnlyList<float> path, float distance,
        out float x, out float z, out float headingX, out float headingZ)
    {
        // For a null or one-point path the result is the origin, facing +z.
        x = z = 0f; headingX = 0f; headingZ = 1f;

        if (path is null || path.Count < 2) return;

        x = path[0]; z = path[1];

        // A negative distance is clamped to the start of the path.
        float left = global::System.Math.Max(0f, distance);

        for (int at = 2; at + 1 < path.Count; at += 2)
        {
            float span = Span(path, at - 2, at);

            // Repeated points give a zero span. They are skipped so the heading is never divided
            // by zero.
            if (span <= 0f) continue;

            headingX = (path[at] - path[at - 2]) / span;
            headingZ = (path[at + 1] - path[at - 1]) / span;

            if (left <= span) { x = path[at - 2] + headingX * left; z = path[at - 1] + headingZ * left; return; }

            left -= span;
            // A distance beyond the end leaves the band on the last point, with the last heading.
            x = path[at]; z = path[at + 1];
        }
    }

    private static float Span(global::System.Collections.Generic.IReadOnlyList<float> path, int from, int to)
    {
        float x = path[to] - path[from], z = path[to + 1] - path[from + 1];

        return (float)global::System.Math.Sqrt(x * x + z * z);
    }

    /// <summary>How far along the path a band is after a tick; it stands still while farthest exceeds radius, unless over water.</summary>
    internal static float Step(float progress, float length, float seconds, float speed, float farthest, float radius,
        bool overWater = false)
    {
        // While the band is held past the radius, progress is still clamped to the length, so a
        // shortened route cannot leave it beyond the end.
        if (!overWater && farthest > radius) return global::System.Math.Min(progress, length);

        return global::System.Math.Min(length, progress + global::System.Math.Max(0f, seconds) * global::System.Math.Max(0f, speed));
    }

    /// <summary>
    /// Half a metre of slack, so float steps still count as arrived.
    /// </summary>
    internal static bool Arrived(float progress, float length) => progress >= length - 0.5f;

    internal static bool Prepared(bool everyoneReady, double waited, double most) => everyoneReady || waited >= most;

    /// <summary>The phase that follows this one.</summary>
    internal static ExpeditionPhase After(ExpeditionPhase phase, ExpeditionGoalFacts goal, bool recalled, bool repeat)
    {
        switch (phase)
        {
            // A band recalled while preparing never left, so it goes straight Home without a
            // homebound leg.
            case ExpeditionPhase.Preparing: return recalled ? ExpeditionPhase.Home : ExpeditionPhase.Outbound;
            case ExpeditionPhase.Outbound:
                if (recalled) return ExpeditionPhase.Homebound;

                // A looping route starts over.
                if (goal.LoopsRoute) return ExpeditionPhase.Outbound;

                return goal.WorksTasks || goal.HoldsAtDestination || goal.CarriesGoods
                    ? ExpeditionPhase.Working
                    : ExpeditionPhase.Homebound;

            case ExpeditionPhase.Working: return ExpeditionPhase.Homebound;
            // A recall stops a repeating trip from starting over.
            case ExpeditionPhase.Homebound: return repeat && !recalled ? ExpeditionPhase.Preparing : ExpeditionPhase.Home;
            default: return ExpeditionPhase.Home;
        }
    }

    /// <summary>Whether the work at the zone is over.</summary>
    internal static bool WorkDone(ExpeditionGoalFacts goal, bool recalled, float fullness, float fullAt, double days, double mostDays, bool unloaded = false)
    {
        // Recall and the day limit end the work before any goal rule. If mostDays is 0, the work
        // is always done at once.
        if (recalled || days >= mostDays) return true;

        if (goal.ComesHomeWhenFull && fullness >= fullAt) return true;

        // A caravan's work is done once it has unloaded.
        if (goal.CarriesGoods) return unloaded;

        // Goals that neither hold nor carry are done on arrival. Holding goals stay until full,
        // out of days or recalled.
        return !goal.HoldsAtDestination;
    }

    /// <summary>How much of one thing goes in a trip - short of what that trip already carries, and of what the errand keeps there.</summary>
    internal static int ToLoad(int perTrip, int keepThere, int heldThere, int carried, int spare)
    {
        int many = perTrip - carried;

        // keepThere 10, held 4, carried 2 gives at most 4 more. perTrip still caps it. The result
        // is never negative and never more than spare.
        if (keepThere > 0) many = global::System.Math.Min(many, keepThere - heldThere - carried);

        return global::System.Math.Max(0, global::System.Math.Min(many, spare));
    }

    /// <summary>Whether what a caravan car just lifted sends it out or lets it be - or has to keep waiting, because there is more to take.</summary>
    internal static RouteCall Loaded(bool carrying, bool moreToLoad, bool repeat)
    {
        if (moreToLoad) return RouteCall.Wait;

        // An empty car on a repeating route waits for more, while a one-off stands down.
        return carrying ? RouteCall.SetOut : (repeat ? RouteCall.Wait : RouteCall.StandDown);
    }

    /// <summary>What a party on its way does about making camp.</summary>
    internal static CampCall Camp(bool camping, bool fireStands, float lowest, float tiredBelow, float restedAbove, float restedEnough,
        bool mustGo = false, bool mayPitch = true)
    {
        if (!camping)
        {
            return !mustGo && mayPitch && lowest < tiredBelow ? CampCall.Pitch : CampCall.None;
        }

        // A party that must go breaks a camp without a fire at once. With the fire up, it counts
        // as rested.
        if (mustGo) return fireStands ? CampCall.Strike : CampCall.MoveOn;
        if (fireStands) return lowest >= restedAbove ? CampCall.Strike : CampCall.Rest;

        // No fire: move on when rested enough or not allowed to pitch, else pitch again.
        return !mayPitch || lowest >= restedEnough ? CampCall.MoveOn : CampCall.Pitch;
    }

    /// <summary>
    /// With radius 50, the leash is 40, work reach 35 and comfort 20.
    /// </summary>
    internal static float Leash(float radius) => radius * 0.8f;

    internal static bool DropsTargetOnRecall(bool inZone, bool startedClosing, bool busy, bool hasTarget)
    {
        return inZone && startedClosing && busy && hasTarget;
    }

    internal static float WorkReach(float radius) => radius * 0.7f;

    /// <summary>On the way to the zone, work is only looked for close by.</summary>
    internal static float WorkReach(float radius, bool travelling) => travelling ? global::System.Math.Min(WorkReach(radius), OnTheWayMeters) : WorkReach(radius);

    internal static float Comfort(float radius) => radius * 0.4f;

    internal static bool MayRecall(ExpeditionPhase phase, bool recalled) => !recalled && phase != ExpeditionPhase.Home;

    internal static bool MayReroute(ExpeditionGoalFacts goal, ExpeditionPhase phase, bool recalled) =>
        !goal.EndsAtBase && !recalled && phase != ExpeditionPhase.Homebound && phase != ExpeditionPhase.Home;

    internal static bool MayRepeat(ExpeditionGoalFacts goal) =>
        !goal.LoopsRoute && (!(goal.HoldsAtDestination && !goal.ComesHomeWhenFull) || goal.CarriesGoods);

    /// <summary>The part of the path already walked, ending at the band's point.</summary>
    internal static System.Collections.Generic.List<float> Walked(System.Collections.Generic.IReadOnlyList<float> path, float progress)
    {
        System.Collections.Generic.List<float> walked = new();

        if (path is null || path.Count < 2) return walked;

        walked.Add(path[0]); walked.Add(path[1]);

        float made = 0f;

        for (int at = 2; at + 1 < path.Count; at += 2)
        {
            made += Span(path, at - 2, at);

            // Points at or past the progress are left out. The exact spot is added below.
            if (made >= progress) break;

            walked.Add(path[at]); walked.Add(path[at + 1]);
        }

        PointAlong(path, progress, out float x, out float z, out _, out _);

        int last = walked.Count - 2;

        // The band's point is only added when it is not already the last kept corner.
        if (global::System.Math.Abs(walked[last] - x) > 0.01f || global::System.Math.Abs(walked[last + 1] - z) > 0.01f)
        {
            walked.Add(x);
            walked.Add(z);
        }

        return walked;
    }

    /// <summary>The road already done, read backwards.</summary>
    internal static System.Collections.Generic.List<float> WayBack(System.Collections.Generic.IReadOnlyList<float> path, float progress)
    {
        System.Collections.Generic.List<float> back = new();

        if (path is null || path.Count < 2) return back;

        PointAlong(path, progress, out float x, out float z, out _, out _);

        back.Add(x);
        back.Add(z);

        float made = 0f;
        int kept = 0;

        for (int at = 2; at + 1 < path.Count; at += 2)
        {
            made += Span(path, at - 2, at);

            // kept ends as the index of the last corner before the band's point. The loop below
            // walks from it back to the start.
            if (made >= progress) break;

            kept = at;
        }

        for (int at = kept; at >= 0; at -= 2) { back.Add(path[at]); back.Add(path[at + 1]); }

        return back;
    }
}
