namespace Jalnolor.Jobs.Forage
{
    /// <summary>The facts a step decision stands on - passed in, read by nothing.</summary>
    /// <remarks>
    /// <para>
    /// One snapshot feeds every decision in a tick. Having a target is not enough by itself:
    /// the slot has to name a live, ripe bush, and whether the worker is at the target is a
    /// different fact from having one - <see cref="ForageState.Choosing"/> finds it, the next
    /// two states act on it.
    /// </para>
    /// </remarks>
    internal readonly struct ForageFacts
    {
        /// <summary>Constructor.</summary>
        internal ForageFacts(bool hasTarget, bool ripe, bool atTarget, bool enough)
        {
            HasTarget = hasTarget;
            Ripe = ripe;
            AtTarget = atTarget;
            Enough = enough;
        }

        /// <summary>The slot names a bush.</summary>
        internal bool HasTarget { get; }

        /// <summary>The bush has something to pick.</summary>
        internal bool Ripe { get; }

        /// <summary>The worker is close enough to pick.</summary>
        internal bool AtTarget { get; }

        /// <summary>The job's limit is reached.</summary>
        internal bool Enough { get; }
    }

    /// <summary>One <see cref="ForageTransitions.Next"/> answer - read before committing.</summary>
    /// <remarks>
    /// Every tick acts on one of five things: the villager walks toward a point, picks, is done
    /// with their limit, or thinks — looks for a bush, or clears a finished one.
    /// </remarks>
    internal readonly struct ForageStep
    {
        /// <summary>Constructor.</summary>
        internal ForageStep(ForageAction action, ForageState next)
        {
            Action = action;
            Next = next;
        }

        /// <summary>What to do this tick.</summary>
        internal ForageAction Action { get; }

        /// <summary>The state in force from next tick.</summary>
        internal ForageState Next { get; }
    }

    /// <summary>
    /// Where a forage worker goes next, from the facts this tick has — and nothing else.
    /// Time, the map, the walking and the bushes are not read here; the worker gathers them
    /// and passes the answers in. That is the whole point: the decision is a pure value from
    /// values, so it can be checked by calling it, with no Unity present and no map to search.
    /// </summary>
    internal static class ForageTransitions
    {
        /// <summary>
        /// One step from a state and this tick's facts.
        /// </summary>
        /// <remarks>
        /// The state does not move while its fact does not hold: <see cref="ForageState.Approaching"/>
        /// keeps walking until it is there, and <see cref="ForageState.Picking"/> picks while the
        /// bush stays ripe.
        /// </remarks>
        internal static ForageStep Next(ForageState state, ForageFacts facts)
        {
            // A state that has what it needs falls through to the next in the same tick (Choosing,
            // Approaching, Picking), so every tick ends on an action. Eight passes bound the loop;
            // the shown cases never need more than three.
            for (var i = 0; i < 8; i++)
            {
                switch (state)
                {
                    case ForageState.Choosing:
                        // The limit comes first, so a worker with a ripe bush in hand still yields
                        // once Enough holds.
                        if (facts.Enough)
                        {
                            return new ForageStep(ForageAction.Yield, ForageState.Choosing);
                        }

                        if (!facts.HasTarget || !facts.Ripe)
                        {
                            // The chosen bush is only seen next tick. If none was found,
                            // Approaching falls back to Choosing within that tick.
                            return new ForageStep(ForageAction.ChooseWork, ForageState.Approaching);
                        }

                        state = ForageState.Approaching;
                        break;

                    case ForageState.Approaching:
                        // A lost or picked-clean target sends the worker back to Choosing in the
                        // same pass, which then yields or chooses again.
                        if (!facts.HasTarget)
                        {
                            state = ForageState.Choosing;
                            break;
                        }

                        if (!facts.Ripe)
                        {
                            state = ForageState.Choosing;
                            break;
                        }

                        if (!facts.AtTarget)
                        {
                            return new ForageStep(ForageAction.MoveToTarget, ForageState.Approaching);
                        }

                        // On arrival the worker picks in this same tick rather than waiting for
                        // the next one.
                        state = ForageState.Picking;
                        break;

                    case ForageState.Picking:
                        // While picking, a lost or bare bush is completed, so the finished one is
                        // cleared before a new choice.
                        if (!facts.HasTarget)
                        {
                            return new ForageStep(ForageAction.Complete, ForageState.Choosing);
                        }

                        if (!facts.Ripe)
                        {
                            return new ForageStep(ForageAction.Complete, ForageState.Choosing);
                        }

                        if (!facts.AtTarget)
                        {
                            // A worker that has drifted walks back but stays in Picking.
                            return new ForageStep(ForageAction.MoveToTarget, ForageState.Picking);
                        }

                        return new ForageStep(ForageAction.Pick, ForageState.Picking);

                    default:
                        // An unknown state is handled as Choosing.
                        state = ForageState.Choosing;
                        break;
                }
            }

            // Only reached if eight passes end without an answer.
            return new ForageStep(ForageAction.Yield, ForageState.Choosing);
        }
    }
}
