using System.Collections.Generic;

namespace Jalnolor.Jobs.Craft
{
    // What must be true for each step — gathered once, so the machine stays a pure function.
    internal readonly struct CraftFacts
    {
        internal bool HasStation { get; }
        internal bool AtStation { get; }
        internal bool HasMaterials { get; }
        internal bool StationUsable { get; }
        internal bool WantsMade { get; }
        internal bool BagRoom { get; }

        internal CraftFacts(bool hasStation, bool atStation, bool hasMaterials, bool stationUsable,
            bool wantsMade, bool bagRoom)
        {
            HasStation = hasStation;
            AtStation = atStation;
            HasMaterials = hasMaterials;
            StationUsable = stationUsable;
            WantsMade = wantsMade;
            BagRoom = bagRoom;
        }
    }

    // What the villager does on one pass, and the state the record is left in.
    internal readonly struct CraftStep
    {
        internal CraftAction Action { get; }
        internal CraftState Next { get; }

        internal CraftStep(CraftAction action, CraftState next)
        {
            Action = action;
            Next = next;
        }
    }

    // The whole craft decision as one question: in this state with these facts, what happens and
    // what state comes next. Mutation-free by construction.
    internal static class CraftTransitions
    {
        // Walks states until one asks to be seen, so a single pass can pass through Delivering on
        // its way into Working, but never survives a wait or the bench.
        internal static CraftStep Next(CraftState state, CraftFacts facts)
        {
            // Every chain ends within a few hops under these rules. Eight is only a ceiling, and
            // running past it yields and restarts from Choosing.
            for (int hops = 0; hops < 8; hops++)
            {
                switch (state)
                {
                    case CraftState.Choosing:
                        // A full bag blocks both fetching and taking a product off, so it is
                        // checked before anything else.
                        if (!facts.BagRoom)
                            return new CraftStep(CraftAction.Yield, CraftState.Choosing);
                        // ChooseWork leaves the record in Fetching, so the fetch runs once new
                        // work is picked.
                        if (!facts.HasStation)
                            return new CraftStep(CraftAction.ChooseWork, CraftState.Fetching);
                        if (!facts.WantsMade || !facts.StationUsable)
                            return new CraftStep(CraftAction.ChooseWork, CraftState.Fetching);
                        // Materials already in hand skip the fetch and go straight to carrying on
                        // this same pass.
                        if (facts.HasMaterials) { state = CraftState.Delivering; continue; }
                        state = CraftState.Fetching; continue;

                    case CraftState.Fetching:
                        if (facts.HasMaterials) { state = CraftState.Delivering; continue; }
                        // Not choosing here would stand the villager at a station whose make list
                        // has run out.
                        if (!facts.HasStation || !facts.WantsMade || !facts.StationUsable)
                        { state = CraftState.Choosing; continue; }
                        return new CraftStep(CraftAction.Fetch, CraftState.Fetching);

                    case CraftState.Delivering:
                        // Nothing left in hand means the trip is over, so the villager picks
                        // again.
                        if (!facts.HasMaterials) { state = CraftState.Choosing; continue; }
                        // No station any more: still carrying, so the step waits.
                        if (!facts.HasStation || !facts.StationUsable || !facts.WantsMade)
                            return new CraftStep(CraftAction.ChooseWork, CraftState.Delivering);
                        if (!facts.AtStation)
                            return new CraftStep(CraftAction.MoveToStation, CraftState.Delivering);
                        // At the station with materials, the pass falls into Working rather than
                        // waiting a tick.
                        state = CraftState.Working; continue;

                    case CraftState.Working:
                        // Materials used up ends the craft, even when the station is gone.
                        if (!facts.HasMaterials)
                            return new CraftStep(CraftAction.Complete, CraftState.Choosing);
                        // The bench went: back to carrying the stock.
                        if (!facts.HasStation)
                        { state = CraftState.Delivering; continue; }
                        // Stays Delivering, not Choosing, because the stock is still carried.
                        if (!facts.WantsMade || !facts.StationUsable)
                            return new CraftStep(CraftAction.ChooseWork, CraftState.Delivering);
                        if (!facts.AtStation)
                            return new CraftStep(CraftAction.MoveToStation, CraftState.Working);
                        // With the bag full a product cannot be taken, so the craft completes
                        // instead of crafting.
                        if (!facts.BagRoom)
                            return new CraftStep(CraftAction.Complete, CraftState.Choosing);
                        return new CraftStep(CraftAction.Craft, CraftState.Working);

                    default:
                        state = CraftState.Choosing; continue;
                }
            }

            // Reached only if the hops run out; yielding in Choosing is the neutral restart.
            return new CraftStep(CraftAction.Yield, CraftState.Choosing);
        }
    }

    // One material's share of what the trip covers, in whatever unit the caller counts today.
    internal struct CraftNeed
    {
        internal string Item;
        internal int Amount;

        internal CraftNeed(string item, int amount)
        {
            Item = item;
            Amount = amount;
        }
    }

    // The arithmetic of what a trip is worth: whether what is held covers a list of materials,
    // and which one falls short, in the caller's count.
    internal static class CraftPlan
    {
        // Whether what is held covers every material on the list.
        internal static bool Enough(List<CraftNeed> needs, System.Func<string, int> held)
        {
            // A null list counts as covered. Entries with zero or negative amounts never block.
            if (needs == null) return true;
            foreach (var need in needs)
            {
                // For example, a need of 3 with 2 held is short. held is called once for each
                // positive need, in list order.
                if (need.Amount > 0 && held(need.Item) < need.Amount) return false;
            }
            return true;
        }

        // The material that breaks, or empty when there is none, so the record can say what a
        // villager waits for rather than that they are waiting.
        internal static string Missing(List<CraftNeed> needs, System.Func<string, int> held)
        {
            // Checks in the same order as Enough, so the first short entry is the one named.
            if (needs == null) return string.Empty;
            foreach (var need in needs)
            {
                if (need.Amount > 0 && held(need.Item) < need.Amount) return need.Item;
            }
            return string.Empty;
        }
    }
}
