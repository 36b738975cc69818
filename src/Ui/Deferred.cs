using System;
using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Ui
{
    /// <summary>Writes the player is still deciding on, held back until they settle.
    ///
    /// <para>Here the value is shown at once and the <i>write</i> is held for a moment, each fresh
    /// change pushing it further out, then the edit runs on the latest value.</para></summary>
    internal static class Deferred
    {
        private static readonly Dictionary<string, (double Due, Action Run)> Held
            = new Dictionary<string, (double, Action)>();

        /// <summary>Hold a write back. Holding again under the same key pushes it out afresh.</summary>
        internal static void Hold(string key, double quietSeconds, Action run)
        {
            // An empty or null key, or a null action, is dropped silently, so nothing is held and
            // nothing runs.
            if (string.IsNullOrEmpty(key) || run == null) return;
            // Overwrites any earlier hold under this key, so only the latest action runs and its
            // due time restarts from now.
            Held[key] = (Time.unscaledTimeAsDouble + quietSeconds, run);
        }

        internal static bool Holds(string key) => key != null && Held.ContainsKey(key);
        internal static void Cancel(string key) { if (key != null) Held.Remove(key); }

        internal static void Tick()
        {
            if (Held.Count == 0) return;
            double now = Time.unscaledTimeAsDouble;
            // Due keys are gathered first because Run removes from Held, and removing while
            // enumerating the dictionary would throw.
            List<string> due = null;
            foreach (KeyValuePair<string, (double Due, Action Run)> kv in Held)
            {
                if (kv.Value.Due > now) continue;
                (due ?? (due = new List<string>())).Add(kv.Key);
            }
            if (due == null) return;
            foreach (string k in due) Run(k);
        }

        /// <summary>Run any pending writes now, before a control changes instance or a panel closes,
        /// so nothing is reported held when the player has in fact finished.</summary>
        internal static void Flush()
        {
            if (Held.Count == 0) return;
            // Copies the keys for the same reason: Run removes each entry as it goes.
            foreach (string k in new List<string>(Held.Keys)) Run(k);
        }

        private static void Run(string key)
        {
            if (!Held.TryGetValue(key, out (double Due, Action Run) h)) return;
            // Removed before running, so an action that holds the same key again is kept as a
            // fresh hold rather than wiped.
            Held.Remove(key);
            try { h.Run(); }
            catch (Exception ex) { Core.Log.Warning("[ui] a held write failed: " + ex.Message); }
            // Refresh is raised even when the write threw, so the view still redraws.
            UiEvents.Refresh?.Invoke();
        }
    }
}
