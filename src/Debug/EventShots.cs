using System.Collections.Generic;
using UnityEngine;
using Jalnolor.Core;

namespace Jalnolor.Debug {
    /// <summary>
    /// Takes a screenshot from the simulation event itself, rather than
    /// relying on a scripted timeline to arrive at the right moment.
    /// </summary>
    internal static class EventShots {
        /// <summary>Most frames of one kind of event.</summary>
        private const int Most = 8;
        /// <summary>Seconds between any two shots.</summary>
        private const float Gap = 4f;

        private static readonly Dictionary<string, int> Taken = new Dictionary<string, int>();
        private static int _all;
        private static int _taken;
        /// <summary>
        /// Starts far enough back that the first shot of a world is never held by the gap: 0 -
        /// (-100) = 100 seconds.
        /// </summary>
        private static float _last = -100f;

        static EventShots() {
            WorldScoped.OnReset(WorldReset);
        }

        private static void WorldReset() {
            Taken.Clear();
            _all = 0;
            _last = -100f;
        }

        internal static void Take(string what) {
            if (!ModConfig.BenchmarkMode.Value || Player.m_localPlayer == null || ZNet.instance == null) return;

            Taken.TryGetValue(what, out var n);
            // The cap is per name, but the gap is shared by all names, so another kind within four
            // seconds is dropped, not queued.
            if (n >= Most || Time.time - _last < Gap) return;

            Taken[what] = n + 1;
            _taken = ++_all;
            _last = Time.time;

            // One count for all kinds; the third shot gives "event-03-<what>.png".
            string file = $"event-{_taken:00}-{what}.png";
            ZNet.instance.StartCoroutine(UiHarness.Capture(ModConfig.BenchmarkOutputPath.Value, file));
            Log.Info("[shot] " + file);
        }
    }
}
