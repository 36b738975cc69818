using System;
using System.Collections.Generic;

namespace Jalnolor.Jobs.Lines
{
    internal enum LinePolicy { Sticky, Rotate }

    /// <summary>A villager's own relation to a line — the one field no colony-level state can give.</summary>
    internal readonly struct LineChoice
    {
        /// <summary>
        /// SinceServed defaults to MaxValue, so a line given no wait time counts as starved.
        /// </summary>
        internal LineChoice(LineState state, int crew, float shortBy, bool canWork, float sinceServed = float.MaxValue)
        {
            State = state; Crew = crew; ShortBy = shortBy; CanWork = canWork; SinceServed = sinceServed;
        }
        internal LineState State { get; }
        /// <summary>Villagers already doing it.</summary>
        internal int Crew { get; }
        internal float ShortBy { get; }
        internal bool CanWork { get; }
        /// <summary>Real seconds this villager has waited unserved.</summary>
        internal float SinceServed { get; }
    }

    /// <summary>Pure rules on the work-line model. Knows nothing of Unity's world: every
    ///  caller already has its data.</summary>
    internal static class LineRules
    {
        /// <summary>How long real time a villager may wait unserved before a line with a free hand is
        ///  entitled to them.</summary>
        internal const float StarveSeconds = 600f;

        /// <summary>0 when the need is met, towards 1 when nothing is coming in; -1 when the line has
        ///  no limit.</summary>
        internal static float Short(bool limited, int have, int limit)
        {
            // A non-positive limit counts as unlimited rather than dividing by zero.
            if (!limited || limit <= 0) return -1f;
            if (have >= limit) return 0f;
            // Negative counts are treated as zero, e.g. have 3 of limit 4 gives 0.25, have -2 of 4
            // gives 1.
            return (limit - Math.Max(0, have)) / (float)limit;
        }

        /// <summary>Pick a line afresh? A rotating line keeps its hand until the work is finished:
        ///  a fisherman about to cast does not move to a cleared woodcutter.</summary>
        internal static bool Rechoose(LinePolicy policy, bool hasLine, bool lineStillCandidate, bool justFinished)
            => policy != LinePolicy.Rotate || !hasLine || !lineStillCandidate || justFinished;

        /// <summary>The line this villager should be on, or -1.
        ///  Sticky keeps the current line unless another would have a thinner crew without this
        ///  villager, or a candidate has waited past the starve threshold while the current line
        ///  has not. Rotate simply takes the best candidate; when to ask is decided by
        ///  <see cref="Rechoose"/>.</summary>
        internal static int Choose(IReadOnlyList<LineChoice> lines, int current,
                                   LinePolicy policy = LinePolicy.Sticky)
        {
            int n = lines != null ? lines.Count : 0;
            int best = -1;
            for (int i = 0; i < n; i++) {
                // Lines that are inactive or unworkable are skipped, so an empty or null list
                // gives -1.
                if (!Candidate(lines[i])) continue;
                if (best < 0 || Better(lines, i, best, current, policy)) best = i;
            }
            if (best < 0) return -1;
            // Rotate never defends its current line here; Rechoose has already decided it should
            // move.
            bool haveCurrent = policy != LinePolicy.Rotate
                               && current >= 0 && current < n && Candidate(lines[current]);
            if (!haveCurrent) return best;

            // Anti-starvation: a candidate waited past the threshold wins over a current line
            // that has not, even when its crew is not thinner.
            bool starved = lines[best].SinceServed >= StarveSeconds
                        && lines[current].SinceServed < StarveSeconds;
            // Sticky switches only when the best line would have strictly fewer others than the
            // current one, so equal crews never cause a move; staying also costs nothing when best
            // is the current line.
            return starved || Others(lines, current, current) > Others(lines, best, current)
                ? best : current;
        }

        /// <summary>Can this villager be on this line at all?</summary>
        internal static bool Candidate(LineChoice line)
            => line.State == LineState.Wanted && line.CanWork;

        /// <summary>Thinnest crew first (not counting this villager), then a line waited on past the
        ///  starve threshold, then — under Rotate or with no current line — the longest wait, then
        ///  the biggest shortfall.</summary>
        private static bool Better(IReadOnlyList<LineChoice> lines, int i, int best, int current, LinePolicy policy)
        {
            int od = Others(lines, i, current), ob = Others(lines, best, current);
            // Crew is counted without this villager, so their own line does not look fuller just
            // because they are on it.
            if (od != ob) return od < ob;
            bool iStarved = lines[i].SinceServed >= StarveSeconds, bestStarved = lines[best].SinceServed >= StarveSeconds;
            if (iStarved != bestStarved) return iStarved;
            // Ties go to whoever has waited longest — unless Sticky has a line to stay on.
            if ((policy == LinePolicy.Rotate || current < 0)
                && lines[i].SinceServed != lines[best].SinceServed)
                return lines[i].SinceServed > lines[best].SinceServed;
            // Final tie-break; equal shortfalls keep the earlier index, and -1 for an unlimited
            // line loses to any limited one.
            return lines[i].ShortBy > lines[best].ShortBy;
        }

        private static int Others(IReadOnlyList<LineChoice> lines, int i, int current)
            => Math.Max(0, lines[i].Crew - (i == current ? 1 : 0));
    }
}
