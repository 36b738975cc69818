using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs.Gather;
using Jalnolor.Resources;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Jobs.Chop
{
    // Chopping for the Kolony: walk to the nearest tree, log or piece of undergrowth in the job's
    // places, swing the axe at it until it falls, and go on to the next. What falls stays on the
    // ground, for a gatherer's leftovers or a Haul job to bring in. The step the work has got to
    // is kept on the villager's record, in ChopState's numbers.
    internal static class ChopJob
    {
        // How close to the trunk a villager swings from.
        private const float Reach = Approach.ToWorkstation;

        // The pause between swings at a woodcutting factor of 1.
        private const float SecondsBetweenSwings = 1.2f;

        /// <summary>
        /// What one chopping villager remembers between ticks: the trip to the tree, and the pace
        /// of the swings. The tree is the record's target.
        /// </summary>
        internal sealed class ChopMemory : JobTrip.TripMemory
        {
        }

        /// <summary>
        /// The job's places, refilled on every choice. Turns are serial, so one list serves every
        /// villager.
        /// </summary>
        private static readonly List<WorkArea> Areas = new List<WorkArea>();

        /// <summary>How many trees the job would fell stand in each of <see cref="Areas"/>, by index.</summary>
        private static readonly List<int> Trees = new List<int>();

        private static ChopMemory Mem(JobContext context) => context.Villager.Memory.Of<ChopMemory>();

        internal static string Abandon(JobContext context)
            => JobTrip.Abandon<ChopMemory>(context, Unreachable.Cause.GaveUp, () => Named(Records.Zdo(context.State.Target)));

        internal static JobResult Tick(JobContext context, out string activity)
        {
            if (context.Villager == null || context.Colony == null || context.Job == null)
                return JobOutcomes.Skipped(context.State, JobSays.NothingTo("chop"), out activity);
            VillagerState state = context.State;
            ChopMemory mem = Mem(context);

            // The axe in hand, fetched from a chest when there is none.
            ItemDrop.ItemData axe = Axe(context);
            if (axe == null)
            {
                JobResult? fetched = ToolErrand.Run(context.Villager, context.Colony, context.Walk, state,
                    context.DeltaTime, ToolKind.Axe, out activity);
                if (fetched is JobResult got) return got;
                axe = Axe(context);
                if (axe == null)
                {
                    Release(context);
                    return JobOutcomes.Skipped(state, "needs an axe", out activity);
                }
            }

            // A better axe on offer is gone for between trees, never halfway through one.
            if (state.Target.IsNone() && ToolUpgrade.Wanted(context, ToolKind.Axe, axe, out ToolOffer better))
            {
                JobResult? fetched = ToolErrand.Run(context.Villager, context.Colony, context.Walk, state,
                    context.DeltaTime, ToolKind.Axe, out activity, better.Tier);
                if (fetched == JobResult.Running) return JobResult.Running;
                ToolUpgrade.Done(context, ToolKind.Axe);
            }

            // A tree whose record is known but whose body has not loaded is walked to and waited on.
            JobResult? waiting = JobTrip.AwaitBody(context, mem, Reach, "off to chop", null, out activity);
            if (waiting != null) return waiting.Value;

            GameObject target = Records.Resolve(state.Target, out bool lost);
            if (lost) state.ClearTarget();
            bool hasTarget = target != null && KindOf(target) != ChopKind.None;
            bool atTarget = hasTarget && JobTrip.Within(context, mem, target.transform.position, Reach, target);
            bool enough = JobStock.Enough(context.Colony, context.Job);
            (ChopAction action, ChopState next) = Next((ChopState)state.WorkState, hasTarget, atTarget, enough);

            JobResult result;
            switch (action)
            {
                case ChopAction.ChooseWork:
                    result = Choose(context, mem, axe, out activity);
                    break;
                case ChopAction.MoveToTarget:
                    result = JobTrip.Approach(context, mem, target.transform.position, Reach,
                        "off to chop the " + Word(KindOf(target)), state.Target, (out string blocked) =>
                        {
                            // The tree is refused by the walk; the next tick chooses another.
                            Release(context);
                            return JobOutcomes.Running(JobSays.CannotGetThere, out blocked);
                        }, out activity, target);
                    break;
                case ChopAction.Chop:
                    result = Swing(context, mem, target, axe, out activity);
                    break;
                case ChopAction.Complete:
                    // The tree went while it was being chopped: a blow sent to its holder felled it.
                    Release(context);
                    result = JobOutcomes.Completed(state, "it came down", out activity);
                    break;
                case ChopAction.Yield:
                    Release(context);
                    result = JobOutcomes.Skipped(state, JobStock.Words(context.Colony, context.Job), out activity);
                    break;
                default:
                    return JobOutcomes.UnhandledAction(context, out activity);
            }
            // A target let go starts the choice again on the next tick.
            return JobOutcomes.Record(state, state.Target.IsNone() ? (int)ChopState.Choosing : (int)next, result);
        }

        /// <summary>
        /// One step from the state and this tick's facts. A state that has what it needs falls
        /// through to the next in the same tick, as the forage steps do: Choosing finds a tree,
        /// Approaching walks to it, Chopping swings at it and completes once it is gone.
        /// </summary>
        private static (ChopAction, ChopState) Next(ChopState state, bool hasTarget, bool atTarget, bool enough)
        {
            // Eight passes bound the loop; the cases never need more than three.
            for (int pass = 0; pass < 8; pass++)
            {
                switch (state)
                {
                    case ChopState.Choosing:
                        // The limit comes first, so a villager with a tree in hand still yields.
                        if (enough) return (ChopAction.Yield, ChopState.Choosing);
                        if (!hasTarget) return (ChopAction.ChooseWork, ChopState.Approaching);
                        state = ChopState.Approaching;
                        break;

                    case ChopState.Approaching:
                        if (!hasTarget)
                        {
                            state = ChopState.Choosing;
                            break;
                        }
                        if (!atTarget) return (ChopAction.MoveToTarget, ChopState.Approaching);
                        // On arrival the first swing comes in this same tick.
                        state = ChopState.Chopping;
                        break;

                    case ChopState.Chopping:
                        // A tree gone while it was being chopped is done with.
                        if (!hasTarget) return (ChopAction.Complete, ChopState.Choosing);
                        // A villager who has drifted walks back but stays at the chopping.
                        if (!atTarget) return (ChopAction.MoveToTarget, ChopState.Chopping);
                        return (ChopAction.Chop, ChopState.Chopping);

                    default:
                        state = ChopState.Choosing;
                        break;
                }
            }
            return (ChopAction.Yield, ChopState.Choosing);
        }

        /// <summary>
        /// The nearest tree, log or undergrowth in the job's places that the axe bites, the job
        /// takes and the Kolony still wants what it gives. Says why when there is none.
        /// </summary>
        private static JobResult Choose(JobContext context, ChopMemory mem, ItemDrop.ItemData axe, out string activity)
        {
            JobDefinition job = context.Job;
            WorkArea.AllFor(context.Colony, job, context.Villager, Areas, true);
            List<ZDOID> ground = ChoppingGround.Near(context.Colony);
            Count(job, ground);

            Tally tally = new Tally();
            int tier = axe.m_shared.m_toolTier;
            Vector3 here = context.Villager.transform.position;
            ZDOID best = ZDOID.None;
            float bestDistance = float.MaxValue;

            JobStock.BeginScan();
            foreach (ZDOID id in ground)
            {
                ZDO zdo = Records.Zdo(id);
                if (zdo == null) continue;
                int place = PlaceOf(zdo.GetPosition());
                // A tree in none of the places is counted as outside them.
                if (place < 0)
                {
                    tally.Outside++;
                    continue;
                }
                if (tally.Rejects(context, id, zdo, Areas[place], z => Wanted(context, z, tier, Trees[place], tally)))
                    continue;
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
            return JobTrip.Commit(context, mem, best, "off to chop the " + Word(Choppable.Of(Records.Zdo(best).GetPrefab())),
                out activity);
        }

        /// <summary>Whether the job takes this one: its kind, its species, the axe's tier, the trees left standing and the limits.</summary>
        private static bool Wanted(JobContext context, ZDO zdo, int tier, int standing, Tally tally)
        {
            JobDefinition job = context.Job;
            int hash = zdo.GetPrefab();
            ChopKind kind = Choppable.Of(hash);
            if (!Takes(job, kind, hash)) return false;
            // An axe below the tree's tier does not bite.
            if (Choppable.TierOf(hash) > tier)
            {
                tally.TooHard++;
                return false;
            }
            // The last trees of a place are left standing, whatever the limits say.
            if (kind == ChopKind.Tree && standing <= job.LeaveStanding)
            {
                tally.Standing++;
                return false;
            }
            return Limits.YieldWanted(context, Choppable.Yields(hash));
        }

        /// <summary>
        /// Whether the job fells this kind: trees of its species (any, when none is named), logs,
        /// and undergrowth only when it clears scenery - a bush that gives something only when it
        /// takes bushes too.
        /// </summary>
        private static bool Takes(JobDefinition job, ChopKind kind, int hash)
        {
            switch (kind)
            {
                case ChopKind.Tree:
                    return job.ChopTrees && (job.Species.Count == 0 || job.Species.Contains(PrefabName(hash)));
                case ChopKind.Log:
                    return job.ChopLogs;
                case ChopKind.Undergrowth:
                    return job.ChopUndergrowth && (job.ChopBushes || Choppable.Yields(hash).Count == 0);
                default:
                    return false;
            }
        }

        /// <summary>Counts, for each of the job's places, the trees the job would fell standing in it.</summary>
        private static void Count(JobDefinition job, List<ZDOID> ground)
        {
            Trees.Clear();
            foreach (WorkArea area in Areas) Trees.Add(0);
            foreach (ZDOID id in ground)
            {
                ZDO zdo = Records.Zdo(id);
                if (zdo == null || Choppable.Of(zdo.GetPrefab()) != ChopKind.Tree) continue;
                if (!Takes(job, ChopKind.Tree, zdo.GetPrefab())) continue;
                // A tree in two places counts in each of them.
                for (int i = 0; i < Areas.Count; i++)
                    if (Areas[i].Contains(zdo.GetPosition())) Trees[i]++;
            }
        }

        /// <summary>The first of the job's places that holds the point, or -1.</summary>
        private static int PlaceOf(Vector3 point)
        {
            for (int i = 0; i < Areas.Count; i++)
                if (Areas[i].Contains(point)) return i;
            return -1;
        }

        /// <summary>
        /// Faces the tree and, when a swing is due, lands one blow of the axe on it. A blow the
        /// tree's holder must land is sent to them, and the next waits until it shows.
        /// </summary>
        private static JobResult Swing(JobContext context, ChopMemory mem, GameObject target, ItemDrop.ItemData axe,
                                       out string activity)
        {
            VillagerState state = context.State;
            string word = Word(KindOf(target));
            context.Walk.Forget();
            context.Villager.FaceTowards(target.transform.position, context.DeltaTime);
            if (!mem.Pace.Due) return JobOutcomes.Running("chopping the " + word, out activity);

            ZNetView view = Records.View(target);
            if (view == null)
            {
                Release(context);
                return JobOutcomes.Running(JobSays.ItWasGone, out activity);
            }
            // Health is read before the blow so the result can tell a landed blow from a refused one.
            float before = Health(target);
            if (!Ownership.MayAct(view, before, out bool sent))
                return JobOutcomes.Running(sent ? "waiting for the blow to land" : "taking hold of it", out activity);

            // The next swing waits 1.2 s divided by the woodcutting factor, floored at 0.25.
            mem.Pace.Rearm(SecondsBetweenSwings / Mathf.Max(0.25f, VillagerSkills.Factor(context.Villager, Skill.Woodcutting)));
            context.Animation?.Swing();
            Vector3 at = target.transform.position;
            Strike(target, Hit(context, at, axe));
            state.TouchClaim();
            Leftovers.Note(context, at);

            if (sent)
            {
                // The holder lands it; the next blow waits until the tree shows it.
                Ownership.Sent(view, before);
                state.MarkProgress();
                return JobOutcomes.Running("chopping the " + word, out activity);
            }

            // The tree goes with its last health, record and all.
            if (!view.IsValid() || Health(target) <= 0f)
            {
                VillagerSkills.Gain(context.Villager, Skill.Woodcutting, 1d);
                state.MarkProgress();
                // A felled tree leaves a log, which the next sweep should find at once.
                ChoppingGround.Expire(context.Colony);
                Release(context);
                return JobOutcomes.Completed(state, KindOf(target) == ChopKind.Tree ? "felled the tree" : "chopped up the " + word,
                    out activity);
            }
            if (Health(target) < before)
            {
                state.MarkProgress();
                return JobOutcomes.Running("chopping the " + word, out activity);
            }

            // Unchanged health: the axe was refused. The tree is left for a while.
            Unreachable.Refuse(context.Villager, state.Target, Unreachable.Cause.GaveUp);
            Release(context);
            return JobOutcomes.Skipped(state, "the axe does not bite", out activity);
        }

        /// <summary>The blow the axe lands, raised by the villager's woodcutting.</summary>
        private static HitData Hit(JobContext context, Vector3 at, ItemDrop.ItemData axe)
        {
            HitData hit = new HitData();
            hit.m_damage = axe.GetDamage();
            hit.m_damage.Modify(VillagerSkills.Factor(context.Villager, Skill.Woodcutting));
            hit.m_toolTier = (short)axe.m_shared.m_toolTier;
            hit.m_skill = Skills.SkillType.WoodCutting;
            hit.m_point = at + Vector3.up;
            Vector3 away = at - context.Villager.transform.position;
            away.y = 0f;
            // Standing on the very spot falls back to forward, since a zero vector has no direction.
            hit.m_dir = away.sqrMagnitude > 0.001f ? away.normalized : Vector3.forward;
            if (context.Villager.Body != null) hit.SetAttacker(context.Villager.Body);
            return hit;
        }

        /// <summary>The blow on whichever of the three the thing is.</summary>
        private static void Strike(GameObject target, HitData hit)
        {
            if (target.TryGetComponent(out TreeBase tree)) tree.Damage(hit);
            else if (target.TryGetComponent(out TreeLog log)) log.Damage(hit);
            else if (target.TryGetComponent(out Destructible loose)) loose.Damage(hit);
        }

        /// <summary>Health as the record keeps it, or the built-in health while nothing has struck it.</summary>
        private static float Health(GameObject target)
        {
            ZDO zdo = Records.ZdoOf(target);
            if (zdo == null) return 0f;
            float full = target.TryGetComponent(out TreeBase tree) ? tree.m_health
                : target.TryGetComponent(out TreeLog log) ? log.m_health
                : target.TryGetComponent(out Destructible loose) ? loose.m_health : 0f;
            return zdo.GetFloat(ZDOVars.s_health, full);
        }

        /// <summary>The axe the villager has, shown in hand.</summary>
        private static ItemDrop.ItemData Axe(JobContext context)
        {
            ItemDrop.ItemData axe = GearView.Tool(context.Villager, context.Bag, ToolKind.Axe);
            // The axe is shown in hand on every check, including when there is none.
            VillagerTool.Show(context.Equipment, context.Animation, Records.ZdoOf(context.Villager), axe);
            return axe;
        }

        private static ChopKind KindOf(GameObject thing)
        {
            ZDO zdo = Records.ZdoOf(thing);
            return zdo != null ? Choppable.Of(zdo.GetPrefab()) : ChopKind.None;
        }

        private static string PrefabName(int hash)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            return prefab != null ? prefab.name : string.Empty;
        }

        private static string Word(ChopKind kind)
            => kind == ChopKind.Tree ? "tree" : kind == ChopKind.Log ? "log" : "undergrowth";

        /// <summary>What the target is, by its record; "a tree" when there is none.</summary>
        private static string Named(ZDO zdo)
            => "the " + (zdo != null ? Word(Choppable.Of(zdo.GetPrefab())) : "tree");

        /// <summary>Lets go of the tree and the trip's working memory.</summary>
        private static void Release(JobContext context) => JobTrip.Release<ChopMemory>(context);

        /// <summary>What one choice turned down, counted, so that a refusal can say why.</summary>
        private sealed class Tally : TargetScan
        {
            internal int TooHard;
            internal int Standing;

            internal string Say(JobContext context)
            {
                // The order sets which reason is given when several apply: the limits first, then
                // the axe, then the trees kept standing, then where they are.
                if (JobStock.Enough(context.Colony, context.Job)) return JobStock.Words(context.Colony, context.Job);
                if (TooHard > 0) return "needs a better axe";
                if (Standing > 0) return "leaving the last trees standing";
                string common = CommonReason("chopping", "the trees");
                if (common != null) return common;
                if (Outside > 0) return OutsideReason.Phrase("the trees are", Outside);
                return JobSays.NothingTo("chop");
            }
        }
    }
}
