using Jalnolor.Core;

namespace Jalnolor.Party
{
    /// <summary>What decides whether a fighting villager may swing at a creature, and when the fighting is over.</summary>
    internal static class FightRules
    {
        /// <summary>How long a villager waits with no candidate before the fight counts as over.</summary>
        internal const float OverAfterSeconds = 5f;

        /// <summary>Whether a swing is due: the interval has passed since the last one.</summary>
        internal static bool SwingReady(float now, float lastAttack, float interval) => now - lastAttack > interval;

        /// <summary>Whether the fight is over: the villager has long thought there was nobody around to fight.</summary>
        internal static bool CombatOver(float now, float lastCandidateAt) => now - lastCandidateAt >= OverAfterSeconds;
    }
}
