using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Resources;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Jobs.Repair
{
    // Keeping the Kolony's pieces up: walk to the nearest built piece in the job's places that has
    // worn below the job's mark, and mend it with the hammer, the way a player does - with the
    // station it is built at standing near. The steps are RepairTransitions'; the state the work
    // has got to is kept on the villager's record, in RepairState's numbers.
    internal static class RepairJob
    {
        // What a job that never set its mark mends below.
        private const float DefaultBelow = 0.9f;

        // How far from a piece the station it is built at may stand and still count: a workbench's
        // building range in the game.
        private const float StationMeters = 20f;

        // The pause between hammer blows at a building factor of 1.
        private const float SecondsBetweenSwings = 0.7f;

        /// <summary>
        /// What one mending villager remembers between ticks: the trip to the piece, and the pace of
        /// the blows. The piece is the record's target.
        /// </summary>
        internal sealed class RepairMemory : JobTrip.TripMemory
        {
        }

        /// <summary>The job's places, refilled on every choice.</summary>
        private static readonly List<WorkArea> Areas = new List<WorkArea>();

        private static RepairMemory Mem(JobContext context) => context.Villager.Memory.Of<RepairMemory>();

        internal static string Abandon(JobContext context)
            => JobTrip.Abandon<RepairMemory>(context, Unreachable.Cause.GaveUp, () => Named(Records.Instance(context.State.Target)));

        /// <summary>The condition the job mends below, as a fraction; 0 or less reads as 90%.</summary>
        private static float Below(JobDefinition job) => job.RepairBelow <= 0f ? DefaultBelow : job.RepairBelow;

        internal static JobResult Tick(JobContext context, out string activity)
        {
            if (context.Villager == null || context.Colony == null || context.Job == null)
                return JobOutcomes.Skipped(context.State, JobSays.NothingTo("mend"), out activity);
            VillagerState state = context.State;
            RepairMemory mem = Mem(context);

            // A piece whose record is known but whose body has not loaded is walked to and waited on.
            JobResult? waiting = JobTrip.AwaitBody(context, mem, Approach.ToStructure, "off to mend", null, out activity);
            if (waiting != null) return waiting.Value;

            ItemDrop.ItemData hammer = Hammer(context);
            ZDO record = Records.Zdo(state.Target);
            GameObject piece = record != null ? Records.Instance(state.Target) : null;
            Mendable mend = record != null ? Repairable.Of(record.GetPrefab()) : null;
            bool hasTarget = piece != null && mend != null;
            RepairFacts facts = new RepairFacts(
                hammer != null,
                hasTarget,
                hasTarget && Repairable.Worn(record, Below(context.Job)),
                hasTarget && JobTrip.Within(context, mem, piece.transform.position, Reach(piece), piece),
                hasTarget && StationNear(context.Colony, mend, record.GetPosition()));
            RepairStep step = RepairTransitions.Next((RepairState)state.WorkState, facts);

            JobResult result;
            switch (step.Action)
            {
                case RepairAction.Yield:
                    // Choosing yields only without a hammer: one is fetched, or the job says so.
                    result = Unarmed(context, out activity);
                    break;
                case RepairAction.ChooseWork:
                    result = Choose(context, mem, out activity);
                    break;
                case RepairAction.MoveToTarget:
                    result = JobTrip.Approach(context, mem, piece.transform.position, Reach(piece),
                        "off to mend the " + Named(piece), state.Target, (out string blocked) =>
                        {
                            // The piece is refused by the walk; the next tick chooses another.
                            Release(context);
                            return JobOutcomes.Running(JobSays.CannotGetThere, out blocked);
                        }, out activity, piece);
                    break;
                case RepairAction.Mend:
                    result = Mend(context, mem, piece, mend, out activity);
                    break;
                case RepairAction.Complete:
                    string mended = hasTarget ? "mended the " + Named(piece) : JobSays.ItWasGone;
                    Release(context);
                    result = JobOutcomes.Completed(state, mended, out activity);
                    break;
                default:
                    return JobOutcomes.UnhandledAction(context, out activity);
            }
            // A target let go starts the choice again on the next tick.
            return JobOutcomes.Record(state, state.Target.IsNone() ? (int)RepairState.Choosing : (int)step.Next, result);
        }

        /// <summary>Without a hammer: the tool errand may take the tick; with none to be had, the job passes.</summary>
        private static JobResult Unarmed(JobContext context, out string activity)
        {
            if (Hammer(context) == null)
            {
                JobResult? fetched = ToolErrand.Run(context.Villager, context.Colony, context.Walk, context.State,
                    context.DeltaTime, ToolKind.Hammer, out activity);
                if (fetched is JobResult got) return got;
                if (Hammer(context) == null)
                {
                    Release(context);
                    return JobOutcomes.Skipped(context.State, "needs a hammer", out activity);
                }
            }
            // A hammer came to hand; the choice is made on the next tick.
            return JobOutcomes.Running("took a hammer", out activity);
        }

        /// <summary>
        /// The nearest worn piece in the job's places with its station standing near. Says why when
        /// there is none.
        /// </summary>
        private static JobResult Choose(JobContext context, RepairMemory mem, out string activity)
        {
            JobDefinition job = context.Job;
            WorkArea.AllFor(context.Colony, job, context.Villager, Areas, true);
            List<ZDOID> ground = RepairGround.Near(context.Colony);

            Tally tally = new Tally();
            float below = Below(job);
            Vector3 here = context.Villager.transform.position;
            ZDOID best = ZDOID.None;
            float bestDistance = float.MaxValue;

            foreach (ZDOID id in ground)
            {
                ZDO zdo = Records.Zdo(id);
                if (zdo == null) continue;
                WorkArea place = PlaceOf(zdo.GetPosition());
                // A piece in none of the places is counted as outside them.
                if (place == null)
                {
                    tally.Outside++;
                    continue;
                }
                if (tally.Rejects(context, id, zdo, place, z => Wanted(context.Colony, z, below, tally))) continue;
                float distance = Utils.DistanceXZ(zdo.GetPosition(), here);
                // Ties keep the first found, which is the one nearest the hearth.
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = id;
            }

            if (best.IsNone())
            {
                Release(context);
                return JobOutcomes.Skipped(context.State, tally.Say(), out activity);
            }
            return JobTrip.Commit(context, mem, best, "off to mend", out activity);
        }

        /// <summary>Whether a piece is the job's to mend: worn below its mark, with its station near.</summary>
        private static bool Wanted(Colony colony, ZDO zdo, float below, Tally tally)
        {
            Mendable mend = Repairable.Of(zdo.GetPrefab());
            if (mend == null || !Repairable.Worn(zdo, below)) return false;
            if (!StationNear(colony, mend, zdo.GetPosition()))
            {
                tally.NoStation++;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Whether the station a piece is built at stands in reach of it, among the Kolony's own
        /// stations; a piece built at no station needs none.
        /// </summary>
        private static bool StationNear(Colony colony, Mendable mend, Vector3 at)
        {
            if (mend == null) return false;
            if (string.IsNullOrEmpty(mend.Station)) return true;
            Settlement kolony = colony;
            foreach (StructureRecord station in SettlementIndex.Crafting(kolony))
            {
                if (station.Prefab != mend.Station || !station.WorkableIn(kolony)) continue;
                ZDO zdo = Records.Zdo(station.Id);
                if (zdo != null && Vector3.Distance(zdo.GetPosition(), at) <= StationMeters) return true;
            }
            return false;
        }

        /// <summary>The first of the job's places that holds the point, or null.</summary>
        private static WorkArea PlaceOf(Vector3 point)
        {
            foreach (WorkArea area in Areas)
                if (area.Contains(point)) return area;
            return null;
        }

        /// <summary>
        /// Faces the piece and, when a blow is due, mends it back to what one visit leaves it at.
        /// Only the piece's owner writes its health; the claim is made and the blow waits for it.
        /// </summary>
        private static JobResult Mend(JobContext context, RepairMemory mem, GameObject piece, Mendable mend,
                                      out string activity)
        {
            VillagerState state = context.State;
            string name = Named(piece);
            context.Walk.Forget();
            context.Villager.FaceTowards(piece.transform.position, context.DeltaTime);
            if (!mem.Pace.Due) return JobOutcomes.Running("mending the " + name, out activity);

            ZNetView view = Records.View(piece);
            WearNTear wear = piece.GetComponent<WearNTear>();
            if (view == null || wear == null)
            {
                Release(context);
                return JobOutcomes.Running(JobSays.ItWasGone, out activity);
            }
            if (!Ownership.Work(view)) return JobOutcomes.Running("taking hold of it", out activity);

            // The next blow waits 0.7 s divided by the building factor, floored at 0.25.
            mem.Pace.Rearm(SecondsBetweenSwings / Mathf.Max(0.25f, VillagerSkills.Factor(context.Villager, Skill.Building)));
            context.Animation?.Swing();
            view.GetZDO().Set(ZDOVars.s_health, wear.m_health * mend.Full);
            state.TouchClaim();
            state.MarkProgress();
            VillagerSkills.Gain(context.Villager, Skill.Building, 1d);
            Log.Info("[repair] " + state.Name + " mended the " + name + " at " + piece.transform.position.ToString("F0"));
            return JobOutcomes.Running("mending the " + name, out activity);
        }

        /// <summary>The hammer the villager has, shown in hand.</summary>
        private static ItemDrop.ItemData Hammer(JobContext context)
        {
            ItemDrop.ItemData hammer = GearView.Tool(context.Villager, context.Bag, ToolKind.Hammer);
            // The hammer is shown in hand on every check, including when there is none.
            VillagerTool.Show(context.Equipment, context.Animation, Records.ZdoOf(context.Villager), hammer);
            return hammer;
        }

        /// <summary>How close to a piece a villager mends from: its own reach, five metres where it has none.</summary>
        private static float Reach(GameObject piece) => Approach.ReachOf(piece, Approach.ToStructure);

        /// <summary>A piece by its own name, while it is loaded; "piece" otherwise.</summary>
        private static string Named(GameObject piece)
        {
            Piece built = piece != null ? piece.GetComponent<Piece>() : null;
            if (built == null) return "piece";
            return Localization.instance != null ? Localization.instance.Localize(built.m_name) : built.m_name;
        }

        /// <summary>Lets go of the piece and the trip's working memory.</summary>
        private static void Release(JobContext context) => JobTrip.Release<RepairMemory>(context);

        /// <summary>What one choice turned down, counted, so that a refusal can say why.</summary>
        private sealed class Tally : TargetScan
        {
            internal int NoStation;

            internal string Say()
            {
                // A missing station first, then who else is on it, then where the pieces are.
                if (NoStation > 0) return "no workbench near what is worn (" + NoStation + ")";
                string common = CommonReason("mending", "what is worn");
                if (common != null) return common;
                if (Outside > 0) return OutsideReason.Phrase("what is worn is", Outside);
                return JobSays.NothingTo("mend");
            }
        }
    }
}
