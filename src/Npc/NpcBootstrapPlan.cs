using System.Collections.Generic;

namespace Jalnolor.Npc
{
    /// <summary>
    /// What a colony's bootstrap hands out (see
    /// <see cref="NpcColonyBootstrap"/>).
    /// </summary>
    internal static class NpcBootstrapPlan
    {
        /// <summary>Schema of what a hamlet's bootstrap granted - bumped if
        /// the defaults ever change shape.</summary>
        internal const int Format = 1;

        /// <summary>
        /// The defaults every recruit's queue holds AND every book entry
        /// seeds - one source for both. Pure by flags so it is covered
        /// without touching a colony.
        /// </summary>
        internal static IReadOnlyList<HamletJob> Jobs(
            bool hasCooking, bool hasField, bool hasCrafting)
        {
            // Forage, Haul and Repair are in every list; the order set here is the order both the
            // job book and every villager's queue receive.
            var jobs = new List<HamletJob>
            {
                HamletJob.Forage, HamletJob.Haul,
                HamletJob.Repair,
            };
            // Chop and Tend come with cooking, which the bootstrap reads from Processing
            // structures.
            if (hasCooking)
            {
                jobs.Add(HamletJob.Chop);
                jobs.Add(HamletJob.Tend);
                jobs.Add(HamletJob.Cook);
            }
            // hasCrafting is taken but adds nothing to the list.
            if (hasField) jobs.Add(HamletJob.Farm);
            return jobs;
        }

        /// <summary>The same ordered list, under the name the villager queue uses.</summary>
        internal static IReadOnlyList<HamletJob> Queue(
            bool hasCooking, bool hasField, bool hasCrafting)
            => Jobs(hasCooking, hasField, hasCrafting);
    }
}
