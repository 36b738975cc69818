using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Villagers;

namespace Jalnolor.Party
{
    /// <summary>Which characters an expedition's own villagers have attacked.</summary>
    /// <remarks>
    /// The set is rebuilt at most once a frame per expedition from what each member last attacked.
    /// </remarks>
    internal static class PartyDefence
    {
        private const int MaximumExpeditions = 32;

        private sealed class Attackers
        {
            internal int Frame = -1;
            internal readonly HashSet<Character> Who = new HashSet<Character>();
        }

        private static readonly Dictionary<string, Attackers> Known = new Dictionary<string, Attackers>();

        static PartyDefence() => WorldScoped.OnReset(Known.Clear);

        /// <summary>Whether one of this expedition's villagers has attacked this character.</summary>
        internal static bool Accuses(string expedition, Character candidate)
        {
            if (string.IsNullOrEmpty(expedition) || candidate == null) return false;
            if (!Known.TryGetValue(expedition, out Attackers mind))
            {
                // Past MaximumExpeditions, the whole cache is dropped rather than a single entry.
                if (Known.Count > MaximumExpeditions) Known.Clear();
                Known[expedition] = mind = new Attackers();
            }
            // The set is rebuilt once per frame, so repeated checks within a frame cost only a
            // lookup.
            if (mind.Frame != UnityEngine.Time.frameCount)
            {
                mind.Frame = UnityEngine.Time.frameCount;
                mind.Who.Clear();
                foreach (Villager one in Villager.Instances)
                {
                    if (one == null || one.Body == null) continue;
                    VillagerState state = one.State;
                    if (!state.IsValid || state.Expedition != expedition) continue;
                    // Only each member's most recent target is recorded, so an earlier target
                    // drops out of the set once that member attacks someone else.
                    Character target = CombatWitness.WhoAttacked(one.Body);
                    if (target != null) mind.Who.Add(target);
                }
            }
            return mind.Who.Contains(candidate);
        }
    }
}
