/*
 * Sets villagers' job queues either by writing each villager's record locally or, when
 * ColonyCommands.MustAsk holds, by sending a command carrying the villager id. Add and Remove both
 * go through Edit, which reads the current queue, builds the changed copy with Edited and hands it
 * to Apply for the local write. Each method returns how many villagers were written or had a
 * command that Send accepted.
 */
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Net;
using Jalnolor.Villagers;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// Sets and edits villagers' job queues - directly where this instance may write them,
    /// otherwise by asking through the colony commands.
    /// </summary>
    internal static class Assignment
    {
        /// <summary>Gives each villager this queue; returns how many were set or asked for.</summary>
        internal static int Apply(IEnumerable<ZDOID> villagers, List<string> queue)
        {
            int done = 0;
            foreach (ZDOID id in villagers)
            {
                // MustAsk is checked for each villager inside the loop, and on that path nothing
                // local is written; only sends that Send reports as successful are counted.
                if (ColonyCommands.MustAsk)
                {
                    List<string> args = new List<string> { id.ToString() };
                    args.AddRange(queue);
                    if (ColonyCommands.Send(Command.SetQueue, args.ToArray())) done++;
                    continue;
                }
                ZDO zdo = Records.Zdo(id);
                // Ids whose record can't be found are skipped and not counted.
                if (zdo == null) continue;
                Ownership.Edit(zdo);
                new VillagerState(zdo).SetQueue(queue);
                done++;
            }
            return done;
        }

        internal static int Add(IEnumerable<ZDOID> villagers, IList<string> jobs) => Edit(villagers, true, jobs);

        internal static int Remove(IEnumerable<ZDOID> villagers, string job) => Edit(villagers, false, new List<string> { job });

        private static int Edit(IEnumerable<ZDOID> villagers, bool add, IList<string> jobs)
        {
            int done = 0;
            foreach (ZDOID id in villagers)
            {
                if (ColonyCommands.MustAsk)
                {
                    // The edit command carries the id, then "+" for add or "-" for remove, then
                    // the jobs.
                    List<string> args = new List<string> { id.ToString(), add ? "+" : "-" };
                    args.AddRange(jobs);
                    if (ColonyCommands.Send(Command.EditQueue, args.ToArray())) done++;
                    continue;
                }
                ZDO zdo = Records.Zdo(id);
                if (zdo == null) continue;
                List<string> edited = Edited(new VillagerState(zdo).GetQueue(), add, jobs);
                // Edited returns null when nothing would change, so an unchanged villager is
                // neither rewritten nor counted.
                if (edited != null && Apply(new List<ZDOID> { id }, edited) > 0) done++;
            }
            return done;
        }

        /// <summary>The queue with these jobs added or removed - null when nothing changed.</summary>
        internal static List<string> Edited(List<string> queue, bool add, IList<string> jobs)
        {
            List<string> edited = new List<string>(queue);
            bool changed = false;
            foreach (string job in jobs)
            {
                // Adding skips jobs already queued and removing skips absent ones, so a queue [a,
                // b] given add [b, c] becomes [a, b, c]; List.Remove drops only the first matching
                // entry.
                if (add ? edited.Contains(job) : !edited.Contains(job)) continue;
                if (add) edited.Add(job); else edited.Remove(job);
                changed = true;
            }
            return changed ? edited : null;
        }

        /// <summary>Every villager who is a member of this colony.</summary>
        internal static List<ZDOID> Everyone(Settlement colony) =>
            !colony.IsValid ? new List<ZDOID>() : colony.State.GetMembers(ColonyMemberKind.Villager);
    }
}
