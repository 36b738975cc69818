using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Colonies.Stations;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Jobs.Make;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs.Craft
{
    // Crafting at the Kolony's benches, one piece at a time: the make work asks for an item (or a
    // mend), and this fetches what the recipe spends, carries it to a free bench of the level the
    // recipe needs, works it there and puts what it made in the bag, for the chests. A job that
    // makes its parts makes a missing material first, as deep as the recipes go.
    internal static class CraftJob
    {
        // Seconds at the bench for one piece, divided by the crafting skill factor.
        private const float SecondsPerPiece = 2.5f;

        // How close to the bench a villager works.
        private const float BenchReach = 3f;

        // How long the answer to whether anything in the chests wants mending is kept, per base.
        private const float MendLookSeconds = 5f;

        private static readonly Dictionary<ZDOID, (bool Any, float At)> MendLooks = new Dictionary<ZDOID, (bool Any, float At)>();

        static CraftJob()
        {
            WorldScoped.OnReset(MendLooks.Clear);
        }

        /// <summary>
        /// What one villager is crafting: the item the line asked for, the item being made for it
        /// now (a part of it, or the item itself), and whether it is a mend.
        /// </summary>
        internal sealed class CraftMemory : JobTrip.TripMemory
        {
            internal string Item = string.Empty;
            internal string Making = string.Empty;
            internal bool Mend;
            internal Recipe Recipe;
            // The worn piece carried to a bench to be mended.
            internal ItemDrop.ItemData Worn;
        }

        private static CraftMemory Mem(JobContext context) => context.Villager.Memory.Of<CraftMemory>();

        /// <summary>Starts a new piece: the line's item to craft, or a mend of anything worn.</summary>
        internal static void Ask(JobContext context, string item, bool mend)
        {
            CraftMemory mem = Mem(context);
            mem.Item = item ?? string.Empty;
            mem.Making = string.Empty;
            mem.Mend = mend;
            mem.Recipe = null;
            mem.Worn = null;
            mem.Arrived = false;
            mem.Walking = ZDOID.None;
            context.State.ClearTarget();
            context.State.SetWorkState((int)CraftState.Choosing);
        }

        /// <summary>Whether the piece under way is a mend.</summary>
        internal static bool Mending(JobContext context) => context.Villager != null && Mem(context).Mend;

        /// <summary>Lets go of the bench and forgets the piece.</summary>
        internal static string Abandon(JobContext context)
        {
            context.Animation?.Crafting(0);
            return JobTrip.Abandon<CraftMemory>(context, Unreachable.Cause.GaveUp, () => "a bench");
        }

        internal static JobResult Tick(JobContext context, out string activity)
        {
            if (context.Villager == null || context.Colony == null || context.Bag == null)
                return JobOutcomes.Skipped(context.State, "no bench to work at", out activity);
            CraftMemory mem = Mem(context);
            return mem.Mend ? Mend(context, mem, out activity) : Make(context, mem, out activity);
        }

        // -----------------------------------------------------------------------------------
        // Making

        private static JobResult Make(JobContext context, CraftMemory mem, out string activity)
        {
            if (string.IsNullOrEmpty(mem.Item)) return JobOutcomes.Skipped(context.State, JobSays.NothingTo("make"), out activity);
            Settlement colony = (Settlement)context.Colony;
            Inventory bag = context.Bag.GetInventory();

            // What is made this piece: the item, or the first part it lacks when the job makes parts.
            if (mem.Recipe == null || string.IsNullOrEmpty(mem.Making))
            {
                if (!Choose(context, mem, colony, bag, out string why))
                    return JobOutcomes.Skipped(context.State, why, out activity);
            }

            List<CraftNeed> needs = Needs(mem.Recipe);
            string label = ItemCatalogue.Label(mem.Making);
            List<StructureRecord> benches = StationPick.Benches(context.Colony, context.Job, context.Villager,
                mem.Recipe, 1, out _, out string detail);
            StructureRecord bench = benches.Find(b => b.Id == context.State.Target);
            GameObject piece = bench != null ? Records.Instance(bench.Id) : null;
            CraftStation station = default(CraftStation);
            bool loaded = piece != null && CraftProbe.TryFind(piece, out station);

            bool carrying = CraftPlan.Enough(needs, need => Spending.Held(bag, need));
            CraftFacts facts = new CraftFacts(
                bench != null,
                loaded && JobTrip.Within(context, mem, station.Position, BenchReach, piece),
                carrying,
                bench == null || !loaded || station.Usable(out _),
                mem.Making != mem.Item || context.Job == null || context.Job.ForOrder || KolonyStock.Wanted(colony, mem.Item),
                Carrying.RoomFor(bag, mem.Recipe.m_item.m_itemData) >= Mathf.Max(1, mem.Recipe.m_amount));
            CraftStep step = CraftTransitions.Next((CraftState)context.State.WorkState, facts);

            switch (step.Action)
            {
                case CraftAction.ChooseWork:
                    if (!facts.WantsMade) return Done(context, mem, JobSays.NothingTo("make"), out activity);
                    if (bench != null && loaded && !station.Usable(out string unusable))
                        return Done(context, mem, "the " + bench.Name + ": " + unusable, out activity);
                    // The first free bench; the one held before is not among them any more.
                    if (benches.Count == 0) return Done(context, mem, "no free " + detail + " for " + label, out activity);
                    return JobOutcomes.Record(context.State, (int)step.Next,
                        JobTrip.Commit(context, mem, benches[0].Id, "off to make " + label, out activity));

                case CraftAction.Fetch:
                    return JobOutcomes.Record(context.State, (int)step.Next, Fetch(context, mem, needs, bag, out activity));

                case CraftAction.MoveToStation:
                    return JobOutcomes.Record(context.State, (int)step.Next, Walk(context, mem, bench, piece, label, out activity));

                case CraftAction.Craft:
                    return JobOutcomes.Record(context.State, (int)step.Next,
                        Work(context, mem, station, bench, needs, bag, label, out activity));

                case CraftAction.Complete:
                    // What was carried for the piece is gone before it was made.
                    return Done(context, mem, "nothing left to make " + label + " with", out activity);

                default:
                    // Yield: the bag has no room for what the bench would make.
                    return Done(context, mem, JobSays.BagFull, out activity);
            }
        }

        /// <summary>
        /// Picks the recipe for the piece: the item's own, or - when the job makes parts and a
        /// material is short everywhere - the recipe of the first part to make first.
        /// </summary>
        private static bool Choose(JobContext context, CraftMemory mem, Settlement colony, Inventory bag, out string why)
        {
            why = string.Empty;
            mem.Making = mem.Item;
            if (CanLayHands(context.Colony, context.Villager, mem.Item, out Recipe recipe, out string lacking, out int lackingAmount))
            {
                mem.Recipe = recipe;
                return true;
            }
            List<Recipe> recipes = CraftCatalogue.RecipesFor(mem.Item);
            if (recipes.Count == 0)
            {
                why = "no station makes " + ItemCatalogue.Label(mem.Item);
                return false;
            }
            if (context.Job == null || !context.Job.MakeParts)
            {
                why = "needs " + lackingAmount + " " + ItemCatalogue.Label(lacking);
                return false;
            }
            ChainAnswer next = CraftChain.Next(ChainOf(recipes[0]), 1,
                item => Spending.Held(bag, item) + (colony.IsValid ? Stock.Fetchable(colony, item) : 0),
                item => CraftCatalogue.RecipesFor(item).Count > 0 ? ChainOf(CraftCatalogue.RecipesFor(item)[0]) : null);
            if (next.Step != ChainStep.Start)
            {
                why = "needs " + Mathf.Max(1, next.Amount) + " " + ItemCatalogue.Label(next.Step == ChainStep.Blocked ? next.Item : lacking)
                      + " - none to be had or made";
                return false;
            }
            // The part is made before the item; the next piece asks again from the top.
            mem.Making = next.Item;
            mem.Recipe = CraftCatalogue.RecipesFor(next.Item)[0];
            return true;
        }

        private static ChainRecipe ChainOf(Recipe recipe)
        {
            ChainRecipe chain = new ChainRecipe { Yield = Mathf.Max(1, recipe.m_amount) };
            chain.Needs.AddRange(Needs(recipe));
            return chain;
        }

        /// <summary>What one piece of the recipe spends, by prefab name.</summary>
        private static List<CraftNeed> Needs(Recipe recipe)
        {
            List<CraftNeed> needs = new List<CraftNeed>();
            if (recipe?.m_resources == null) return needs;
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                int amount = CraftCatalogue.Spends(requirement, 1);
                if (requirement?.m_resItem == null || amount <= 0) continue;
                needs.Add(new CraftNeed(requirement.m_resItem.gameObject.name, amount));
            }
            return needs;
        }

        /// <summary>
        /// Whether the materials for one piece of the item are in hand or in the Kolony's chests,
        /// by the first recipe that has them. Otherwise the first material short, and how many.
        /// </summary>
        internal static bool CanLayHands(Colony colony, Villager villager, string item, out Recipe recipe,
                                         out string lacking, out int lackingAmount)
        {
            recipe = null;
            lacking = string.Empty;
            lackingAmount = 0;
            Settlement kolony = colony != null ? (Settlement)colony : default(Settlement);
            Inventory bag = villager != null && villager.Bag != null ? villager.Bag.GetInventory() : null;
            foreach (Recipe candidate in CraftCatalogue.RecipesFor(item))
            {
                List<CraftNeed> needs = Needs(candidate);
                System.Func<string, int> have = need => Spending.Held(bag, need) + (kolony.IsValid ? Stock.Fetchable(kolony, need) : 0);
                string missing = CraftPlan.Missing(needs, have);
                if (missing.Length == 0)
                {
                    recipe = candidate;
                    lacking = string.Empty;
                    lackingAmount = 0;
                    return true;
                }
                // The first recipe's shortfall is the one named.
                if (lacking.Length > 0) continue;
                lacking = missing;
                lackingAmount = needs.Find(n => n.Item == missing).Amount - have(missing);
            }
            return false;
        }

        /// <summary>Brings the first material short from the chests, as many as the piece spends.</summary>
        private static JobResult Fetch(JobContext context, CraftMemory mem, List<CraftNeed> needs, Inventory bag, out string activity)
        {
            string missing = CraftPlan.Missing(needs, need => Spending.Held(bag, need));
            int needed = needs.Find(n => n.Item == missing).Amount;
            JobResult? fetched = Errand.Fetch(context.Villager, context.Colony, context.Bag, context.Walk, context.State,
                context.DeltaTime, inside => StructureInventory.Find(inside, missing), ItemCatalogue.Label(missing),
                out activity, Mathf.Max(1, needed - Spending.Held(bag, missing)));
            if (fetched.HasValue) return fetched.Value;
            mem.Recipe = null;
            return JobOutcomes.Skipped(context.State, "no " + ItemCatalogue.Label(missing) + " in any chest", out activity);
        }

        private static JobResult Walk(JobContext context, CraftMemory mem, StructureRecord bench, GameObject piece,
                                      string label, out string activity)
        {
            if (bench == null) return JobOutcomes.Running("looking for a bench", out activity);
            if (piece == null)
            {
                // Not loaded here: walk towards its record until it is.
                ZDO zdo = Records.Zdo(bench.Id);
                if (zdo == null) return Done(context, mem, "the bench is gone", out activity);
                return JobTrip.Approach(context, mem, zdo.GetPosition(), BenchReach, "off to make " + label, null, out activity);
            }
            return JobTrip.Approach(context, mem, piece.transform.position, BenchReach, "off to make " + label,
                bench.Id, (out string blocked) =>
                {
                    context.State.ClearTarget();
                    return JobOutcomes.Skipped(context.State, JobSays.CannotGetThere, out blocked);
                }, out activity, piece);
        }

        /// <summary>At the bench: works it for the piece's while, then spends the materials and takes what it made.</summary>
        private static JobResult Work(JobContext context, CraftMemory mem, CraftStation station, StructureRecord bench,
                                      List<CraftNeed> needs, Inventory bag, string label, out string activity)
        {
            context.Walk.Forget();
            station.PokeInUse();
            context.Animation?.Crafting(station.UseAnimation);
            context.Villager.FaceTowards(station.Position, context.DeltaTime);
            if (!mem.Pace.Due)
            {
                activity = "making " + label;
                return JobResult.Running;
            }
            mem.Pace.Rearm(SecondsPerPiece / VillagerSkills.Factor(context.Villager, Skill.Crafting));

            // Everything is checked before anything is spent, so a short bag spends nothing.
            if (!CraftPlan.Enough(needs, need => Spending.Held(bag, need)))
                return JobOutcomes.Running("short of what " + label + " takes", out activity);
            foreach (CraftNeed need in needs)
            {
                if (!Spending.Spend(bag, need.Item, need.Amount, out string lost))
                    return Done(context, mem, "could not spend " + ItemCatalogue.Label(need.Item) + " - " + lost, out activity);
                ChronicleLog.Note(context.Villager, ChronicleSection.Used, need.Item, need.Amount);
            }
            int amount = Mathf.Max(1, mem.Recipe.m_amount);
            bag.AddItem(mem.Making, amount, 1, 0, 0L, context.State.Name);
            // Made for the chests: carried as cargo until it is filed.
            context.State.AddCargo(mem.Making);
            ZNetView view = Records.View(context.Villager);
            if (view != null) VillagerInventory.Persist(context.Bag, view);
            ChronicleLog.Note(context.Villager, ChronicleSection.Made, mem.Making, amount);
            VillagerSkills.Gain(context.Villager, Skill.Crafting, 4f);
            context.State.MarkProgress();
            Turns.Served(bench.Id);
            Report.Say(context.State.Name + " made " + (amount > 1 ? amount + " " : string.Empty) + label + ".");
            return Done(context, mem, "made " + label, out activity, true);
        }

        /// <summary>Ends the piece: the bench let go, the clip stopped, the memory cleared for the next ask.</summary>
        private static JobResult Done(JobContext context, CraftMemory mem, string said, out string activity, bool made = false)
        {
            context.Animation?.Crafting(0);
            context.State.ClearTarget();
            mem.Recipe = null;
            mem.Making = string.Empty;
            mem.Worn = null;
            return made ? JobOutcomes.Completed(context.State, said, out activity)
                : JobOutcomes.Skipped(context.State, said, out activity);
        }

        // -----------------------------------------------------------------------------------
        // Mending

        /// <summary>
        /// Whether any worn piece in the Kolony's chests can be mended at one of its benches.
        /// Looked at afresh every few seconds, per base.
        /// </summary>
        internal static bool AnythingToMend(JobContext context)
        {
            if (context?.Colony == null) return false;
            Settlement colony = (Settlement)context.Colony;
            if (!colony.IsValid) return false;
            if (MendLooks.TryGetValue(colony.Id, out (bool Any, float At) look) && Time.time - look.At < MendLookSeconds)
                return look.Any;
            bool any = false;
            foreach (StructureRecord chest in SettlementIndex.WhatMayBeTidied(colony))
            {
                if (WornIn(context, StructureInventory.Read(chest.Id)) != null) { any = true; break; }
            }
            if (MendLooks.Count > 64) MendLooks.Clear();
            MendLooks[colony.Id] = (any, Time.time);
            return any;
        }

        /// <summary>The first worn piece in the inventory some bench of the job's places can mend.</summary>
        private static ItemDrop.ItemData WornIn(JobContext context, Inventory inventory)
        {
            if (inventory == null) return null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!Worn(item)) continue;
                Recipe recipe = MendRecipe(Carrying.NameOf(item));
                if (recipe == null) continue;
                if (StationPick.Benches(context.Colony, context.Job, context.Villager, recipe, item.m_quality, out _, out _).Count > 0)
                    return item;
            }
            return null;
        }

        private static bool Worn(ItemDrop.ItemData item)
            => item?.m_shared != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();

        /// <summary>The recipe whose bench mends the item: the one it is made or raised by.</summary>
        private static Recipe MendRecipe(string item)
        {
            List<Recipe> crafts = CraftCatalogue.RecipesFor(item);
            if (crafts.Count > 0) return crafts[0];
            List<Recipe> raises = CraftCatalogue.UpgradeRecipesFor(item);
            return raises.Count > 0 ? raises[0] : null;
        }

        private static JobResult Mend(JobContext context, CraftMemory mem, out string activity)
        {
            Inventory bag = context.Bag.GetInventory();
            // The piece in hand stays the one mended while it is still in the bag and still worn.
            if (mem.Worn == null || !bag.ContainsItem(mem.Worn) || !Worn(mem.Worn))
            {
                mem.Worn = WornIn(context, bag);
                if (mem.Worn == null)
                {
                    JobResult? fetched = Errand.Fetch(context.Villager, context.Colony, context.Bag, context.Walk,
                        context.State, context.DeltaTime, inside => WornIn(context, inside), "worn gear to mend",
                        out activity, 1);
                    if (fetched.HasValue) return fetched.Value;
                    return Done(context, mem, "nothing worn to mend", out activity);
                }
                // Carried back to the chests once it is mended.
                context.State.AddCargo(Carrying.NameOf(mem.Worn));
            }

            string label = ItemCatalogue.Label(Carrying.NameOf(mem.Worn));
            Recipe recipe = MendRecipe(Carrying.NameOf(mem.Worn));
            List<StructureRecord> benches = StationPick.Benches(context.Colony, context.Job, context.Villager,
                recipe, mem.Worn.m_quality, out _, out string detail);
            StructureRecord bench = benches.Find(b => b.Id == context.State.Target);
            if (bench == null)
            {
                if (benches.Count == 0) return Done(context, mem, "no free " + detail + " to mend " + label, out activity);
                return JobTrip.Commit(context, mem, benches[0].Id, "off to mend " + label, out activity);
            }

            GameObject piece = Records.Instance(bench.Id);
            if (piece == null || !CraftProbe.TryFind(piece, out CraftStation station)
                || !JobTrip.Within(context, mem, station.Position, BenchReach, piece))
                return Walk(context, mem, bench, piece, label, out activity);

            context.Walk.Forget();
            station.PokeInUse();
            context.Animation?.Crafting(station.UseAnimation);
            context.Villager.FaceTowards(station.Position, context.DeltaTime);
            if (!mem.Pace.Due)
            {
                activity = "mending " + label;
                return JobResult.Running;
            }
            mem.Pace.Rearm(SecondsPerPiece / VillagerSkills.Factor(context.Villager, Skill.Crafting));

            mem.Worn.m_durability = mem.Worn.GetMaxDurability();
            bag.Changed(false, false);
            ChronicleLog.Note(context.Villager, ChronicleSection.Made, Carrying.NameOf(mem.Worn), 1);
            VillagerSkills.Gain(context.Villager, Skill.Crafting, 2f);
            context.State.MarkProgress();
            Turns.Served(bench.Id);
            Report.Say(context.State.Name + " mended " + label + ".");
            return Done(context, mem, "mended " + label, out activity, true);
        }

        // -----------------------------------------------------------------------------------
        // Fires and what is held

        /// <summary>
        /// Keeps lit the fire under a bench of the job's places that needs one, while something
        /// listed is wanted of it. Null when no bench wants its fire seen to.
        /// </summary>
        internal static JobResult? Fires(JobContext context, out string activity)
        {
            activity = string.Empty;
            if (context.Villager == null || context.Colony == null || context.Job == null) return null;
            Settlement colony = (Settlement)context.Colony;
            if (!colony.IsValid) return null;
            List<WorkArea> areas = WorkArea.AllFor(colony, context.Job, context.Villager);
            foreach (StructureRecord record in SettlementIndex.Crafting(colony))
            {
                if (!record.WorkableIn(colony) || !record.Settings.InService) continue;
                GameObject piece = Records.Instance(record.Id);
                CraftingStation bench = piece != null ? piece.GetComponentInChildren<CraftingStation>(true) : null;
                if (bench == null || !bench.m_craftRequireFire || !WorkArea.AnyContains(areas, piece.transform.position)) continue;
                bool wanted = Wanted(colony, context.Job, record.Prefab);
                JobResult? fire = StationFire.Tend(context, record.Id, record.Name, bench, wanted, Mem(context),
                    Skill.Crafting, out string doing, out _);
                if (fire == JobResult.Running)
                {
                    activity = doing;
                    return fire;
                }
            }
            return null;
        }

        /// <summary>Whether a line of the job that this kind of bench makes is still wanted.</summary>
        private static bool Wanted(Settlement colony, JobDefinition job, string prefab)
        {
            List<CraftOption> made = CraftCatalogue.ForStructure(prefab);
            foreach (Lines.JobLine line in job.Lines)
            {
                if (made.Exists(option => option.Item == line.Item)
                    && (job.ForOrder || KolonyStock.Wanted(colony, line.Item))) return true;
            }
            return false;
        }

        /// <summary>
        /// Whether what the villager holds of this item is spoken for by the piece under way: the
        /// worn piece being mended, or a material the recipe spends - while it is all they carry
        /// for delivery, or while they hold their bench.
        /// </summary>
        internal static bool Reserved(Colony colony, Villager villager, string prefab)
        {
            if (villager == null || string.IsNullOrEmpty(prefab)) return false;
            CraftMemory mem = villager.Memory.Of<CraftMemory>();
            VillagerState state = villager.State;
            string subject = mem.Worn != null ? Carrying.NameOf(mem.Worn) : string.Empty;
            bool needed = mem.Recipe != null && Needs(mem.Recipe).Exists(need => need.Item == prefab);
            bool sole = state.IsValid && state.Cargo == prefab;
            bool claim = state.IsValid && !state.Target.IsNone() && mem.Walking == state.Target;
            return ReservationRules.Reserves(mem.Mend, subject, prefab, needed, sole, claim);
        }
    }
}
