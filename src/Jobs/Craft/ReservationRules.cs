namespace Jalnolor.Jobs.Craft
{
    // Whether a piece of shared work reserves what it was asked for.
    internal static class ReservationRules
    {
        // A repair reserves only what it was asked for. Anything else needs the recipe to want it,
        // and either to be the sole entry or to hold the claim already.
        internal static bool Reserves(bool repairing, string subject, string prefab,
            bool recipeNeedsIt, bool soleEntry, bool holdsTheClaim)
        {
            // A repair compares names only. Recipe need, sole entry and claim are ignored.
            if (repairing) return subject == prefab;
            return recipeNeedsIt && (soleEntry || holdsTheClaim);
        }
    }
}
