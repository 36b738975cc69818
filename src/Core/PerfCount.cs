/*
 * Keeps named tallies: Add sums into a map kept in name order, and Report, called repeatedly, logs
 * them on one line once at least sixty seconds have passed, then clears them and starts a new
 * window.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Jalnolor.Core
{
    // Counts how often something happens, to be read in the log rather than guessed at.
    // Reported once a minute.
    internal static class PerfCount
    {
        private const float ReportSeconds = 60f;

        private static readonly SortedDictionary<string, long> Counts = new SortedDictionary<string, long>();
        private static float _since = -1f;

        static PerfCount()
        {
            WorldScoped.OnReset(Counts.Clear);
        }

        internal static void Add(string name, long by = 1)
        {
            // A name not seen yet reads as 0, so Add("x") then Add("x", 3) leaves x=4.
            Counts.TryGetValue(name, out var current);
            Counts[name] = current + by;
        }

        internal static void Report()
        {
            if (_since < 0f) _since = Time.time;
            // An empty window is not logged and its start is kept, so the next line covers the
            // longer span.
            if (Time.time - _since < ReportSeconds || Counts.Count == 0) return;
            var line = new StringBuilder("[perf] last ").Append(Mathf.RoundToInt(Time.time - _since)).Append("s:");
            foreach (var entry in Counts) line.Append(' ').Append(entry.Key).Append('=').Append(entry.Value);
            Log.Info(line.ToString());
            Counts.Clear();
            _since = Time.time;
        }
    }
}
