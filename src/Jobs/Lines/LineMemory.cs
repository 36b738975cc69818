using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Jobs.Lines
{
    /// <summary>What the router remembers between frames - on the villager, where it belongs.</summary>
    internal sealed class LineMemory
    {
        // The line a villager is working right now, apart from the saved pointer.
        internal string TurnJob;
        internal string TurnItem;
        internal int TurnIndex;
        // How many pieces the current turn has made. Counted, not timed.
        internal int TurnPieces;

        internal bool OnTurn(string jobId) => TurnJob == jobId && !string.IsNullOrEmpty(TurnItem);

        internal void StartTurn(string jobId, string item, int index)
        {
            TurnJob = jobId;
            TurnItem = item;
            TurnIndex = index;
            TurnPieces = 0;
        }

        internal void EndTurn()
        {
            // TurnIndex is left as it was. OnTurn tests only the job and the item.
            TurnJob = TurnItem = null;
            TurnPieces = 0;
        }

        private static (string, string) Key(string jobId, string item) => (jobId, item);

        // Lines held back per job, and what each block said.
        private readonly Dictionary<(string Job, string Item), float> _blocked = new Dictionary<(string, string), float>();
        private readonly Dictionary<(string Job, string Item), string> _why = new Dictionary<(string, string), string>();

        internal void Block(string jobId, string item, float seconds, string why = null)
        {
            (string, string) key = Key(jobId, item);
            // Each block is an absolute deadline. A new block replaces the old one, even a shorter
            // one.
            _blocked[key] = Time.time + seconds;
            // A block with no reason stores an empty string, which WhyBlocked reports as null.
            _why[key] = why ?? string.Empty;
        }

        // A block that says why - a quiet throttle has nothing to say.
        internal string WhyBlocked(string jobId, string item)
        {
            return Blocked(jobId, item) && _why.TryGetValue(Key(jobId, item), out string why) && why.Length > 0 ? why : null;
        }

        internal bool Blocked(string jobId, string item)
        {
            return _blocked.TryGetValue(Key(jobId, item), out float until) && Time.time < until;
        }
    }
}
