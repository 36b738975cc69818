using System.Collections.Generic;
using System.Linq;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Jobs.Lines;
using Jalnolor.Resources;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs.Gather;

/// <summary>
/// One job, gathering. Each line is an item one way would reach; each line runs that
/// way's engine (HES-0006). A villager's picks run first when what lies loose at its
/// work counts toward what the job gathers - ripe fruit off a tree or shrub is also what
/// the colony forages, and knocking it down with a hand while nothing stands for it
/// would wait on the wind.
/// </summary>
internal sealed class GatherWork : ILineWork
{
    internal static readonly GatherWork Instance = new();
    /// <summary>
    /// Scratch lists shared across calls; they rely on everything running on a single thread.
    /// </summary>
    private static readonly List<Party.OrderJob> Judged = new();
    private static readonly List<Party.OrderJob> Running = new();
    /// <summary>
    /// Per-line runtimes cached by job id and dropped when the world resets.
    /// </summary>
    private static readonly Dictionary<string, Kept> Made = new();
    /// <summary>
    /// Pick-up runtimes keyed by job, item and the line runtime; not cleared on world reset, only
    /// when over 128 entries.
    /// </summary>
    private static readonly Dictionary<string, JobDefinition> Picks = new();

    static GatherWork()
    {
        WorldScoped.OnReset(Made.Clear);
    }

    public GatherWork() { }

    public JobKind Kind => JobKind.Gather;

    // 0.7.493 - a gather line measures in pieces, and four a kit's weight is no pile.
    public int TurnPieces(int batch) => batch;

    // 0.7.454 - what gathers names its thing: chopping, mining, picking.
    public string Verb => "gather";

    // 0.7.513 - a gather line stops at the belongings: what needs none still waits for it.
    public bool LimitedByStock => true;

    // 0.7.591 - waiting to learn the world's answer is named as waiting, not an empty spot the
    // player would act on; a pass-one-only job keeps the empty spot's word.
    public string Empty(JobDefinition job) => job.GatherFrom != 0
        ? "waiting to learn what the world gives" : "nothing listed to gather";

    /// <summary>
    /// Leftovers get their turn before any line runs.
    /// </summary>
    public JobResult? Before(JobContext context, out string activity) => Leftovers.Tick(context, context.Job, out activity, false);

    public LineVerdict Verdict(Jalnolor.Colonies.Settlement colony, JobDefinition job, JobLine line, Villager? villager)
    {
        // The forecast asked for a line of a card every frame while its page is open, and each
        // ask RE-READ every member's VillagerState and ran world scans - HES-0065's lag. One
        // answer holds for the tick it is given.
        if (VerdictCache.TryGet(Kind, colony, job, line, villager, out var cached))
        {
            return cached;
        }

        var verdict = Judge(colony, job, line, villager);
        VerdictCache.Put(Kind, colony, job, line, villager, verdict);
        return verdict;
    }

    private static LineVerdict Judge(Jalnolor.Colonies.Settlement colony, JobDefinition job, JobLine line, Villager? villager)
    {
        var item = line.Item;
        // Fills the shared Judged list, which the lines below read.
        Party.OrderPlan.Ways(item, Judged);
        // Stock counts as enough only for jobs not made for an order, in a valid colony whose
        // limited stock is not wanted.
        bool enough = !job.ForOrder && colony.IsValid && KolonyStock.Limited(colony, item) && !KolonyStock.Wanted(colony, item);
        // A line counts as hunt-only when exactly one way reaches the item and it is hunting.
        bool huntOnly = Judged.Count == 1 && Judged[0] == Party.OrderJob.Hunt;
        bool hunts = job.GatherHunts && FeatureGates.Combat;
        // A pick-up job means a hand can start the line, so the loop below is skipped.
        bool anyoneCan = PickJob(job, item) != null;
        var tool = Party.OrderJob.None;
        // Stops at the first way someone can work; the result is set by the last way tried.
        foreach (var way in Judged)
        {
            if (anyoneCan)
            {
                break;
            }

            if (way == Party.OrderJob.Hunt)
            {
                // Hunting needs no gear check: the hunt option and combat decide it.
                anyoneCan = hunts;
                continue;
            }

            // The tool from the first way that names one - what a ready way short of gear
            // turns at, so the floating note below names the gear the way would take.
            if (tool == Party.OrderJob.None && Party.OrderPlan.ToolFor(item, way, out _, out _)) tool = way;

            anyoneCan = villager != null
                ? CanWork(colony, villager, item, way, forOrder: job.ForOrder)
                : AnyoneCan(colony, item, way);
        }

        // The job's hunt flag and combat go in separately, so the verdict can say which of them
        // blocks.
        var verdict = GatherRules.Verdict(
            Judged.Count > 0, enough, huntOnly, job.GatherHunts, FeatureGates.Combat, anyoneCan);

        // 0.7.362 - the forecast names the gear, not the talk: the line stopped at the first way's
        // gear (a "Pickaxe of Bronze"), and the floating note said "short of a tool of tier 2" -
        // unknown text the table could not print. Say what one way for THIS kind would take.
        return verdict.Why == LineWhy.NoTool
            ? new LineVerdict(verdict.State, verdict.Why, ToolNeeded(item, tool))
            : verdict;
    }

    /// <summary>
    /// 0.7.413 - minus the pickup way when the sibling picks job serves it (a wood pile's
    /// rotten logs), plus hunting when its option and combat both hold, whatever the line's
    /// way - a doe listed under Fell timber reads as chopping elsewhere too, and hunts there.
    /// </summary>
    private static void MainWays(JobDefinition job, string item, bool picks, List<Party.OrderJob> into)
    {
        Party.OrderPlan.Ways(item, into);
        if (picks)
        {
            // With a pick-up job, Forage is dropped from the main ways because picking already
            // covers it.
            into.Remove(Party.OrderJob.Forage);
        }

        if (!job.GatherHunts || !FeatureGates.Combat)
        {
            into.Remove(Party.OrderJob.Hunt);
        }
    }

    private static string WayWord(Party.OrderJob way) => way switch
    {
        Party.OrderJob.Mine => "mining",
        Party.OrderJob.Chop => "felling",
        Party.OrderJob.Forage => "picking",
        _ => "hunting",
    };

    public JobResult Run(JobContext context, JobLine line, out string doing, out LineStep step, out LineWhy why)
    {
        step = LineStep.Gather;
        why = LineWhy.None;
        var job = context.Job;
        var picks = PickJob(job, line.Item);

        var memory = context.Villager.Memory.Of<PhaseMemory>();
        var day = context.State.TurnSince;
        // Memory is per villager and restarts at picking whenever the job, item or turn changes.
        if (memory.JobId != job.Id || memory.Item != line.Item || memory.Turn != day)
        {
            memory.JobId = job.Id;
            memory.Item = line.Item;
            memory.Turn = day;
            memory.Now = GatherRules.Phase.Pick;
            memory.Way = 0;
            memory.Said.Clear();
            memory.Lacked = false;
        }

        MainWays(job, line.Item, picks != null, Running);
        // Lines with no pick-up job go straight to the main ways.
        if (picks == null)
        {
            memory.Now = GatherRules.Phase.Main;
        }

        var result = JobResult.Skipped;
        doing = string.Empty;
        if (memory.Now == GatherRules.Phase.Pick)
        {
            // picks is non-null here: Phase.Pick survives only when a pick-up job exists.
            result = Engine(context, job, picks!, out doing);
            if (GatherRules.After(GatherRules.Phase.Pick, result, false) == GatherRules.Phase.Pick)
            {
                return Said(context, line, result, doing, false, out why);
            }

            // Picking found nothing: the runtime state is reset and the main ways run, with
            // picking due again after PickAgainSeconds, for example 20 s after now.
            context.State.ResetJob();
            memory.Now = GatherRules.Phase.Main;
            memory.PickAgainAt = Time.time + GatherRules.PickAgainSeconds;
            // Nothing but the pick-up can reach this item, so the skipped pick result stands.
            if (Running.Count == 0)
            {
                return Said(context, line, result, doing, false, out why);
            }
        }

        if (Running.Count == 0)
        {
            doing = job.GatherHunts ? "nothing here gives it" : "only hunted - tick Also hunt";
            return Said(context, line, JobResult.Skipped, doing, false, out why);
        }

        var lacked = false;
        while (true)
        {
            // The way index may be out of range after the list shrank, for example once the hunt
            // option is turned off.
            if (memory.Way >= Running.Count)
            {
                memory.Way = 0;
            }

            var way = Running[memory.Way];
            result = Engine(context, job, LineJob(job, line.Item, way), out doing);

            // Work done, a single target still waiting, or stock already enough ends the
            // turn on this way; a dry way passes on to the next.
            if (result != JobResult.Skipped || DryLap.OneTarget(doing) || JobStock.Enough((Jalnolor.Colonies.Settlement)context.Colony, LineJob(job, line.Item, way)))
            {
                break;
            }

            // 0.7.255 - when the whole line ends empty, the floating note names EVERY way's
            // say, not just the last: a raspberry tile that neither forages nor diggles read
            // "diggling nothing stands for it" and lost its "nothing regrows for that here yet."
            memory.Said.Add(Running.Count > 1 ? WayWord(way) + ": " + doing : doing);
            memory.Lacked |= DryLap.LacksTool(doing);
            memory.Way++;
            // Each way starts from a fresh runtime state.
            context.State.ResetJob();
            if (memory.Way < Running.Count)
            {
                continue;
            }

            // Every way came up dry: their notes are joined, memory resets for the next lap, and
            // the result stays Skipped.
            doing = string.Join("; ", memory.Said.ToArray());
            lacked = memory.Lacked;
            memory.Way = 0;
            memory.Said.Clear();
            memory.Lacked = false;
            break;
        }

        // After a main pass, picking resumes when the pass found nothing, or when it completed
        // once the pause is over.
        if (picks != null && GatherRules.After(GatherRules.Phase.Main, result, Time.time >= memory.PickAgainAt)
            == GatherRules.Phase.Pick)
        {
            context.State.ResetJob();
            memory.Now = GatherRules.Phase.Pick;
        }

        return Said(context, line, result, doing, lacked, out why);
    }

    private static JobResult Said(JobContext context, JobLine line, JobResult result, string doing, bool lacked, out LineWhy why)
    {
        why = LineWhy.None;
        // The reason is only set for skips short of enough stock; a single target still waiting
        // gives no reason.
        if (result == JobResult.Skipped && !JobStock.Enough((Jalnolor.Colonies.Settlement)context.Colony, LineJob(context.Job, line.Item)))
        {
            why = DryLap.OneTarget(doing) ? LineWhy.None : lacked || DryLap.LacksTool(doing) ? LineWhy.NoTool : LineWhy.NoSource;
        }
        return result;
    }

    private static JobResult Engine(JobContext context, JobDefinition job, JobDefinition engineJob, out string doing)
    {
        // An unknown kind fails with a note instead of throwing.
        var runtime = JobKinds.Find(engineJob.Kind);
        if (runtime == null)
        {
            doing = "I do not know how to gather that";
            return JobResult.Failed;
        }

        // The context carries the engine job only for the call; finally restores the line's job
        // even if Tick throws.
        context.Job = engineJob;
        try
        {
            var result = runtime.Tick(context, out doing);
            // Leftovers are noted under the line's job, not the engine's, so the next Before reads
            // this job's own pick-ups.
            Leftovers.Note(context, job);
            return result;
        }
        finally
        {
            context.Job = job;
        }
    }

    public string? Abandon(JobContext context, JobLine line)
    {
        var job = context.Job;
        var memory = context.Villager.Memory.Of<PhaseMemory>();
        var picks = PickJob(job, line.Item);
        bool same = memory.JobId == job.Id && memory.Item == line.Item;
        MainWays(job, line.Item, picks != null, Running);
        // Gives up whatever the villager was last running: the pick-up, the current way, or the
        // item's own way.
        var now = (picks != null && same && memory.Now == GatherRules.Phase.Pick) ? picks
            : (same && memory.Way < Running.Count) ? LineJob(job, line.Item, Running[memory.Way])
            : LineJob(job, line.Item);
        var runtime = JobKinds.Find(now.Kind);
        context.Job = now;
        // A missing runtime or Abandon handler reads as "gave up".
        try { return runtime?.Abandon?.Invoke(context) ?? "gave up"; } finally { context.Job = job; }
    }

    // Direct, so the overmoon's harvest test reads the item's way: a dirt line takes the token.
    public JobKind Effective(JobDefinition job, JobLine line) => LineJob(job, line.Item).Kind;

    // 0.7.409 - a settlement arrives fully formed (HES-0078), so the doors that widened a
    // stocked line and corrected the old sweeps are run at the door instead.
    public bool Upkeep(Jalnolor.Colonies.Colony colony, List<JobDefinition> jobs) => GatherUpkeep.Bring(colony, jobs);

    /// <summary>
    /// What the job's pickups run as: the way that stocks its line, or the label's when a
    /// colony dump line rides the job whole (HES-0040) - the colony label is Chop or Forage
    /// but the gear a kit fetches follows the item. Foraging needs no deep synthesis, so
    /// its holder carries no skill result beyond the field's own.
    /// </summary>
    internal static JobDefinition? PickJob(JobDefinition job, string item)
    {
        var source = Sources.Of(item);
        if (source == null)
        {
            return null;
        }

        var way = Party.OrderPlan.JobOf(item);
        if (!GatherRules.PicksUpFirst(
                way == Party.OrderJob.Mine, way == Party.OrderJob.Chop, source.Forage))
        {
            return null;
        }

        var engine = LineJob(job, item);
        // Keyed by the line runtime's hash, so a rebuilt line runtime gives a fresh pick-up job.
        var key = job.Id + "|" + item + "|" + engine.GetHashCode();
        if (!Picks.TryGetValue(key, out var pick))
        {
            if (Picks.Count > 128)
            {
                Picks.Clear();
            }

            pick = Party.OrderPlan.Make(item, "gather:" + job.Id + ":" + item + ":pick",
                new Party.OrderPlan.MakeOptions { As = Party.OrderJob.Forage, ForOrder = job.ForOrder });
            pick.Name = job.Name + " · " + ItemCatalogue.Label(item);
            pick.WorkRadius = job.WorkRadius;
            pick.Repeat = job.Repeat;
            // 0.7.334 - what it left is gathered again (HES-0036): picking runs last, so
            // what remains is what nothing else wanted, and what a human came to hand.
            pick.HuntGathers = true;
            // 0.7.425 - the pickup is THIS job's own way of gathering (the fields it
            // shadows), so its reach is this job's too. 0.7.444 - the same holder serves a
            // forage line too, and what lies loose is settled wherever the line grows.
            pick.ForageRegrowingOnly = false;
            Picks[key] = pick;
        }

        // Areas, gear and kit are copied on every call, so changes to the job reach a cached
        // runtime.
        pick.Areas = job.Areas;
        pick.Gear = job.Gear;
        pick.Kit = job.Kit;
        return pick;
    }

    /// <summary>A runtime with this job's fields and the way that items line takes, built for one line.</summary>
    internal static JobDefinition LineJob(JobDefinition job, string item) =>
        LineJob(job, item, Party.OrderPlan.JobOf(item));

    /// <summary>
    /// 0.7.413 - for a doe named in the timber line, both the fell job and the hunt job
    /// gather it, but as different ways (a hide on the ground, or a kill made): the way is
    /// part of the key and the holder's way, and the hunt way only named when the engine
    /// would otherwise take the name from the item.
    /// </summary>
    internal static JobDefinition LineJob(JobDefinition job, string item, Party.OrderJob way)
    {
        // The item's own way keeps the plain key; other ways add the way, so one item can hold two
        // runtimes.
        var key = way == Party.OrderPlan.JobOf(item) ? item : item + "|" + way;
        // The fast path needs the very same job object; a different object rebuilds the signature
        // below.
        if (Made.TryGetValue(job.Id, out var kept) && ReferenceEquals(kept.Source, job)
            && kept.ByItem.TryGetValue(key, out var run))
        {
            // 0.7.405 - the harvest area the job was last left with (HES-0077): bushes may be
            // taken only from the named ground, the picking job's copy of the same ground.
            run.Areas = job.Areas;
            run.Gear = job.Gear;
            run.Kit = job.Kit;
            return run;
        }

        // Any change in these fields drops every runtime cached for the job; areas, gear and kit
        // are not part of the key.
        var signature = string.Join(";", job.LineItems()) + "|" + job.ClearScenery + "|" + job.LeaveStanding
            + "|" + job.WorkRadius + "|" + string.Join(";", job.Areas) + "|" + job.Name
            + "|" + job.Repeat + "|" + job.ForageRegrowingOnly + "|" + job.ForOrder;
        if (!Made.TryGetValue(job.Id, out kept) || kept.Signature != signature)
        {
            // Past 64 jobs the whole cache is dropped and rebuilt as lines are asked for.
            if (Made.Count > 64)
            {
                Made.Clear();
            }

            Made[job.Id] = kept = new Kept { Signature = signature, ByItem = new Dictionary<string, JobDefinition>() };
        }

        kept.Source = job;
        if (!kept.ByItem.TryGetValue(key, out run))
        {
            run = Party.OrderPlan.Make(item, "gather:" + job.Id + ":" + key,
                new Party.OrderPlan.MakeOptions { As = way, ForOrder = job.ForOrder,
                    ClearScenery = job.ClearScenery, LeaveStanding = job.LeaveStanding });
            run.Name = job.Name + " · " + ItemCatalogue.Label(item);
            run.WorkRadius = job.WorkRadius;
            run.Repeat = job.Repeat;
            run.HuntGathers = true;
            // 0.7.425 - its gathering half, so it reads the grounds the wild fields do:
            // the settings the key ignores are taken from the line's job each time.
            run.ForageRegrowingOnly = job.ForageRegrowingOnly;
            kept.ByItem[key] = run;
        }

        run.Areas = job.Areas;
        run.Gear = job.Gear;
        run.Kit = job.Kit;
        return run;
    }

    /// <summary>
    /// Whether some villager who could take a job's turn has the gear to reach what this
    /// job's BELONGINGS would allow - the belongings home colony's state when the villager
    /// is between colonies on orders, which is what the turn taker will read (HES-0043).
    /// </summary>
    internal static bool CanWork(Jalnolor.Colonies.Settlement colony, Villager? villager, string item, bool forOrder = false) =>
        CanWork(colony, villager, item, Party.OrderPlan.JobOf(item), forOrder);

    /// <summary>
    /// As above, for the given way - a doe named in the timber line chops or hunts by whom.
    /// </summary>
    internal static bool CanWork(Jalnolor.Colonies.Settlement colony, Villager? villager, string item, Party.OrderJob way, bool forOrder)
    {
        if (villager == null)
        {
            return false;
        }

        var mine = colony.Live;
        // A villager away on orders is checked without this colony's belongings.
        if (forOrder && Party.OrderPlan.Away(villager, mine))
        {
            mine = null;
        }

        return Party.OrderPlan.CanGather(villager, item, mine, way);
    }

    /// <summary>
    /// 0.6.71 - whether anyone who counts as a worker has the gear the way allows: a hand
    /// reaches what lies loose and fruit, a kit costs nothing to check (HES-0001), and
    /// board-only settlers across the world do not hold a line blocked by a settler this
    /// colony does not have (HES-0004) - still when it has none.
    /// </summary>
    private static bool AnyoneCan(Jalnolor.Colonies.Settlement colony, string item, Party.OrderJob way)
    {
        // A way that needs no tool can always be worked.
        if (!Party.OrderPlan.ToolFor(item, way, out _, out _))
        {
            return true;
        }

        // Without a valid colony there is no one to check, so the line is not blocked.
        if (!colony.IsValid)
        {
            return true;
        }

        var any = false;
        foreach (var id in colony.State.GetMembers(Jalnolor.Colonies.ColonyMemberKind.Villager))
        {
            var villager = Villager.ById(id);
            if (villager == null)
            {
                continue;
            }

            any = true;
            if (CanWork(colony, villager, item, way, false))
            {
                return true;
            }
        }

        // A colony with no villager found is not blocked; one with villagers, none of them able,
        // is.
        return !any;
    }

    /// <summary>The tool a way short of gear needs, by name - the tier's form reads with a size prefix, the plain form on its own.</summary>
    private static string ToolNeeded(string item, Party.OrderJob way)
    {
        if (!Party.OrderPlan.ToolFor(item, way, out var kind, out var tier)) return string.Empty;
        // 0.7.370 - the tier its belongings floor names (Pickaxe of Bronze), the forecast's
        // own name for the gear; without a floor it is the same generic noun as before.
        var named = Party.OrderPlan.WeakestTool(kind, tier);
        // Without a named weakest tool, falls back to the kind and tier, for example "a pickaxe of
        // tier 2".
        return named.Length > 0 ? "a " + named : $"a {kind.ToString().ToLowerInvariant()} of tier {tier}";
    }

    /// <summary>
    /// One per villager: where that villager is in the pick and main phases of one line on one
    /// turn.
    /// </summary>
    private sealed class PhaseMemory
    {
        internal string? JobId;
        internal string? Item;
        internal double Turn;
        internal GatherRules.Phase Now;
        internal int Way;
        internal float PickAgainAt;
        internal readonly List<string> Said = new();
        internal bool Lacked;
    }

    /// <summary>
    /// Line runtimes for one job, valid while the job's signature holds.
    /// </summary>
    private sealed class Kept
    {
        internal string? Signature;
        internal JobDefinition? Source;
        internal Dictionary<string, JobDefinition> ByItem = null!;
    }
}
