using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalnolor.Jobs.Build;

/// <summary>
/// Putting up what PlanBuild planned, and the totem itself.
///
/// Two sources of work, tried in this order: <b>the totem's</b> (fill it) and <b>any plan with no
/// totem over it</b>. The needs come from <see cref="PlanBuildBridge"/>.
///
/// The shape is <see cref="BuildRules"/>: gather, walk, put in, swing, wait.
/// </summary>
internal static class BuildJob
{
    private const float SecondsBetweenSwings = 0.7f;

    /// <summary>
    /// How long one raise is left to come up before the piece is given up as one nobody could
    /// lift.
    /// </summary>
    private const float RaiseLandsSeconds = 6f;

    /// <summary>
    /// How long a piece somebody stands on is left alone.
    /// </summary>
    private const float OccupiedSeconds = 15f;

    /// <summary>
    /// The work areas of the colony for this job, rebuilt on every choice, the one the villager
    /// stands in first.
    /// </summary>
    private static readonly List<WorkArea> Areas = new List<WorkArea>();

    /// <summary>
    /// Cleared when a world is.
    /// </summary>
    static BuildJob()
    {
        // Raise times belong to one world's clock and places, so they are dropped with it.
        WorldScoped.OnReset(Raises.Clear);
    }

    /// <summary>One villager's memory of the build trip.</summary>
    internal sealed class BuildMemory : JobTrip.TripMemory
    {
        /// <summary>
        /// Time of the last plan fed, so a raise waits for the feed to settle.
        /// </summary>
        internal float FedAt = -100f;

        /// <summary>
        /// The piece <see cref="RaisedAt"/> timed.
        /// </summary>
        internal ZDOID Raised = ZDOID.None;

        /// <summary>
        /// Time the raise of <see cref="Raised"/> was swung, for giving up on a piece that never comes up.
        /// </summary>
        internal float RaisedAt = -100f;
    }

    /// <summary>
    /// Whether a planned piece is work now, and on what grounds.
    /// </summary>
    private static bool Buildable(
        UnityEngine.Component plan,
        UnityEngine.GameObject body,
        List<UnityEngine.Component> totems,
        Func<string, bool> have,
        Tally tally)
    {
        foreach (UnityEngine.Component totem in totems)
        {
            if (!PlanBuildBridge.InReach(totem, body))
            {
                continue;
            }

            // A plan inside any enabled totem's reach is left to that totem. Counting it lets Say
            // tell unsupported plans apart from ones the totem covers.
            tally.UnderTotem++;

            return false;
        }

        if (!PlanBuildBridge.Supported(plan))
        {
            tally.Unsupported++;

            return false;
        }

        if (!PlanBuildBridge.StationInRange(plan))
        {
            tally.NoStation++;

            return false;
        }

        PlanBuildBridge.PlanNeeds(plan, Scratch);

        if (BuildRules.Suppliable(Scratch, have))
        {
            return true;
        }

        // Short ends up as the last needed item that nobody has. It only names something for the
        // refusal message.
        foreach (BuildNeed need in Scratch)
        {
            if (!have(need.Item))
            {
                tally.Short = need.Item;
            }
        }

        return false;
    }

    /// <summary>
    /// Whether a totem is switched on, still wants material, and the kolony has some of it.
    /// </summary>
    private static bool WantsFilling(ZDO zdo, Func<string, bool> have, Tally tally)
    {
        UnityEngine.Component totem = PlanBuildBridge.Totem(Records.Instance(zdo.m_uid));
        if (totem == null)
        {
            return false;
        }

        if (!PlanBuildBridge.Enabled(totem))
        {
            tally.Off++;

            return false;
        }

        PlanBuildBridge.Needs(totem, Scratch);

        // An enabled totem with no needs is full and counted as such.
        if (Scratch.Count == 0)
        {
            tally.Full++;

            return false;
        }

        // The totem wants material, but none of it is carried or in the chests. The first listed
        // need is reported as the shortage.
        if (BuildRules.Wanted(Scratch, string.Empty, have).Length == 0)
        {
            tally.Short = Scratch[0].Item;
            return false;
        }

        return true;
    }

    /// <summary>What the current target still wants.</summary>
    private static readonly List<BuildNeed> Needs = new List<BuildNeed>();

    /// <summary>The needs of whatever the scan is asking about, separate so neither list changes under the other's enumeration.</summary>
    private static readonly List<BuildNeed> Scratch = new List<BuildNeed>();

    /// <summary>Where the kolony has raised something, and when, for <see cref="SinceRaisedNear"/>.</summary>
    private static readonly List<(UnityEngine.Vector3 at, float when)> Raises
        = new List<(UnityEngine.Vector3 at, float when)>();

    private static BuildMemory Mem(JobContext context)
    {
        return context.Villager.Memory.Of<BuildMemory>();
    }

    // =================== tick: the contract lines ========================

    internal static JobResult Tick(JobContext context, out string activity)
    {
        VillagerState state = context.State;

        if (!PlanBuildBridge.Present)
        {
            return JobOutcomes.Skipped(state, "PlanBuild is not installed", out activity);
        }

        bool forgotten;
        UnityEngine.GameObject targetGo = Records.Resolve(state.Target, out forgotten);
        // A target that is no longer on record is cleared, so this tick chooses new work.
        if (forgotten)
        {
            state.ClearTarget();
        }

        // A new choice starts the loop at Fetching. The transitions then decide whether to fetch,
        // walk or deliver.
        if (state.Target.IsNone())
        {
            JobResult chosen = Choose(context, out activity);
            if (chosen == JobResult.Running)
            {
                state.SetWorkState((int)BuildState.Fetching);
            }

            return chosen;
        }

        UnityEngine.Component totem = PlanBuildBridge.Totem(targetGo);
        UnityEngine.Component plan = totem == null ? PlanBuildBridge.Plan(targetGo) : null;
        // The target is loaded but is now neither a totem nor a plan, so it was built or removed.
        // A null body, one out of range, falls through with HasTarget false instead.
        if (targetGo != null && totem == null && plan == null)
        {
            Release(context);
            return JobOutcomes.Running("it was gone", out activity);
        }

        // A plan is worked with a hammer in hand.
        if (plan != null && Hammer(context) == null)
        {
            // The tool errand may take this tick, for walking to or picking up a hammer. When it
            // reports nothing and there is still no hammer, the job is dropped.
            JobResult? seen = ToolErrand.Run(context.Villager, context.Colony,
                context.Walk, state, context.DeltaTime, ToolKind.Hammer, out activity);
            if (seen is JobResult got)
            {
                return got;
            }

            if (Hammer(context) == null)
            {
                Release(context);
                return JobOutcomes.Skipped(state, "no hammer", out activity);
            }
        }

        if (totem != null)
        {
            PlanBuildBridge.Needs(totem, Needs);
        }
        else if (plan != null)
        {
            PlanBuildBridge.PlanNeeds(plan, Needs);
        }
        else
        {
            // Needs is cleared for an unloaded target, so no stale list from an earlier target
            // shapes the facts.
            Needs.Clear();
        }

        Inventory haul = context.Bag.GetInventory();
        Settlement kolony = (Settlement)context.Colony;

        bool carrying = false;
        bool fetchable = false;
        foreach (BuildNeed need in Needs)
        {
            // Carrying means holding any needed item at all, and fetchable means the chests hold
            // any of one. Both look at the whole need list, not one item.
            carrying |= Spending.Held(haul, need.Item) > 0;
            fetchable |= kolony.IsValid && Stock.Fetchable(kolony, need.Item) > 0;
        }

        // What is true of the raise, asked only once there is nothing to fetch and a plan to
        // raise.
        bool ready = false;
        bool waitingOut = false;
        // A raise is only considered once nothing more is owed. The checks run in this order so
        // that support and station, which Choose also tests, rule a plan out before Complete is
        // asked.
        if (plan != null && Needs.Count == 0 && PlanBuildBridge.Supported(plan) && PlanBuildBridge.StationInRange(plan) && PlanBuildBridge.Complete(plan))
        {
            ready = true;
            // The raise waits in two cases. One is when a raise within SettleMeters happened less
            // than SettleSeconds ago, or the last feed was less than FedSeconds ago. The other is
            // when this same piece was raised by this villager and
            // has not come up yet. For example, a neighbour raised 2 s ago means 2 < 3, so the
            // villager waits. FedAt starts at -100, so a plan never fed here counts as long
            // settled.
            waitingOut = !BuildRules.MayRaise(
                           SinceRaisedNear(targetGo.transform.position), UnityEngine.Time.time - Mem(context).FedAt)
                        || Mem(context).Raised == state.Target;
        }

        BuildFacts facts = new BuildFacts(targetGo != null, Needs.Count > 0, carrying, fetchable,
            targetGo != null && Within(context, targetGo, plan != null), ready && !waitingOut, ready && waitingOut);
        BuildStep step = BuildTransitions.Next((BuildState)state.WorkState, facts);

        switch (step.Action)
        {
            case BuildAction.ChooseWork:
                return JobOutcomes.Record(state, (int)step.Next, Choose(context, out activity));

            case BuildAction.Fetch:
                return JobOutcomes.Record(state, (int)step.Next,
                    Fetch(context, plan != null, out activity));

            case BuildAction.MoveToTarget:
                return JobOutcomes.Record(state, (int)step.Next,
                    Walk(context, targetGo, plan != null, out activity));

            case BuildAction.Deliver:
                return JobOutcomes.Record(state, (int)step.Next,
                    totem != null ? FillTotem(context, totem, targetGo, out activity)
                                  : FeedPlan(context, plan, targetGo, out activity));

            case BuildAction.Raise:
                return JobOutcomes.Record(state, (int)step.Next,
                    Raise(context, plan, targetGo, out activity));

            case BuildAction.Wait:
                // While waiting, the walk is dropped so the villager stands facing the piece
                // instead of drifting on.
                context.Walk.Forget();
                if (targetGo != null)
                {
                    context.Villager.FaceTowards(targetGo.transform.position, context.DeltaTime);
                }

                // The villager swung the raise of this same target at least RaiseLandsSeconds ago
                // and the plan is still here. The piece is refused so that other work is chosen
                // instead of waiting forever.
                if (Mem(context).Raised == state.Target
                    && UnityEngine.Time.time - Mem(context).RaisedAt >= RaiseLandsSeconds)
                {
                    // Plan may be null here for an unloaded target; Named is then given null.
                    Log.Info("[build] " + state.Name + ": the raise of " + Named(plan)
                        + " never landed; leaving it a while");
                    Mem(context).Raised = ZDOID.None;
                    Unreachable.Refuse(context.Villager, state.Target, Unreachable.Cause.GaveUp);
                    Release(context);

                    return JobOutcomes.Skipped(state, "that piece would not go up", out activity);
                }

                return JobOutcomes.Running("letting it settle", out activity);

            case BuildAction.Complete:
                // The message depends on why the work ended: the piece became unknown, the totem
                // was served as far as the chests allow, or the plan has nothing more to bring.
                string finishedActivity = targetGo == null
                    ? "that is built"
                    : totem != null
                        ? "the totem has all the Kolony can give it"
                        : "nothing more to bring for it";
                Release(context);
                return JobOutcomes.Completed(state, finishedActivity, out activity);

            default:
                return JobOutcomes.UnhandledAction(context, out activity);
        }
    }

    // ---------------------------------------------------------------------
    // The choice: the totem first, because a filled totem is what a plan waits on.
    // ---------------------------------------------------------------------

    /// <summary>Picks the totem's work, or the best plan piece, or gives up with the reason.</summary>
    private static JobResult Choose(JobContext context, out string activity)
    {
        // The work area this villager stands in first.
        UnityEngine.Vector3 here = context.Villager.transform.position;
        Places(context.Colony, context.Job, here);

        global::Jalnolor.Colonies.Colony colony = context.Colony;
        System.Collections.Generic.List<ZDOID> standing = global::Jalnolor.Resources.TotemGround.Near(colony);
        System.Collections.Generic.List<ZDOID> planned = global::Jalnolor.Resources.PlanGround.Near(colony);
        Tally tally = new Tally { Totems = standing.Count, Plans = planned.Count };

        // The totems that are switched on, read once for the whole choice.
        System.Collections.Generic.List<UnityEngine.Component> standingTotems = new System.Collections.Generic.List<UnityEngine.Component>();
        foreach (ZDOID id in standing)
        {
            UnityEngine.Component candidate = PlanBuildBridge.Totem(Records.Instance(id));
            if (candidate != null && PlanBuildBridge.Enabled(candidate))
            {
                standingTotems.Add(candidate);
            }
        }

        Settlement kolony = (Settlement)colony;

        // Whether the villager carries it or the kolony's chests hold it.
        bool HaveInKolony(string item)
            => Spending.Held(context.Bag.GetInventory(), item) > 0
               || (kolony.IsValid && Stock.Fetchable(kolony, item) > 0);

        // Areas are tried in order, with the one the villager stands in first. The first area with
        // any totem or plan work decides, even if a later area has a nearer piece.
        foreach (WorkArea area in Areas)
        {
            ZDOID best = ZDOID.None;
            float bestDistance = float.MaxValue;

            foreach (ZDOID id in standing)
            {
                ZDO zdo = Records.Zdo(id);
                if (tally.Rejects(context, id, zdo, area, delegate (ZDO z)
                {
                    return WantsFilling(z, HaveInKolony, tally);
                }))
                {
                    continue;
                }

                float distance = Utils.DistanceXZ(zdo.GetPosition(), here);
                if (distance >= bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                best = id;
            }

            // A totem in this area wins over every plan in it, because the plans under a totem
            // wait on it being filled.
            if (!best.IsNone())
            {
                Log.Info("[build] " + context.State.Name + " fills the Plan Totem at "
                    + Records.Zdo(best).GetPosition().ToString("F0"));

                return JobTrip.Commit(context, Mem(context), best,
                    "off to the Plan Totem", out activity);
            }

            // The plan pieces, ranked by support, then height, then distance.
            PlanTurn bestTurn = default(PlanTurn);
            foreach (ZDOID id in planned)
            {
                UnityEngine.GameObject body = null;
                UnityEngine.Component plan = null;
                // The delegate fills body and plan as a side effect. They are only read after
                // Rejects has said no, which means the delegate ran and found the plan buildable.
                if (tally.Rejects(context, id, Records.Zdo(id), area, delegate (ZDO z)
                {
                    body = Records.Instance(id);
                    plan = PlanBuildBridge.Plan(body);
                    return plan != null && Buildable(plan, body, standingTotems, HaveInKolony, tally);
                }))
                {
                    continue;
                }

                PlanTurn turn = new PlanTurn(PlanBuildBridge.MaxSupport(plan), Bottom(body),
                    Utils.DistanceXZ(body.transform.position, here));
                // best is still empty here because a totem find returns above. The first plan that
                // passes is taken without comparing, and after that Order must be strictly better
                // to replace it.
                if (!best.IsNone() && BuildRules.Order(turn, bestTurn) >= 0)
                {
                    continue;
                }

                bestTurn = turn;
                best = id;
            }

            if (!best.IsNone())
            {
                Log.Info("[build] " + context.State.Name + " builds "
                    + Named(PlanBuildBridge.Plan(Records.Instance(best))) + " at "
                    + Records.Zdo(best).GetPosition().ToString("F1"));

                return JobTrip.Commit(context, Mem(context), best,
                    "off to build", out activity);
            }
        }

        return JobOutcomes.Skipped(context.State, tally.Say(), out activity);
    }

    /// <summary>
    /// The colony's work areas for this job, with the one the villager stands in moved to the front.
    /// </summary>
    private static void Places(Colony colony, JobDefinition job, UnityEngine.Vector3 here)
    {
        WorkArea.AllFor((Settlement)colony, job, Areas);

        int i = 0;
        // Only the first area that contains the villager is moved to the front. The rest keep the
        // order AllFor gave.
        while (i < Areas.Count)
        {
            if (!Areas[i].Contains(here))
            {
                i++;
                continue;
            }

            WorkArea inside = Areas[i];
            Areas.RemoveAt(i);
            Areas.Insert(0, inside);
            return;
        }
    }

    private static JobResult Fetch(JobContext context, bool forPlan, out string activity)
    {
        Colony colony = context.Colony;
        Settlement kolony = (Settlement)colony;

        // Only items the chests can give are chosen here. Material the villager already carries is
        // handled by Deliver, not fetched.
        string item = BuildRules.Wanted(Needs, string.Empty,
            i => kolony.IsValid && Stock.Fetchable(kolony, i) > 0);
        if (item.Length == 0)
        {
            Release(context);
            return JobOutcomes.Skipped(context.State, "nothing it needs is in the chests", out activity);
        }

        // A plan takes several pieces' worth per trip.
        int amount = BuildRules.Amount(Needs, item) * (forPlan ? BuildRules.PlansPerFetch : 1);

        JobResult? stood = Errand.Fetch(
            context.Villager, colony, context.Bag, context.Walk, context.State, context.DeltaTime,
            inside => StructureInventory.Find(inside, item), ItemCatalogue.Label(item),
            out activity, amount, true);
        if (stood.HasValue)
        {
            return stood.Value;
        }

        Release(context);
        return JobOutcomes.Skipped(context.State, "cannot fetch " + ItemCatalogue.Label(item), out activity);
    }

    // ---------------------------------------------------------------------
    // The actions: put one carried stack in, and lift one planned piece.
    // ---------------------------------------------------------------------

    private static JobResult FillTotem(
        JobContext context, UnityEngine.Component totem, UnityEngine.GameObject target, out string activity)
    {
        // The totem is handled through its container. Anything else found as a totem is treated as
        // gone.
        Container container = totem as Container;
        Inventory kukoInventory = context.Bag.GetInventory();

        context.Walk.Forget();
        context.Villager.FaceTowards(target.transform.position, context.DeltaTime);

        if (container == null)
        {
            Release(context);
            return JobOutcomes.Running("it was gone", out activity);
        }

        foreach (BuildNeed need in Needs)
        {
            // Each tick deposits at most one carried stack. The first need the villager holds any
            // of is the one served.
            ItemDrop.ItemData stack = StructureInventory.Find(kukoInventory, need.Item);
            if (stack == null)
            {
                continue;
            }

            switch (Carrying.Deposit(kukoInventory, stack, container, need.Amount))
            {
                case TakeResult.Took:
                    Carrying.Witness(context.State.Name, container, need.Item);
                    VillagerInventory.Persist(context.Bag, Records.View(context.Villager));
                    context.State.MarkProgress();
                    context.Animation?.Reach();
                    Log.Info("[build] " + context.State.Name + " put "
                        + Carrying.LastMoved + " " + need.Item + " in the Plan Totem");

                    return JobOutcomes.Running("filling the Plan Totem", out activity);

                // The container is not ready to take yet, so the same stack is tried again next
                // tick.
                case TakeResult.Waiting:
                    return JobOutcomes.Running("opening the chest", out activity);
            }
        }

        // Something needed was carried, but no stack went in. The totem is refused for a while
        // instead of being retried at once.
        Unreachable.Refuse(context.Villager, context.State.Target, Unreachable.Cause.PathBlocked);
        Release(context);

        return JobOutcomes.Skipped(context.State, "the Plan Totem has no room", out activity);
    }

    private static JobResult FeedPlan(
        JobContext context, UnityEngine.Component plan, UnityEngine.GameObject target, out string activity)
    {
        // One feed per swing.
        if (!Swing(context, target, out activity))
        {
            return JobResult.Running;
        }

        // Needs were built from the plan's own wants and the transitions only deliver while
        // carrying some of them. A refusal here gives the piece up.
        if (!PlanBuildBridge.Feed(plan, context.Bag.GetInventory()))
        {
            // The needs already saw the supply, so this is a plan that refuses what it is owed.
            Unreachable.Refuse(context.Villager, context.State.Target, Unreachable.Cause.GaveUp);
            Release(context);

            return JobOutcomes.Skipped(context.State, "the plan would not take it", out activity);
        }

        // The feed time is read through MayRaise, so the raise waits at least FedSeconds after the
        // last feed.
        Mem(context).FedAt = UnityEngine.Time.time;

        VillagerInventory.Persist(context.Bag, Records.View(context.Villager));
        context.State.MarkProgress();

        context.Animation?.Swing();
        return JobOutcomes.Running("building " + Named(plan), out activity);
    }

    // =================== step out of the way, and raise ==================

    /// <summary>The raise of a fed plan, once nobody stands where it goes.</summary>
    private static JobResult Raise(
        JobContext context, UnityEngine.Component plan, UnityEngine.GameObject target, out string activity)
    {
        Character occupant = Occupant(target);
        if (occupant != null)
        {
            // The builder itself is in the space, so it moves aside and raises on a later tick.
            if (occupant.gameObject == context.Villager.gameObject)
            {
                return StepOut(context, target, out activity);
            }

            // A player is waited for rather than refused, so the piece goes up once they move.
            if (occupant.IsPlayer())
            {
                return JobOutcomes.Running("waiting for you to step out of the way", out activity);
            }

            // Any other body standing there is waited out for OccupiedSeconds, elsewhere.
            Unreachable.Refuse(context.Villager, context.State.Target, OccupiedSeconds);
            Release(context);
            return JobOutcomes.Skipped(context.State, "somebody stands where it goes", out activity);
        }

        if (!Swing(context, target, out activity))
        {
            return JobResult.Running;
        }

        if (!PlanBuildBridge.Raise(plan))
        {
            Unreachable.Refuse(context.Villager, context.State.Target, Unreachable.Cause.GaveUp);
            Release(context);

            return JobOutcomes.Skipped(context.State, "that piece would not go up", out activity);
        }

        UnityEngine.Vector3 spot = target.transform.position;
        // Recording the spot makes every other raise within SettleMeters wait SettleSeconds.
        Raises.Add((spot, UnityEngine.Time.time));
        // The raised piece and its time are kept so that Wait gives up on it after
        // RaiseLandsSeconds if it is still a plan.
        Mem(context).Raised = context.State.Target;
        Mem(context).RaisedAt = UnityEngine.Time.time;
        // The colony's plan list is expired because the raised piece is no longer a plan.
        global::Jalnolor.Resources.PlanGround.Expire(context.Colony);
        VillagerSkills.Gain(context.Villager, Skill.Building, 1d);
        context.State.MarkProgress();

        context.Animation?.Swing();
        Log.Info("[build] " + context.State.Name + " raised " + Named(plan) + " at " + spot.ToString("F1"));
        return JobOutcomes.Running("raising " + Named(plan), out activity);
    }

    /// <summary>
    /// Faces the target and says whether a swing is due, paced by the villager's building skill.
    /// </summary>
    private static bool Swing(JobContext context, UnityEngine.GameObject target, out string activity)
    {
        context.Walk.Forget();
        context.Villager.FaceTowards(target.transform.position, context.DeltaTime);

        activity = "building";
        // A villager with no id swings at once, with no pacing.
        if (context.Villager.Id.IsNone())
        {
            return true;
        }

        // Swings are rate-limited per villager through the memory's pace, so a single feed or
        // raise happens per due swing, not per tick.
        if (!Mem(context).Pace.Due)
        {
            return false;
        }

        // The next swing waits 0.7 s divided by the building factor, and the factor is floored at
        // 0.25. For example, a factor of 2 gives 0.35 s, and a factor of 0.1 is treated as 0.25
        // and gives 2.8 s.
        Mem(context).Pace.Rearm(
            SecondsBetweenSwings / UnityEngine.Mathf.Max(0.25f,
                VillagerSkills.Factor(context.Villager, Skill.Building)));

        return true;
    }

    /// <summary>Who is standing in the planned piece's space, if somebody is.</summary>
    private static Character Occupant(UnityEngine.GameObject target)
    {
        UnityEngine.Bounds space;
        if (!Space(target, out space))
        {
            return null;
        }

        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null || character.IsDead())
            {
                continue;
            }

            UnityEngine.Vector3 at = character.transform.position;
            // The space is tested at two heights above the feet, 0.5 m and 1.4 m. A body counts
            // when either its legs or its chest are inside, even if the feet sit just below the
            // shrunk bounds.
            if (space.Contains(at + UnityEngine.Vector3.up * 0.5f)
                || space.Contains(at + UnityEngine.Vector3.up * 1.4f))
            {
                return character;
            }
        }

        return null;
    }

    /// <summary>Walks the builder out of the space the piece goes up in.</summary>
    private static JobResult StepOut(
        JobContext context, UnityEngine.GameObject target, out string activity)
    {
        UnityEngine.Bounds space;
        // The result is not checked because StepOut is only reached after Occupant found a space
        // for the same target.
        Space(target, out space);

        UnityEngine.Vector3 at = context.Villager.transform.position;
        UnityEngine.Vector3 away = at - space.center;
        away.y = 0f;
        // A villager standing almost exactly over the centre has no direction to leave by, so it
        // backs out the way it faces.
        if (away.sqrMagnitude < 0.01f)
        {
            away = -context.Villager.transform.forward;
        }

        // A metre and a half clear of the space.
        UnityEngine.Vector3 aside = space.center
                                  + away.normalized
                                  * (new UnityEngine.Vector2(space.extents.x, space.extents.z).magnitude + 1.5f);
        aside.y = at.y;

        Reaching.Step(
            context.Walk,
            at,
            aside,
            0f,
            0.5f,
            context.DeltaTime,
            false,
            false,
            null);

        return JobOutcomes.Running("stepping out of the way", out activity);
    }

    /// <summary>
    /// The space a planned piece takes up: its solid colliders together, shrunk a little.
    /// </summary>
    private static bool Space(UnityEngine.GameObject target, out UnityEngine.Bounds space)
    {
        space = default(UnityEngine.Bounds);
        bool found = false;

        if (target == null)
        {
            return false;
        }

        foreach (UnityEngine.Collider collider in target.GetComponentsInChildren<UnityEngine.Collider>())
        {
            if (collider == null || collider.isTrigger)
            {
                continue;
            }

            if (!found)
            {
                space = collider.bounds;
            }
            else
            {
                space.Encapsulate(collider.bounds);
            }

            found = true;
        }

        if (found)
        {
            // Bounds.Expand changes the size, so -0.2 takes 0.1 m off each side. A body merely
            // touching the edge of the piece then does not count as standing in it. A piece
            // thinner than that fails the size test below.
            space.Expand(-0.2f);
        }

        // A space with no horizontal extent counts as no space, so Occupant finds nobody and the
        // raise goes ahead.
        return found && space.size.x > 0f && space.size.z > 0f;
    }

    private static float Bottom(UnityEngine.GameObject body)
    {
        UnityEngine.Bounds space;
        // With no solid collider, the piece's pivot height stands in for its lowest point.
        return !Space(body, out space) ? body.transform.position.y : space.min.y;
    }

    // ========================== timing and walking =======================

    /// <summary>Seconds since the kolony last raised something near <paramref name="at"/>.</summary>
    private static float SinceRaisedNear(UnityEngine.Vector3 at)
    {
        // With no recent raise nearby, this returns float.MaxValue, which always passes the
        // SettleSeconds test.
        float nearest = float.MaxValue;
        // Walking backwards lets RemoveAt drop old entries without skipping the next one.
        for (int i = Raises.Count - 1; i >= 0; i--)
        {
            float since = UnityEngine.Time.time - Raises[i].when;

            // Old raises no longer matter and are pruned.
            if (since > 30f)
            {
                Raises.RemoveAt(i);
                continue;
            }

            if (UnityEngine.Vector3.Distance(Raises[i].at, at) <= BuildRules.SettleMeters
                && since < nearest)
            {
                nearest = since;
            }
        }

        return nearest;
    }

    private static JobResult Walk(
        JobContext context, UnityEngine.GameObject target, bool isPlan, out string activity)
    {
        if (target == null)
        {
            context.State.ClearTarget();
            return JobOutcomes.Running("it was gone", out activity);
        }

        return JobTrip.Approach(
            context,
            Mem(context),
            target.transform.position,
            Stop(target, isPlan),
            isPlan ? "off to build" : "off to the Plan Totem",
            () => Release(context),
            out activity,
            target);
    }

    /// <summary>A plan is worked from anywhere near it; a totem wants close.</summary>
    private static float Stop(UnityEngine.GameObject target, bool isPlan)
    {
        // A plan is reached within ReachMeters of its pivot. A totem uses Approach's reach with 5
        // m as the fallback.
        return isPlan ? BuildRules.ReachMeters : Approach.ReachOf(target, 5f);
    }

    private static bool Within(JobContext context, UnityEngine.GameObject target, bool isPlan)
    {
        // Approach's own reach, not a copy of it.
        return JobTrip.Within(context, Mem(context), target.transform.position, Stop(target, isPlan), target);
    }

    // ============================ tools ==================================

    /// <summary>The hammer the villager has, shown in hand.</summary>
    private static ItemDrop.ItemData Hammer(JobContext context)
    {
        ItemDrop.ItemData hammer = GearView.Tool(context.Villager, context.Bag, ToolKind.Hammer);
        // The hammer is shown in hand on every check, including when there is none.
        VillagerTool.Show(context.Equipment, context.Animation,
            Records.ZdoOf(context.Villager), hammer);

        return hammer;
    }

    private static string Named(UnityEngine.Component plan)
    {
        Piece origin = PlanBuildBridge.Original(plan);
        // Without the piece it stands for, the plan is called "the plan". The localized name is
        // used only once localization exists.
        return origin == null
            ? "the plan"
            : Localization.instance != null ? Localization.instance.Localize(origin.m_name) : origin.m_name;
    }

    // ============================ teardown ===============================

    /// <summary>Clears the walk's target, because it is over.</summary>
    private static void Release(JobContext context)
    {
        JobTrip.Release<BuildMemory>(context);
    }

    internal static string Abandon(JobContext context)
    {
        return JobTrip.Abandon<BuildMemory>(context, Unreachable.Cause.GaveUp, () => "something to build");
    }

    /// <summary>
    /// What one scan was asked about, counted, so that a refusal can say why.
    /// </summary>
    private sealed class Tally : TargetScan
    {
        internal int Totems;

        internal int Plans;

        internal int Unsupported;

        internal int NoStation;

        internal int UnderTotem;

        internal int Off;

        internal int Full;

        internal string Short = string.Empty;

        internal string Say()
        {
            // The order of these checks sets which reason is reported when several apply. A
            // shortage is named before a missing station, and so on down.
            if (Totems == 0 && Plans == 0)
            {
                return "nothing planned here - place plans with PlanBuild's Plan Hammer";
            }

            if (Short.Length > 0)
            {
                return "needs " + ItemCatalogue.Label(Short) + " - none in the chests";
            }

            if (NoStation > 0)
            {
                return "no workbench near what is planned (" + NoStation + ")";
            }

            // This message is given only when every plan is either unsupported or under a totem,
            // and at least one is unsupported.
            if (Unsupported > 0 && Plans == Unsupported + UnderTotem)
            {
                return "waiting for support below";
            }

            if (Outside > 0)
            {
                return OutsideReason.Phrase("what is planned is", Outside);
            }

            string common = CommonReason("building", "what is planned");
            if (common != null)
            {
                return common;
            }

            // The switched-off message is given only when every totem seen was off. One switched
            // on is enough to say something else.
            if (Off > 0 && Off == Totems)
            {
                return "the Plan Totem is switched off";
            }

            if (Full > 0)
            {
                return "the totem has all it needs";
            }

            return "nothing to build now";
        }
    }
}

/// <summary>What one build is asked to supply, and for how many.</summary>
internal readonly struct BuildNeed
{
    internal BuildNeed(string item, int amount)
    {
        // A null item becomes empty, so the comparisons and Length tests elsewhere never meet
        // null.
        this.Item = item ?? string.Empty;
        this.Amount = amount;
    }

    internal string Item { get; }

    internal int Amount { get; }
}

/// <summary>
/// What one planned piece offers the ordering, gathered once.
/// </summary>
internal readonly struct PlanTurn
{
    internal PlanTurn(float maxSupport, float bottom, float distance)
    {
        this.MaxSupport = maxSupport;
        this.Bottom = bottom;
        this.Distance = distance;
    }

    /// <summary>The most support any part of the piece has.</summary>
    internal float MaxSupport { get; }

    /// <summary>The lowest point of the piece, which breaks a support tie: what goes down first.</summary>
    internal float Bottom { get; }

    /// <summary>Horizontal distance, and so the last break.</summary>
    internal float Distance { get; }
}

/// <summary>
/// The numbers and choices of the build loop.
/// </summary>
internal static class BuildRules
{
    /// <summary>
    /// How long after a raise nearby the next one waits.
    /// </summary>
    internal const float SettleSeconds = 3f;

    /// <summary>How close counts as part of the same raise, in metres.</summary>
    internal const float SettleMeters = 12f;

    /// <summary>
    /// Least seconds between a feed of a plan and its raise (see <see cref="BuildJob.BuildMemory.FedAt"/>).
    /// </summary>
    internal const float FedSeconds = 1f;

    /// <summary>
    /// How close a builder has to be to a <i>plan</i> before a swing means anything, in metres.
    ///
    /// A plan has no single point to stand on, so this is looser than totem reach.
    /// </summary>
    internal const float ReachMeters = 8f;

    /// <summary>How many pieces' worth of a material one trip for a plan brings back.</summary>
    internal const int PlansPerFetch = 4;

    internal static string Wanted(IReadOnlyList<BuildNeed> needed, string carrying,
                                 Func<string, bool> available = null)
    {
        if (needed == null || needed.Count == 0)
        {
            return string.Empty;
        }

        // What is carried is wanted only if it is still needed.
        if (!string.IsNullOrEmpty(carrying))
        {
            foreach (BuildNeed need in needed)
            {
                if (need.Item == carrying && need.Amount > 0)
                {
                    return carrying;
                }
            }

            // A carried item that is no longer needed gives an empty answer and does not fall back
            // to the largest need. The caller then sees nothing wanted instead of a different
            // material.
            return string.Empty;
        }

        BuildNeed best = default(BuildNeed);
        foreach (BuildNeed need in needed)
        {
            // Needs with nothing owed or no item name are ignored.
            if (need.Amount <= 0 || need.Item.Length == 0)
            {
                continue;
            }

            if (available != null && !available(need.Item))
            {
                continue;
            }

            // The largest need first, and a tie keeps the one listed first so the answer
            // does not shuffle between ticks.
            if (best.Item == null || best.Item.Length == 0 || need.Amount > best.Amount)
            {
                best = need;
            }
        }

        // With no usable need, the default struct's null Item becomes an empty string.
        return best.Item ?? string.Empty;
    }

    /// <summary>How much of <paramref name="item"/> the needs want in total.</summary>
    internal static int Amount(IReadOnlyList<BuildNeed> needed, string item)
    {
        int total = 0;
        if (needed == null)
        {
            return total;
        }

        foreach (BuildNeed need in needed)
        {
            // Only positive amounts are summed, so a zero or negative entry never lowers the
            // total.
            if (need.Item == item && need.Amount > 0)
            {
                total += need.Amount;
            }
        }

        return total;
    }

    /// <summary>
    /// Whether every need can be supplied.
    /// </summary>
    internal static bool Suppliable(IReadOnlyList<BuildNeed> needed, Func<string, bool> available)
    {
        if (needed == null)
        {
            // No list means nothing is owed. A missing supply check counts every positive need as
            // unsupplied.
            return true;
        }

        foreach (BuildNeed need in needed)
        {
            if (need.Amount > 0 && (available == null || !available(need.Item)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Orders planned pieces: most support first, then the lowest, then the nearest.
    /// </summary>
    internal static int Order(PlanTurn a, PlanTurn b)
    {
        // The arguments are swapped so that higher support sorts first. Bottom and distance
        // compare normally, so lower and nearer come first.
        int first = b.MaxSupport.CompareTo(a.MaxSupport);
        if (first != 0)
        {
            return first;
        }

        int second = a.Bottom.CompareTo(b.Bottom);
        return second != 0 ? second : a.Distance.CompareTo(b.Distance);
    }

    /// <summary>
    /// Whether a nearby raise and the last feed have settled enough that a raise may follow.
    /// </summary>
    internal static bool MayRaise(float sinceRaisedNear, float sinceFed)
    {
        // Both waits must be over. Either alone keeps the plan settling.
        return sinceRaisedNear >= SettleSeconds && sinceFed >= FedSeconds;
    }
}

/// <summary>What one tick of a build job bears on the loop.</summary>
internal readonly struct BuildFacts
{
    internal BuildFacts(bool hasTarget, bool wants, bool carrying, bool canFetch, bool atTarget,
                         bool ready, bool settling)
    {
        this.HasTarget = hasTarget;
        this.Wants = wants;
        this.Carrying = carrying;
        this.CanFetch = canFetch;
        this.AtTarget = atTarget;
        this.Ready = ready;
        this.Settling = settling;
    }

    /// <summary>Whether the target resolved to a body.</summary>
    internal bool HasTarget { get; }

    /// <summary>Whether that target still wants material.</summary>
    internal bool Wants { get; }

    /// <summary>Whether the villager carries something it still wants.</summary>
    internal bool Carrying { get; }

    /// <summary>Whether the kolony holds any of it to fetch.</summary>
    internal bool CanFetch { get; }

    /// <summary>Whether it is within its own reach, which is not the same reach for a totem and a plan.</summary>
    internal bool AtTarget { get; }

    /// <summary>Whether the plan is whole and may be raised now.</summary>
    internal bool Ready { get; }

    /// <summary>Whether the plan is whole but has to wait before the raise.</summary>
    internal bool Settling { get; }
}

/// <summary>One evaluation of the build loop.</summary>
internal readonly struct BuildStep
{
    internal BuildStep(BuildAction action, BuildState next)
    {
        this.Action = action;
        this.Next = next;
    }

    internal BuildAction Action { get; }

    internal BuildState Next { get; }
}

/// <summary>What a build loop asks of the body.</summary>
internal static class BuildTransitions
{
    /// <summary>
    /// Walks the states from the current one, at most eight steps, to one action.
    /// </summary>
    internal static BuildStep Next(BuildState state, BuildFacts facts)
    {
        // Each pass either returns an action or moves one state forward, and the longest chain
        // (Choosing, Fetching, Approaching, Working) takes four passes, so eight is enough for any
        // set of facts. If the loop ever runs out, the fallback below ends the work.
        for (int step = 0; step < 8; step++)
        {
            switch (state)
            {
                case BuildState.Choosing:
                    if (!facts.HasTarget)
                    {
                        return new BuildStep(BuildAction.ChooseWork, BuildState.Fetching);
                    }

                    state = BuildState.Fetching;
                    break;

                case BuildState.Fetching:
                    if (!facts.HasTarget)
                    {
                        state = BuildState.Choosing;
                    }
                    else if (facts.Carrying || facts.Ready || facts.Settling)
                    {
                        state = BuildState.Approaching;
                    }
                    else
                    {
                        // With nothing carried and nothing ready, the only remaining work is
                        // fetching. If there is nothing to fetch, the target is finished.
                        if (facts.Wants && facts.CanFetch)
                        {
                            return new BuildStep(BuildAction.Fetch, BuildState.Fetching);
                        }

                        // A target that still wants material the chests do not hold also ends
                        // here, as Complete.
                        return new BuildStep(BuildAction.Complete, BuildState.Choosing);
                    }

                    break;

                case BuildState.Approaching:
                    if (!facts.HasTarget)
                    {
                        state = BuildState.Choosing;
                    }
                    else if (!facts.AtTarget)
                    {
                        return new BuildStep(BuildAction.MoveToTarget, BuildState.Approaching);
                    }
                    else
                    {
                        state = BuildState.Working;
                    }

                    break;

                case BuildState.Working:
                    if (!facts.HasTarget)
                    {
                        return new BuildStep(BuildAction.Complete, BuildState.Choosing);
                    }

                    if (!facts.AtTarget)
                    {
                        return new BuildStep(BuildAction.MoveToTarget, BuildState.Working);
                    }

                    // Delivering comes before raising, so a plan that gets more material while it
                    // is whole is fed first.
                    if (facts.Carrying)
                    {
                        return new BuildStep(BuildAction.Deliver, BuildState.Working);
                    }

                    if (facts.Ready)
                    {
                        return new BuildStep(BuildAction.Raise, BuildState.Working);
                    }

                    if (facts.Settling)
                    {
                        return new BuildStep(BuildAction.Wait, BuildState.Working);
                    }

                    // Once everything carried has gone in and more is owed, the loop goes back to
                    // fetching for the same target.
                    if (facts.Wants && facts.CanFetch)
                    {
                        return new BuildStep(BuildAction.Fetch, BuildState.Fetching);
                    }

                    return new BuildStep(BuildAction.Complete, BuildState.Choosing);

                default:
                    // An unknown stored state starts the loop over from Choosing.
                    state = BuildState.Choosing;
                    break;
            }
        }

        return new BuildStep(BuildAction.Complete, BuildState.Choosing);
    }
}
