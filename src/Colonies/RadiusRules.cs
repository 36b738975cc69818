using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;

namespace Jalnolor.Colonies {
    /// <summary>The claim radius's rules - the configured size, no larger than the hearth allows and no smaller than the floor.</summary>
    internal static class RadiusRules {
        /// <summary>The smallest claim radius a colony ever gets.</summary>
        internal const float Floor = 8f;

        /// <summary>What to use: the configured radius, capped at the hearth's ceiling, never below the floor.</summary>
        internal static float Effective(float configured, float ceiling) {
            // If the ceiling is below the floor, the floor wins. For example, configured 20 with
            // ceiling 5 gives 8, and configured 3 with ceiling 30 gives 8.
            float max = (ceiling < Floor) ? Floor : ceiling;
            float wanted = (configured < max) ? configured : max;
            return (wanted < Floor) ? Floor : wanted;
        }
    }

    /// <summary>The rest period's rules - a deadline in ticks, and the time left shown as words.</summary>
    internal static class CooldownRules {
        private const long TicksPerSecond = 10000000L;

        /// <summary>Whether the rest period is still running: recruiting is barred until its deadline has passed.</summary>
        internal static bool Active(long nowTicks, long deadlineTicks) {
            return nowTicks < deadlineTicks;
        }

        /// <summary>The tick a rest period started now ends, a number of hours after - and no period at all when none are set, so recruiting starts at once.</summary>
        internal static long Deadline(long nowTicks, double hours) {
            if (hours <= 0d) {
                return nowTicks;
            }
            // One hour is 3600 s times 1e7 ticks per second. For example, 1.5 h becomes
            // 54,000,000,000 ticks. Fractions below one tick are truncated.
            long span = (long)(hours * 3600d * 1e7);
            return nowTicks + span;
        }

        /// <summary>The seconds a rest period has still to run, never negative.</summary>
        internal static long RemainingSeconds(long nowTicks, long deadlineTicks) {
            long span = deadlineTicks - nowTicks;
            // The division truncates, so 2.9 s left shows as 2. Any span under one second shows as
            // 0.
            return (span > 0L) ? span / TicksPerSecond : 0L;
        }

        /// <summary>A span of time as words - hours and minutes, minutes, or seconds.</summary>
        internal static string Spell(long seconds) {
            if (seconds <= 0L) {
                return "no time";
            }

            long hours = seconds / 3600L;
            long minutes = (seconds % 3600L) / 60L;
            if (hours > 0L) {
                return (minutes > 0L) ? $"{hours}h {minutes}m" : $"{hours}h";
            }
            // Seconds are shown only under one minute. For example, 3725 gives "1h 2m", 120 gives
            // "2m" and 45 gives "45s", while 3659 gives "1h" because the leftover seconds are
            // dropped.
            return (minutes > 0L) ? $"{minutes}m" : $"{seconds}s";
        }
    }

    /// <summary>Checks that the walkmesh links a hearth's buildings to its people.</summary>
    internal static class Reachability {
        private const float EverySeconds = 300f;
        private const float JudgedWithinMeters = 32f;

        private static readonly System.Collections.Generic.Dictionary<ZDOID, (float When, int Revision)> Audited
            = new System.Collections.Generic.Dictionary<ZDOID, (float, int)>();
        private static readonly System.Collections.Generic.HashSet<ZDOID> Said
            = new System.Collections.Generic.HashSet<ZDOID>();
        private static readonly System.Collections.Generic.HashSet<ZDOID> Missed
            = new System.Collections.Generic.HashSet<ZDOID>();

        static Reachability() {
            WorldScoped.OnReset(Clear);
        }

        /// <summary>Forgets every audit and every building already named.</summary>
        private static void Clear() {
            Audited.Clear();
            Said.Clear();
            Missed.Clear();
        }

        /// <summary>Names each of the colony's buildings nobody can walk to - once, and again only when something changed or time has passed.</summary>
        internal static void Audit(Colony colony) {
            if (colony == null || !colony.State.IsValid || Pathfinding.instance == null) {
                return;
            }
            int revision = colony.State.StructuresRevision;
            (float When, int Revision) last;
            // An audit re-runs when the structure revision changes or 300 s have passed, whichever
            // comes first.
            if (Audited.TryGetValue(colony.Id, out last)
                && last.Revision == revision && Time.time - last.When < EverySeconds) {
                return;
            }
            Audited[colony.Id] = (Time.time, revision);

            List<Vector3> stands = new List<Vector3>();
            foreach (Villager villager in Villager.LoadedIn(colony.Id)) {
                if (villager == null) {
                    continue;
                }
                Vector3 foot;
                // At most four villager footholds are sampled, each snapped to walkable ground
                // within 4 m for the villager agent.
                if (Standing.Near(villager.transform.position, 4f, VillagerNav.Agent, out foot)) {
                    stands.Add(foot);
                }
                if (stands.Count >= 4) {
                    break;
                }
            }
            // A point 3 m in front of the hearth is tried first, then the hearth itself. The
            // hearth is used only when no villager is standing on ground.
            Vector3 centre = colony.transform.position + colony.transform.forward * 3f;
            Vector3 marker;
            if (stands.Count == 0 && (Standing.Near(centre, 6f, VillagerNav.Agent, out marker)
                || Standing.Near(colony.transform.position, 6f, VillagerNav.Agent, out marker))) {
                stands.Add(marker);
            }
            if (stands.Count == 0) {
                // The audit time is backdated so the next audit falls due 60 s from now, not after
                // the full 300 s.
                Audited[colony.Id] = (Time.time - EverySeconds + 60f, revision);
                Chatter.Warn("[reach] none " + colony.Id, "[reach] " + colony.State.Name
                    + ": no villager or hearth on ground yet - measuring again in a minute");
                return;
            }

            int warned = 0;
            int checkedOf = 0;
            ColonyState state = colony.State;
            foreach (StructureRecord built in state.GetStructures()) {
                GameObject instance = Core.Records.Instance(built.Id);
                // Structures on a ship or carrying a WorkFlag are never judged.
                if (instance == null || instance.GetComponentInParent<Ship>() != null
                    || instance.GetComponent<WorkFlag>() != null) {
                    continue;
                }
                Vector3 where = instance.transform.position;
                bool near = false;
                foreach (Vector3 foot in stands) {
                    if (Utils.DistanceXZ(foot, where) <= JudgedWithinMeters) {
                        near = true;
                    }
                }
                // Only structures within 32 m (horizontal) of some foothold are judged. Farther
                // ones do not count toward checkedOf.
                if (!near) {
                    continue;
                }
                checkedOf++;

                bool can = false;
                foreach (Vector3 foot in stands) {
                    Approach.Standing(foot, instance.transform.position,
                        VillagerNav.Agent, Journey.Body.Standard, out can);
                    if (can) {
                        break;
                    }
                }
                if (can) {
                    Said.Remove(built.Id);
                    Missed.Remove(built.Id);
                    continue;
                }

                // The first miss is only noted. A structure is counted as unreachable only on its
                // second straight failed audit, so a walkmesh still building does not raise a
                // warning.
                if (Missed.Add(built.Id)) {
                    continue;
                }
                warned++;
                // Each structure is logged once until it becomes reachable again, but it still
                // counts in the summary every audit.
                if (!Said.Add(built.Id)) {
                    continue;
                }
                Log.Warning($"[reach] {colony.State.Name}: {built.Name} ({built.Prefab}) at ("
                    + $"{where.x:0.0}, {where.y:0.0}, {where.z:0.0}), "
                    + $"{Utils.DistanceXZ(where, stands[0]):0} m from its villagers, has no spot beside it a villager fits and a path from them reaches");
            }
            if (warned > 0) {
                Log.Warning($"[reach] {colony.State.Name}: {warned} of {checkedOf} registered structures within {JudgedWithinMeters:0} m of its villagers cannot be reached");
            } else {
                Log.Info($"[reach] {colony.State.Name}: all {checkedOf} registered structures within {JudgedWithinMeters:0} m of its villagers can be reached (from {stands.Count} spot(s))");
            }
        }
    }
}
