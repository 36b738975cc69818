using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Resources;
using Jalnolor.Villagers;

namespace Jalnolor.Jobs.Gather;

/// <summary>Keeps a Gather job one job per line, and its gear affordable.</summary>
internal static class GatherUpkeep
{
    /// <summary>
    /// Marks a villager record whose queue already had picking jobs added, so the insertion runs
    /// once per villager.
    /// </summary>
    private static readonly int PickingAddedKey = "jalnolor.gather.picking.v1".GetStableHashCode();

    /// <summary>
    /// A picking job's id is derived from its haul job's id; the queue pass below finds twins by
    /// this rule.
    /// </summary>
    internal static string PickingId(string haulId) => haulId + "-picking";

    /// <summary>
    /// Two things a Gather job once was, now one job per line: the picking lines its forage
    /// option made, cached once and kept by the player since, and the pile sweep its runtime
    /// widened a stocked job into. Every job is checked at the door, because a
    /// settlement arrives fully formed rather than running a preset down from its table.
    /// </summary>
    internal static bool Bring(Colony colony, List<JobDefinition> jobs)
    {
        // True when any job was converted or filled, telling the caller the table changed.
        bool corrected = false;
        List<string>? known = null;
        // Iterates a copy because picking jobs are inserted into the list during the loop.
        foreach (JobDefinition job in jobs.ToArray())
        {
            if (job == null)
            {
                continue;
            }

            if (job.Kind == JobKind.Haul && job.HaulForage)
            {
                string pickingId = PickingId(job.Id);
                // A picking job that already exists under the derived id is kept as it is, so
                // running this twice adds nothing.
                if (JobDefinition.ById(jobs, pickingId) == null)
                {
                    // 0.6.77
                    // The picking this job printed into the table once is now its own
                    // Gather job under that id, named by the same rule a fresh profile
                    // gets: the name says what it gathers, so the job says what it does.
                    var picking = new JobDefinition
                    {
                        Id = pickingId,
                        Name = job.Name + " - picking",
                        Kind = JobKind.Gather,
                        Repeat = job.Repeat,
                        Areas = new List<string>(job.Areas),
                        WorkRadius = job.WorkRadius,
                        Gear = job.Gear,
                        PickUpAll = true,
                        // 0.7.425 - it is the gathering half the old picking line was, born
                        // before the paired holder existed, so wild-only travels with it.
                        ForageRegrowingOnly = job.ForageRegrowingOnly,
                    };
                    // Each harvest item becomes a one-piece line of the picking job.
                    foreach (string item in job.Harvest)
                    {
                        picking.AddLine(item, 1);
                    }

                    if (picking.Lines.Count == 0)
                    {
                        // With nothing listed, flag 4 (forage) asks for the lines to be filled
                        // once sources are known.
                        picking.GatherFrom = 4;
                    }

                    // Placed right after its haul job so the table order keeps them paired.
                    jobs.Insert(jobs.IndexOf(job) + 1, picking);
                    Log.Info($"[gather] {colony.State.Name}: '{job.Name}' no longer forages - its picking is the Gather job '{picking.Name}'");
                }

                // Once made, the picking line is the player's to keep, reorder, or delete -
                // turning this off cannot take one already made.
                job.HaulForage = false;
                corrected = true;
            }

            // 0.6.80 one job per line (HES-0006): what a stocked dump line became a widened
            // sweep for when Gather was one job, now printed as the lines it fills - the
            // sources read once for all jobs, and the player keeps what it printed, turning
            // the tick off.
            if (job.Kind == JobKind.Gather && job.GatherFrom != 0)
            {
                // Sources are read once and shared by every job that needs filling.
                if (known == null)
                {
                    known = new List<string>();
                    Sources.Everything(known);
                }

                // An empty source list leaves GatherFrom set, so the job is filled on a later
                // pass.
                if (known.Count > 0)
                {
                    Fill(job, known);
                    corrected = true;
                }
            }
        }

        // A villager's saved queue gets each job's picking job right behind it, once.
        foreach (var id in colony.State.GetMembers(ColonyMemberKind.Villager))
        {
            // Villagers with no record, or already marked, are skipped.
            var zdo = Records.Zdo(id);
            if (zdo == null || zdo.GetBool(PickingAddedKey))
            {
                continue;
            }

            var state = new VillagerState(zdo);
            var queue = state.GetQueue();
            bool changed = false;
            // Walks backwards so an insert after index i does not shift the entries still to
            // visit.
            for (int i = queue.Count - 1; i >= 0; i--)
            {
                var twin = PickingId(queue[i]);
                // Only jobs whose twin exists and is not queued yet get one.
                if (JobDefinition.ById(jobs, twin) == null || queue.Contains(twin))
                {
                    continue;
                }

                queue.Insert(i + 1, twin);
                changed = true;
            }

            if (changed)
            {
                state.SetQueue(queue);
            }

            // Only the owner of the record writes the mark; other peers may insert again until the
            // owner marks it.
            if (zdo.IsOwner())
            {
                zdo.Set(PickingAddedKey, true);
            }
        }

        return corrected;
    }

    /// <summary>Mines and chops and forages from the <paramref name="known"/> ones this job may take.</summary>
    internal static void Fill(JobDefinition job, List<string> known)
    {
        // GatherFrom bits: 1 mine, 2 chop, 4 forage, 8 hunt.
        foreach (string item in known)
        {
            // Stops at 256 lines; items past that are not added, and GatherFrom is still cleared
            // below.
            if (job.Lines.Count >= 256)
            {
                break;
            }

            // Items already listed are not added twice.
            if (job.Lists(item))
            {
                continue;
            }

            ItemSource? source = Sources.Of(item);
            if (source == null)
            {
                continue;
            }

            // A hand mines what lies loose or what its rock portion takes - a quarry link
            // spends the same cut, and a stump needs tools - so rock this job must not
            // fell, no land it mines, is left to the job that may take it when one needs it,
            // or an empty line to eat the time (HES-0031).
            bool takes = Party.OrderPlan.JobOf(item) switch
            {
                Party.OrderJob.Mine => (job.GatherFrom & 1) != 0
                    && !source.OnlyLooseRock,
                Party.OrderJob.Chop => (job.GatherFrom & 2) != 0
                    && (job.Species.Count == 0 || source.Trees.Exists(job.Species.Contains)),
                Party.OrderJob.Forage => (job.GatherFrom & 4) != 0
                    && (!job.ForageRegrowingOnly || source.ForageRegrows),
                Party.OrderJob.Hunt => (job.GatherFrom & 8) != 0,
                _ => false,
            };
            if (takes)
            {
                job.AddLine(item, 1);
            }
        }

        // Cleared even when nothing matched, so filling happens only once per job.
        job.GatherFrom = 0;
    }
}
