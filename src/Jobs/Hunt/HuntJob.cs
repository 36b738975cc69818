using System;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.KeepAlive;
using Jalnolor.Party;
using Jalnolor.Resources;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs.Hunt
{
    // Hunt for the village. Killing a wild animal is done without the player: the fight
    // reads in the combat chronicle, the loot is walked to like anything else, and the
    // kill is counted as the worker's.
    //
    // The blow itself is not struck here - see Fighting.Hunt.
    internal static partial class HuntJob
    {
        // The least reach a hunter strikes from, whatever the weapon says.
        private const float HandoverMeters = 6f;

        // How long a chase runs before the hunter gives up.
        private const float ChaseSeconds = 20f;

        // How long a patrol roams without game before the turn is given up.
        private const float RoamSeconds = 60f;

        // A longer gap than this between ticks starts a fresh roam.
        private const float FreshGap = 10f;

        // How long a hunter stands watching at each patrol point.
        private const float PauseMin = 4f;
        private const float PauseMax = 10f;

        // How often a hunter without a ranged weapon goes for one.
        private const float BowyerSeconds = 60f;

        // Scanned for game on a cadence.
        private const float ScanSeconds = 0.5f;

        // How close to a kill site a drop must lie to be its loot.
        private const float LootReach = 8f;

        // How long a kill site is remembered.
        private const float LootSeconds = 120f;

        /// <summary>
        /// Shared scratch list that WorkArea.AllFor refills on each use. Its contents are only
        /// valid until the next AllFor call, which is why Worked reads it right after the scan
        /// fills it.
        /// </summary>
        private static readonly List<WorkArea> Areas = new List<WorkArea>();
        /// <summary>
        /// Cache keyed by the joined kind list of a job, holding whether those kinds come only from
        /// game that runs. It is cleared on world reset because the answer is worked out from the
        /// prefabs the current world's ZNetScene holds.
        /// </summary>
        private static readonly Dictionary<string, bool> RunnersOnly = new Dictionary<string, bool>();

        static HuntJob()
        {
            WorldScoped.OnReset(RunnersOnly.Clear);
        }

        internal static string Abandon(JobContext context)
        {
            // A patrol leg cut short still counts as walked.
            HuntMemory memory = context.Villager != null ? context.Villager.Memory.Of<HuntMemory>() : null;
            // Counting the cut leg keeps the lap moving forward. Without it, the next patrol would
            // walk back to the same area.
            if (memory != null && memory.Walking) { memory.Walking = false; memory.Legs++; memory.PauseUntil = 0f; }
            string activity;
            JobOutcomes.GaveUp(context.Villager, context.State, context.Walk.TripStalledFor, context.State.Target, Unreachable.Cause.GaveUp, null, out activity);
            return activity;
        }

        internal static JobResult Tick(JobContext context, out string activity)
        {
            activity = string.Empty;
            if (!FeatureGates.Combat) return JobOutcomes.Skipped(context.State, "hunting arrives with combat", out activity);
            if (context.Villager == null || context.Colony == null) return JobOutcomes.Skipped(context.State, "no ground to hunt", out activity);
            // Enough in stock and no loot left to gather: nothing to hunt for.
            HuntMemory memory = context.Villager.Memory.Of<HuntMemory>();
            if (JobStock.Enough(context.Colony, context.Job) && memory.Sites.Count == 0)
            {
                return JobOutcomes.Skipped(context.State, JobStock.Words(context.Colony, context.Job), out activity);
            }

            // Report where the hunter stands and where it is headed.
            ZDO beat = Records.ZdoOf(context.Villager);
            if (beat != null) FarGround.Hunting(beat, context.Villager.transform.position,
                memory.Walking ? memory.PatrolTo : (Vector3)context.Villager.transform.position);

            // -1 marks that there was no earlier tick. The first tick therefore never reads as a
            // gap measured from time zero.
            float interval = memory.LastTick < 0f
                ? -1f
                : Time.time - memory.LastTick;
            memory.LastTick = Time.time;

            // On a new turn, or after a long gap, top up the game in the work areas.
            if (memory.BredTurn != context.State.TurnSince || PatrolRules.FreshRoam(interval, FreshGap))
            {
                memory.BredTurn = context.State.TurnSince;
                // false here, unlike the scan below, which passes true.
                WorkArea.AllFor(context.Colony, context.Job, context.Villager, Areas, false);
                foreach (WorkArea area in Areas)
                {
                    if (!area.Nowhere) HuntSpawner.TopUp(context.Villager, area, context.Job.HuntFor, true);
                }
            }

            // A quarry that died since the last tick leaves a kill site.
            if (memory.Quarry != null && memory.Quarry.IsDead()) { KillSite(context, memory, "killed"); memory.Quarry = null; }
            // Keep tracking while it is alive to see.
            if (memory.Quarry != null) memory.QuarryAt = memory.Quarry.transform.position;
            // gone without dying
            else if ((object)memory.Quarry != null) { KillSite(context, memory, "gone"); memory.Quarry = null; }

            // Expired sites are dropped before the checks below read Sites.Count.
            LootSiteRules.Prune(memory.Sites, Time.time);

            // Gather loot before hunting on, unless under attack.
            bool beingHit = context.Villager.Body != null && CombatWitness.WhoAttacked(context.Villager.Body) != null;
            if (LootSiteRules.GatherFirst(beingHit, memory.Sites.Count))
            {
                JobResult? gathered = Gather(context, memory, out activity);
                // A null result means nothing was gathered this tick, and the hunt goes on in the
                // same tick.
                if (gathered != null) return gathered.Value;
            }

            // Count the kills once no second animal has shown itself.
            if (memory.Uncounted > 0 && !beingHit && Time.time >= memory.CountAfter)
            {
                // Every kill made inside the count window is reported as a single completion.
                memory.Uncounted = 0;
                return JobOutcomes.Completed(context.State, "brought one down", out activity);
            }

            ItemDrop.ItemData weapon = GearView.Weapon(context.Villager, context.Bag, true);
            bool ranged = weapon?.m_shared != null && VillagerWeapon.Throws(weapon.m_shared);

            // Gear before sport: a hunter without a ranged weapon goes for one.
            if (!ranged && memory.Bowyer.Due)
            {
                // A null result means the errand had nothing to do. The hunt then goes on, and the
                // errand is not tried again for BowyerSeconds.
                JobResult? armed = WeaponErrand.Run(context.Villager, context.Colony, context.Walk, context.State, context.DeltaTime, out activity, true);
                if (armed != null) return armed.Value;
                memory.Bowyer.Rearm(BowyerSeconds);
            }

            // Game that only runs cannot be hunted without a ranged weapon.
            if (!ranged && BowOnly(context.Job) && memory.Sites.Count == 0)
            {
                memory.Legs = 0; memory.Walking = false; memory.Seen = null;
                context.Walk.Stop();
                return JobOutcomes.Skipped(context.State, "the game here runs - it needs a bow", out activity);
            }

            Character best;
            // How overdue the scan is goes to the frame budget. When the budget refuses, the
            // cached sighting is used instead.
            if (memory.Scan.Due && FrameBudget.Take(Budget.Scan, memory.Scan.Overdue(ScanSeconds)))
            {
                WorkArea.AllFor(context.Colony, context.Job, context.Villager, Areas, true);
                JobStock.BeginScan();
                // Runners is written on every scan. Patrol reads it when explaining why it gave
                // up.
                best = Nearest(context, ranged, out memory.Runners);
                JobStock.Scanned(context.Colony, context.Job, best != null);
                memory.Seen = best;
                memory.Scan.Rearm(ScanSeconds);
            }
            else
            {
                // Between scans hold what the last one found.
                best = memory.Seen;
                // The cached sighting may have died since the scan, and a dead body is never
                // chased.
                if (best != null && best.IsDead()) best = null;
            }

            // Nothing in sight: patrol the areas.
            if (best == null) return Patrol(context, memory, out activity);

            // Enough of what this animal gives: walked away before the kill, not
            // killed and then discarded.
            if (!Limits.YieldWanted(context, memory.Quarry == best && memory.QuarryDrops != null ? memory.QuarryDrops : DropsOf(best)))
            {
                // Only a living animal is told to the chronicle and handed back to the fight code.
                // A dead one has nothing left to give up.
                if (best.IsDead() == false) { SayEngagement(context, best, "has enough of what it gives"); Fighting.GiveUpOn(context.Villager, best); }
                memory.Quarry = null;
                memory.Seen = null;
                memory.What = null;
                context.Walk.Stop();
                return JobOutcomes.Skipped(context.State, "we have enough", out activity);
            }

            memory.Legs = 0;       // game in sight breaks the lap
            memory.Walking = false;
            memory.PauseUntil = 0f;
            // -1 makes the next patrol start a fresh roam clock rather than carry on the old one.
            memory.RoamSeen = -1f;

            // Leaving a living quarry for another is told.
            if (memory.Quarry != null && memory.Quarry != best && !memory.Quarry.IsDead())
            {
                SayEngagement(context, memory.Quarry, "left for another");
            }
            // Remember what a new quarry would drop.
            if (memory.Quarry != best) memory.QuarryDrops = DropsOf(best);
            memory.Quarry = best;
            memory.QuarryAt = best.transform.position;

            string name = Localization.instance != null ? Localization.instance.Localize(best.m_name) : best.m_name;
            // Example: a weapon reach of 3 m still strikes from 6 m, and a reach of 25 m strikes
            // from 25 m.
            float reach = Math.Max(HandoverMeters, WeaponFacts.HuntReach(weapon, VillagerSkills.Share(context.Villager, Skill.Hunting)));
            float distance = Utils.DistanceXZ(context.Villager.transform.position, best.transform.position);

            if (distance <= reach)
            {
                // Clearing the chase timer once in reach means each approach gets its own full
                // ChaseSeconds.
                memory.What = null;
                Fighting.Hunt(context.Villager, best);
                return JobOutcomes.Running(ranged ? "drawing on " + name : "cornering " + name, out activity);
            }

            // The chase clock restarts only when the target changes. Keeping the same animal in
            // sight does not reset it.
            if (memory.What != best) { memory.What = best; memory.Since = Time.time; }
            else if (Time.time - memory.Since > ChaseSeconds)
            {
                memory.What = null;
                SayEngagement(context, best, "could not catch it");
                memory.Quarry = null;
                Fighting.GiveUpOn(context.Villager, best);
                context.Walk.Stop();
                return JobOutcomes.Skipped(context.State, "cannot catch " + name, out activity);
            }

            MoveResult step = context.Walk.MoveTowards(best.transform.position, reach, distance > ChaseSeconds, context.DeltaTime);
            switch (step)
            {
                // Only a failed path ends the tick differently. Moving and arrived both report
                // hunting.
                case MoveResult.PathFailed: return JobOutcomes.Skipped(context.State, "cannot reach " + name, out activity);
            }
            return JobOutcomes.Running("hunting " + name, out activity);
        }

        // Patrol: walk the work areas one after another, pausing at each point to watch for
        // game, until the lap is done or the roam has run out.
        private static JobResult Patrol(JobContext context, HuntMemory mem, out string activity)
        {
            WorkArea.AllFor(context.Colony, context.Job, context.Villager, Areas, false);
            int count = Areas.Count;
            // An empty list, or a finished lap, ends the turn.
            if (count == 0 || PatrolRules.LapDone(mem.Legs, count))
            {
                mem.Legs = 0;
                mem.Walking = false;
                mem.RoamSeen = -1f;
                context.Walk.Stop();
                string why = mem.Runners > 0
                    ? "the game here runs - it needs a bow"
                    : count > 1 ? string.Format("nothing to hunt in its {0} places", count) : JobSays.NothingTo("hunt");
                return JobOutcomes.Skipped(context.State, why, out activity);
            }

            WorkArea area = Areas[PatrolRules.AreaFor(mem.Legs, count)];
            // The roam clock restarts if the patrol was not ticked for longer than FreshGap, for
            // example after the hunter was away chasing or gathering.
            float gap = mem.RoamSeen < 0f ? -1f : Time.time - mem.RoamSeen;
            if (PatrolRules.FreshRoam(gap, FreshGap)) mem.RoamSince = Time.time;
            mem.RoamSeen = Time.time;

            if (PatrolRules.RoamedOut(Time.time - mem.RoamSince, RoamSeconds))
            {
                mem.Legs = 0;
                mem.Walking = false;
                mem.RoamSeen = -1f;
                context.Walk.Stop();
                string why = mem.Runners > 0
                    ? "the game here runs - it needs a bow"
                    : count > 1 ? string.Format("no game in its {0} places for now", count) : "no game in " + area.Name + " for now";
                return JobOutcomes.Skipped(context.State, why, out activity);
            }

            // An area with no location still counts as a leg, so the lap cannot stall on it.
            if (area.Nowhere)
            {
                mem.Legs++;
                return JobOutcomes.Skipped(context.State, JobSays.NothingTo("hunt"), out activity);
            }

            if (Time.time < mem.PauseUntil)
            {
                context.Walk.Stop();
                return JobOutcomes.Running("watching " + area.Name + " for game", out activity);
            }

            if (!mem.Walking)
            {
                // When no dry point is found, the leg is skipped rather than walked to the centre.
                if (!PointIn(area, out mem.PatrolTo))
                {
                    mem.Legs++;
                    return JobOutcomes.Running("roaming " + area.Name + " for game", out activity);
                }
                mem.Walking = true;
            }

            switch (context.Walk.MoveTowards(mem.PatrolTo, 2f, false, context.DeltaTime))
            {
                case MoveResult.Moving:
                    return JobOutcomes.Running("roaming " + area.Name + " for game", out activity);
                case MoveResult.Arrived:
                    // The pause is drawn between PauseMin and PauseMax, from 4 to 10 seconds.
                    mem.PauseUntil = Time.time + PatrolRules.Pause(UnityEngine.Random.value, PauseMin, PauseMax);
                    HuntSpawner.TopUp(context.Villager, area, context.Job.HuntFor, false);
                    break;
            }

            // Reached after arriving, and after any other move result such as a failed path.
            // Either way the leg counts as done.
            mem.Walking = false;
            mem.Legs++;
            context.Walk.Forget();
            // A turn that has run past its length hands the villager back even in the middle of a
            // lap.
            if (TurnRules.Over(WorldClock.Now, context.State.TurnSince, QueueRunner.TurnSeconds()))
            {
                return JobOutcomes.Skipped(context.State, "no game in " + area.Name + " for now", out activity);
            }
            return JobOutcomes.Running("watching " + area.Name + " for game", out activity);
        }

        // A dry point inside the area to walk to, or the centre if none was found.
        private static bool PointIn(WorkArea area, out Vector3 point)
        {
            // Up to six random tries. The 0.8 factor keeps each point inside the area's edge.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * area.Radius * 0.8f;
                point = area.Centre + new Vector3(offset.x, 0f, offset.y);
                float height;
                if (ZoneSystem.instance == null || !ZoneSystem.instance.GetSolidHeight(point, out height, 1000)) continue;
                // The ground must lie at least half a metre above the water level.
                if (height < ZoneSystem.instance.m_waterLevel + 0.5f) continue;
                point.y = height;
                return true;
            }
            // On failure the out value is still set, because C# requires it, but the caller
            // ignores it.
            point = area.Centre;
            return false;
        }

        private static bool Worked(Vector3 point)
        {
            foreach (WorkArea area in Areas)
            {
                // Game in any of the job's areas counts, not only the area being patrolled.
                if (area.Contains(point)) return true;
            }
            return false;
        }
    }
}
