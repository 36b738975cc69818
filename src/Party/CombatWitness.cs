using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Party
{
    /// <summary>
    /// Who hit whom, for answering back.
    /// </summary>
    internal static class CombatWitness
    {
        /// <summary>Long enough to be mid-fight still; short enough that a coincidence an hour later is not an answer.</summary>
        internal const float WindowSeconds = 10f;

        struct Sight { internal Character Who; internal float At; }
        /// <summary>
        /// AttackedBy is keyed by victim, Struck by attacker; each keeps only the latest
        /// counterpart.
        /// </summary>
        static readonly Dictionary<Character, Sight> AttackedBy = new Dictionary<Character, Sight>();
        static readonly Dictionary<Character, Sight> Struck = new Dictionary<Character, Sight>();

        /// <summary>When each attacker-victim pair was last relayed, so a flurry of blows sends one packet per half second.</summary>
        static readonly Dictionary<string, float> Relayed = new Dictionary<string, float>();

        static float _prunedAt;

        static readonly List<Character> Stale = new List<Character>();

        static CombatWitness() => WorldScoped.OnReset(Clear);

        /// <summary>
        /// Passes the sighting on, at most once every half second for the same pair.
        /// </summary>
        static void Relay(Character attacker, Character victim, float now)
        {
            ZNetView att = attacker.GetComponent<ZNetView>();
            ZNetView def = victim.GetComponent<ZNetView>();
            if (att == null || def == null || !att.IsValid() || !def.IsValid()) return;
            string key = att.GetZDO().m_uid + ">" + def.GetZDO().m_uid;
            // Only one send per pair per half second; the key is direction-sensitive, so A hitting
            // B and B hitting A are throttled apart.
            if (Relayed.TryGetValue(key, out float at) && now - at < 0.5f) return;
            if (Relayed.Count > 256) Relayed.Clear();
            Relayed[key] = now;
            Net.ColonyCommands.Send(Net.Command.Witness, att.GetZDO().m_uid.ToString(), def.GetZDO().m_uid.ToString());
        }

        /// <summary>Called from both sides of a blow once it has been let through.</summary>
        internal static void Saw(Character attacker, Character victim)
        {
            if (attacker == null || victim == null || attacker == victim) return;
            float now = Time.time;
            // Pruning runs at most once every 10 seconds, and only when a blow arrives.
            if (now - _prunedAt > WindowSeconds) { _prunedAt = now; Prune(AttackedBy, now); Prune(Struck, now); }
            AttackedBy[victim] = new Sight() { Who = attacker, At = now };
            Struck[attacker] = new Sight() { Who = victim, At = now };

            // A side that must ask passes on the blows its own player takes part in.
            if (Net.ColonyCommands.MustAsk && Player.m_localPlayer != null && (attacker == Player.m_localPlayer || victim == Player.m_localPlayer))
            {
                Relay(attacker, victim, now);
            }
        }

        /// <summary>Who attacked this character lately?</summary>
        internal static Character WhoAttacked(Character victim) => Fresh(AttackedBy, victim);

        /// <summary>What has this character hit lately?</summary>
        internal static Character Hit(Character attacker) => Fresh(Struck, attacker);

        static void Prune(Dictionary<Character, Sight> table, float now)
        {
            Stale.Clear();
            foreach (KeyValuePair<Character, Sight> row in table)
            {
                // Destroyed characters compare equal to null under Unity, so rows for them are
                // dropped too.
                if (row.Key == null || row.Value.Who == null || !WitnessRules.Fresh(now, row.Value.At, WindowSeconds)) Stale.Add(row.Key);
            }
            // Removal waits for a second pass: a dictionary can't be changed while it is
            // enumerated.
            foreach (Character key in Stale) table.Remove(key);
            Stale.Clear();
        }

        /// <summary>Out of a session's own state: a character reference from the last world must not answer for this one.</summary>
        internal static void Clear()
        {
            _prunedAt = 0f;
            Relayed.Clear();
            AttackedBy.Clear();
            Struck.Clear();
        }

        static Character Fresh(Dictionary<Character, Sight> table, Character key)
        {
            if (key == null || !table.TryGetValue(key, out Sight sight)) return null;
            // A stale or vanished row is removed on read, so it answers null from then on.
            if (!WitnessRules.Fresh(Time.time, sight.At, WindowSeconds) || sight.Who == null) { table.Remove(key); return null; }
            return sight.Who;
        }
    }
}
