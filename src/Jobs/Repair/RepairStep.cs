namespace Jalnolor.Jobs.Repair
{
    // The repairman's machine: a state, the facts about the world right now, and the
    // single thing done this tick. A missing tool, an unreachable or mended item, and a
    // missing station are all facts, not errors. None of them fails the job; each one
    // sends the colonist back to choosing. The facts are the part under test. The driver
    // that reads the world and acts on it lives outside this machine.

    internal readonly struct RepairFacts
    {
        /// <summary>
        /// Flags are filled in outside this machine. Nothing here checks them against each other.
        /// </summary>
        internal RepairFacts(bool hasTool, bool hasTarget, bool damaged, bool atTarget, bool inStationRange)
        {
            HasTool = hasTool; HasTarget = hasTarget; Damaged = damaged;
            AtTarget = atTarget; InStationRange = inStationRange;
        }

        internal bool HasTool { get; }
        internal bool HasTarget { get; }
        internal bool Damaged { get; }
        internal bool AtTarget { get; }
        internal bool InStationRange { get; }
    }

    internal readonly struct RepairStep
    {
        internal RepairStep(RepairAction action, RepairState next)
        { Action = action; Next = next; }

        internal RepairAction Action { get; }
        internal RepairState Next { get; }
    }

    internal static class RepairTransitions
    {
        internal static RepairStep Next(RepairState state, RepairFacts facts)
        {
            // Each continue re-reads the same facts under a new state, so one tick can chain, e.g.
            // Choosing to Approaching to Mending, returning Mend at once. Eight passes bound that;
            // running out yields and restarts at Choosing.
            for (int chained = 0; chained < 8; chained++)
            {
                switch (state)
                {
                    case RepairState.Choosing:
                        if (!facts.HasTool)
                            return new RepairStep(RepairAction.Yield, RepairState.Choosing);
                        // The driver picks work and Approaching re-checks these facts next tick.
                        // Choosing never moves on with a stale target.
                        if (!facts.HasTarget || !facts.Damaged || !facts.InStationRange)
                            return new RepairStep(RepairAction.ChooseWork, RepairState.Approaching);
                        state = RepairState.Approaching;
                        continue;

                    case RepairState.Approaching:
                        // Losing the target, its damage or the station hands back to Choosing,
                        // which picks new work this same tick.
                        if (!facts.HasTarget || !facts.Damaged || !facts.InStationRange)
                        { state = RepairState.Choosing; continue; }
                        if (facts.AtTarget)
                        { state = RepairState.Mending; continue; }
                        return new RepairStep(RepairAction.MoveToTarget, RepairState.Approaching);

                    case RepairState.Mending:
                        // Finished work completes before the tool is checked, so a mended item
                        // counts even if the tool is gone.
                        if (!facts.HasTarget || !facts.Damaged)
                            return new RepairStep(RepairAction.Complete, RepairState.Choosing);
                        if (!facts.HasTool || !facts.InStationRange)
                        { state = RepairState.Choosing; continue; }
                        // Drifting off while mending walks back without leaving Mending.
                        if (!facts.AtTarget)
                            return new RepairStep(RepairAction.MoveToTarget, RepairState.Mending);
                        return new RepairStep(RepairAction.Mend, RepairState.Mending);

                    default:
                        // An unknown state value restarts at Choosing.
                        state = RepairState.Choosing;
                        continue;
                }
            }

            return new RepairStep(RepairAction.Yield, RepairState.Choosing);
        }
    }
}
