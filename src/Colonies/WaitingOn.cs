using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Jobs;
using Jalnolor.Jobs.Lines;
using Jalnolor.Villagers;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// What a base's people are waiting on: each job line someone here has on their list that
    /// cannot go ahead, why, and who is waiting. Read off the verdicts the base publishes, so it
    /// says what every other view says.
    /// </summary>
    internal static class WaitingOn
    {
        internal sealed class Want
        {
            internal string Job = string.Empty;
            internal string Reason = string.Empty;
            internal readonly List<string> Waiting = new List<string>();
        }

        internal static List<Want> Wants(Settlement colony)
        {
            List<Want> wants = new List<Want>();
            if (!colony.IsValid) return wants;

            // Who at this base has each job on their list. The roll is the Kolony's, so each
            // villager is checked for living here.
            Dictionary<string, List<string>> holders = new Dictionary<string, List<string>>();
            foreach (ZDOID id in colony.State.ReadMembers())
            {
                ZDO zdo = Records.Zdo(id);
                if (zdo == null || ColonyMembership.GetColony(zdo) != colony.Id) continue;
                VillagerState state = new VillagerState(zdo);
                foreach (string job in state.GetQueue())
                {
                    if (!holders.TryGetValue(job, out List<string> names)) holders[job] = names = new List<string>();
                    if (!names.Contains(state.Name)) names.Add(state.Name);
                }
            }
            if (holders.Count == 0) return wants;

            foreach (JobDefinition job in JobsIndex.Current(colony))
            {
                // A job nobody here runs keeps nobody waiting.
                if (job?.Lines == null || !holders.TryGetValue(job.Id, out List<string> waiting)) continue;
                foreach (JobLine line in job.Lines)
                {
                    if (!LineStatus.Read(colony, job.Id, line.Item, out LineVerdict verdict)) continue;
                    if (verdict.State != LineState.Waiting && verdict.State != LineState.Blocked
                        && verdict.State != LineState.Nowhere) continue;
                    string says = LineWords.Says(colony, line, verdict, false);
                    if (string.IsNullOrEmpty(says)) continue;
                    string reason = ItemCatalogue.Label(line.Item) + " - " + says;
                    // Lines of one job held up the same way are one want.
                    Want want = wants.Find(w => w.Job == job.Name && w.Reason == reason);
                    if (want == null)
                    {
                        want = new Want { Job = job.Name ?? string.Empty, Reason = reason };
                        wants.Add(want);
                    }
                    foreach (string name in waiting)
                    {
                        if (!want.Waiting.Contains(name)) want.Waiting.Add(name);
                    }
                }
            }
            return wants;
        }
    }
}
