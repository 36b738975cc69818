/*
 * Draws the Jobs list and the view used for several picked jobs. List filters the current jobs by
 * the dropdown's verb or the unstaffed filter and by the search text, draws a row per match with a
 * pick tick and a runner count, and keeps the picked ids in its ViewState. SetPick turns the pick
 * set into what the detail side shows: a Batch for two or more, the job's Card for one, and
 * nothing for none. Batch reads that same ViewState, rebuilds the picked jobs on every draw, and
 * applies its changes to all of them through Each with one read and one write. Its duplicate and
 * delete actions are undoable Edits whose Undo uses what Run saved.
 */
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
    internal static partial class JobViews
    {
        // The Jobs list: search, a filter by verb (or nobody running it), one row per job with how many run it,
        // and picking several to change them together.
        internal sealed class List : ListView
        {
            internal override string Title => "Jobs";
            internal override string Key => "Jobs";
            internal override Signal Watches => Signal.Jobs | Signal.Structures | Signal.Villagers;
            /// <summary>
            /// Two pinned rows: search with the new-job button, and the filter dropdown.
            /// </summary>
            internal override int PinnedRows => 2;
            internal override bool MultiSelect => true;

            /// <summary>
            /// The keys are ignored; Batch reads the picks from the list's ViewState itself.
            /// </summary>
            internal override View BatchFor(Draw d, IReadOnlyCollection<string> keys) => new Batch(d.State);

            internal override void Pinned(Draw d, Pane pane)
            {
                if (pane.Pinned(out Row top, "top"))
                {
                    top.Search(d.State, W.Fill, "Search jobs");
                    top.Button("+ New job", W.Of(Size.M), () => d.Open(NewJobPicker(d)),
                        Look.Primary, true, "Make a job (Ctrl+N)", "new");
                }
                if (pane.Pinned(out Row filter, "filter"))
                {
                    string[] types = Types();
                    // An empty filter is looked up as "All". A saved filter no longer offered
                    // gives -1, and Math.Max turns that into index 0, "All".
                    int at = Array.IndexOf(types, string.IsNullOrEmpty(d.State.Filter) ? "All" : d.State.Filter);
                    filter.Caption("Show");
                    filter.Dropdown(types, Math.Max(0, at), i =>
                    {
                        // Changing the filter stores its label, resets paging and clears the
                        // picks, so jobs it hides are not left picked.
                        d.State.Filter = types[i];
                        d.State.Page = 0;
                        d.State.Picked.Clear();
                    }, W.Fill, true, (string)null, "filter");
                }
                // Ctrl+N opens the same picker as the button.
                d.Hotkey(KeyCode.N, () => d.Open(NewJobPicker(d)), true, "new job");
            }

            internal override void Draw(Draw d, Pane pane)
            {
                Settlement colony = Colony;
                List<JobDefinition> jobs = JobsIndex.Current(colony);
                bool known = !ColonyMirror.InUse;                 // a client has no roster to count
                // counts is null on a client. Every use below first checks known.
                Dictionary<string, int> counts = known ? RunnerCounts(colony) : null;
                int shown = 0;
                List<string> shownKeys = new List<string>();
                foreach (JobDefinition job in jobs)
                {
                    string kind = JobDefinition.Describe(job.Kind);
                    // On a client runners is -1, so a row shows neither "nobody" nor a count.
                    int runners = !known ? -1 : counts.TryGetValue(job.Id, out int held) ? held : 0;
                    string filter = d.State.Filter;
                    // FilterUnstaffed keeps only jobs with exactly zero runners; any other filter
                    // must equal the job's verb label.
                    if (!string.IsNullOrEmpty(filter) && filter != "All"
                        && (filter == FilterUnstaffed ? runners != 0 : filter != kind)) continue;
                    // The search matches either the job's name or its verb.
                    if (!Picks.Match(d.State.Search, job.Name, kind)) continue;
                    // shown counts every match, including rows that TryListRow then declines to
                    // draw.
                    shown++;
                    string id = job.Id;
                    bool picked = d.State.Picked.Contains(id);
                    // A declined row is not added to shownKeys, so Space and Ctrl+A act only on
                    // rows actually drawn.
                    if (!pane.TryListRow(id, d.State.Selected == id, out Row row, () => d.Select(id), picked, null)) continue;
                    shownKeys.Add(id);
                    row.Check(picked, on => SetPick(d, id, on), (string)null, true,
                        "Pick several to change them together (Space; Ctrl+A all shown)", "pick");
                    row.Label(job.Name, W.Fill, Tone.Body);
                    row.Label(kind, W.Fr(0.26f), Tone.Muted);
                    // A locked kind shows its lock tag instead of any runner count.
                    if (!Core.FeatureGates.Job(job.Kind)) LockedViews.Tag(row, Rules.Locks.Of(job.Kind));
                    else if (runners == 0) row.Label("nobody", W.Of(Size.S), Tone.Warn, "Nobody has this job on their work list");
                    else if (runners > 0) row.Label(runners + (runners == 1 ? " runs" : " run"), W.Of(Size.S), Tone.Muted);
                }
                d.Hotkey(KeyCode.Space, () =>
                {
                    string selected = d.State.Selected;
                    // Space toggles the pick of the selected job, but only when its row was drawn
                    // this frame.
                    if (selected != null && shownKeys.Contains(selected)) SetPick(d, selected, !d.State.Picked.Contains(selected));
                }, false, "pick");
                d.Hotkey(KeyCode.A, () =>
                {
                    // all is true only when some row is drawn and every drawn row is picked. Then
                    // Ctrl+A unpicks them; otherwise it picks them all. Picks outside the drawn
                    // rows stay as they are.
                    bool all = shownKeys.Count > 0 && shownKeys.TrueForAll(d.State.Picked.Contains);
                    foreach (string key in shownKeys)
                    {
                        if (all) d.State.Picked.Remove(key);
                        else d.State.Picked.Add(key);
                    }
                    // A null key changes no pick but still updates the detail side for the new
                    // pick set.
                    SetPick(d, null, false);
                }, true, "pick all");
                // An empty Kolony and a filter that matches nothing get different messages.
                if (jobs.Count == 0) pane.Empty("No jobs yet - make one with + New job.");
                else if (shown == 0) pane.Empty("No job matches.");
                // With 12 jobs of which 3 match, the label reads "3 of 12"; when every job matches
                // it reads "12 jobs".
                pane.CountLabel = shown == jobs.Count ? $"{jobs.Count} jobs" : $"{shown} of {jobs.Count}";
            }

            internal override View DetailFor(Draw d, string key) => new Card(key);

            // Picks or unpicks one job, then shows what the picks come to: the batch for several, the card for one.
            private static void SetPick(Draw d, string key, bool on)
            {
                if (key != null)
                {
                    if (on) d.State.Picked.Add(key);
                    else d.State.Picked.Remove(key);
                }
                // Picking a second job switches the detail side to Batch. Unpicking back down to
                // one selects that job, and its card opens.
                if (d.State.Picked.Count > 1) d.Show(new Batch(d.State));
                else if (d.State.Picked.Count == 1) d.Select(new List<string>(d.State.Picked)[0]);
                else d.Show(null);
            }

            /// <summary>
            /// The paragraph shown when no job is chosen.
            /// </summary>
            internal override View Overview(Draw d) => new Lambda("Jobs", "JobsOverview", (dd, pane) =>
            {
                pane.Paragraph("A job is work the Kolony wants done - chop here, haul there. Villagers run the jobs on "
                    + "their work list, in order. Choose a job to change it, or make one with + New job.", 3, Tone.Muted, null);
            });
        }

        // Several picked jobs changed together: their places, gear and runners, copied or deleted as one.
        internal sealed class Batch : View
        {
            /// <summary>
            /// The list's own ViewState, so picks made on the list change what this view draws and
            /// whether it is Valid.
            /// </summary>
            private readonly ViewState _list;
            /// <summary>
            /// Villager ids as picker strings. They stay across draws and are not cleared after the
            /// jobs are given.
            /// </summary>
            private readonly List<string> _villagers = new List<string>();

            internal Batch(ViewState list) => _list = list;
            internal override string Title => _list.Picked.Count + " jobs picked";
            internal override string Key => "JobsBatch";
            internal override Signal Watches => Signal.Jobs | Signal.Structures | Signal.Villagers;
            /// <summary>
            /// The view is valid only while two or more jobs are picked.
            /// </summary>
            internal override bool Valid(Draw d) => _list.Picked.Count > 1;

            internal override void Draw(Draw d, Pane pane)
            {
                Settlement colony = Colony;
                List<JobDefinition> picked = new List<JobDefinition>();
                // Picked jobs follow the current job list's order. Picked ids whose jobs are gone
                // are dropped.
                foreach (JobDefinition one in JobsIndex.Current(colony))
                    if (_list.Picked.Contains(one.Id)) picked.Add(one);
                // If deletions elsewhere leave fewer than two picked jobs, only the message is
                // drawn.
                if (picked.Count < 2)
                {
                    pane.Empty("Pick two or more jobs on the list to change them together.");
                    return;
                }
                List<string> ids = picked.ConvertAll(job => job.Id);
                List<string> names = picked.ConvertAll(job => job.Name);
                if (pane.TryRow(out Row pickedRow))
                {
                    pickedRow.Caption("Picked");
                    // Names are fitted into a width of 440 at the bold 16 measure.
                    pickedRow.Label(FitRules.AsManyAsFit(names, 440f, TextMeasure.For(d.Theme.Bold, 16)), W.Fill, Tone.Body);
                }
                if (pane.TryRow(out Row places, "places"))
                {
                    // The union of every picked job's places is passed as the picker's extra ids,
                    // so structures any of them uses show by name.
                    HashSet<string> areas = new HashSet<string>();
                    foreach (JobDefinition one in picked) areas.UnionWith(one.Areas);
                    places.Caption("Places", "Where every picked job works - chosen here, it replaces each one's places.");
                    places.Label(SameFor(picked, job => Where(GuiStructures.Of(colony), job)), W.Fill, Tone.Body);
                    // The picker opens with the first picked job's places, or the whole Kolony
                    // when it has none. Each job then gets its own new copy of the choice, so no
                    // two jobs share one list.
                    places.Button("Change ›", W.Of(Size.M), () => d.Open(PlacesPicker(colony, "places:batch",
                            new List<string>(picked[0].Areas.Count != 0 ? picked[0].Areas : new List<string> { string.Empty }),
                            areas, chosen => Each(colony, ids, j => j.Areas = new List<string>(chosen)))),
                        Look.Secondary, true, (string)null, "places");
                }
                if (pane.TryRow(out Row gear, "gear"))
                {
                    gear.Caption("Gear");
                    // SameFor shows the gear summary when every picked job has the same one;
                    // otherwise it shows the mixed text.
                    gear.Label(SameFor(picked, job => Picks.GearSummary(GearPresets.ForJob(job))), W.Fill, Tone.Body);
                    // The gear view opens on the preset of the first picked id, read fresh. Saving
                    // sets Gear and clears Kit on every picked job.
                    gear.Button("Change ›", W.Of(Size.M), () => d.Open(new Picks.GearView($"Gear for {picked.Count} jobs", "job:batch",
                            () => GearPresets.ForJob(JobDefinition.ById(JobsIndex.Current(colony), ids[0])),
                            preset => Each(colony, ids, j => { j.Gear = preset; j.Kit.Clear(); }))),
                        Look.Secondary, true, (string)null, "gear");
                }
                pane.Section("Who runs them");
                if (pane.TryRow(out Row runners, "runners"))
                {
                    List<string> chosenNames = new List<string>();
                    // Only ids that parse as villager ids are named; any others are skipped.
                    foreach (string id in _villagers)
                        if (KolonyPick.TryId(id, out ZDOID villager)) chosenNames.Add(VillagerRoster.Name(villager));
                    runners.Caption("Villagers");
                    runners.Label(chosenNames.Count == 0 ? "none chosen" : string.Join(", ", chosenNames.ToArray()),
                        W.Fill, chosenNames.Count == 0 ? Tone.Muted : Tone.Body);
                    runners.Button("Choose…", W.Of(Size.M), () => d.Open(new PickerView("Give them to", "give:batch",
                            query => Picks.Villagers(colony, query, _ => true),
                            id => new Option(id, KolonyPick.TryId(id, out ZDOID who) ? VillagerRoster.Name(who) : id),
                            _villagers, true, now =>
                            {
                                _villagers.Clear();
                                // The picker's whole choice replaces the list, which is shown on
                                // the next draw.
                                _villagers.AddRange(now);
                            })),
                        Look.Secondary, true, (string)null, "choose");
                }
                if (pane.TryRow(out Row give, "give"))
                {
                    give.Label("Added on the end of their work lists, in the list's order; the rest of their work stays.",
                        W.Fill, Tone.Muted);
                    List<ZDOID> villagers = new List<ZDOID>(Picks.Ids(_villagers));
                    Action giveAll = null;
                    // giveAll stays null when no villager is chosen, and the button is given that
                    // null action.
                    if (villagers.Count > 0)
                        giveAll = () => d.Do(Jalnolor.Ui.Edit.Of("Give jobs", () =>
                        {
                            // Every chosen villager gets every picked job; Assignment.Add reports
                            // how many villagers changed.
                            int given = Assignment.Add(villagers, ids);
                            return given > 0 ? Result.Done($"{given} villager(s) now run the {ids.Count} jobs too.")
                                : Result.Refused("Could not change their work.");
                        }));
                    give.Button($"Give {picked.Count} jobs", W.Of(Size.L), giveAll, Look.Primary, true, (string)null, "give");
                }
                if (pane.TryRow(out Row danger, "danger"))
                {
                    // Set by Run and read by Undo. Remove treats a null list as nothing to remove.
                    List<string> copies = null;
                    danger.Button($"Duplicate {picked.Count}", W.Of(Size.L), () => d.Do(new Edit
                        {
                            Label = $"Duplicate {picked.Count} jobs",
                            Run = () =>
                            {
                                // Each copy lands right after its original; copies is the list of
                                // new ids in the order they were made.
                                copies = Duplicate(colony, ids);
                                return copies.Count == 0 ? Result.Unchanged
                                    : Result.Done($"Made {copies.Count} copies, each after its own - run by nobody yet.");
                            },
                            Undo = () => Remove(colony, copies) > 0 ? Result.Done("Took the copies away.") : Result.Unchanged,
                        }),
                        Look.Secondary, true, "A copy of each picked job, settings and items and all", "duplicate");
                    danger.Spacer(W.Fill);
                    // The whole job list before the delete, saved by Run so that Undo knows each
                    // job's old index.
                    List<JobDefinition> before = null;
                    danger.Danger($"Delete {picked.Count}", W.Of(Size.L), new Edit
                    {
                        Label = $"Delete {picked.Count} jobs",
                        Confirm = Confirm.TwoPress,
                        ArmedLabel = "Delete?",
                        Run = () =>
                        {
                            // The snapshot is taken before Remove runs, so it still holds the
                            // deleted jobs at their old positions.
                            before = colony.State.GetJobs();
                            int removed = Remove(colony, ids);
                            return removed == 0 ? Result.Unchanged
                                : Result.Done($"Deleted {removed} jobs. They leave villagers' lists shortly.");
                        },
                        // Each deleted job goes back where it sat.
                        Undo = () =>
                        {
                            if (before == null) return Result.Unchanged;
                            List<JobDefinition> jobs = colony.State.GetJobs();
                            int back = 0;
                            // before [A, B, C, D] with B and D deleted leaves [A, C]. B goes back
                            // in at index 1, giving [A, B, C]; D goes in at min(3, 3), giving [A,
                            // B, C, D].
                            for (int i = 0; i < before.Count; i++)
                            {
                                JobDefinition old = before[i];
                                // Skips jobs this Edit did not delete, and any job that is already
                                // back.
                                if (!ids.Contains(old.Id) || jobs.Exists(j => j.Id == old.Id)) continue;
                                jobs.Insert(Math.Min(i, jobs.Count), old);
                                back++;
                            }
                            if (back == 0) return Result.Unchanged;
                            colony.State.SetJobs(jobs);
                            return Result.Done($"{back} jobs are back.");
                        },
                        After = () =>
                        {
                            // After deleting, the picks are cleared and the detail side is
                            // emptied, since the picked jobs are gone.
                            _list.Picked.Clear();
                            d.Show(null);
                        },
                    }, true, (string)null, "delete");
                }
            }

            // One value where every job has it, or a word that they differ.
            private static string SameFor(List<JobDefinition> jobs, Func<JobDefinition, string> of)
            {
                // Draw only calls this with two or more jobs, so jobs[0] exists. With values "x",
                // "x", "y" the result is the mixed text.
                string first = of(jobs[0]);
                for (int i = 1; i < jobs.Count; i++)
                    if (of(jobs[i]) != first) return "mixed - set here, it is the same for all";
                return first;
            }

            // Several saved jobs, found on a fresh read and edited in place, written once.
            private static void Each(Settlement colony, List<string> ids, Action<JobDefinition> change)
            {
                // Unlike Edit, this writes the list back even when no id matched, and it changes
                // every job whose id is in ids.
                if (!colony.IsValid) return;
                List<JobDefinition> jobs = colony.State.GetJobs();
                foreach (JobDefinition job in jobs)
                    if (ids.Contains(job.Id)) change(job);
                colony.State.SetJobs(jobs);
            }
        }
    }
}
