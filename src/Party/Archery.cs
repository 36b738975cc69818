/*
 * Keeps three maps keyed by the shooter's Unity instance id: what each villager archer aims at,
 * its running shot tally, and how many shots in a row were stopped while aiming at one target. Aim
 * stores a target, and AimOf hands it back until it dies, is destroyed or goes beyond Furthest.
 * ClearShot tests the line to that target. Shot then records the outcome in the tally and the
 * streak, and logs it. All three maps are emptied on world reset, and each is dropped whole once
 * it passes 256 entries.
 */
using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Party
{
    /// <summary>NPC ranged aim: remembers what each villager archer is shooting at, tests the line to it,
    /// and tallies the shots loosed, landed and stopped.</summary>
    internal static class Archery
    {
        /// <summary>
        /// World-unit distance past which AimOf forgets a target; compared against Vector3.Distance
        /// between the two transforms.
        /// </summary>
        private const float Furthest = 100f;
        private static readonly Dictionary<int, Character> Aims = new Dictionary<int, Character>();
        /// <summary>
        /// A shooter's entry is replaced whenever Shot sees its aimed target change, so the count
        /// always belongs to one target.
        /// </summary>
        private static readonly Dictionary<int, Streak> Streaks = new Dictionary<int, Streak>();

        static Archery()
        {
            // Registered when the class is first touched, so a new world never sees aims, tallies
            // or streaks from the last one.
            Jalnolor.Core.WorldScoped.OnReset(Clear);
        }

        private static void Clear()
        {
            Aims.Clear();
            Tallies.Clear();
            Streaks.Clear();
        }

        /// <summary>Shots, keyed by instance id.</summary>
        private static readonly Dictionary<int, Shots> Tallies = new Dictionary<int, Shots>();
        /// <summary>
        /// A value type: Shot and MovedForLine read a copy, change it and write it back, or the
        /// change would be lost.
        /// </summary>
        internal struct Shots
        {
            internal int Loosed, Blocked, Landed;
            internal string StoppedBy;
            internal int Moved;
        }

        /// <summary>
        /// A null stoppedBy means the shot landed. For example, two landed shots then one stopped
        /// leave Loosed 3, Landed 2, Blocked 1, with StoppedBy holding the last obstruction.
        /// </summary>
        internal static void Shot(Character shooter, string stoppedBy)
        {
            if (shooter == null) return;
            // The cap drops every shooter's tally at once rather than trimming, so counts can
            // restart from zero mid-fight.
            if (Tallies.Count > 256) Tallies.Clear();
            int id = shooter.GetInstanceID();
            Shots tally;
            // A shooter with no entry gets the default struct: zero counts and a null StoppedBy.
            Tallies.TryGetValue(id, out tally);
            tally.Loosed++;
            if (stoppedBy == null) tally.Landed++; else { tally.Blocked++; tally.StoppedBy = stoppedBy; }
            Tallies[id] = tally;

            if (Streaks.Count > 256) Streaks.Clear();
            Character target;
            Aims.TryGetValue(id, out target);
            Streak streak;
            Streaks.TryGetValue(id, out streak);
            // Targets are compared by reference; with no recorded aim, target is null and the
            // streak tracks shots at nothing.
            if (!ReferenceEquals(streak.Target, target)) streak = new Streak { Target = target };
            // A landed shot resets the run and a stopped one extends it: stopped, stopped, landed
            // gives 1, 2, 0.
            streak.Blocked = stoppedBy == null ? 0 : streak.Blocked + 1;
            Streaks[id] = streak;

            string who = id.ToString();
            // The summary is only said when Chatter.Due answers true for this shooter's key.
            if (Chatter.Due("[arrow] " + who))
                Chatter.Say("[arrow] " + who,
                    "[arrow] " + shooter.m_name + " at " + (target != null ? target.m_name : "?")
                    + ": " + tally.Loosed + " loosed, " + tally.Landed + " landed, "
                    + tally.Blocked + " stopped" + (tally.Blocked > 0 ? " (last by " + tally.StoppedBy + ")" : string.Empty));
        }
        private struct Streak
        {
            internal Character Target;
            internal int Blocked;
        }
        /// <summary>
        /// Answers 0 for an unknown shooter, or when the streak belongs to a different target than
        /// the one asked about.
        /// </summary>
        internal static int BlockedInARow(Character shooter, Character target)
        {
            Streak streak;
            if (shooter == null || !Streaks.TryGetValue(shooter.GetInstanceID(), out streak)) return 0;
            return ReferenceEquals(streak.Target, target) ? streak.Blocked : 0;
        }
        internal static void ClearStreak(Character shooter)
        {
            if (shooter != null) Streaks.Remove(shooter.GetInstanceID());
        }
        /// <summary>
        /// Counts a move made for a better line in the same tally that Shot fills, under the same
        /// 256-entry cap.
        /// </summary>
        internal static void MovedForLine(Character shooter)
        {
            if (shooter == null) return;
            if (Tallies.Count > 256) Tallies.Clear();
            int id = shooter.GetInstanceID();
            Shots tally;
            Tallies.TryGetValue(id, out tally);
            tally.Moved++;
            Tallies[id] = tally;
        }
        /// <summary>Take the shots counted so far and clear them.</summary>
        internal static Shots TakeShots(Character shooter)
        {
            Shots tally;
            // With nothing recorded this returns all-zero counts. Removing the entry means the
            // next Shot starts a fresh tally.
            if (shooter == null || !Tallies.TryGetValue(shooter.GetInstanceID(), out tally)) return default;
            Tallies.Remove(shooter.GetInstanceID());
            return tally;
        }

        /// <summary>Remember what this shooter is aiming at.</summary>
        internal static void Aim(Character shooter, Character target)
        {
            // A null target is ignored, so an earlier aim stays remembered.
            if (shooter == null || target == null) return;
            if (Aims.Count > 256) Aims.Clear();
            Aims[shooter.GetInstanceID()] = target;
        }

        /// <summary>The remembered target, or null once it is gone, dead or too far away.</summary>
        internal static Character AimOf(Character shooter)
        {
            Character target;
            if (shooter == null || !Aims.TryGetValue(shooter.GetInstanceID(), out target)) return null;
            // The Unity null check also catches a destroyed target; a stale aim is removed here,
            // on the next lookup.
            if (target == null || target.IsDead()
                || Vector3.Distance(shooter.transform.position, target.transform.position) > Furthest)
            {
                Aims.Remove(shooter.GetInstanceID());
                return null;
            }
            return target;
        }

        /// <summary>
        /// -1 marks the layer mask as not yet built; it is computed once from
        /// ArrowLineRules.Stopping on the first ClearShot.
        /// </summary>
        private static int _solid = -1;
        /// <summary>
        /// Tries the body centre first, then the head point; Linecast reports true when something
        /// on the stopping layers lies between. When both lines are blocked, stoppedBy names the
        /// layer and collider from the head test.
        /// </summary>
        internal static bool ClearShot(Vector3 from, Character target, out Vector3 aimAt, out string stoppedBy)
        {
            if (_solid < 0) _solid = LayerMask.GetMask(ArrowLineRules.Stopping);
            aimAt = target.GetCenterPoint();
            stoppedBy = null;
            RaycastHit hit;
            if (!Physics.Linecast(from, aimAt, out hit, _solid, QueryTriggerInteraction.Ignore)) return true;
            Vector3 head = HeadOf(target, aimAt);
            if (!Physics.Linecast(from, head, out hit, _solid, QueryTriggerInteraction.Ignore)) { aimAt = head; return true; }
            stoppedBy = hit.collider != null
                ? LayerMask.LayerToName(hit.collider.gameObject.layer) + " (" + hit.collider.name + ")"
                : "something";
            return false;
        }
        /// <summary>Aim at the head, not the collider centre: near the top of the target's capsule.</summary>
        private static Vector3 HeadOf(Character target, Vector3 centre)
        {
            // With capsule bounds at centre y 1 and extents.y 1, max.y is 2 and the head point is
            // 2 − 0.2 = 1.8.
            CapsuleCollider capsule = target.GetCollider();
            if (capsule == null) return centre;
            Bounds bounds = capsule.bounds;
            return new Vector3(bounds.center.x, bounds.max.y - bounds.extents.y * 0.2f, bounds.center.z);
        }

        /// <summary>
        /// Starts from the weapon's origin joint when the visual has a child of exactly that name,
        /// otherwise from the root. It adds height upward, then range forward and offset sideways
        /// along the flat direction to the target. Example: height 1.5, range 0.5, offset 0 gives
        /// 1.5 above the joint and 0.5 toward the target.
        /// </summary>
        internal static Vector3 LaunchPoint(Humanoid shooter, ItemDrop.ItemData weapon, Vector3 towards)
        {
            Attack attack = weapon?.m_shared?.m_attack;
            if (attack == null) return shooter.GetEyePoint();
            Transform root = shooter.transform;
            Transform point = root;
            if (!string.IsNullOrEmpty(attack.m_attackOriginJoint))
            {
                GameObject visual = shooter.GetVisual();
                Transform child = visual != null ? Utils.FindChild(visual.transform, attack.m_attackOriginJoint, Utils.IterativeSearchType.Equal) : null;
                if (child != null) point = child;
            }
            Vector3 flat = towards - root.position; flat.y = 0f;
            // Within about 0.1 horizontally of the root, the flat direction is too short to look
            // along, so the root's own facing is used.
            Quaternion look = flat.sqrMagnitude > 0.01f ? Quaternion.LookRotation(flat) : root.rotation;
            return point.position + Vector3.up * attack.m_attackHeight
                 + look * Vector3.forward * attack.m_attackRange
                 + look * Vector3.right * attack.m_attackOffset;
        }
    }
}
