/*
 * Gathers navigation counters and tile-build timings, and turns them into at most one log line per
 * 60 seconds of the time Tick is given. Other code bumps the counter fields, and Built adds the
 * elapsed Stopwatch ticks per agent. Tick formats the line, logs it and zeroes the counters. Reset
 * is registered with WorldScoped in the static constructor; it clears everything, including the
 * schedule, so the next Tick after a reset logs at once.
 */
using System.Diagnostics;
using Jalnolor.Core;

namespace Jalnolor.Villagers.Navigation
{
    /// <summary>
    /// One line a minute on how the navigation link set is behaving, fed by the
    /// counters the link work feeds as it happens. The line is written when
    /// anything was counted or it differs from the last one.
    /// </summary>
    internal static class NavDiag
    {
        static NavDiag()
        {
            WorldScoped.OnReset(Reset);
        }
        internal static int Forced, Replanned, Climbed, DoorBuilds, DoorSources;
        private static long _oursTicks, _humanoidTicks;
        private static int _oursBuilds, _humanoidBuilds;
        private static float _next;
        private static string _last = string.Empty;

        internal static void Built(int agent, long since)
        {
            long spent = Stopwatch.GetTimestamp() - since;
            // Only agent ids 77 and 1 are timed. Builds under any other id are dropped.
            if (agent == 77) { _oursTicks += spent; _oursBuilds++; }
            else if (agent == 1) { _humanoidTicks += spent; _humanoidBuilds++; }
        }

        /// <summary>
        /// Average per build in milliseconds. For example, 60,000 ticks over 2 builds at a
        /// frequency of 10,000,000 gives 3.0 ms.
        /// </summary>
        private static string Ms(long ticks, int n)
            => n == 0 ? "-" : $"{ticks * 1000.0 / Stopwatch.Frequency / n:0.0} ms";

        internal static void Tick(float now)
        {
            if (now < _next)
            {
                return;
            }

            _next = now + 60f;
            string agent = VillagerAgent.InUse
                ? $"villagers' own ({77})"
                : "the game's Humanoid";
            string line = $"[nav] agent {agent} | links {NavLinks.Summary()} | "
                + $"refresh: {Forced} tile(s) re-read, {Replanned} walk(s) planned again | "
                + $"doorless: {DoorBuilds} build(s) left out {DoorSources} door collider(s) | "
                + $"tile builds: ours {_oursBuilds} avg {Ms(_oursTicks, _oursBuilds)}, "
                + $"Humanoid {_humanoidBuilds} avg {Ms(_humanoidTicks, _humanoidBuilds)} | "
                + $"ladders climbed {Climbed}";
            // DoorSources and the Humanoid builds do not count toward this test. They only show up
            // when they change the line.
            bool interesting = Forced + Replanned + Climbed + DoorBuilds + _oursBuilds > 0;
            if (interesting || line != _last)
            {
                Log.Info(line);
            }

            // The counters are zeroed whether or not the line was written, so each line covers a
            // single minute.
            _last = line;
            Forced = Replanned = Climbed = DoorBuilds = DoorSources = 0;
            _oursTicks = _humanoidTicks = 0;
            _oursBuilds = _humanoidBuilds = 0;
        }

        private static void Reset()
        {
            Forced = Replanned = Climbed = DoorBuilds = DoorSources = 0;
            _oursTicks = _humanoidTicks = 0;
            _oursBuilds = _humanoidBuilds = 0;
            _next = 0f;
            _last = string.Empty;
        }
    }
}
