/*
 * Runs a villager's herd line for one kind of tamed animal: each Run counts the grown animals,
 * young and growing eggs of that kind inside the job's work areas, picks a task (feed, collect
 * eggs or cull) through HerdRules, and keeps that task in the villager's HerdMemory until it ends
 * or is reset. The count is cached per colony, job and kind and refreshed at most every
 * CountSeconds under the frame scan budget; Verdict and Run both read it through Facts. Targets a
 * villager fails to reach are refused for 300 seconds through Unreachable, and Facts and every
 * target picker skip refused ids. JustFed and Censuses are static, shared by all villagers, and
 * emptied on world reset.
 */
using Jalnolor.Colonies;
using Jalnolor.Jobs.Lines;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs.Herd;

// Work for a tamed herd: feeds the hungry ones, collects the eggs its kind lays and culls the overstock.
internal sealed class HerdWork : ILineWork
{
    /// <summary>
    /// The single shared instance; per-villager state lives in HerdMemory, not here.
    /// </summary>
    internal static readonly HerdWork Instance = new HerdWork();

    /// <summary>
    /// Per-villager herd state. Task survives between turns until Reset; Since is the start of the
    /// current target's clock for the 30 and 50 second give-up limits; LastAt is the cull target's
    /// last seen position.
    /// </summary>
    internal sealed class HerdMemory : JobTrip.TripMemory
    {
        internal HerdTask Task;
        internal ZDOID Target;
        internal float Since;
        internal Cadence Blow;
        internal Vector3 LastAt;
        /// <summary>
        /// Starts empty, so the first Run almost always differs from the line item and chooses a
        /// task.
        /// </summary>
        internal string Kind = string.Empty;
        internal float ArrivedAt = -1f;
        internal string FedKind = string.Empty;
        /// <summary>
        /// Starts far in the past so Feeds answers false until the first fetch or feed: Time.time
        /// minus -999 is at least 999, past the 120 second window.
        /// </summary>
        internal float FedAt = -999f;
    }

    /// <summary>
    /// Minimum gap between cull blows, enforced through the Blow cadence.
    /// </summary>
    private const float SecondsBetweenBlows = 1.2f;
    /// <summary>
    /// How old a cached census may get before Count tries to rebuild it.
    /// </summary>
    private const float CountSeconds = 0.75f;
    /// <summary>
    /// How long after a fetch or feed Feeds still treats that kind's food as herd food.
    /// </summary>
    private const float FoodHeldSeconds = 120f;
    /// <summary>
    /// Animal id to the time it was fed, read by Hungry; capped by clearing it once it passes 256
    /// entries.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<ZDOID, float> JustFed = new System.Collections.Generic.Dictionary<ZDOID, float>();
    // A fed animal reads as not hungry for this long, until the game's own timer has caught up.
    private const float JustFedSeconds = 10f;
    /// <summary>
    /// Cached counts keyed by colony id, job id and animal kind; cleared wholesale past 128 keys.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<(ZDOID, string, string), Census> Censuses = new System.Collections.Generic.Dictionary<(ZDOID, string, string), Census>();
    /// <summary>
    /// Reused buffers: Run and Verdict each fill their own three lists, cleared at the start of
    /// each call.
    /// </summary>
    private static readonly System.Collections.Generic.List<WorkArea> ScratchAreas = new System.Collections.Generic.List<WorkArea>();
    private static readonly System.Collections.Generic.List<Character> RunGrown = new System.Collections.Generic.List<Character>();
    private static readonly System.Collections.Generic.List<Character> RunYoung = new System.Collections.Generic.List<Character>();
    private static readonly System.Collections.Generic.List<ItemDrop> RunEggs = new System.Collections.Generic.List<ItemDrop>();
    private static readonly System.Collections.Generic.List<Character> VerdictGrown = new System.Collections.Generic.List<Character>();
    private static readonly System.Collections.Generic.List<Character> VerdictYoung = new System.Collections.Generic.List<Character>();
    private static readonly System.Collections.Generic.List<ItemDrop> VerdictEggs = new System.Collections.Generic.List<ItemDrop>();

    static HerdWork()
    {
        // Both static tables hold ids and objects of the current world, so they are emptied
        // whenever the world scope resets.
        Core.WorldScoped.OnReset(() =>
        {
            JustFed.Clear();
            Censuses.Clear();
        });
    }

    public JobKind Kind => JobKind.Herd;
    public int TurnPieces(int batch) => 1;
    public string Verb => "herd";
    // Eggs and extra animals are what is there; nothing arrives on a clock.
    public bool LimitedByStock => false;
    public string Empty(JobDefinition job) => "no animals listed";

    private static HerdMemory Mem(JobContext context) => context.Villager.Memory.Of<HerdMemory>();

    /// <summary>
    /// Hungry only if the game says so and this animal was not fed in the last JustFedSeconds. Fed
    /// at 100 s, it reads as not hungry at 105 s; from 110 s the game's answer stands alone.
    /// </summary>
    private static bool Hungry(Character body)
    {
        if (!body.TryGetComponent(out Tameable tameable) || !tameable.IsHungry()) return false;
        ZDOID id = Core.Records.IdOf(body);
        return !JustFed.TryGetValue(id, out float at) || Time.time - at >= JustFedSeconds;
    }

    /// <summary>
    /// Hands the pre-step to the shared leftovers helper, which Cull also feeds with kill
    /// positions.
    /// </summary>
    public System.Nullable<JobResult> Before(JobContext context, out string activity)
    {
        return Gather.Leftovers.Tick(context, context.Job, out activity, true);
    }

    /// <summary>
    /// Fills the given lists from the cached census, rebuilding it first when it is old enough and
    /// the scan budget allows; null lists are skipped.
    /// </summary>
    private static void Count(Settlement colony, JobDefinition job, string kind, System.Collections.Generic.List<Character> grown, System.Collections.Generic.List<Character> young, System.Collections.Generic.List<ItemDrop> eggs)
    {
        var key = (colony.Id, job.Id, kind);
        if (!Censuses.TryGetValue(key, out Census box))
        {
            // Past 128 keys every census is dropped rather than evicting one, so the next calls
            // rebuild from scratch.
            if (Censuses.Count > 128) Censuses.Clear();
            Censuses[key] = box = new Census();
        }
        float age = Time.time - box.At;
        // Rebuild needs age of at least 0.75 s plus a scan budget grant. A new box (At -100) or
        // one overdue past the allowance asks for the grant with the forcing flag set; otherwise a
        // refused grant leaves the old census in use.
        if (age >= CountSeconds && Core.FrameBudget.Take(Core.Budget.Scan, box.At <= 0f || Core.FrameBudgetRules.Overdue(age - CountSeconds, 0f)))
        {
            box.At = Time.time;
            box.Grown.Clear(); box.Young.Clear(); box.Eggs.Clear();
            ScratchAreas.Clear();
            WorkArea.AllFor(colony, job, ScratchAreas);
            // Tamed, living characters inside any work area: the kind itself counts as grown, and
            // anything whose grown form is the kind counts as young.
            foreach (Character body in Character.GetAllCharacters())
            {
                if (body == null || body.IsDead() || !body.IsTamed() || !WorkArea.AnyContains(ScratchAreas, body.transform.position)) continue;
                string prefab = Core.PrefabNames.Of(body.gameObject);
                if (prefab == kind) box.Grown.Add(body);
                else if (HerdKinds.Grown(prefab) == kind) box.Young.Add(body);
            }
            // Eggs count only when they can still grow and their grown form is the kind.
            foreach (ItemDrop drop in ItemDrop.s_instances)
            {
                if (drop == null || !WorkArea.AnyContains(ScratchAreas, drop.transform.position)) continue;
                if (!drop.TryGetComponent(out EggGrow egg) || !egg.CanGrow()) continue;
                if (HerdKinds.Grown(Core.PrefabNames.Of(drop.gameObject)) == kind) box.Eggs.Add(drop);
            }
        }
        // The census may be older than this turn, so bodies that died or were destroyed since are
        // filtered out while copying.
        if (grown != null) foreach (Character body in box.Grown) if (body != null && !body.IsDead()) grown.Add(body);
        if (young != null) foreach (Character body in box.Young) if (body != null && !body.IsDead()) young.Add(body);
        if (eggs != null) foreach (ItemDrop egg in box.Eggs) if (egg != null) eggs.Add(egg);
    }

    /// <summary>
    /// One cached count; the lists hold live references that can go stale between rebuilds.
    /// </summary>
    private sealed class Census
    {
        /// <summary>
        /// Far enough in the past that the first Count always finds the census old enough to
        /// rebuild.
        /// </summary>
        internal float At = -100f;
        internal readonly System.Collections.Generic.List<Character> Grown = new System.Collections.Generic.List<Character>();
        internal readonly System.Collections.Generic.List<Character> Young = new System.Collections.Generic.List<Character>();
        internal readonly System.Collections.Generic.List<ItemDrop> Eggs = new System.Collections.Generic.List<ItemDrop>();
    }

    /// <summary>
    /// Turns the count into HerdFacts. Tamed and Count include unreachable animals; Hungry and
    /// Cullable only consider grown animals this villager does not refuse.
    /// </summary>
    private static HerdFacts Facts(Settlement colony, JobDefinition job, JobLine line, Villager villager, System.Collections.Generic.List<Character> grown, System.Collections.Generic.List<Character> young, System.Collections.Generic.List<ItemDrop> eggs)
    {
        Count(colony, job, line.Item, grown, young, eggs);
        var facts = new HerdFacts
        {
            Tamed = grown.Count + young.Count > 0,
            Count = grown.Count + young.Count + eggs.Count,
            Grown = grown.Count,
            Keep = HerdRules.Keep(line.Target),
            Eggs = eggs.Count > 0,
            Cull = job.CullExtras,
            Food = FoodFor(colony, villager, line.Item) != null,
        };
        foreach (Character body in grown)
        {
            if (Refused(villager, Core.Records.IdOf(body)))
            {
                // A refused hungry animal only raises HungryOutOfReach and is left out of the cull
                // count.
                if (Hungry(body)) facts.HungryOutOfReach = true;
                continue;
            }
            if (Hungry(body)) facts.Hungry = true;
            if (CullableBody(body)) facts.Cullable++;
        }
        // Replaces the initial egg flag: eggs matter only if at least one is not refused.
        facts.Eggs = eggs.Exists(egg => !Refused(villager, Core.Records.IdOf(egg)));
        // Out-of-reach hunger is reported only when no reachable animal is hungry.
        if (facts.Hungry) facts.HungryOutOfReach = false;
        return facts;
    }

    /// <summary>
    /// A null villager or an id of none is never treated as refused.
    /// </summary>
    private static bool Refused(Villager villager, ZDOID id) => villager != null && !id.IsNone() && Unreachable.Refuses(villager, id);

    /// <summary>
    /// Grown is passed as true because this is only called for bodies from the grown list.
    /// </summary>
    private static bool CullableBody(Character body)
    {
        Tameable tameable = body.GetComponent<Tameable>();
        MonsterAI ai = body.GetComponent<MonsterAI>();
        return HerdRules.Cullable(
            grown: true,
            named: tameable != null && !string.IsNullOrEmpty(tameable.GetText()),
            saddled: tameable != null && tameable.HaveSaddle(),
            following: ai != null && ai.GetFollowTarget() != null);
    }

    // The villager's own bag first, then the settlement's stores.
    private static string FoodFor(Settlement colony, Villager villager, string kind)
    {
        // Returns the first item in the kind's food order held in the bag, then the first
        // fetchable from stores when the colony is valid; null makes Facts report no food.
        Inventory bag = villager != null && villager.Bag != null ? villager.Bag.GetInventory() : null;
        System.Collections.Generic.List<string> food = HerdKinds.Food(kind);
        foreach (string item in food) if (Spending.Held(bag, item) > 0) return item;
        foreach (string item in food) if (colony.IsValid && Colonies.Stock.Fetchable(colony, item) > 0) return item;
        return null;
    }

    /// <summary>
    /// Answers from VerdictCache when it can; otherwise builds facts into its own lists and labels
    /// missing food with the kind's first food item, or "food" when the list is empty.
    /// </summary>
    public LineVerdict Verdict(Settlement colony, JobDefinition job, JobLine line, Villager villager)
    {
        if (VerdictCache.TryGet(Kind, colony, job, line, villager, out LineVerdict cached)) return cached;
        VerdictGrown.Clear(); VerdictYoung.Clear(); VerdictEggs.Clear();
        HerdFacts facts = Facts(colony, job, line, villager, VerdictGrown, VerdictYoung, VerdictEggs);
        System.Collections.Generic.List<string> food = HerdKinds.Food(line.Item);
        LineVerdict verdict = HerdRules.Verdict(facts, HerdKinds.Label(line.Item), food.Count > 0 ? Gui.ItemCatalogue.Label(food[0]) : "food");
        VerdictCache.Put(Kind, colony, job, line, villager, verdict);
        return verdict;
    }

    public JobResult Run(JobContext context, JobLine line, out string doing, out LineStep step, out LineWhy why)
    {
        step = LineStep.Herd;
        why = LineWhy.None;
        HerdMemory mem = Mem(context);
        string label = HerdKinds.Label(line.Item);

        // Chosen once per line, so a fence does not alternate feed and cull turn by turn.
        RunGrown.Clear(); RunYoung.Clear(); RunEggs.Clear();
        // Facts are rebuilt every turn even while a task is kept, because Feed, Eggs and Cull work
        // from these fresh lists.
        HerdFacts facts = Facts((Settlement)context.Colony, context.Job, line, context.Villager, RunGrown, RunYoung, RunEggs);
        // A new task is drawn only when the line's item changes or the previous task ended with
        // Reset.
        if (mem.Kind != line.Item || mem.Task == HerdTask.None)
        {
            Reset(mem);
            mem.Kind = line.Item;
            mem.Task = HerdRules.Next(facts);
            mem.Since = Time.time;
        }
        // HerdRules.Next found nothing to do; the verdict explains why to the player.
        if (mem.Task == HerdTask.None)
        {
            LineVerdict verdict = HerdRules.Verdict(facts, label, string.Empty);
            doing = LineWords.Says((Settlement)context.Colony, line, verdict, true) ?? "nothing to do";
            // Only a missing-food reason is passed up; other reasons report as none.
            why = verdict.Why == LineWhy.NoFeed ? LineWhy.NoFeed : LineWhy.None;
            return JobResult.Skipped;
        }

        switch (mem.Task)
        {
            case HerdTask.Feed: return Feed(context, line, mem, RunGrown, label, out doing, out why);
            case HerdTask.Eggs: return Eggs(context, mem, RunEggs, out doing);
            case HerdTask.Cull: return Cull(context, mem, RunGrown, label, out doing);
            // Unknown task values are cleared so the next turn chooses again.
            default:
                Reset(mem);
                doing = "nothing to do";
                return JobResult.Skipped;
        }
    }

    /// <summary>
    /// Clears the task and target fields, including the trip's walking state; Kind, Since and the
    /// fed markers are left as they are.
    /// </summary>
    private static void Reset(HerdMemory mem)
    {
        mem.Task = HerdTask.None;
        mem.Target = ZDOID.None;
        mem.ArrivedAt = -1f;
        mem.Walking = ZDOID.None;
        mem.Arrived = false;
    }

    /// <summary>
    /// Refusing the target for 300 seconds keeps Facts and the pickers from choosing it again at
    /// once; the walk is dropped so no stale path continues.
    /// </summary>
    private static JobResult GiveUp(JobContext context, HerdMemory mem, string why, out string doing)
    {
        if (!mem.Target.IsNone())
            Unreachable.Refuse(context.Villager, mem.Target, 300f);
        Reset(mem);
        context.Walk.Forget();
        doing = why;
        return JobResult.Skipped;
    }

    /// <summary>
    /// Feeds one hungry grown animal from food in the bag, fetching food first when the bag has
    /// none.
    /// </summary>
    private static JobResult Feed(JobContext context, JobLine line, HerdMemory mem, System.Collections.Generic.List<Character> grown, string label, out string doing, out LineWhy why)
    {
        why = LineWhy.None;
        Inventory bag = context.Bag.GetInventory();
        System.Collections.Generic.List<string> food = HerdKinds.Food(line.Item);
        string held = food.Find(item => Spending.Held(bag, item) > 0);
        if (held == null)
        {
            // Marked before fetching so Feeds already recognises the food while it is being
            // carried back.
            mem.FedKind = line.Item; mem.FedAt = Time.time;
            // The lookup searches each store for the kind's foods in list order and takes the
            // first match.
            System.Nullable<JobResult> fetched = Errand.Fetch(context.Villager, context.Colony, context.Bag, context.Walk, context.State, context.DeltaTime, inside => { foreach (string item in food) { ItemDrop.ItemData found = Colonies.StructureInventory.Find(inside, item); if (found != null) return found; } return null; }, "something for the " + label + " to eat", out doing, 5, true);
            // No fetch errand was possible, so the line is skipped with the missing-food reason.
            if (fetched != null) return fetched.Value;
            Reset(mem);
            why = LineWhy.NoFeed;
            doing = "hungry - needs " + (food.Count > 0 ? Gui.ItemCatalogue.Label(food[0]) : "food") + " to feed them";
            return JobResult.Skipped;
        }
        Character body = Target(mem, grown, Hungry, context);
        // No reachable hungry animal left; Running with a reset lets the next turn pick a fresh
        // task.
        if (body == null) { Reset(mem); doing = "they are fed"; return JobResult.Running; }
        // More than 30 seconds on the same target gives up on it and refuses it.
        if (Time.time - mem.Since > 30f) return GiveUp(context, mem, "could not get near a hungry " + label, out doing);

        Vector3 at = body.transform.position;
        // Farther than 2.2 m on the ground plane it keeps walking; a failed path gives up and
        // refuses the animal.
        if (Utils.DistanceXZ(context.Villager.transform.position, at) > 2.2f)
        {
            if (context.Walk.MoveTowards(at, 1.7600001f, false, context.DeltaTime) == MoveResult.PathFailed)
                return GiveUp(context, mem, "cannot reach a hungry " + label, out doing);
            doing = "going to feed a " + label;
            return JobResult.Running;
        }
        context.Walk.Forget();
        context.Villager.FaceTowards(at, context.DeltaTime);
        context.Animation?.Reach();

        // Spends exactly one food item; if it is gone the task resets and the next turn decides
        // again.
        if (!Spending.Spend(bag, held, 1, out _)) { Reset(mem); doing = "the food was gone"; return JobResult.Running; }
        Net.HerdCommands.Feed(body);
        if (JustFed.Count > 256) JustFed.Clear();
        // Marks the animal fed now so Hungry ignores the game's hunger flag until its timer
        // catches up.
        JustFed[Core.Records.IdOf(body)] = Time.time;
        Colonies.ChronicleLog.Note(context.Villager, Colonies.ChronicleSection.Used, held, 1);
        // Writes the bag back to the villager's network record after the spend.
        if (context.Villager.TryGetComponent(out ZNetView zdo)) Villagers.VillagerInventory.Persist(context.Bag, zdo);
        mem.FedKind = line.Item; mem.FedAt = Time.time;
        context.State.MarkProgress();
        Reset(mem);
        doing = "fed a " + label;
        return JobResult.Completed;
    }

    /// <summary>
    /// Collects the nearest reachable egg by ground-plane distance; refused or id-less eggs are
    /// skipped.
    /// </summary>
    private static JobResult Eggs(JobContext context, HerdMemory mem, System.Collections.Generic.List<ItemDrop> eggs, out string doing)
    {
        ItemDrop nearest = null;
        float best = float.MaxValue;
        Vector3 from = context.Villager.transform.position;
        foreach (ItemDrop egg in eggs)
        {
            ZDOID id = Core.Records.IdOf(egg);
            if (id.IsNone() || Unreachable.Refuses(context.Villager, id)) continue;
            float d = Utils.DistanceXZ(egg.transform.position, from);
            if (d < best) { best = d; nearest = egg; }
        }
        if (nearest == null) { Reset(mem); doing = "no egg to collect"; return JobResult.Running; }

        // Set every turn so a give-up refuses this particular egg.
        mem.Target = Core.Records.IdOf(nearest);
        // Since is not restarted here, so the 30 seconds run from when Run chose the task.
        if (Time.time - mem.Since > 30f) return GiveUp(context, mem, "could not reach an egg", out doing);
        // PathFailed and Moving end the turn; any other result means close enough, and the take
        // proceeds.
        switch (context.Walk.MoveTowards(nearest.transform.position, 3.5f, false, context.DeltaTime))
        {
            case MoveResult.PathFailed: return GiveUp(context, mem, "cannot reach an egg", out doing);
            case MoveResult.Moving: doing = "going to collect an egg"; return JobResult.Running;
        }
        context.Animation?.Reach();

        switch (Carrying.TakeFromGround(nearest, context.Bag.GetInventory(), out string item))
        {
            case TakeResult.Took:
                context.State.AddCargo(item);
                Colonies.ChronicleLog.Note(context.Villager, Colonies.ChronicleSection.Collected, item, Carrying.LastMoved);
                context.State.MarkProgress();
                Reset(mem);
                doing = "collected an egg";
                return JobResult.Completed;
            case TakeResult.Waiting: doing = "reaching for an egg"; return JobResult.Running;
            default: return GiveUp(context, mem, "could not take the egg", out doing);
        }
    }

    /// <summary>
    /// Keeps hitting one remembered target; without one it picks a reachable, cullable grown animal
    /// by HerdRules.BetterCull.
    /// </summary>
    private static JobResult Cull(JobContext context, HerdMemory mem, System.Collections.Generic.List<Character> grown, string label, out string doing)
    {
        Character body = null;
        if (!mem.Target.IsNone())
        {
            // A target missing from this turn's grown list counts as culled, and leftovers are
            // noted at its last seen position.
            body = grown.Find(c => Core.Records.IdOf(c) == mem.Target);
            // Gone, whoever killed it, is a cull that did its work.
            if (body == null) { Gather.Leftovers.Note(context, mem.LastAt); Reset(mem); doing = "culled a " + label; return JobResult.Completed; }
        }
        if (body == null)
        {
            // int.MaxValue is the starting level, so the first acceptable candidate is compared
            // against it.
            int pickLevel = int.MaxValue;
            foreach (Character c in grown)
            {
                ZDOID cid = Core.Records.IdOf(c);
                if (cid.IsNone() || Unreachable.Refuses(context.Villager, cid) || !CullableBody(c) || !HerdRules.BetterCull(c.GetLevel(), pickLevel)) continue;
                pickLevel = c.GetLevel();
                body = c;
            }
            if (body == null) { Reset(mem); doing = "none it may cull"; return JobResult.Skipped; }
            mem.Target = Core.Records.IdOf(body);
            // A fresh target restarts the clock for the 50 second limit.
            mem.Since = Time.time;
        }
        if (body.IsDead()) { Gather.Leftovers.Note(context, body.transform.position); Reset(mem); doing = "culled a " + label; return JobResult.Completed; }
        if (Time.time - mem.Since > 50f) return GiveUp(context, mem, "could not cull a " + label, out doing);

        Vector3 at = body.transform.position;
        mem.LastAt = at;
        if (Utils.DistanceXZ(context.Villager.transform.position, at) > 2.2f)
        {
            if (context.Walk.MoveTowards(at, 1.7600001f, false, context.DeltaTime) == MoveResult.PathFailed)
                return GiveUp(context, mem, "cannot reach the " + label, out doing);
            doing = "going to cull a " + label;
            return JobResult.Running;
        }
        context.Walk.Forget();
        context.Villager.FaceTowards(at, context.DeltaTime);
        // Within reach it only hits when the cadence is due, once per SecondsBetweenBlows.
        if (!mem.Blow.Due) { doing = "culling a " + label; return JobResult.Running; }

        mem.Blow.Rearm(SecondsBetweenBlows);
        context.Animation?.Swing();
        HitData hit = new HitData();
        // Damage of twice the maximum health, with no push, so one landed blow should exceed the
        // body's health.
        hit.m_damage.m_damage = body.GetMaxHealth() * 2f;
        Vector3 away = at - context.Villager.transform.position;
        away.y = 0f;
        // Direction lies flat on the ground plane; when the villager stands almost on the target
        // it falls back to forward.
        hit.m_dir = away.sqrMagnitude > 0.001f ? away.normalized : Vector3.forward;
        hit.m_point = body.GetCenterPoint();
        hit.m_pushForce = 0f;
        if (context.Villager.Body != null) hit.SetAttacker(context.Villager.Body);
        body.Damage(hit);
        Gather.Leftovers.Note(context, at);
        context.State.MarkProgress();
        doing = "culling a " + label;
        // Still Running after the blow; completion is reported on a later turn when the body is
        // dead or no longer counted.
        return JobResult.Running;
    }

    /// <summary>
    /// Returns the remembered target while it is still listed and wanted, otherwise the nearest
    /// reachable wanted body, and stores the choice.
    /// </summary>
    private static Character Target(HerdMemory mem, System.Collections.Generic.List<Character> grown, System.Predicate<Character> wanted, JobContext context)
    {
        Character keep = !mem.Target.IsNone() ? grown.Find(c => Core.Records.IdOf(c) == mem.Target) : null;
        if (keep != null && wanted(keep)) return keep;
        Character pick = null;
        float best = float.MaxValue;
        Vector3 from = context.Villager.transform.position;
        foreach (Character body in grown)
        {
            ZDOID id = Core.Records.IdOf(body);
            if (id.IsNone() || Unreachable.Refuses(context.Villager, id) || !wanted(body)) continue;
            float d = Utils.DistanceXZ(body.transform.position, from);
            if (d < best) { best = d; pick = body; }
        }
        mem.Target = pick != null ? Core.Records.IdOf(pick) : ZDOID.None;
        // Since restarts only when the remembered target was not found in the list; switching away
        // from one still listed but no longer wanted keeps the old clock.
        if (pick != null && keep == null) mem.Since = Time.time;
        return pick;
    }

    /// <summary>
    /// Refuses the current target for 300 seconds, as GiveUp does, and clears the task.
    /// </summary>
    public string Abandon(JobContext context, JobLine line)
    {
        HerdMemory mem = Mem(context);
        if (!mem.Target.IsNone())
            Unreachable.Refuse(context.Villager, mem.Target, 300f);
        Reset(mem);
        return "gave up on an animal it could not reach";
    }

    public JobKind Effective(JobDefinition job, JobLine line) => JobKind.Herd;
    public bool Upkeep(Colony colony, System.Collections.Generic.List<JobDefinition> jobs) => false;

    /// <summary>Whether the item is food this villager lately fetched or fed to a herd.</summary>
    internal static bool Feeds(Villager villager, string prefab)
    {
        // Recent means within FoodHeldSeconds of the last fetch or feed, and the item must be in
        // that kind's food list.
        if (villager == null || string.IsNullOrEmpty(prefab)) return false;
        HerdMemory mem = villager.Memory.Of<HerdMemory>();
        return Time.time - mem.FedAt < FoodHeldSeconds && HerdKinds.Food(mem.FedKind).Contains(prefab);
    }
}
