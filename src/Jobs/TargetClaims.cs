using Jalnolor.Villagers;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// Who is on what: a villager's target is theirs while it is set on their record, so two
    /// villagers do not walk to the same tree, drop or piece.
    /// </summary>
    internal static class TargetClaims
    {
        /// <summary>True when another villager loaded here has this target set.</summary>
        internal static bool IsClaimedByOther(ZDOID id, Villager asker)
        {
            if (id.IsNone()) return false;
            foreach (Villager villager in Villager.Instances)
            {
                // The asker's own claim never counts against them.
                if (villager == null || ReferenceEquals(villager, asker)) continue;
                VillagerState state = villager.State;
                if (state.IsValid && state.Target == id) return true;
            }
            return false;
        }
    }
}
