using System;
using System.Diagnostics;

namespace Jalnolor.Core
{
    // Spreads a step's heavy work out over frames.
    //
    // Each kind of heavy work takes a share of the running frame; once a kind's cap is reached the rest waits
    // for another frame, unless it is overdue. Once a minute the counts are written to the log.
    internal static class FrameBudget
    {
        /// <summary>
        /// Must cover every value of Budget, since each kind indexes these arrays.
        /// </summary>
        private const int Kinds = 4;
        private static int _frame = -1;
        private static readonly int[] Used = new int[Kinds];
        private static readonly int[] Granted = new int[Kinds];
        private static readonly int[] Denied = new int[Kinds];
        private static readonly int[] Overdue = new int[Kinds];
        private static readonly int[] MostInFrame = new int[Kinds];

        // What the villager pass costs & how its thinks were spent, counted for the next log line.
        private static long _tickTicks;
        private static int _ticks;
        private static int _thoughtNear;
        private static int _thoughtFar;
        private static int _coasted;
        /// <summary>
        /// Index 0 is not used: an urgent reason of 0 or out of range counts as a far think.
        /// </summary>
        private static readonly int[] Urgent = new int[4];

        private static float _since = -1f;
        private static float _next;

        // What the running build has set for each kind; a build that does not know the setting has no bound on that work.
        private static int Cap(Budget kind)
        {
            switch (kind)
            {
                // A missing setting gives a cap of 0, which Grant reads as no bound.
                case Budget.Think: return ModConfig.VillagerThinksPerStep?.Value ?? 0;
                case Budget.Plan: return ModConfig.PathPlansPerFrame?.Value ?? 0;
                case Budget.Sweep: return ModConfig.SweepsPerFrame?.Value ?? 0;
                case Budget.Scan: return ModConfig.CharacterScansPerFrame?.Value ?? 0;
                default: return 0;
            }
        }

        // Whether the running frame still has any left; the caller does the work itself or waits.
        internal static bool Take(Budget kind, bool overdue = false)
        {
            NewFrame();
            int index = (int)kind;
            int cap = Cap(kind);
            // A grant past the cap happens only for overdue work, and is tallied separately below.
            if (!FrameBudgetRules.Grant(Used[index], cap, overdue))
            {
                Denied[index]++;
                return false;
            }

            // Overdue only while it would otherwise have had to wait, & then counted.
            if (cap > 0 && Used[index] >= cap) Overdue[index]++;
            Used[index]++;
            Granted[index]++;
            if (Used[index] > MostInFrame[index]) MostInFrame[index] = Used[index];
            return true;
        }

        internal static void Ticked(long since)
        {
            NewFrame();
            // The argument is a Stopwatch timestamp from the start of the pass, so this adds the
            // elapsed ticks.
            _tickTicks += Stopwatch.GetTimestamp() - since;
            _ticks++;
        }

        internal static void Thought(bool near, int urgentWhy)
        {
            if (near) _thoughtNear++;
            else if (urgentWhy > 0 && urgentWhy < Urgent.Length) Urgent[urgentWhy]++;
            else _thoughtFar++;
        }

        internal static void Coasted()
        {
            _coasted++;
        }

        private static void NewFrame()
        {
            int frame = UnityEngine.Time.frameCount;
            if (frame == _frame) return;
            _frame = frame;
            // Only the per-frame use is reset here; the totals run on until the next log line.
            for (int i = 0; i < Kinds; i++) Used[i] = 0;
            // Checked on the first call of each frame, so logging needs no timer of its own.
            Say();
        }

        private static void Say()
        {
            float now = UnityEngine.Time.time;
            // The first call only starts the period; the first log line comes at the first check
            // after that.
            if (_since < 0f) _since = now;
            if (now < _next) return;
            _next = now + 60f;
            // At least one second, so a short first period cannot blow up the rates.
            float period = UnityEngine.Mathf.Max(1f, now - _since);
            _since = now;

            // How long the villager pass takes & how often it runs, per second of the period.
            if (_ticks > 0)
            {
                // Ticks to milliseconds; at a frequency of 10,000,000, 25,000,000 ticks is 2,500
                // ms.
                double ms = _tickTicks * 1000.0 / Stopwatch.Frequency;
                Log.Info($"[cpu] villager ticks {ms / period:0.00} ms/s ({_ticks / period:0} ticks/s, "
                         + $"{(_ticks > 0 ? ms * 1000.0 / _ticks : 0):0} us each) | "
                         + $"thinks/s near {_thoughtNear / period:0.0}, far {_thoughtFar / period:0.0}, "
                         + $"unwatched but cannot wait: fight {Urgent[1] / period:0.0}, "
                         + $"deck {Urgent[2] / period:0.0}, journey {Urgent[3] / period:0.0}; "
                         + $"coasting {_coasted / period:0.0} | "
                         + Kind(Budget.Think) + " | " + Kind(Budget.Plan) + " | "
                         + Kind(Budget.Sweep) + " | " + Kind(Budget.Scan));
            }

            // Counts are reset even when no villager pass ran, so each line covers one period
            // only.
            _tickTicks = 0;
            _ticks = _thoughtNear = _thoughtFar = _coasted = 0;
            for (int i = 0; i < Urgent.Length; i++) Urgent[i] = 0;
            for (int i = 0; i < Kinds; i++) Granted[i] = Denied[i] = Overdue[i] = MostInFrame[i] = 0;
        }

        private static string Kind(Budget kind)
        {
            int index = (int)kind;
            int cap = Cap(kind);
            return $"{kind.ToString().ToLowerInvariant()} {Granted[index]} (cap {(cap > 0 ? cap.ToString() : "none")}, "
                   + $"most {MostInFrame[index]} a frame, "
                   + $"{Denied[index]} waited, {Overdue[index]} overdue)";
        }
    }

    // The rule alone, so a unit test can hold it to it.
    internal static class FrameBudgetRules
    {
        // The least time anything counts as overdue after.
        internal const float LeastOverdueSeconds = 0.5f;

        /// <summary>
        /// With an interval of 0.1 s the wait to overdue is 0.5 s; with 1 s it is 3 s.
        /// </summary>
        internal const float OverdueIntervals = 3f;

        // A frame's share: under the cap, or overdue.
        internal static bool Grant(int used, int cap, bool overdue) =>
            cap <= 0 || used < cap || overdue;

        internal static bool Overdue(float waited, float interval) =>
            waited >= Math.Max(LeastOverdueSeconds, OverdueIntervals * interval);
    }
}
