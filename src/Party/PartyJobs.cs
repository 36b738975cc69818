using System;
using System.Collections.Generic;

namespace Jalnolor.Party
{
    /// <summary>
    /// The duties a member holds, and the answer's shape.
    ///
    /// A member holds two things about their work - the duties they keep on regardless, and the
    /// queue of things you asked for. This carries both through the one answer the roster UI
    /// already builds (a duty as an "id", a task as the usual kind id), so the screen never
    /// needed to grow a second collection.
    /// </summary>
    internal static class PartyJobs
    {
        /// <summary>
        /// The four duties a member can hold, in the order the roster picker lists them.
        /// </summary>
        internal static readonly PartyRole[] Duties = new[]
        {
            PartyRole.Gleaner,
            PartyRole.PackMule,
            PartyRole.CampKeeper,
            PartyRole.SupplyRunner,
        };

        /// <summary>A role's id - how it names itself in an answer, and how it is read back.</summary>
        internal static string IdOf(PartyRole duty)
        {
            // For example, a duty whose value is 4 becomes "duty:4".
            return DutyPrefix + ((int)duty).ToString();
        }

        /// <summary>The roles named under <paramref name="chosen"/>.</summary>
        internal static PartyRole RolesOf(IReadOnlyList<string> chosen)
        {
            var roles = PartyRole.None;
            for (int i = 0; i < chosen.Count; i++)
            {
                // Entries without the prefix are queued tasks and add no role.
                if (!chosen[i].StartsWith(DutyPrefix, StringComparison.Ordinal)) continue;

                // A malformed number after the prefix is skipped, not thrown; values are ORed, so
                // a duplicate changes nothing.
                if (int.TryParse(chosen[i].Substring(DutyPrefix.Length), out int value))
                {
                    roles |= (PartyRole)value;
                }
            }
            return roles;
        }

        /// <summary>Every non-empty entry that is not a duty - the queued tasks, in order.</summary>
        internal static List<string> QueueOf(IReadOnlyList<string> chosen)
        {
            var queue = new List<string>();
            for (int i = 0; i < chosen.Count; i++)
            {
                if (chosen[i].StartsWith(DutyPrefix, StringComparison.Ordinal)) continue;
                // Empty strings are dropped, so they never become tasks.
                if (chosen[i].Length > 0) queue.Add(chosen[i]);
            }
            return queue;
        }

        /// <summary>
        /// The answer for a roster - its duties first, ahead of its tasks, so each screen reads
        /// back the half it was shown.
        /// </summary>
        internal static List<string> ChosenFrom(PartyRole roles, IReadOnlyList<string> queue)
        {
            var chosen = new List<string>();
            foreach (PartyRole duty in Duties)
            {
                // Written in Duties order, not flag order, so the output stays stable.
                if (PartyRoles.Has(roles, duty)) chosen.Add(IdOf(duty));
            }
            for (int i = 0; i < queue.Count; i++) chosen.Add(queue[i]);
            return chosen;
        }

        /// <summary>How a duty reads in the roster picker.</summary>
        internal static string LabelOf(PartyRole duty)
        {
            switch (duty)
            {
                case PartyRole.Gleaner:      return "Collect drops - picks up what falls nearby";
                case PartyRole.PackMule:     return "Carry for you - takes your overflow";
                case PartyRole.CampKeeper:   return "Keep the camp - fire, fuel and cooking";
                case PartyRole.SupplyRunner: return "Ferry loads home - files a full bag";
                default:                     return duty.ToString();
            }
        }

        /// <summary>
        /// The mark every duty's id carries, which tells a duty apart from a task's kind id.
        /// </summary>
        internal const string DutyPrefix = "duty:";
    }
}
