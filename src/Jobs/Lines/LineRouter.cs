using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Villagers;

namespace Jalnolor.Jobs.Lines
{
    /// <summary>
    /// The one work flow behind every job kind that owns its own lines. Each turn it
    /// serves one line and makes a batch of it before the next line gets a turn, so a
    /// job with a line per item makes several of each rather than many of one.
    /// </summary>
    internal static class LineRouter
    {
        /// <summary>
        /// A skip that gives a reason holds the line back for a minute. A skip with no reason holds
        /// it for five seconds.
        /// </summary>
        internal const float BlockedSeconds = 60f;

        // How long a line that was skipped without a reason waits before being tried again.
        internal const float NothingSaidSeconds = 5f;

        internal static JobResult Tick(JobContext context, ILineWork work, out string activity)
        {
            JobDefinition job = context.Job;
            VillagerState state = context.State;
            LineMemory mem = context.Villager.Memory.Of<LineMemory>();

            // The kind's own work first, when it has any.
            JobResult? before = work.Before(context, out activity);
            if (before.HasValue)
            {
                // The line is touched only while it is still this job's.
                if (WorkLine.OfKolony(state.Record, out string own, out string item, out LineStep step) && own == job.Id)
                {
                    WorkLine.Touch(state, job.Id, item, step);
                }

                return before.Value;
            }

            if (job.Lines.Count == 0)
            {
                mem.EndTurn();
                WorkLine.Clear(state);
                return JobOutcomes.Skipped(state, work.Empty(job), out activity);
            }

            int index = mem.OnTurn(job.Id) ? job.LineOf(mem.TurnItem) : -1;
            // A turn stops once its line is no longer wanted or has been blocked, even part way
            // through a batch.
            if (index >= 0 && !LineVerdictOk(context, job, job.Lines[index], work, mem))
            {
                return EndTurn(context, job, mem, ItemCatalogue.Label(job.Lines[index].Item), "done for now", out activity);
            }

            if (index < 0)
            {
                index = Choose(context, job, work, mem, out List<LineVerdict> verdicts);
                if (index < 0)
                {
                    mem.EndTurn();
                    WorkLine.Clear(state);
                    return JobOutcomes.Skipped(state, Nothing(context.Colony, job, verdicts, work, mem), out activity);
                }

                // The line this villager was on before, so the crew count moves with him.
                string mine = WorkLine.OfKolony(state.Record, out string was, out string doing) && was == job.Id ? doing : null;
                mem.StartTurn(job.Id, job.Lines[index].Item, index);
                // The job state is reset on every new line, so progress on one line does not leak
                // into the next.
                state.ResetJob();
                LineCrew.Moved(context.Colony, job, mine, job.Lines[index].Item);
            }

            JobLine line = job.Lines[index];
            JobResult result = work.Run(context, line, out string done, out LineStep step2, out LineWhy why);
            string label = ItemCatalogue.Label(line.Item);

            if (result == JobResult.Skipped)
            {
                // Tell them apart: a `none here` latches the line, a skip with a reason
                // blocks it for longer than one without.
                if (why == LineWhy.NoneHere)
                {
                    // NoneHere latches the line for the whole job, not just for this villager, so
                    // everyone on the job leaves it.
                    LineLatches.NoneHere(job, line.Item);
                }
                else if (why != LineWhy.None)
                {
                    mem.Block(job.Id, line.Item, BlockedSeconds, done);
                }
                else
                {
                    mem.Block(job.Id, line.Item, NothingSaidSeconds, done);
                }

                string chatter = "[lines] " + job.Id + " " + line.Item + " " + context.Villager.Id;
                if (Chatter.Due(chatter))
                {
                    Chatter.Say(chatter, state.Name + " (" + job.Name + ") skipped " + line.Item + ": " + done + " [" + why + "]");
                }

                return EndTurn(context, job, mem, label, done, out activity);
            }

            // Touched before the result is checked, so Running and Completed both keep the line's
            // record fresh.
            WorkLine.Touch(state, job.Id, line.Item, step2);

            if (result != JobResult.Completed)
            {
                activity = string.IsNullOrEmpty(done) ? label : label + " - " + done;
                return result;
            }

            mem.TurnPieces++;

            // A full pack ends the turn as well as a full batch.
            Inventory bag = context.Bag != null ? context.Bag.GetInventory() : null;
            bool packIsFull = bag != null && bag.GetEmptySlots() == 0;
            // For example, with a batch of 5 the turn ends at the fifth piece, or earlier when the
            // pack has no empty slot.
            if (PointerRules.TurnOver(mem.TurnPieces, work.TurnPieces(ModConfig.BatchSize.Value), packIsFull))
            {
                return EndTurn(context, job, mem, label, done, out activity);
            }

            activity = label + " - " + mem.TurnPieces + " of " + work.TurnPieces(ModConfig.BatchSize.Value);
            return JobResult.Running;
        }

        /// <summary>The line to serve next, or -1. A wanted line that is not blocked comes
        /// first, and one nobody else is on is preferred over one a crew already works.</summary>
        private static int Choose(JobContext context, JobDefinition job, ILineWork work, LineMemory mem, out List<LineVerdict> verdicts)
        {
            // Scratch, not allocation: this runs once a second per worker.
            verdicts = ScratchVerdicts;
            verdicts.Clear();
            List<string> items = ScratchItems;
            items.Clear();

            foreach (JobLine line in job.Lines)
            {
                items.Add(line.Item);
                verdicts.Add(default);
            }

            // Restart from where this villager left off.
            context.State.ItemPointer(job.Id, out string when, out int at);
            // A first-ever start is spread by a stable hash of name and job, so villagers on one
            // job start on different lines.
            int start = PointerRules.Next(items, when, at,
                start: PointerRules.Start((context.State.Name + job.Id).GetStableHashCode(), items.Count));

            // Who is on which line of this job now.
            IReadOnlyDictionary<string, int> crew = LineCrew.Of(context.Colony, job);
            // The line this villager is on now, on this job, so he does not count against it.
            string mine = WorkLine.OfKolony(context.State.Record, out string were, out string offering) && were == job.Id ? offering : null;

            // One `VerdictFor` a line; the verdicts are kept for the status text.
            List<LineVerdict> seen = verdicts;
            int chosen = PointerRules.Pick(start, items.Count,
                i =>
                {
                    LineVerdict verdict = VerdictFor(context.Colony, job, job.Lines[i], context.Villager, work);
                    seen[i] = verdict;
                    return verdict.Wanted && !mem.Blocked(job.Id, job.Lines[i].Item);
                },
                wages => crew.TryGetValue(items[wages], out int count) && count - (items[wages] == mine ? 1 : 0) > 0);

            return chosen;
        }

        private static bool LineVerdictOk(JobContext context, JobDefinition job, JobLine line, ILineWork work, LineMemory mem)
        {
            return VerdictFor(context.Colony, job, line, context.Villager, work).Wanted && !mem.Blocked(job.Id, line.Item);
        }

        private static JobResult EndTurn(JobContext context, JobDefinition job, LineMemory mem, string label,
            string doing, out string activity)
        {
            VillagerState state = context.State;

            // Remember where this turn ended, so the next turn goes on from there.
            if (!string.IsNullOrEmpty(mem.TurnItem)) state.SetItemPointer(job.Id, mem.TurnItem, mem.TurnIndex);
            int done = mem.TurnPieces;
            mem.EndTurn();
            state.ResetJob();
            WorkLine.Clear(state);

            activity = string.IsNullOrEmpty(doing) ? label : label + " - " + doing;
            // A turn that made nothing reports a skip, so the job is seen as idle instead of as
            // progressing.
            return done > 0 ? JobResult.Completed : JobOutcomes.Skipped(state, activity, out activity);
        }

        /// <summary>Whether a line would be picked at `colony`, and why not. The latch is
        /// part of the verdict.</summary>
        internal static LineVerdict VerdictFor(
            Settlement colony, JobDefinition job, JobLine line, Villagers.Villager villager, ILineWork work)
        {
            LineVerdict verdict = work.Verdict(colony, job, line, villager);
            if (verdict.Wanted && LineLatches.IsNoneHere(job, line.Item))
            {
                return new LineVerdict(LineState.Waiting, LineWhy.NoneHere);
            }

            return verdict;
        }

        /// <summary>What the work being abandoned let go with - every villager passes
        /// through here when their tasks change.</summary>
        internal static string Abandon(JobContext context, ILineWork work)
        {
            JobDefinition job = context.Job;
            try
            {
                // The line this villager is on for this job, or the job's first line.
                if (!WorkLine.OfKolony(context.State.Record, out string own, out string item) || own != job.Id)
                {
                    // Off-line villagers release against the first line. A job with no lines just
                    // gives up.
                    return job.Lines.Count > 0 ? work.Abandon(context, job.Lines[0]) : "gave up";
                }

                int index = job.LineOf(item);
                return index < 0 ? "gave up" : work.Abandon(context, job.Lines[index]);
            }
            finally
            {
                // Whatever the kind let go with, nobody carries the line into any other work.
                WorkLine.Clear(context.State);
            }
        }

        /// <summary>
        /// The kind this villager is working right now - the assigned job's own, unless
        /// the line he is on says otherwise.
        /// </summary>
        internal static JobKind Effective(JobDefinition job, VillagerState state)
        {
            if (job == null)
            {
                // With no job the kind is Haul.
                return JobKind.Haul;
            }

            // Only a line of this job counts.
            if (LineJobs.For(job.Kind) is ILineWork work
                && WorkLine.OfKolony(state.Record, out string own, out string item)
                && own == job.Id)
            {
                int index = job.LineOf(item);
                // A line whose item was removed from the job falls back to the job's own kind.
                return index < 0 ? job.Kind : work.Effective(job, job.Lines[index]);
            }

            return job.Kind;
        }

        // What a job with no line to pick says: up to three lines, each with why it was
        // passed over, unless every line had none here.
        private static string Nothing(Settlement colony, JobDefinition job, List<LineVerdict> verdicts, ILineWork work, LineMemory mem)
        {
            List<string> grounds = new List<string>();
            bool all = true;
            for (int i = 0; i < verdicts.Count; i++)
            {
                // When every line is latched none-here, the plain stock wording is used instead of
                // a list.
                if (verdicts[i].Why != LineWhy.NoneHere)
                {
                    all = false;
                }

                // The loop keeps going after three grounds, so that all can still be cleared for
                // any later line.
                if (grounds.Count >= 3)
                {
                    continue;
                }

                // The live verdict first, then what the last block said.
                string says = LineWords.Says(colony, job.Lines[i], verdicts[i], counted: true)
                    ?? mem.WhyBlocked(job.Id, job.Lines[i].Item);
                if (says != null)
                {
                    grounds.Add(ItemCatalogue.Label(job.Lines[i].Item) + " " + says);
                }
            }

            return !all && grounds.Count > 0
                ? "nothing to " + work.Verb + ": " + string.Join(", ", grounds)
                : JobSays.NothingTo(work.Verb);
        }

        // Static: turns are serial per villager, so none of these are live across frames.
        private static readonly List<LineVerdict> ScratchVerdicts = new List<LineVerdict>();
        private static readonly List<string> ScratchItems = new List<string>();
    }
}
