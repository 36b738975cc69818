using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Jobs;
using Jalnolor.Jobs.Lines;
using Jalnolor.Ui;
using Jalnolor.Ui.Kit;
using Jalnolor.Ui.Rules;

namespace Jalnolor.Gui
{
    /// <summary>
    /// The job-and-work-order half of <see cref="LineEditor"/>, and the only line editor with a
    /// job in it: the item list, each line's state in words, what the workers at it are doing,
    /// and "copy from".
    /// </summary>
    internal static class LineCard
    {
        internal static void Draw(Draw d, Pane pane, string key, Settlement colony, JobDefinition job,
                                  ILineWork work, LineEditor.Words words, string empty, string limitTip,
                                  System.Action<Settlement, string> edit,
                                  System.Action<Row, JobLine> extra = null,
                                  System.Action<string> added = null)
        {
            // The one-element array lets the lambda be referenced by CopyFrom and LineEditor as
            // the same delegate after it is assigned.
            System.Action<List<string>>[] commit = { null };
            IReadOnlyDictionary<string, int> crew = LineCrew.Of(colony, job);
            commit[0] = items =>
            {
                // Items present before the edit are captured first, so added fires only for items
                // that are new, not for reordering.
                HashSet<string> before = new HashSet<string>(job.LineItems());
                JobViews.Edit(colony, job.Id, j =>
                {
                    List<JobLine> next = new List<JobLine>(items.Count);
                    foreach (string item in items)
                    {
                        int prior = j.LineOf(item);
                        // An existing line is reused by item so its settings survive a reorder; a
                        // new item gets a fresh JobLine. A duplicate item would share one JobLine
                        // instance.
                        next.Add(prior < 0 ? new JobLine { Item = item } : j.Lines[prior]);
                    }
                    j.Lines = next;
                });
                if (added != null) foreach (string item in items) if (!before.Contains(item)) added(item);
            };

            LineEditor.Draw(d, pane, key, job.LineItems(), commit[0], empty, words,
                            inline: (row, i) => Inline(d, row, colony, job, job.Lines[i], work, crew,
                                                       limitTip, extra),
                            tools: tools => CopyFrom(d, tools, colony, job, commit[0]));

            // Who is actually doing this, and that nothing is in the way: a line can be correct
            // on paper while every worker is doing something else - which is the only information
            // that explains a crew not doing what the list says.
            string actual = LineCrew.Words(job, crew);
            if (actual.Length > 0 && pane.TryRow(out Row row, key + ":crew"))
            {
                row.Caption("Working on");
                row.Label(actual, W.Fill);
            }
        }

        /// <summary>
        /// Everything a work order carries per line, beside that line: its state in words, how
        /// many people are on it, and how much of it the Kolony is allowed to hold.
        /// </summary>
        private static void Inline(Draw d, Row row, Settlement colony, JobDefinition job,
                                   JobLine line, ILineWork work, IReadOnlyDictionary<string, int> crew,
                                   string limitTip, System.Action<Row, JobLine> extra)
        {
            if (!LineStatus.Read(colony, job.Id, line.Item, out LineVerdict verdict))
                verdict = LineRouter.VerdictFor(colony, job, line, null, work);
            // An item no worker is on leaves staff at 0, so the crew text stays empty.
            crew.TryGetValue(line.Item, out int staff);
            bool capped = work.LimitedByStock;
            string status = LineWords.Says(colony, line, verdict, !capped);
            string onIt = staff > 0 ? staff + " on it" : string.Empty;

            // A fixed column before the plan and the limit, so what a line is doing lines up in a
            // column down the whole page whatever is in the name beside it.
            (extra ?? delegate { })(row, line);

            // When Says gives null, the crew count is shown instead in muted tone, and the tip
            // only carries the limit text if both are empty.
            row.Label(status ?? onIt, W.FillBy(1.3f),
                      status == null ? Tone.Muted : (verdict.State == LineState.Enough ? Tone.Good : Tone.Warn),
                      (status ?? onIt).Length > 0 ? (status ?? onIt) + "\n\n" + limitTip : limitTip);
            if (capped) Limit(d, row, colony, line.Item);
        }

        /// <summary>
        /// "Copy from": the items of another job of this kind, appended to this one's list - the
        /// copying rule is <see cref="JobCopyRules"/>, the geometry is the shared picker's.
        /// </summary>
        private static void CopyFrom(Draw d, Row row, Settlement colony, JobDefinition job,
                                     System.Action<List<string>> commit)
        {
            List<JobDefinition> others = JobsIndex.Current(colony).FindAll(other =>
                other.Id != job.Id && other.Kind == job.Kind && other.Lines.Count > 0);
            if (others.Count == 0) return;
            row.Button("Copy from ›", W.Of(Size.L), () => d.Open(new PickerView(
                "Copy items from", "copyfrom:" + job.Id,
                query =>
                {
                    List<Option> options = new List<Option>();
                    foreach (JobDefinition other in JobsIndex.Current(colony))
                    {
                        if (other.Id == job.Id || other.Kind != job.Kind || other.Lines.Count == 0) continue;
                        if (!Picks.Match(query, new[] { other.Name })) continue;
                        options.Add(new Option(other.Id, other.Name, null, null,
                            other.Lines.Count == 1 ? "1 item" : other.Lines.Count + " items"));
                    }
                    return options;
                },
                id => new Option(id, JobDefinition.ById(JobsIndex.Current(colony), id)?.Name ?? "a job that is gone",
                                 null, null, null),
                null, false, chosen =>
                {
                    JobDefinition source = chosen.Count > 0 ? JobDefinition.ById(JobsIndex.Current(colony), chosen[0]) : null;
                    if (source == null) return;
                    // The merged list is capped at 256, the same as LineEditor's default most;
                    // added counts only growth, so 0 means nothing new was taken.
                    List<string> merged = JobCopyRules.Merge(job.LineItems(), source.LineItems(), 256);
                    int added = merged.Count - job.Lines.Count;
                    commit(merged);
                    d.Say(added == 0
                            ? job.Name + " already has everything " + source.Name + " lists."
                            : "Added " + added + " item(s) from " + source.Name + ".", added == 0 ? Tone.Muted : Tone.Good);
                }, null, true, "All")), Look.Secondary, true,
                "Add the items another job of this kind lists", "copyfrom", false);
        }

        /// <summary>
        /// The Kolony-wide cap on an item, right beside that item's line in every job of its kind -
        /// the same switch as Items › Limits, so the two can never disagree. The live count is
        /// beside it.
        /// </summary>
        private static void Limit(Draw d, Row row, Settlement colony, string item)
        {
            StockEntry kept = KolonyStock.For(colony, item);
            int have = Stock.Toward(colony, item);
            row.Label(kept.Limited ? have + " /" : have + " · no limit",
                      W.Of(Size.M), Tone.Muted,
                      "What the Kolony has of it - stored, carried or lying about; not what is still in a station",
                      UnityEngine.TextAnchor.MiddleRight);
            // The field shows 0 when no limit is set; negative input is clamped to 0, and any
            // change clears Done so the item can be made again.
            row.Number(kept.Limited ? kept.StopAt : 0, 0, 99999,
                v => ItemViews.ChangeStock(d, colony, item, one => { one.StopAt = System.Math.Max(0, v); one.Done = false; return one; }),
                W.Of(Size.M), step: StockRules.StepFor(kept.StopAt),
                tip: "The Kolony's limit for it - every job stops here (Items › Limits). 0 for no limit: made without end.",
                key: "limit:" + item);
        }
    }
}
