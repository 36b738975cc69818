/*
 * Decides a tending villager's next action from its current state and one tick's facts. Next moves
 * from state to state within a single call while states only hand over. It returns the first
 * action any state asks for, paired with the state to store for the next tick. Facts never change
 * during a call, so the hops are pure logic over one snapshot. If 8 hops pass without an action,
 * it yields and restarts in Choosing. TendFacts and TendStep are the read-only input and output of
 * that call.
 */
namespace Jalnolor.Jobs.Tend
{
    /// <summary>What a tending villager knows about its surroundings on one tick.</summary>
    internal readonly struct TendFacts
    {
        /// <summary>
        /// workBeside and moreToFetch default to false. Callers that omit them get no work beside a
        /// cooking station, and a fetch that ends once anything is carried.
        /// </summary>
        internal TendFacts(bool hasSupply, bool hasStation, bool atSupply, bool atStation, bool carrying,
            bool stationWants, bool stationHasOutput, bool cooking, bool workBeside = false, bool moreToFetch = false)
        {
            MoreToFetch = moreToFetch;
            HasSupply = hasSupply;
            HasStation = hasStation;
            AtSupply = atSupply;
            AtStation = atStation;
            Carrying = carrying;
            StationWants = stationWants;
            StationHasOutput = stationHasOutput;
            Cooking = cooking;
            WorkBeside = workBeside;
        }

        /// <summary>
        /// Read only in Watching: while the station cooks, ChooseWork is returned instead of
        /// waiting beside it.
        /// </summary>
        internal bool WorkBeside { get; }
        /// <summary>
        /// Read only in Fetching: while true, carrying something does not yet send the villager off
        /// to deliver.
        /// </summary>
        internal bool MoreToFetch { get; }
        internal bool HasSupply { get; }
        internal bool HasStation { get; }
        internal bool AtSupply { get; }
        internal bool AtStation { get; }
        /// <summary>
        /// Checked first in Choosing, so held cargo is taken to Delivering before any other work is
        /// weighed.
        /// </summary>
        internal bool Carrying { get; }
        internal bool StationWants { get; }
        internal bool StationHasOutput { get; }
        internal bool Cooking { get; }
    }

    /// <summary>The action to take now and the state to be in afterwards.</summary>
    internal readonly struct TendStep
    {
        /// <summary>
        /// Next is the state to resume from on the following tick, which may differ from the state
        /// that chose Action.
        /// </summary>
        internal TendStep(TendAction action, TendState next)
        {
            Action = action;
            Next = next;
        }

        internal TendAction Action { get; }
        internal TendState Next { get; }
    }

    /// <summary>
    /// The tending state machine: states that only hand over to another state are followed
    /// on the same tick, up to a bound, and the first state that asks for an action answers.
    /// </summary>
    internal static class TendTransitions
    {
        /// <summary>
        /// Upper bound on hand-overs in one call; reaching it returns Yield with Choosing.
        /// </summary>
        private const int MaxHops = 8;

        internal static TendStep Next(TendState state, TendFacts facts)
        {
            for (int hop = 0; hop < MaxHops; hop++)
            {
                switch (state)
                {
                    // Example: no cargo, a station wanting input and a supply found. Choosing
                    // hands to Fetching, which returns MoveToSupply or goes on to Collecting, all
                    // in one call.
                    case TendState.Choosing:
                        if (facts.Carrying)
                        {
                            state = TendState.Delivering;
                            break;
                        }
                        if (!facts.HasStation)
                        {
                            // With no station there is nowhere to work, so other work is picked,
                            // with Fetching to resume.
                            return new TendStep(TendAction.ChooseWork, TendState.Fetching);
                        }
                        // Output is cleared before anything is fed. A busy station wanting nothing
                        // is watched. A station wanting nothing, or wanting input with no supply,
                        // returns ChooseWork.
                        if (facts.StationHasOutput)
                        {
                            state = TendState.Clearing;
                        }
                        else if (!facts.StationWants && facts.Cooking)
                        {
                            state = TendState.Watching;
                        }
                        else if (!facts.StationWants || !facts.HasSupply)
                        {
                            return new TendStep(TendAction.ChooseWork, TendState.Fetching);
                        }
                        else
                        {
                            state = TendState.Fetching;
                        }
                        break;

                    case TendState.Clearing:
                        if (!facts.HasStation)
                        {
                            state = TendState.Choosing;
                            break;
                        }
                        // Takes the output when at the station, otherwise walks there, and stays
                        // in Clearing until the output is gone.
                        if (facts.StationHasOutput)
                        {
                            return facts.AtStation
                                ? new TendStep(TendAction.TakeOutput, TendState.Clearing)
                                : new TendStep(TendAction.MoveToStation, TendState.Clearing);
                        }
                        // Once empty, a station still cooking is watched; otherwise choosing
                        // starts over.
                        state = facts.Cooking ? TendState.Watching : TendState.Choosing;
                        break;

                    case TendState.Fetching:
                        // Cargo goes to delivery once nothing more is to be fetched; while
                        // MoreToFetch holds, fetching continues.
                        if (facts.Carrying && !facts.MoreToFetch)
                        {
                            state = TendState.Delivering;
                        }
                        else if (!facts.HasSupply)
                        {
                            state = TendState.Choosing;
                        }
                        else if (!facts.AtSupply)
                        {
                            return new TendStep(TendAction.MoveToSupply, TendState.Fetching);
                        }
                        else
                        {
                            state = TendState.Collecting;
                        }
                        break;

                    case TendState.Collecting:
                        if (!facts.HasSupply)
                        {
                            // Supply gone: go on to delivery with what is held, or start over
                            // empty-handed.
                            state = facts.Carrying ? TendState.Delivering : TendState.Choosing;
                        }
                        else if (!facts.AtSupply)
                        {
                            state = TendState.Fetching;
                        }
                        else
                        {
                            return new TendStep(TendAction.Collect, TendState.Collecting);
                        }
                        break;

                    case TendState.Delivering:
                        if (!facts.Carrying)
                        {
                            // Delivering with empty hands is where a round of tending ends with
                            // Complete.
                            return new TendStep(TendAction.Complete, TendState.Choosing);
                        }
                        if (!facts.HasStation)
                        {
                            // ChooseWork keeps Delivering as the next state, so the cargo is still
                            // delivered later.
                            return new TendStep(TendAction.ChooseWork, TendState.Delivering);
                        }
                        // Output is cleared before feeding; Clearing later returns through
                        // Choosing, which sends the carried cargo back here.
                        if (facts.StationHasOutput)
                        {
                            state = TendState.Clearing;
                            break;
                        }
                        if (!facts.StationWants)
                        {
                            if (facts.Cooking)
                            {
                                state = TendState.Watching;
                                break;
                            }
                            // The station neither wants input nor cooks, so the cargo is kept and
                            // other work is picked.
                            return new TendStep(TendAction.ChooseWork, TendState.Delivering);
                        }
                        if (!facts.AtStation)
                        {
                            return new TendStep(TendAction.MoveToStation, TendState.Delivering);
                        }
                        state = TendState.Feeding;
                        break;

                    case TendState.Feeding:
                        // Station gone while feeding: Delivering then ends it, with Complete on
                        // empty hands or ChooseWork keeping any cargo.
                        if (!facts.HasStation)
                        {
                            state = TendState.Delivering;
                            break;
                        }
                        if (facts.Carrying && facts.StationWants)
                        {
                            return facts.AtStation
                                ? new TendStep(TendAction.Feed, TendState.Feeding)
                                : new TendStep(TendAction.MoveToStation, TendState.Feeding);
                        }
                        if (facts.Cooking)
                        {
                            state = TendState.Watching;
                            break;
                        }
                        // Nothing more goes in and nothing cooks: leftover cargo is kept for a
                        // later delivery, and empty hands complete.
                        return facts.Carrying
                            ? new TendStep(TendAction.ChooseWork, TendState.Delivering)
                            : new TendStep(TendAction.Complete, TendState.Choosing);

                    case TendState.Watching:
                        // Output or a stopped cook leaves Watching. Otherwise WorkBeside lets the
                        // villager pick other work rather than walk to the station and wait.
                        if (!facts.HasStation)
                        {
                            state = TendState.Choosing;
                        }
                        else if (facts.StationHasOutput)
                        {
                            state = TendState.Clearing;
                        }
                        else if (!facts.Cooking)
                        {
                            state = TendState.Choosing;
                        }
                        else if (facts.WorkBeside)
                        {
                            return new TendStep(TendAction.ChooseWork, TendState.Fetching);
                        }
                        else if (!facts.AtStation)
                        {
                            return new TendStep(TendAction.MoveToStation, TendState.Watching);
                        }
                        else
                        {
                            return new TendStep(TendAction.Wait, TendState.Watching);
                        }
                        break;

                    default:
                        // An unknown state restarts at Choosing, at the cost of one hop.
                        state = TendState.Choosing;
                        break;
                }
            }
            // Reached only when 8 hops pass without any state asking for an action.
            return new TendStep(TendAction.Yield, TendState.Choosing);
        }
    }
}
