using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Jobs;

namespace Jalnolor.Villagers
{
    // Settles the judging concern of settings/Idle_Monitor:
    // the player-facing idle judgement (Unemployed vs Stalled) that only fires past
    // the player's configurable quiet threshold, and the elapsed-time spelling that
    // phrase uses.
    internal static class IdleWatch
    {
        // The phrase a manifest row carries after the status word, or none of one -
        // the only place the wording is decided.
        internal static string Suffix(Doing verdict, string spelledIdle)
        {
            if (verdict == Doing.Stalled) return " - nothing done for " + spelledIdle;
            if (verdict == Doing.Unemployed) return " - no work given";
            return string.Empty;
        }

        // The verdict, from both clocks. The queue is judged first: it's what the
        // player can fix, and it doesn't need a clock that may not have read yet.
        internal static Doing Judge(double now, double workedAt, int queued, double threshold)
        {
            // An empty queue reads as Unemployed even when the work clock has never been read.
            if (queued <= 0) return Doing.Unemployed;
            // A workedAt of zero or less means no reading yet. Unknown gets no phrase from Suffix.
            if (workedAt <= 0d) return Doing.Unknown;
            double since = now - workedAt;
            if (since < 0d) return Doing.Working; // a save written after the clock it is read by
            // Reaching the threshold exactly already counts as Stalled.
            return since >= threshold ? Doing.Stalled : Doing.Working;
        }

        // Seconds since her clock last read a job done - the same arithmetic Judge
        // uses. Zero means the clock has no answer (a reading that predates the
        // clock, or a save written after it).
        internal static double IdleFor(double now, double workedAt)
        {
            if (workedAt <= 0d) return 0d;
            double since = now - workedAt;
            return since < 0d ? 0d : since;
        }

        // Seconds spelled at the largest unit that fits.
        internal static string Spell(double seconds)
        {
            if (seconds < 1d) return "just now";
            // Values are truncated, not rounded: 59.9 s reads "59s", 119 s reads "1m", and 7199 s
            // reads "1h".
            if (seconds < 60d) return $"{(int)seconds}s";
            if (seconds < 3600d) return $"{(int)(seconds / 60d)}m";
            return $"{(int)(seconds / 3600d)}h";
        }

        // The verdict for a villager, off the world clock and the configured threshold.
        internal static Doing Verdict(VillagerState state, List<JobDefinition> jobs) =>
            Judge(WorldClock.Now, state.WorkedAt, Queued(state, jobs), ModConfig.IdleWarnSeconds.Value);

        // What she has queued that the index answers for, not the ids read off the
        // record; with no index every id counts.
        internal static int Queued(VillagerState state, List<JobDefinition> jobs)
        {
            List<string> ids = state.ReadActiveQueue();
            // With no index, ids that may resolve to no job are still counted.
            if (jobs == null) return ids.Count;
            int n = 0;
            foreach (string id in ids)
                if (JobDefinition.ById(jobs, id) != null) n++;
            return n;
        }
    }
}
