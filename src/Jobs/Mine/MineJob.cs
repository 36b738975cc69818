using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs.Gather;
using Jalnolor.Resources;
using Jalnolor.Resources.Mining;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Jobs.Mine
{
    // Mining for the Kolony: walk to the nearest deposit or loose rock in the job's places, strike
    // it with the pickaxe through its mine protocol until it is out, and go on to the next. A vein
    // that is buried is dug toward first (see Digging). What breaks off stays on the ground, for a
    // gatherer's leftovers or a Haul job to bring in. The step the work has got to is kept on the
    // villager's record, in MineState's numbers.
    internal static class MineJob
    {
        // How close to the struck place a villager swings from.
        private const float Reach = Approach.ToWorkstation;

        // The pause between blows at a mining factor of 1.
        private const float SecondsBetweenBlows = 1.3f;

        /// <summary>
        /// What one mining villager remembers between ticks: the trip, the pace of the blows, and
        /// how the deposit in hand is struck. The deposit is the record's target.
        /// </summary>
        internal sealed class MineMemory : JobTrip.TripMemory
        {
            internal ZDOID ProtocolOf = ZDOID.None;
            internal MineProtocol Protocol;
        }

        /// <summary>The job's places, refilled on every choice.</summary>
        private static readonly List<WorkArea> Areas = new List<WorkArea>();

        /// <summary>The places a blow can land on the deposit in hand, refilled on every tick.</summary>
        private static readonly List<MineArea> Places = new List<MineArea>();

        private static MineMemory Mem(JobContext context) => context.Villager.Memory.Of<MineMemory>();

        internal static string Abandon(JobContext context)
            => JobTrip.Abandon<MineMemory>(context, Unreachable.Cause.GaveUp, () => Named(Records.Zdo(context.State.Target)));

        internal static JobResult Tick(JobContext context, out string activity)
        {
            if (context.Villager == null || context.Colony == null || context.Job == null)
                return JobOutcomes.Skipped(context.State, JobSays.NothingTo("mine"), out activity);
            VillagerState state = context.State;
            MineMemory mem = Mem(context);

            // The pickaxe in hand, fetched from a chest when there is none.
            ItemDrop.ItemData pick = Pickaxe(context);
            if (pick == null)
            {
                JobResult? fetched = ToolErrand.Run(context.Villager, context.Colony, context.Walk, state,
                    context.DeltaTime, ToolKind.Pickaxe, out activity);
                if (fetched is JobResult got) return got;
                pick = Pickaxe(context);
                if (pick == null)
                {
                    Release(context);
                    return JobOutcomes.Skipped(state, "needs a pickaxe", out activity);
                }
            }

            // A better pickaxe on offer is gone for between deposits, never halfway through one.
            if (state.Target.IsNone() && ToolUpgrade.Wanted(context, ToolKind.Pickaxe, pick, out ToolOffer better))
            {
                JobResult? fetched = ToolErrand.Run(context.Villager, context.Colony, context.Walk, state,
                    context.DeltaTime, ToolKind.Pickaxe, out activity, better.Tier);
                if (fetched == JobResult.Running) return JobResult.Running;
                ToolUpgrade.Done(context, ToolKind.Pickaxe);
            }

            // A deposit whose record is known but whose body has not loaded is walked to and waited on.
            JobResult? waiting = JobTrip.AwaitBody(context, mem, Reach, "off to mine", null, out activity);
            if (waiting != null) return waiting.Value;

            GameObject target = Records.Resolve(state.Target, out bool lost);
            if (lost) state.ClearTarget();
            MineProtocol protocol = target != null ? ProtocolFor(mem, state.Target, target) : null;
            if (target != null && protocol == null)
            {
                // Loaded, but not struck as any deposit: it is left for a while.
                Unreachable.Refuse(context.Villager, state.Target, Unreachable.Cause.GaveUp);
                Release(context);
                mem = Mem(context);
            }
            MineArea area = default;
            bool hasArea = protocol != null && Nearest(protocol, context.Villager.transform.position, out area);
            bool atArea = hasArea && JobTrip.Within(context, mem, area.At, Reach, target);
            bool enough = JobStock.Enough(context.Colony, context.Job);
            (MineAction action, MineState next) = Next((MineState)state.WorkState, hasArea, atArea, enough);

            JobResult result;
            switch (action)
            {
                case MineAction.ChooseWork:
                    result = Choose(context, mem, pick, out activity);
                    break;
                case MineAction.MoveToArea:
                    result = JobTrip.Approach(context, mem, area.At, Reach, "off to mine", state.Target,
                        (out string blocked) =>
                        {
                            // The deposit is refused by the walk; the next tick chooses another.
                            Release(context);
                            return JobOutcomes.Running(JobSays.CannotGetThere, out blocked);
                        }, out activity, target);
                    break;
                case MineAction.Strike:
                    result = Strike(context, mem, protocol, area, pick, out activity);
                    break;
                case MineAction.Complete:
                    // The deposit went while it was being mined: a blow sent to its holder broke it.
                    Release(context);
                    result = JobOutcomes.Completed(state, JobSays.ThatOneIsOut, out activity);
                    break;
                case MineAction.Yield:
                    Release(context);
                    result = JobOutcomes.Skipped(state, JobStock.Words(context.Colony, context.Job), out activity);
                    break;
                default:
                    return JobOutcomes.UnhandledAction(context, out activity);
            }
            // A target let go starts the choice again on the next tick.
            return JobOutcomes.Record(state, state.Target.IsNone() ? (int)MineState.Choosing : (int)next, result);
        }

        /// <summary>
        /// One step from the state and this tick's facts, in the shape of the forage steps: Choosing
        /// finds a deposit, Approaching walks to the place a blow lands, Mining strikes it and
        /// completes once nothing is left to strike.
        /// </summary>
        private static (MineAction, MineState) Next(MineState state, bool hasArea, bool atArea, bool enough)
        {
            // Eight passes bound the loop; the cases never need more than three.
            for (int pass = 0; pass < 8; pass++)
            {
                switch (state)
                {
                    case MineState.Choosing:
                        // The limit comes first, so a villager with a deposit in hand still yields.
                        if (enough) return (MineAction.Yield, MineState.Choosing);
                        if (!hasArea) return (MineAction.ChooseWork, MineState.Approaching);
                        state = MineState.Approaching;
                        break;

                    case MineState.Approaching:
                        if (!hasArea)
                        {
                            state = MineState.Choosing;
                            break;
                        }
                        if (!atArea) return (MineAction.MoveToArea, MineState.Approaching);
                        // On arrival the first blow comes in this same tick.
                        state = MineState.Mining;
                        break;

                    case MineState.Mining:
                        // A deposit with nothing left to strike is done with.
                        if (!hasArea) return (MineAction.Complete, MineState.Choosing);
                        // A villager who has drifted walks back but stays at the mining.
                        if (!atArea) return (MineAction.MoveToArea, MineState.Mining);
                        return (MineAction.Strike, MineState.Mining);

                    default:
                        state = MineState.Choosing;
                        break;
                }
            }
            return (MineAction.Yield, MineState.Choosing);
        }

        /// <summary>
        /// The nearest deposit in the job's places that the pickaxe bites, the job takes and the
        /// Kolony still wants what it gives. Says why when there is none.
        /// </summary>
        private static JobResult Choose(JobContext context, MineMemory mem, ItemDrop.ItemData pick, out string activity)
        {
            JobDefinition job = context.Job;
            WorkArea.AllFor(context.Colony, job, context.Villager, Areas, true);
            List<ZDOID> ground = MiningGround.Near(context.Colony);

            Tally tally = new Tally();
            int tier = pick.m_shared.m_toolTier;
            Vector3 here = context.Villager.transform.position;
            ZDOID best = ZDOID.None;
            float bestDistance = float.MaxValue;

            JobStock.BeginScan();
            foreach (ZDOID id in ground)
            {
                ZDO zdo = Records.Zdo(id);
                if (zdo == null) continue;
                WorkArea place = PlaceOf(zdo.GetPosition());
                // A deposit in none of the places is counted as outside them.
                if (place == null)
                {
                    tally.Outside++;
                    continue;
                }
                if (tally.Rejects(context, id, zdo, place, z => Wanted(context, z, tier, tally))) continue;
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
            mem.Protocol = null;
            mem.ProtocolOf = ZDOID.None;
            return JobTrip.Commit(context, mem, best, "off to mine " + Named(Records.Zdo(best)), out activity);
        }

        /// <summary>
        /// Whether the job takes this one: a deposit, or loose rock when it mines boulders; one that
        /// gives an ore it lists (any, when it lists none); the pickaxe's tier; and the limits.
        /// </summary>
        private static bool Wanted(JobContext context, ZDO zdo, int tier, Tally tally)
        {
            JobDefinition job = context.Job;
            int hash = zdo.GetPrefab();
            MineKind kind = Mineable.Of(hash);
            if (kind == MineKind.None || (kind == MineKind.Boulder && !job.MineBoulders)) return false;
            List<string> yields = Mineable.Yields(hash);
            if (job.Ores.Count > 0 && !yields.Exists(job.Ores.Contains)) return false;
            // A pickaxe below the deposit's tier does not bite.
            if (Mineable.TierOf(hash) > tier)
            {
                tally.TooHard++;
                return false;
            }
            return Limits.YieldWanted(context, yields);
        }

        /// <summary>The first of the job's places that holds the point, or null.</summary>
        private static WorkArea PlaceOf(Vector3 point)
        {
            foreach (WorkArea area in Areas)
                if (area.Contains(point)) return area;
            return null;
        }

        /// <summary>How the deposit in hand is struck, kept while the same object stands there.</summary>
        private static MineProtocol ProtocolFor(MineMemory mem, ZDOID id, GameObject target)
        {
            if (mem.ProtocolOf == id && mem.Protocol != null && mem.Protocol.IsValid
                && mem.Protocol.View.gameObject == target) return mem.Protocol;
            mem.ProtocolOf = id;
            mem.Protocol = MineProbe.TryFind(target, out MineProtocol found) ? found : null;
            return mem.Protocol;
        }

        /// <summary>The place on the deposit a blow can land nearest the villager; false when none is left.</summary>
        private static bool Nearest(MineProtocol protocol, Vector3 here, out MineArea nearest)
        {
            nearest = default;
            Places.Clear();
            protocol.Areas(Places);
            float best = float.MaxValue;
            bool found = false;
            foreach (MineArea place in Places)
            {
                float distance = Utils.DistanceXZ(place.At, here);
                if (distance >= best) continue;
                best = distance;
                nearest = place;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Faces the place and, when a blow is due, spends it: digging toward a buried vein, or
        /// striking the deposit through its protocol.
        /// </summary>
        private static JobResult Strike(JobContext context, MineMemory mem, MineProtocol protocol, MineArea area,
                                        ItemDrop.ItemData pick, out string activity)
        {
            VillagerState state = context.State;
            context.Walk.Forget();
            context.Villager.FaceTowards(area.At, context.DeltaTime);
            if (!mem.Pace.Due) return JobOutcomes.Running("mining", out activity);
            // The next blow waits 1.3 s divided by the mining factor, floored at 0.25.
            mem.Pace.Rearm(SecondsBetweenBlows / Mathf.Max(0.25f, VillagerSkills.Factor(context.Villager, Skill.Mining)));
            context.Animation?.Swing();
            state.TouchClaim();

            // A buried vein takes the blow as a dig toward it.
            if (Digging.Try(state.Target, area.At, area.Part, pick, out string dug))
            {
                state.MarkProgress();
                return JobOutcomes.Running(dug, out activity);
            }

            switch (protocol.Strike(area, Hit(context, area.At, pick), out string what))
            {
                case BlowResult.Struck:
                    state.MarkProgress();
                    Leftovers.Note(context, area.At);
                    return JobOutcomes.Running(what, out activity);
                case BlowResult.Felled:
                    VillagerSkills.Gain(context.Villager, Skill.Mining, 1d);
                    state.MarkProgress();
                    Leftovers.Note(context, area.At);
                    Release(context);
                    return JobOutcomes.Completed(state, what, out activity);
                case BlowResult.Claiming:
                    return JobOutcomes.Running(what, out activity);
                case BlowResult.TooHard:
                    // The pickaxe was refused. The deposit is left for a while.
                    Unreachable.Refuse(context.Villager, state.Target, Unreachable.Cause.GaveUp);
                    Release(context);
                    return JobOutcomes.Skipped(state, what, out activity);
                default:
                    Release(context);
                    return JobOutcomes.Running(what, out activity);
            }
        }

        /// <summary>The blow the pickaxe lands, raised by the villager's mining.</summary>
        private static HitData Hit(JobContext context, Vector3 at, ItemDrop.ItemData pick)
        {
            HitData hit = new HitData();
            hit.m_damage = pick.GetDamage();
            hit.m_damage.Modify(VillagerSkills.Factor(context.Villager, Skill.Mining));
            hit.m_toolTier = (short)pick.m_shared.m_toolTier;
            hit.m_skill = Skills.SkillType.Pickaxes;
            Vector3 away = at - context.Villager.transform.position;
            away.y = 0f;
            // Standing on the very spot falls back to forward, since a zero vector has no direction.
            hit.m_dir = away.sqrMagnitude > 0.001f ? away.normalized : Vector3.forward;
            if (context.Villager.Body != null) hit.SetAttacker(context.Villager.Body);
            return hit;
        }

        /// <summary>The pickaxe the villager has, shown in hand.</summary>
        private static ItemDrop.ItemData Pickaxe(JobContext context)
        {
            ItemDrop.ItemData pick = GearView.Tool(context.Villager, context.Bag, ToolKind.Pickaxe);
            // The pickaxe is shown in hand on every check, including when there is none.
            VillagerTool.Show(context.Equipment, context.Animation, Records.ZdoOf(context.Villager), pick);
            return pick;
        }

        /// <summary>What the target is, by its record: a deposit or loose rock.</summary>
        private static string Named(ZDO zdo)
            => zdo != null && Mineable.Of(zdo.GetPrefab()) == MineKind.Boulder ? "the loose rock" : "the deposit";

        /// <summary>Lets go of the deposit and the trip's working memory.</summary>
        private static void Release(JobContext context) => JobTrip.Release<MineMemory>(context);

        /// <summary>What one choice turned down, counted, so that a refusal can say why.</summary>
        private sealed class Tally : TargetScan
        {
            internal int TooHard;

            internal string Say(JobContext context)
            {
                // The limits first, then the pickaxe, then where the deposits are.
                if (JobStock.Enough(context.Colony, context.Job)) return JobStock.Words(context.Colony, context.Job);
                if (TooHard > 0) return "needs a better pickaxe";
                string common = CommonReason("mining", "the deposits");
                if (common != null) return common;
                if (Outside > 0) return OutsideReason.Phrase("the deposits are", Outside);
                return JobSays.NothingTo("mine");
            }
        }
    }
}
