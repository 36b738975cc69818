using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Jobs.Gather;
using Jalnolor.Jobs.Yield;
using Jalnolor.Resources;
using Jalnolor.Resources.Foraging;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Jobs.Forage
{
    // Foraging for the Kolony: walk to the nearest ripe bush in the job's places, pick it into the
    // bag, and go on to the next; what is picked is carried as cargo for the trip home. Where the
    // bush's holder must pick it, the handful drops where it grew and is scooped up after. The
    // steps are ForageTransitions'; the state the work has got to is kept on the villager's record.
    internal static class ForageJob
    {
        // How close to a bush a villager picks from.
        private const float Reach = 2f;

        // The pause between picks at a foraging factor of 1.
        private const float SecondsBetweenPicks = 0.9f;

        /// <summary>
        /// What one foraging villager remembers between ticks: the trip to the bush, and the pace
        /// of the picks. The bush is the record's target.
        /// </summary>
        internal sealed class ForageMemory : JobTrip.TripMemory
        {
        }

        /// <summary>
        /// The last pick handed to a bush's holder: where it grew, when, and what it gives. Kept
        /// apart from the trip, so a bush let go still has its handful scooped up.
        /// </summary>
        internal sealed class ScoopMemory
        {
            internal Vector3 At;
            /// <summary>
            /// A value of -1 means no handful is waited on.
            /// </summary>
            internal float Since = -1f;
            internal List<string> Gives = new List<string>();
        }

        /// <summary>
        /// The Kolony's ground swept for what can be picked, only while it is ripe. The sweep, the
        /// clock and the answer-nothing rule are <see cref="GroundSweep"/>'s.
        /// </summary>
        private static readonly GroundSweep Sweep;

        /// <summary>The job's places, refilled on every choice.</summary>
        private static readonly List<WorkArea> Areas = new List<WorkArea>();

        static ForageJob()
        {
            Sweep = new GroundSweep(
                fill: () => { if (!Forageable.IsReady) Forageable.Rebuild(); },
                ready: () => Forageable.IsReady,
                kind: hash => Forageable.Of(hash) != ForageKind.None,
                alive: Harvest.RecordSaysRipe);
            // What was found in one world does not outlive it.
            WorldScoped.OnReset(Sweep.Clear);
        }

        private static ForageMemory Mem(JobContext context) => context.Villager.Memory.Of<ForageMemory>();

        internal static string Abandon(JobContext context)
            => JobTrip.Abandon<ForageMemory>(context, Unreachable.Cause.GaveUp, () => Named(Records.Zdo(context.State.Target)));

        internal static JobResult Tick(JobContext context, out string activity)
        {
            if (context.Villager == null || context.Colony == null || context.Job == null || context.Bag == null)
                return JobOutcomes.Skipped(context.State, JobSays.NothingTo("pick"), out activity);
            VillagerState state = context.State;
            Inventory bag = context.Bag.GetInventory();

            // A handful the holder dropped is scooped up before anything else.
            JobResult? scooped = Scoop(context, bag, out activity);
            if (scooped != null) return scooped.Value;

            ForageMemory mem = Mem(context);
            // A bush whose record is known but whose body has not loaded is walked to and waited on.
            JobResult? waiting = JobTrip.AwaitBody(context, mem, Reach, "off to pick", null, out activity);
            if (waiting != null) return waiting.Value;

            ZDO record = Records.Zdo(state.Target);
            GameObject bush = record != null ? Records.Instance(state.Target) : null;
            bool hasTarget = record != null && Forageable.Of(record.GetPrefab()) != ForageKind.None;
            ForageFacts facts = new ForageFacts(
                hasTarget,
                hasTarget && Harvest.RecordSaysRipe(record),
                bush != null && JobTrip.Within(context, mem, bush.transform.position, Reach, bush),
                JobStock.Enough(context.Colony, context.Job));
            ForageStep step = ForageTransitions.Next((ForageState)state.WorkState, facts);

            JobResult result;
            switch (step.Action)
            {
                case ForageAction.ChooseWork:
                    result = Choose(context, mem, out activity);
                    break;
                case ForageAction.MoveToTarget:
                    result = JobTrip.Approach(context, mem, bush != null ? bush.transform.position : record.GetPosition(),
                        Reach, "off to pick " + Label(record), state.Target, (out string blocked) =>
                        {
                            // The bush is refused by the walk; the next tick chooses another.
                            Release(context);
                            return JobOutcomes.Running(JobSays.CannotGetThere, out blocked);
                        }, out activity, bush);
                    break;
                case ForageAction.Pick:
                    result = Pick(context, mem, bush, record, bag, out activity);
                    break;
                case ForageAction.Complete:
                    // Picked clean, or gone: the bush is let go and the next is chosen.
                    string picked = hasTarget ? "picked " + Label(record) : JobSays.ItWasGone;
                    Release(context);
                    result = JobOutcomes.Completed(state, picked, out activity);
                    break;
                case ForageAction.Yield:
                    Release(context);
                    result = JobOutcomes.Skipped(state, JobStock.Words(context.Colony, context.Job), out activity);
                    break;
                default:
                    return JobOutcomes.UnhandledAction(context, out activity);
            }
            // A target let go starts the choice again on the next tick.
            return JobOutcomes.Record(state, state.Target.IsNone() ? (int)ForageState.Choosing : (int)step.Next, result);
        }

        /// <summary>
        /// The nearest ripe bush in the job's places that gives what the job picks, while the
        /// Kolony still wants it. Says why when there is none.
        /// </summary>
        private static JobResult Choose(JobContext context, ForageMemory mem, out string activity)
        {
            JobDefinition job = context.Job;
            WorkArea.AllFor(context.Colony, job, context.Villager, Areas, true);
            List<ZDOID> ground = Sweep.Near(context.Colony);

            Tally tally = new Tally();
            Vector3 here = context.Villager.transform.position;
            ZDOID best = ZDOID.None;
            float bestDistance = float.MaxValue;

            JobStock.BeginScan();
            foreach (ZDOID id in ground)
            {
                ZDO zdo = Records.Zdo(id);
                if (zdo == null) continue;
                WorkArea place = PlaceOf(zdo.GetPosition());
                // A bush in none of the places is counted as outside them.
                if (place == null)
                {
                    tally.Outside++;
                    continue;
                }
                if (tally.Rejects(context, id, zdo, place, z => Wanted(context, z, tally))) continue;
                float distance = Utils.DistanceXZ(zdo.GetPosition(), here);
                // Ties keep the first found, which is the one nearest the hearth.
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = id;
            }
            JobStock.Scanned(context.Colony, job, !best.IsNone());

            if (best.IsNone())
            {
                Release(context);
                return JobOutcomes.Skipped(context.State, tally.Say(context), out activity);
            }
            return JobTrip.Commit(context, mem, best, "off to pick " + Label(Records.Zdo(best)), out activity);
        }

        /// <summary>
        /// Whether the job takes this one: ripe, giving something it picks (anything, when it
        /// names nothing), growing back when the job keeps to what regrows, and wanted by the limits.
        /// </summary>
        private static bool Wanted(JobContext context, ZDO zdo, Tally tally)
        {
            JobDefinition job = context.Job;
            int hash = zdo.GetPrefab();
            ForageKind kind = Forageable.Of(hash);
            if (kind == ForageKind.None || !Harvest.RecordSaysRipe(zdo)) return false;
            List<string> gives = Forageable.Yields(hash);
            if (job.Harvest.Count > 0 && !gives.Exists(job.Harvest.Contains)) return false;
            if (job.ForageRegrowingOnly && kind != ForageKind.Regrows)
            {
                tally.Once++;
                return false;
            }
            return Limits.YieldWanted(context, gives);
        }

        /// <summary>The first of the job's places that holds the point, or null.</summary>
        private static WorkArea PlaceOf(Vector3 point)
        {
            foreach (WorkArea area in Areas)
                if (area.Contains(point)) return area;
            return null;
        }

        /// <summary>Faces the bush and, when a pick is due, picks it into the bag.</summary>
        private static JobResult Pick(JobContext context, ForageMemory mem, GameObject bush, ZDO record, Inventory bag,
                                      out string activity)
        {
            string label = Label(record);
            context.Walk.Forget();
            context.Villager.FaceTowards(bush.transform.position, context.DeltaTime);
            if (!mem.Pace.Due) return JobOutcomes.Running("picking " + label, out activity);
            // Higher skill shortens the pause: at a factor of 1.5 picks come every 0.6 s.
            float factor = VillagerSkills.Factor(context.Villager, Skill.Foraging);
            mem.Pace.Rearm(SecondsBetweenPicks / Mathf.Max(0.25f, factor));

            if (!Harvest.TryFind(bush, out Pickable pickable))
            {
                Unreachable.Refuse(context.Villager, context.State.Target, Unreachable.Cause.GaveUp);
                Release(context);
                return JobOutcomes.Skipped(context.State, "cannot pick that", out activity);
            }

            // Skill gives a chance of one more.
            float bonusChance = factor - 1f;
            int bonus = bonusChance > 0f && Random.value < bonusChance ? 1 : 0;
            Vector3 at = bush.transform.position;
            switch (Picking.Take(pickable, bonus, bag, context.State, context.Villager, out List<IntoBag.Taken> taken))
            {
                case Picked.IntoBag:
                    Gained(context, at);
                    ZNetView view = Records.View(context.Villager);
                    if (view != null) VillagerInventory.Persist(context.Bag, view);
                    return JobOutcomes.Running("picked " + label, out activity);
                case Picked.Asked:
                    // The holder drops the pick where it grew; it is scooped up on the ticks after.
                    ScoopMemory scoop = context.Villager.Memory.Of<ScoopMemory>();
                    scoop.At = at;
                    scoop.Since = Time.time;
                    scoop.Gives = Forageable.Yields(record.GetPrefab());
                    Gained(context, at);
                    return JobOutcomes.Running("picking " + label, out activity);
                // Claiming keeps the bush, so the same pick is finished on a later tick.
                case Picked.Claiming:
                    return JobOutcomes.Running("reaching for " + label, out activity);
                // Nothing left on it: the next tick finds it bare and completes it.
                case Picked.Bare:
                    return JobOutcomes.Running("picking " + label, out activity);
                case Picked.BagFull:
                    Release(context);
                    return JobOutcomes.Skipped(context.State, JobSays.BagFull, out activity);
                default:
                    Release(context);
                    return JobOutcomes.Running(JobSays.ItWasGone, out activity);
            }
        }

        /// <summary>What a pick earns: the skill, the work clock, the reach, and the spot noted for the leftovers.</summary>
        private static void Gained(JobContext context, Vector3 at)
        {
            VillagerSkills.Gain(context.Villager, Skill.Foraging, 1d);
            context.State.MarkProgress();
            context.Animation?.Reach();
            Leftovers.Note(context, at);
        }

        /// <summary>
        /// The handful a holder's pick dropped, walked to and taken into the bag while it is fresh.
        /// Null when there is none to scoop, so the tick goes on to the bushes.
        /// </summary>
        private static JobResult? Scoop(JobContext context, Inventory bag, out string activity)
        {
            activity = string.Empty;
            ScoopMemory scoop = context.Villager.Memory.Of<ScoopMemory>();
            if (scoop.Since < 0f) return null;
            float since = Time.time - scoop.Since;
            if (ForageRules.Forget(since))
            {
                scoop.Since = -1f;
                return null;
            }
            ItemDrop handful = Handful(context, scoop, since);
            if (handful == null) return null;

            string label = ItemCatalogue.Label(Carrying.NameOf(handful.m_itemData));
            switch (context.Walk.MoveTowards(handful.transform.position, Approach.ToLooseItem, false, context.DeltaTime))
            {
                case MoveResult.PathFailed:
                    scoop.Since = -1f;
                    return null;
                case MoveResult.Moving:
                    return JobOutcomes.Running("picking up " + label, out activity);
            }

            // Only reached on arrival.
            context.Animation?.Reach();
            switch (Carrying.TakeFromGround(handful, bag, out string prefab))
            {
                case TakeResult.Took:
                    context.State.AddCargo(prefab);
                    ChronicleLog.Note(context.Villager, ChronicleSection.Harvested, prefab, Carrying.LastMoved);
                    context.State.MarkProgress();
                    ZNetView view = Records.View(context.Villager);
                    if (view != null) VillagerInventory.Persist(context.Bag, view);
                    return JobOutcomes.Running("picked up " + label, out activity);
                case TakeResult.Waiting:
                    return JobOutcomes.Running("reaching for " + label, out activity);
                default:
                    // A full bag or a handful gone ends the scooping.
                    scoop.Since = -1f;
                    return null;
            }
        }

        /// <summary>The nearest drop that counts as this villager's handful, or null.</summary>
        private static ItemDrop Handful(JobContext context, ScoopMemory scoop, float since)
        {
            ItemDrop best = null;
            float bestOff = float.MaxValue;
            foreach (ItemDrop drop in ItemDrop.s_instances)
            {
                if (drop == null || drop.m_itemData == null) continue;
                float off = Utils.DistanceXZ(drop.transform.position, scoop.At);
                if (off >= bestOff) continue;
                if (!ForageRules.Scoops(off, since, scoop.Gives.Contains(Carrying.NameOf(drop.m_itemData)))) continue;
                ZDOID id = Records.IdOf(drop);
                if (id.IsNone() || TargetClaims.IsClaimedByOther(id, context.Villager)) continue;
                best = drop;
                bestOff = off;
            }
            return best;
        }

        /// <summary>What a bush gives, by its record: its first yield's name.</summary>
        private static string Label(ZDO zdo)
        {
            List<string> gives = zdo != null ? Forageable.Yields(zdo.GetPrefab()) : null;
            return gives != null && gives.Count > 0 ? ItemCatalogue.Label(gives[0]) : "it";
        }

        /// <summary>The target for a give-up line, by what it gives; "the bush" otherwise.</summary>
        private static string Named(ZDO zdo)
        {
            string label = Label(zdo);
            return label == "it" ? "the bush" : label;
        }

        /// <summary>Lets go of the bush and the trip's working memory.</summary>
        private static void Release(JobContext context) => JobTrip.Release<ForageMemory>(context);

        /// <summary>What one choice turned down, counted, so that a refusal can say why.</summary>
        private sealed class Tally : TargetScan
        {
            internal int Once;

            internal string Say(JobContext context)
            {
                // The limits first, then what does not grow back, then where it grows.
                if (JobStock.Enough(context.Colony, context.Job)) return JobStock.Words(context.Colony, context.Job);
                if (Once > 0) return "nothing regrows for that here yet";
                string common = CommonReason("picking", "what grows here");
                if (common != null) return common;
                if (Outside > 0) return OutsideReason.Phrase("what grows is", Outside);
                return JobSays.NothingTo("pick");
            }
        }
    }
}
