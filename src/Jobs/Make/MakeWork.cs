/*
 * Runs a make job's lines, sending each one to crafting, upgrading, mending or cooking depending
 * on the item. EngineOf sorts items into cook or craft once per scene, and Verdict, Run and
 * Abandon hand cook items to CookWork while the rest are judged here against stock, quality
 * targets, benches and materials. A villager's MakeMemory carries the chosen activity and item
 * across ticks: a piece stays under way until CraftJob.Tick or Upgrading.Tick stops returning
 * Running. Before runs ahead of the lines to carry on or start mend pieces and tend fires. Upkeep
 * turns bench orders into lines for each job still flagged to gather from structures.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using Jalnolor.Colonies;
using Jalnolor.Colonies.Stations;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Jobs.Cook;
using Jalnolor.Jobs.Craft;
using Jalnolor.Jobs.Lines;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs.Make
{
    /// <summary>
    /// A make job: one line is crafted, cooked or improved however the game takes it.
    /// </summary>
    internal sealed class MakeWork : ILineWork
    {
        internal static readonly MakeWork Instance = new MakeWork();

        // Item → engine, kept until the ZNetScene changes.
        static ZNetScene _enginesOf;
        /// <summary>
        /// Holds one classification per item name, and is emptied whenever ZNetScene.instance
        /// differs from the scene it was filled under.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, MakeEngine> Engines = new System.Collections.Generic.Dictionary<string, MakeEngine>();

        /// <summary>
        /// Sorts an item by two facts, whether it has a craft or upgrade-only recipe and whether it
        /// is a dish, and lets MakeRules.EngineFor pick the engine from them.
        /// </summary>
        internal static MakeEngine EngineOf(string item)
        {
            // A null or empty item counts as craft without reading or touching the cache.
            if (string.IsNullOrEmpty(item)) return MakeEngine.Craft;
            // A different scene instance, including none, empties the cache, so answers are never
            // carried from one scene to the next.
            if (!ReferenceEquals(_enginesOf, ZNetScene.instance)) { _enginesOf = ZNetScene.instance; Engines.Clear(); }
            if (Engines.TryGetValue(item, out MakeEngine known)) return known;
            MakeEngine engine = MakeRules.EngineFor(CraftCatalogue.UpgradeOnly(item) || CraftCatalogue.RecipesFor(item).Count > 0,
                ProcessingOptions.IsDish(item));
            // Answers worked out while no scene is loaded are returned but not stored, so they are
            // worked out again once a scene exists.
            if (ZNetScene.instance != null) Engines[item] = engine;
            return engine;
        }

        public JobKind Kind => JobKind.Make;

        public int TurnPieces(int batch) => 1; // one thing at a time

        public MakeWork()
        {
        }

        public string Verb => "make";

        public bool LimitedByStock => true;

        /// <summary>
        /// Upkeep clears the structures flag when it converts a job, so a job still carrying it has
        /// not been converted yet.
        /// </summary>
        public string Empty(JobDefinition job) =>
            (job.GatherFrom & GatherSource.Structures) != 0 ? "taking up what the benches made before" : "nothing listed to make";

        /// <summary>
        /// Returns null to leave the tick to the lines, or a result when a mend piece or fire
        /// tending took the tick.
        /// </summary>
        public JobResult? Before(JobContext context, out string activity)
        {
            activity = string.Empty;
            // A cook line is left to the cooking station's work.
            if (WorkLine.OfKolony(context.State.Record, out string lineHome, out string lineItem)
                && lineHome == context.Job.Id && EngineOf(lineItem) == MakeEngine.Cook) return null;
            // The memory persists between ticks, so a piece already under way is carried on here
            // instead of being chosen anew.
            MakeMemory mem = context.Villager.Memory.Of<MakeMemory>();
            // A craft or upgrade piece is dropped when the kolony's current work line is missing
            // or belongs to another job or item. Mend pieces are exempt because their item is the
            // MendingOnly marker.
            if (mem.InPiece && mem.Item != MendingOnly
                && (!WorkLine.OfKolony(context.State.Record, out string homeId, out string item) || homeId != context.Job.Id || item != mem.Item))
            {
                if (Upgrading.Under(context)) Upgrading.Drop(context);
                mem.InPiece = false;
            }
            // A mend piece already under way continues here each tick until CraftJob.Tick stops
            // running.
            if (mem.InPiece && mem.Item == MendingOnly) return MendPiece(context, mem, out activity);
            // Mending starts only when the job allows it, the villager has no target or
            // destination, no line is wanted and something needs mending. AnyWanted runs Verdict
            // on every line, so it comes after the cheaper state checks.
            if (!mem.InPiece && context.Job.MakeMends && context.State.Target.IsNone() && context.State.Destination.IsNone() && !AnyWanted(context)
                && CraftJob.AnythingToMend(context))
            {
                mem.Doing = MakeActivity.Mend;
                mem.Last = MakeActivity.Mend;
                // With MendingOnly as the item, the line check above leaves the piece alone and
                // the branch before this one resumes it on later ticks.
                mem.Item = MendingOnly;
                mem.InPiece = true;
                // The first line's item is passed along, or an empty string when the job has no
                // lines.
                CraftJob.Ask(context, context.Job.Lines.Count > 0 ? context.Job.Lines[0].Item : string.Empty, mend: true);
                return MendPiece(context, mem, out activity);
            }
            // Fires are tended only when no piece is under way and nothing is being targeted or
            // walked to.
            if (mem.InPiece || !context.State.Target.IsNone() || !context.State.Destination.IsNone()) return null;
            JobResult? fires = CraftJob.Fires(context, out activity);
            // Only a running fire task takes the tick. Any other outcome falls through to the
            // lines.
            return fires == JobResult.Running ? fires : null;
        }

        /// <summary>
        /// Cook items are blocked when the job has cooking off, and otherwise are judged by
        /// CookWork. Other items go through Judge, with results kept in VerdictCache keyed by kind,
        /// colony, job, line and villager.
        /// </summary>
        public LineVerdict Verdict(Settlement colony, JobDefinition job, JobLine line, Villager villager)
        {
            MakeEngine engine = EngineOf(line.Item);
            if (MakeRules.CookOff(engine, job.MakeCooks)) return new LineVerdict(LineState.Blocked, LineWhy.CookOff, null);
            if (engine == MakeEngine.Cook) return CookWork.Instance.Verdict(colony, job, line, villager);
            if (VerdictCache.TryGet(Kind, colony, job, line, villager, out LineVerdict cached)) return cached;
            LineVerdict verdict = Judge(colony, job, line, villager);
            VerdictCache.Put(Kind, colony, job, line, villager, verdict);
            return verdict;
        }

        /// <summary>
        /// Whether a craft or upgrade line can be worked now: the next step the stock
        /// asks for, a bench of the right tier that is free, and the materials for it.
        /// </summary>
        private static LineVerdict Judge(Settlement colony, JobDefinition job, JobLine line, Villager villager)
        {
            string item = line.Item;
            bool upgradeOnly = CraftCatalogue.UpgradeOnly(item);
            bool hasRecipe = upgradeOnly || CraftCatalogue.RecipesFor(item).Count > 0;
            // The target is held between 1 and the item's max quality. For example, target 5 on an
            // item of max 4 gives 4, and target 0 gives 1.
            int target = UpgradeRules.Clamp(line.Target, CraftCatalogue.MaxQuality(item));
            // An invalid colony counts as not under its stock limit.
            bool underLimit = colony.IsValid && KolonyStock.Wanted(colony, item);
            QualityStock.Below(colony, item, target, out int below, out _);
            MakeStep next = MakeRules.Step(underLimit, upgradeOnly, below > 0);
            // The facts start favourable, so when there is no recipe or no step is needed, only
            // the recipe, limit and target flags decide the verdict.
            var facts = new MakeFacts
            {
                Recipe = hasRecipe, Known = true, UpgradeOnly = upgradeOnly, UnderLimit = underLimit, BelowTarget = below > 0,
                AnyStation = true, StationHighEnough = true, StationFree = true, Materials = true
            };
            string station = string.Empty;
            string tooLow = string.Empty;
            string missing = string.Empty;
            if (hasRecipe && next != MakeStep.None)
            {
                // Crafting makes quality 1. An upgrade aims one above the lowest piece in the
                // chests: a lowest of ★2 gives ★3, and no piece at all (0, raised to 1) gives ★2.
                int quality = next == MakeStep.Craft ? 1 : Mathf.Max(1, QualityStock.LowestInChests(colony, item)) + 1;
                List<Recipe> recipes = next == MakeStep.Craft ? CraftCatalogue.RecipesFor(item) : CraftCatalogue.UpgradeRecipesFor(item);
                LineWhy best = LineWhy.NoStation;
                Recipe chosen = null;
                // Recipes are tried in order, and the first one with a usable bench wins.
                // Otherwise best keeps the largest LineWhy seen by enum order, except that
                // NoStation is always replaced by the next reason.
                foreach (Recipe candidate in recipes)
                {
                    List<StructureRecord> benches = StationPick.Benches(colony.Live, job, villager, candidate, quality, out LineWhy why, out string detail);
                    // The station label comes from the first recipe tried.
                    if (station.Length == 0) station = CraftCatalogue.StationLabel(candidate);
                    // A later recipe's too-low detail overwrites an earlier one.
                    if (why == LineWhy.StationTooLow) tooLow = detail;
                    if (benches.Count > 0)
                    {
                        best = LineWhy.None;
                        chosen = candidate;
                        break;
                    }
                    if (why > best || best == LineWhy.NoStation) best = why;
                }
                facts.AnyStation = best != LineWhy.NoStation;
                facts.LevelUnknown = best == LineWhy.LevelUnknown;
                facts.StationHighEnough = best != LineWhy.StationTooLow && best != LineWhy.NoStation && best != LineWhy.LevelUnknown;
                facts.StationFree = best != LineWhy.StationBusy;
                if (best == LineWhy.None)
                {
                    if (next == MakeStep.Craft)
                    {
                        // For crafting, materials count as present when the villager can gather
                        // them or when the job makes parts itself. The missing text is still
                        // filled in whenever the villager can't gather them.
                        bool canLayHands = CraftJob.CanLayHands(colony.Live, villager, item, out Recipe _, out string lacking, out int lackingAmount);
                        facts.Materials = canLayHands || job.MakeParts;
                        if (!canLayHands && lacking.Length > 0)
                            missing = lackingAmount > 0 ? $"{lackingAmount} {ItemCatalogue.Label(lacking)}" : ItemCatalogue.Label(lacking);
                    }
                    else
                    {
                        // For an upgrade, the first need the kolony can't fetch in full sets
                        // Materials to false and names the amount and the target quality.
                        foreach (CraftNeed need in Upgrading.Needs(chosen, quality))
                        {
                            if (Stock.Fetchable(colony, need.Item) >= need.Amount) continue;
                            facts.Materials = false;
                            missing = $"{need.Amount} {ItemCatalogue.Label(need.Item)} for ★{quality}";
                            break;
                        }
                    }
                }
            }
            LineVerdict verdict = MakeRules.Verdict(facts, station, tooLow, missing);
            // A satisfied line with a target above 1 reports the quality it has reached instead of
            // MakeRules' own text.
            return verdict.State == LineState.Enough && target > 1
                ? new LineVerdict(LineState.Enough, LineWhy.None, $"all ★{target}")
                : verdict;
        }

        /// <summary>Whether any of the job's lines is wanted right now.</summary>
        private bool AnyWanted(JobContext context)
        {
            // Goes through Verdict, so cook lines and cached results are counted too.
            foreach (JobLine line in context.Job.Lines)
                if (Verdict(context.Colony, context.Job, line, context.Villager).Wanted) return true;
            return false;
        }

        public JobResult Run(JobContext context, JobLine line, out string doing, out LineStep step, out LineWhy why)
        {
            why = LineWhy.None;
            MakeMemory mem = context.Villager.Memory.Of<MakeMemory>();
            // A piece begun for another item is dropped before this line is taken up.
            if (mem.InPiece && mem.Item != line.Item)
            {
                // A mend piece is dropped here as well, because its MendingOnly item never equals
                // a line's item.
                Upgrading.Drop(context);
                mem.InPiece = false;
            }
            // Cook items go to CookWork only after any piece for another item has been cleared.
            if (EngineOf(line.Item) == MakeEngine.Cook)
                return CookWork.Instance.Run(context, line, out doing, out step, out why);
            if (!mem.InPiece)
            {
                // When a new piece is chosen, MakeTurns picks among what is wanted, given the last
                // activity taken.
                LineVerdict verdict = Verdict(context.Colony, context.Job, line, context.Villager);
                bool upgrade = CraftCatalogue.UpgradeOnly(line.Item);
                int target = UpgradeRules.Clamp(line.Target, CraftCatalogue.MaxQuality(line.Item));
                bool stocked = KolonyStock.Wanted(context.Colony, line.Item);
                QualityStock.Below(context.Colony, line.Item, target, out int below, out _);
                MakeRules.Steps(stocked, upgrade, below > 0, out bool craftWanted, out bool upgradeWanted);
                bool mend = context.Job.MakeMends && CraftJob.AnythingToMend(context);
                // Crafting and upgrading count only if the verdict also wants the line. Mending
                // needs no verdict.
                MakeActivity? took = MakeTurns.Next(mem.Last, verdict.Wanted && craftWanted, verdict.Wanted && upgradeWanted, mend);
                if (took == null)
                {
                    // Nothing of this line can be crafted, upgraded or mended right now.
                    doing = JobSays.NothingTo("make");
                    step = LineStep.Make;
                    return JobResult.Skipped;
                }
                mem.Doing = took.Value;
                mem.Last = took.Value;
                mem.Item = line.Item;
                mem.InPiece = true;
                // Upgrades are not asked of CraftJob, because Upgrading.Tick drives them below.
                if (mem.Doing != MakeActivity.Upgrade) CraftJob.Ask(context, line.Item, mend: mem.Doing == MakeActivity.Mend);
            }
            JobResult one;
            if (mem.Doing == MakeActivity.Upgrade)
            {
                step = LineStep.Upgrade;
                // The villager is marked as carrying no goods while upgrading.
                context.State.SetHasGoods(false);
                one = Upgrading.Tick(context, line.Item, line.Target, false, out doing, out why);
            }
            else
            {
                // The step reads as Mend when the piece is a mend or when CraftJob reports that it
                // is mending.
                step = mem.Doing == MakeActivity.Mend || CraftJob.Mending(context) ? LineStep.Mend : LineStep.Make;
                one = CraftJob.Tick(context, out doing);
                // A skipped craft is put down to missing materials. A skipped mend gives no
                // reason.
                if (one == JobResult.Skipped)
                    why = mem.Doing == MakeActivity.Mend ? LineWhy.None : LineWhy.NoMaterials;
            }
            // Any result other than Running ends the piece, so the next call chooses afresh.
            if (one != JobResult.Running) mem.InPiece = false;
            return one;
        }

        /// <summary>
        /// Clears the piece. If an upgrade is under way, it drops the upgrade and records the bench
        /// trip as given up; otherwise CraftJob does the abandoning. Cook items go to CookWork.
        /// </summary>
        public string Abandon(JobContext context, JobLine line)
        {
            if (EngineOf(line.Item) == MakeEngine.Cook) return CookWork.Instance.Abandon(context, line);
            context.Villager.Memory.Of<MakeMemory>().InPiece = false;
            if (Upgrading.Under(context))
            {
                Upgrading.Drop(context);
                return JobTrip.Abandon<Upgrading.UpgradeMemory>(context, Unreachable.Cause.GaveUp, () => "a bench");
            }
            return CraftJob.Abandon(context);
        }

        /// <summary>The kind of work a line is walked as: cook lines as cooking, all others as crafting.</summary>
        public JobKind Effective(JobDefinition job, JobLine line) =>
            EngineOf(line.Item) == MakeEngine.Cook ? JobKind.Cook : JobKind.Craft;

        /// <summary>
        /// Turns the structure orders of a kolony's crafting benches into lines of a make
        /// job that still takes from the benches, and carries over whether parts are made
        /// and repairs done. MakeParts/MakeMends start set when no lines came over.
        /// </summary>
        public bool Upkeep(Colony colony, System.Collections.Generic.List<JobDefinition> jobs)
        {
            // Cook upkeep runs first, and its change flag is kept.
            bool changed = CookWork.Instance.Upkeep(colony, jobs);
            foreach (JobDefinition job in jobs)
            {
                // Only make jobs still flagged to gather from structures are converted. The flag
                // is cleared at the end, so each job is converted once.
                if (job == null || job.Kind != JobKind.Make || (job.GatherFrom & GatherSource.Structures) == 0) continue;
                bool mendCraftable = false;
                bool usesMends = false;
                var cooked = new System.Collections.Generic.List<StructureRecord>();
                // Colonies sharing a kolony id pool their structures. A colony without a kolony id
                // is matched by its own id.
                ZDOID home = colony.State.KolonyId.IsNone() ? colony.Id : colony.State.KolonyId;
                foreach (Colony peer in Colony.Instances)
                {
                    if (peer == null || !peer.State.IsValid) continue;
                    ZDOID sibling = peer.State.KolonyId.IsNone() ? peer.Id : peer.State.KolonyId;
                    if (sibling == home) cooked.AddRange(peer.State.GetStructures());
                }
                foreach (StructureRecord record in cooked)
                {
                    // Only crafting structures with settings contribute. One bench with parts or
                    // repairs on is enough to turn the matching option on.
                    if ((record.Capabilities & StructureCapability.Crafting) == 0 || record.Settings == null) continue;
                    mendCraftable |= record.Settings.CraftParts;
                    usesMends |= record.Settings.Repairs;
                    foreach (StructureOrder order in record.Settings.Orders)
                    {
                        if (order == null || string.IsNullOrEmpty(order.Item)) continue;
                        // Each bench order becomes a line with target 1, and its item gets a stock
                        // limit of one unless it already has a limit.
                        job.AddLine(order.Item, 1);
                        LimitOfOne(colony, order.Item);
                    }
                }
                // When no lines came over, both options are set regardless of the benches.
                job.MakeParts = mendCraftable || job.Lines.Count == 0;
                job.MakeMends = usesMends || job.Lines.Count == 0;
                job.GatherFrom &= ~GatherSource.Structures;
                // The change flag is set for every converted job, including one with no lines.
                changed = true;
                Log.Info($"[make] {colony.State.Name}: '{job.Name}' is a Make job now, with {job.Lines.Count} line(s) from the benches");
            }
            return changed;
        }

        /// <summary>
        /// Gives an item a stock limit of one, only where the item has no limit of its own.
        /// </summary>
        internal static void LimitOfOne(Settlement colony, string item)
        {
            // An invalid colony, or an item that already has a limit, is left as it is.
            if (!colony.IsValid || KolonyStock.Limited(colony, item)) return;
            StockEntry e = KolonyStock.For(colony, item);
            e.Item = item;
            e.StopAt = 1;
            colony.State.SetStockEntry(e);
        }

        /// <summary>
        /// While the mend is Running the piece is kept. A Completed result ends the piece and is
        /// returned. Any other result ends the piece and returns null, so the tick moves on to the
        /// lines.
        /// </summary>
        private static System.Nullable<JobResult> MendPiece(JobContext context, MakeMemory mem, out string activity)
        {
            JobResult step = CraftJob.Tick(context, out activity);
            if (step == JobResult.Running) return step;
            mem.InPiece = false;
            return step == JobResult.Completed ? step : null;
        }
        /// <summary>
        /// The Item value for a mend piece, which is not tied to any line.
        /// </summary>
        private const string MendingOnly = "\u0001mend";
        /// <summary>What a villager is doing under the make job: the activity, the item, and whether a piece is under way.</summary>
        internal sealed class MakeMemory
        {
            internal MakeActivity Doing;
            internal bool InPiece;
            /// <summary>
            /// Last starts as Mend, and this is the value MakeTurns sees on a villager's first
            /// pick.
            /// </summary>
            internal MakeActivity Last = MakeActivity.Mend;
            internal string Item = string.Empty;
        }
    }
}
