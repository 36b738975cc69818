using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Net;
using UnityEngine;

namespace Jalnolor.Party
{
    /// <summary>
    /// A colony remembers who rang it, and for how long — a small table of
    /// (colony, attacker, when). Nothing here touches a file.
    /// </summary>
    internal static class ColonyAlarm
    {
        /// <summary>Long enough for a charge across the yard that gave the bell; short enough that last hour's fight doesn't call you home.</summary>
        const float WindowSeconds = 10f;

        struct Ring
        {
            internal Character Attacker;
            internal float At;
        }

        /// <summary>
        /// One ring per colony: a later attack overwrites the earlier attacker.
        /// </summary>
        static readonly Dictionary<ZDOID, Ring> Bells = new Dictionary<ZDOID, Ring>();

        /// <summary>
        /// A colony id or attacker from the last world must not answer in this one.
        /// </summary>
        static ColonyAlarm() => WorldScoped.OnReset(Clear);

        /// <summary>
        /// Remembers a ring, for later, and passes it on when this side must ask.
        /// </summary>
        internal static void Raise(ZDOID colony, Character attacker)
        {
            if (colony.IsNone() || attacker == null) return;
            Bells[colony] = new Ring() { Attacker = attacker, At = Time.time };
            // Only the side that must ask forwards the ring; the local table is filled either way.
            if (ColonyCommands.MustAsk) Relay(colony, attacker);
        }

        /// <summary>Sends the ring on, at most once a second for the same colony and attacker.</summary>
        static void Relay(ZDOID colony, Character attacker)
        {
            ZNetView view = attacker.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            ZDOID beast = view.GetZDO().m_uid;
            // The key joins colony and attacker ids, so each pair is throttled on its own.
            string key = colony + "|" + beast;
            if (Relayed.TryGetValue(key, out float at) && Time.time - at < 1f) return;
            // Past 256 keys the whole throttle table is dropped rather than pruned; the cost is at
            // most one extra send per pair.
            if (Relayed.Count > 256) Relayed.Clear();
            Relayed[key] = Time.time;
            ColonyCommands.Send(Command.Alarm, colony.ToString(), beast.ToString());
        }

        static readonly Dictionary<string, float> Relayed = new Dictionary<string, float>();

        /// <summary>
        /// Does this colony's bell accuse <paramref name="candidate"/> — is this the one it rang for, still fresh?
        /// </summary>
        internal static bool Accuses(ZDOID colony, Character candidate)
        {
            if (candidate == null) return false;
            if (!Bells.TryGetValue(colony, out Ring ring)) return false;
            // Stale rings are left in the table; age is checked on every read instead.
            if (Time.time - ring.At > WindowSeconds) return false;
            return ring.Attacker == candidate;
        }

        /// <summary>Was this colony's bell rung within the given time at all.</summary>
        internal static bool Rang(ZDOID colony, float withinSeconds)
        {
            // Unlike Accuses and Attacker, this takes its own window, and exactly withinSeconds
            // still counts.
            return Bells.TryGetValue(colony, out Ring ring) && Time.time - ring.At <= withinSeconds;
        }

        /// <summary>Who rang the bell, while it's still fresh.</summary>
        internal static Character Attacker(ZDOID colony)
        {
            if (!Bells.TryGetValue(colony, out Ring ring)) return null;
            if (Time.time - ring.At > WindowSeconds) return null;
            return ring.Attacker;
        }

        internal static void Clear()
        {
            Bells.Clear();
            Relayed.Clear();
        }
    }
}
