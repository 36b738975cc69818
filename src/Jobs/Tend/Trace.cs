using System.Collections.Generic;
using UnityEngine;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Villagers;

namespace Jalnolor.Jobs.Tend
{
    /// <summary>
    /// Opt-in diagnostic lines about what a tending villager decided. Identical lines are
    /// held down per villager and channel, so the log stays usable.
    /// </summary>
    internal static class TendTrace
    {
        internal const string DecisionChannel = "decision";
        internal const string HeldChannel = "held";
        internal const string KitchenChannel = "kitchen";
        internal const string WaitChannel = "wait";
        internal const string FetchChannel = "fetch";

        /// <summary>Off when the config entry is missing.</summary>
        internal static bool On => ModConfig.VerboseTendLog != null && ModConfig.VerboseTendLog.Value;

        /// <summary>
        /// When each line was last said on each channel, stored on the villager.
        /// </summary>
        internal sealed class TraceMemory
        {
            /// <summary>
            /// Keyed by channel, then by the exact line text, to the Time.time it was last logged.
            /// </summary>
            internal readonly Dictionary<string, Dictionary<string, float>> Said =
                new Dictionary<string, Dictionary<string, float>>();
        }

        internal static void Say(Villager who, string channel, string line)
        {
            // Nothing is remembered while tracing is off, so turning it on starts with every line
            // sayable.
            if (!On || string.IsNullOrEmpty(line) || who == null)
            {
                return;
            }

            TraceMemory memory = who.Memory.Of<TraceMemory>();
            if (!memory.Said.TryGetValue(channel, out Dictionary<string, float>? said))
            {
                said = new Dictionary<string, float>();
                memory.Said[channel] = said;
            }

            // When unseen, at is 0, but ShouldSay ignores the elapsed time for an unseen line.
            bool seen = said.TryGetValue(line, out float at);
            // A held-down line does not refresh its time, so it comes back exactly
            // RepeatQuietSeconds after it was last written.
            if (!TraceRules.ShouldSay(seen, Time.time - at))
            {
                return;
            }
            // New lines are remembered up to a bound; a line already known is refreshed in
            // place.
            if (!seen && said.Count >= TraceRules.RememberedPerChannel)
            {
                // Only a new line evicts; refreshing a known one keeps the count the same, so a
                // channel never holds more than RememberedPerChannel entries.
                ForgetOldest(said);
            }
            said[line] = Time.time;
            Log.Info("[tend-diag] " + line);
        }

        private static void ForgetOldest(Dictionary<string, float> said)
        {
            // Linear scan over at most RememberedPerChannel entries; on equal times whichever the
            // dictionary yields first is kept as oldest.
            string? oldest = null;
            float oldestAt = float.MaxValue;
            foreach (KeyValuePair<string, float> entry in said)
            {
                if (entry.Value < oldestAt) { oldest = entry.Key; oldestAt = entry.Value; }
            }
            if (oldest != null)
            {
                said.Remove(oldest);
            }
        }

        /// <summary>What one tick decided, in one line.</summary>
        internal static string Decision(string name, bool cooking, TendState state, TendFacts facts,
            TendAction action, string target)
        {
            // Station and supply each print two digits, has then at, e.g. "station=10" is known
            // but not reached.
            return name + (cooking ? " cook" : " tend")
                + " " + state + "->" + action
                + " at='" + target + "' "
                + "station=" + Yes(facts.HasStation) + Yes(facts.AtStation)
                + " supply=" + Yes(facts.HasSupply) + Yes(facts.AtSupply)
                + " carrying=" + Yes(facts.Carrying)
                + " wants=" + Yes(facts.StationWants)
                + " output=" + Yes(facts.StationHasOutput)
                + " cooking=" + Yes(facts.Cooking)
                + " beside=" + Yes(facts.WorkBeside);
        }

        private static string Yes(bool value) => value ? "1" : "0";
    }

    /// <summary>What the hold-down is made of, where it can be tested without an engine.</summary>
    internal static class TraceRules
    {
        /// <summary>How long an identical line is held down - long enough that the log stays usable, short enough that a worker stuck on one thing keeps saying so.</summary>
        internal const float RepeatQuietSeconds = 300f;

        /// <summary>How many lines one channel will remember its recency for. At the bound the longest silent is forgotten and may be said again.</summary>
        internal const int RememberedPerChannel = 32;

        /// <summary>
        /// The bound is inclusive: at exactly 300 seconds since the last one, the line is said
        /// again.
        /// </summary>
        internal static bool ShouldSay(bool seen, float sinceLast) =>
            !seen || sinceLast >= RepeatQuietSeconds;
    }
}
