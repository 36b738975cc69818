/*
 * Decides a haul villager's next action from the recorded cycle state and a snapshot of world
 * facts, and keeps no state of its own. The caller builds a HaulFacts and calls
 * HaulTransitions.Next. It performs the returned step's Action, records its Next state, and then
 * asks again with fresh facts. Inside Next, states that need no action fall through to the
 * following state in the same call, so one call can pass through Choosing, Fetching and Collecting
 * before it returns.
 */
namespace Jalnolor.Jobs.Haul;

/// <summary>
/// A read-only snapshot for one decision: Next never changes it, so the caller rebuilds it after
/// acting. FillBagFirst defaults to false, so callers that leave it out deliver a partial load once
/// the source runs dry.
/// </summary>
internal readonly struct HaulFacts
{
    internal HaulFacts(
        bool hasSource,
        bool hasDestination,
        bool atSource,
        bool atDestination,
        bool carrying,
        bool bagFull,
        bool fillBagFirst = false)
    {
        HasSource = hasSource;
        HasDestination = hasDestination;
        AtSource = atSource;
        AtDestination = atDestination;
        Carrying = carrying;
        BagFull = bagFull;
        FillBagFirst = fillBagFirst;
    }

    internal bool HasSource { get; }
    internal bool HasDestination { get; }
    internal bool AtSource { get; }
    internal bool AtDestination { get; }
    internal bool Carrying { get; }
    internal bool BagFull { get; }

    internal bool FillBagFirst { get; }
}

/// <summary>
/// Pairs the action to perform now with the state the caller should record for the next call.
/// </summary>
internal readonly struct HaulStep
{
    internal HaulStep(HaulAction action, HaulState next)
    {
        Action = action;
        Next = next;
    }

    internal HaulAction Action { get; }
    internal HaulState Next { get; }
}

/// <summary>
/// What a haul villager does next, given where they are in the cycle and what the world is
/// like. The runtime acts on the step and asks again; the function holds no state.
/// </summary>
internal static class HaulTransitions
{
    internal static HaulStep Next(HaulState state, HaulFacts facts)
    {
        // Each pass either returns a step or moves to another state. The cap of eight passes
        // bounds this chaining, and reaching it yields and restarts at Choosing. Example: from
        // Choosing, not carrying, with a source, at it and bag not full, the call passes Fetching
        // and Collecting and returns Collect with next state Collecting.
        for (int guard = 0; guard < 8; guard++)
        {
            switch (state)
            {
                case HaulState.Choosing:
                    if (facts.Carrying)
                    {
                        state = HaulState.Delivering;
                        continue;
                    }

                    if (!facts.HasSource)
                    {
                        return new HaulStep(HaulAction.ChooseWork, HaulState.Fetching);
                    }

                    state = HaulState.Fetching;
                    continue;

                case HaulState.Fetching:
                    if (!facts.HasSource)
                    {
                        state = HaulState.Choosing;
                        continue;
                    }

                    if (!facts.AtSource)
                    {
                        return new HaulStep(HaulAction.MoveToSource, HaulState.Fetching);
                    }

                    state = HaulState.Collecting;
                    continue;

                case HaulState.Collecting:
                    if (facts.BagFull)
                    {
                        state = HaulState.Delivering;
                        continue;
                    }

                    if (!facts.HasSource)
                    {
                        // It ran out short of a full bag - bring what there is home, unless
                        // the bag still wants filling and something else is out there.
                        if (facts.Carrying && facts.FillBagFirst)
                        {
                            // With a partial load and FillBagFirst set, the villager picks new
                            // work but stays in Fetching, so the bag fills from another source
                            // before delivery.
                            return new HaulStep(HaulAction.ChooseWork, HaulState.Fetching);
                        }
                        state = facts.Carrying ? HaulState.Delivering : HaulState.Choosing;
                        continue;
                    }

                    return new HaulStep(HaulAction.Collect, HaulState.Collecting);

                case HaulState.Delivering:
                    if (!facts.Carrying)
                    {
                        // An empty hand means the delivery is done, so the cycle completes and
                        // starts over at Choosing.
                        return new HaulStep(HaulAction.Complete, HaulState.Choosing);
                    }

                    if (!facts.HasDestination)
                    {
                        return new HaulStep(HaulAction.ChooseWork, HaulState.Delivering);
                    }

                    return facts.AtDestination
                        ? new HaulStep(HaulAction.Deposit, HaulState.Depositing)
                        : new HaulStep(HaulAction.MoveToDestination, HaulState.Delivering);

                case HaulState.Depositing:
                    if (!facts.Carrying)
                    {
                        return new HaulStep(HaulAction.Complete, HaulState.Choosing);
                    }

                    // If the destination is lost mid-deposit, control falls back to Delivering,
                    // which asks for new work to find one while the load is still carried.
                    if (!facts.HasDestination)
                    {
                        state = HaulState.Delivering;
                        continue;
                    }

                    return new HaulStep(HaulAction.Deposit, HaulState.Depositing);

                // Any state not handled above is treated as Choosing.
                default:
                    state = HaulState.Choosing;
                    continue;
            }
        }

        return new HaulStep(HaulAction.Yield, HaulState.Choosing);
    }
}
