using System;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Jobs;
using Jalnolor.Net;
using Jalnolor.Ui;
using Jalnolor.Ui.Kit;
using Jalnolor.Ui.Rules;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Gui
{
    // The browser's Jobs stack: a filtered list of the work the Kolony wants done and who is doing it, and the card each
    // job opens into (pieces in JobItems.cs, JobList.cs and JobWorkCards.cs).
    internal static partial class JobViews
    {
        internal const string FilterUnstaffed = "Nobody runs";
        internal const string WholeKolony = "Kolony";
        private const string RequiresPlanBuild = "requires PlanBuild";

        private static Settlement Colony => KolonyApp.Subject;

        // Where a job works, in words: the first of its places, then how many more and how many of those are gone.
        // No places at all is the whole Kolony.
        internal static string Where(List<StructureRecord> records, JobDefinition job)
        {
            List<string> areas = job.Areas ?? new List<string>();
            // A null area list counts as no places, so it reads as the whole Kolony rather than
            // failing.
            if (areas.Count == 0) return WholeKolony;
            int gone = 0;
            // Counting starts at one because the first place is named on its own below; only the
            // extra places add to the gone count. Three places with the second gone read "Mill +2
            // (1 gone)".
            for (int i = 1; i < areas.Count; i++)
                if (!PlaceName(records, areas[i], out _)) gone++;
            string first = PlaceName(records, areas[0], out string text) ? text : "(gone)";
            return areas.Count == 1 ? first
                : first + $" +{areas.Count - 1}" + (gone > 0 ? $" ({gone} gone)" : string.Empty);
        }

        // One place's name, false where it no longer exists.
        private static bool PlaceName(List<StructureRecord> records, string token, out string name)
        {
            // The name starts as the whole Kolony so that an empty token can return at once with a
            // usable name.
            name = WholeKolony;
            if (string.IsNullOrEmpty(token)) return true;             // the whole Kolony
            if (WorkAreaRules.IsToken(token))                          // a work area: its own name
            {
                Settlement colony = KolonyApp.Subject;
                // On an invalid colony a work-area token counts as gone rather than reading state
                // that is not there.
                WorkAreaRecord area = colony.IsValid
                    ? WorkAreas.FindByToken(colony.State, token) : null;
                if (area == null) return false;
                name = area.Name;
                return true;
            }
            // Anything that is neither empty nor a work-area token is taken as a structure's
            // persistent id.
            StructureRecord record = records.Find(r => r.PersistentId == token);
            if (record == null) return false;
            name = record.Name;
            return true;
        }

        // The villagers whose work list holds this job.
        internal static List<ZDOID> Runners(Settlement colony, string jobId)
        {
            List<ZDOID> ids = new List<ZDOID>();
            foreach (ZDOID id in colony.State.GetMembers(ColonyMemberKind.Villager))
            {
                ZDO zdo = Core.Records.Zdo(id);
                // A villager whose record is not loaded here is left out, so on a partly loaded
                // world the list can come up short.
                if (zdo != null && new VillagerState(zdo).GetQueue().Contains(jobId)) ids.Add(id);
            }
            return ids;
        }

        // How many jobs in the Kolony nobody runs - zero on a client, where a mirror has no roster.
        internal static int Unstaffed(Settlement colony)
        {
            // Both the mirror case and an invalid colony return zero, which the caller cannot tell
            // apart from "every job is staffed".
            if (!colony.IsValid || ColonyMirror.InUse) return 0;
            List<ZDOID> staff = colony.State.GetMembers(ColonyMemberKind.Villager);
            // An empty roster would make every job count as unstaffed, so zero is returned
            // instead.
            if (staff.Count == 0) return 0;                           // nobody to ask yet - say nothing rather than 'all of them'
            // One pass over the whole roster: each runner's work list read once.
            Dictionary<string, int> runners = RunnerCounts(colony);
            int unstaffed = 0;
            // A job counts as unstaffed only when it is missing from the counts; runner counts are
            // never zero, so a key present always means at least one runner.
            foreach (JobDefinition job in JobsIndex.Current(colony))
                if (!runners.ContainsKey(job.Id)) unstaffed++;
            return unstaffed;
        }

        // How many villagers run each job.
        internal static Dictionary<string, int> RunnerCounts(Settlement colony)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (ZDOID id in colony.State.GetMembers(ColonyMemberKind.Villager))
            {
                ZDO zdo = Core.Records.Zdo(id);                       // not loaded here
                if (zdo == null) continue;
                // One villager's list counts once however often a job is on it.
                foreach (string jobId in new HashSet<string>(new VillagerState(zdo).GetQueue()))
                {
                    // A missing key leaves held at zero, so the first sighting stores one.
                    counts.TryGetValue(jobId, out int held);
                    counts[jobId] = held + 1;
                }
            }
            return counts;
        }

        // One saved job, found on a fresh read and edited in place; nothing is written where the job is gone.
        internal static void Edit(Settlement colony, string id, Action<JobDefinition> change)
        {
            if (!colony.IsValid) return;
            // The list is read fresh rather than taken from the cached index, so the edit lands on
            // the latest saved jobs and not on a stale copy.
            List<JobDefinition> jobs = colony.State.GetJobs();
            JobDefinition job = JobDefinition.ById(jobs, id);
            // A job deleted since the card was drawn is skipped without writing anything back.
            if (job == null) return;
            change(job);
            // The change is made on an object inside the list, so writing the whole list back is
            // what saves it.
            colony.State.SetJobs(jobs);
        }

        // The verbs whose card has a list of items on its own tab.
        internal static bool HasLines(JobKind kind)
        {
            return kind == JobKind.Gather || kind == JobKind.Make || kind == JobKind.Farm
                || kind == JobKind.Tend || kind == JobKind.Herd;
        }

        // Several saved jobs, each copied whole and placed right after its original. Returns the copies' ids in
        // the same order; no ids is none made and the Kolony is not written.
        internal static List<string> Duplicate(Settlement colony, IEnumerable<string> ids)
        {
            List<string> made = new List<string>();
            if (!colony.IsValid) return made;
            List<JobDefinition> jobs = colony.State.GetJobs();
            // Ids are handled in the caller's order, and each copy's id goes into made in that
            // same order.
            foreach (string id in ids)
            {
                // The index is looked up again for each id because earlier inserts move the jobs
                // that come after them.
                int at = jobs.FindIndex(j => j.Id == id);
                if (at < 0) continue;                                 // it was deleted since the page was drawn
                // The names taken are gathered again each time so that a copy made earlier in this
                // call counts, and two copies never get the same name.
                List<string> taken = jobs.ConvertAll(j => j.Name);
                // Each copy gets a fresh 32-character hex GUID ("N" format) as its id, so it can
                // never clash with its original.
                JobDefinition copy = jobs[at].Copy(Guid.NewGuid().ToString("N"), JobCopyRules.NameFor(jobs[at].Name, taken));
                jobs.Insert(at + 1, copy);                            // beside the original, on the list
                made.Add(copy.Id);
            }
            // Nothing is written when every id was missing, which leaves the saved state as it
            // was.
            if (made.Count > 0) colony.State.SetJobs(jobs);
            return made;
        }

        // Removes the jobs with these ids from the Kolony's list. Returns how many were removed.
        internal static int Remove(Settlement colony, ICollection<string> ids)
        {
            // A null or empty set of ids returns zero without reading the jobs.
            if (!colony.IsValid || ids == null || ids.Count == 0) return 0;
            List<JobDefinition> jobs = colony.State.GetJobs();
            // Ids that match no job are ignored; the result counts only jobs that were really
            // removed.
            int removed = jobs.RemoveAll(j => ids.Contains(j.Id));
            // The list is written back only when something went, so a remove that finds nothing
            // never writes.
            if (removed > 0) colony.State.SetJobs(jobs);
            return removed;
        }
    }
}
