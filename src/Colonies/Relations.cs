using System;
using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Npc;

namespace Jalnolor.Colonies
{
    /// <summary>
    /// One colony's memory of every other - kept on the colony record so the bonds survive
    /// unloads and restarts.
    /// </summary>
    /// <remarks>
    /// Keys are NPC colony ids, or the literal <see cref="PlayerId"/> for the player and every
    /// human-managed colony.
    /// </remarks>
    internal static class Relations
    {
        /// <summary>The player's standing, as rivals hold it.</summary>
        public const string PlayerId = "player";

        /// <summary>What one colony remembers of another - unknown reads as a fresh stranger.</summary>
        /// <remarks>
        /// The absent case ratifies the cold-start seed: an unmet colony gets its deterministic
        /// first impression on first read, so rivals are never blank. The player starts at zero.
        /// </remarks>
        internal static int StandingOf(ColonyState colony, string otherId)
        {
            if (!colony.IsValid || string.IsNullOrEmpty(otherId))
            {
                return 0;
            }
            Dictionary<string, int> ledger = Read(colony);
            if (ledger.TryGetValue(otherId, out int standing))
            {
                return standing;
            }
            // String.GetHashCode is not stable from one runtime or process to the next, so this
            // first impression is computed again on every read and is only fixed once an Adjust
            // writes it to the ledger.
            return otherId == PlayerId ? 0 : RelationRules.FirstImpression((colony.Name ?? string.Empty).GetHashCode() ^ otherId.GetHashCode());
        }

        /// <summary>Moves one colony's standing toward another by the given delta.</summary>
        internal static void Adjust(ColonyState colony, string otherId, int delta, string why)
        {
            if (!colony.IsValid || string.IsNullOrEmpty(otherId) || delta == 0)
            {
                return;
            }
            Dictionary<string, int> ledger = Read(colony);
            // The earlier value comes through StandingOf, so the first adjustment starts from the
            // first impression and not from zero.
            int was = StandingOf(colony, otherId);
            int now = RelationRules.Clamp(was + delta);
            ledger[otherId] = now;
            Write(colony, ledger);
            Log.Info($"[relations] {colony.Name} -> {otherId}: {now:+0;-0;0} ({why})");

            // News for BAND CHANGES only - a colony remembers the hostility, not the gossip step.
            RelationBand before = RelationRules.Band(was), after = RelationRules.Band(now);
            if (before != after)
            {
                // The player is always "you".
                string toward = otherId == PlayerId ? "you" : NameOf(otherId);
                WorldNews.Add($"{colony.Name} is now {after} toward {toward} ({why}).");
            }
        }

        /// <summary>The key a colony uses for another's standing - its id, or the player's sentinel.</summary>
        internal static string IdOf(Colony colony)
        {
            return colony == null ? string.Empty : colony.State.IsNpc ? colony.Id.ToString() : PlayerId;
        }

        /// <summary>A name by id - never an id.</summary>
        internal static string NameOf(string id)
        {
            foreach (Colony colony in Colony.Instances)
            {
                if (colony != null && IdOf(colony) == id)
                {
                    return colony.State.Name;
                }
            }
            // A colony outside the loaded bubble has no Colony component - never let its raw id
            // leak into chat.
            return "a distant colony";
        }

        private static Dictionary<string, int> Read(ColonyState colony)
        {
            var ledger = new Dictionary<string, int>();
            string raw = colony.Raw != null ? colony.Raw.GetString(Key, string.Empty) : string.Empty;
            if (string.IsNullOrEmpty(raw))
            {
                return ledger;
            }
            foreach (string entry in raw.Split(new char[] { ';' }))
            {
                // The split uses the last '=', so an id that contains '=' still keeps the whole
                // key.
                int eq = entry.LastIndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                if (int.TryParse(entry.Substring(eq + 1), out int value))
                {
                    ledger[entry.Substring(0, eq)] = value;
                }
            }
            return ledger;
        }

        private static void Write(ColonyState colony, Dictionary<string, int> ledger)
        {
            var parts = new List<string>();
            foreach (KeyValuePair<string, int> pair in ledger)
            {
                parts.Add($"{pair.Key}={pair.Value}");
            }
            colony.Raw.Set(Key, string.Join(";", parts));
        }

        /// <summary>
        /// The versioned key is hashed with the stable hash so that the same slot is read on every
        /// machine and after every restart.
        /// </summary>
        private static readonly int Key = "jalnolor.relations.v1".GetStableHashCode();
    }
}
