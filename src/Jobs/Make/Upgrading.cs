/*
 * Moves one villager through raising one item copy by a single quality step per completed upgrade.
 * Each Tick call picks the copy, finds a recipe and a bench that can serve, fetches missing
 * materials, walks to the bench, and spends on a paced timer. Progress between calls lives in
 * UpgradeMemory on the villager, and a change of item, target or own drops it. Every give-up goes
 * through Skip, which hands the caller a LineWhy. A finished upgrade also drops the memory, so the
 * next call picks a fresh lowest copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ItemData = ItemDrop.ItemData;
using Jalnolor.Colonies;
using Jalnolor.Colonies.Stations;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Jobs.Craft;
using Jalnolor.Jobs.Gather;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs.Make
{
    /// <summary>How one villager feeds a bench until his copies are the best they can make.</summary>
    internal static class Upgrading
    {
        /// <summary>
        /// Base seconds per upgrade, divided at 795 by the crafting skill factor. It is also passed
        /// as the range argument to the walking and arrival calls.
        /// </summary>
        private const float SecondsPerUpgrade = 2.5f;

        /// <summary>What goes onto the way to the bench: the work's own memory, since a
        /// villager mid-upgrade has no other reason to be going there.</summary>
        internal sealed class UpgradeMemory : JobTrip.TripMemory
        {
            /// <summary>
            /// Item, Target and Own key the memory: if any of them differs on the next Tick, the
            /// memory is dropped and rebuilt.
            /// </summary>
            internal string Item = string.Empty;
            internal int Target;
            internal bool Own;
            /// <summary>
            /// The exact inventory entry being raised, held by reference so the quality change at
            /// 804 lands on the item itself.
            /// </summary>
            internal ItemData Copy;
        }

        private static UpgradeMemory Mem(JobContext context) => context.Villager.Memory.Of<UpgradeMemory>();

        /// <summary>True while this villager has a copy in hand and is standing at a bench.</summary>
        internal static bool Under(JobContext context) => Mem(context).Copy != null;

        /// <summary>Puts the copy back and lets it be somebody's again.</summary>
        internal static void Drop(JobContext context)
        {
            // Forgetting the memory also releases Copy, so a later Tick has to pick a copy again.
            context.Villager.Memory.Forget<UpgradeMemory>();
            context.Animation?.Crafting(0);
        }

        /// <summary>One pass of the upgrade work: pick a copy, fetch the materials,
        /// walk to the bench, work, repeat next time round.</summary>
        internal static JobResult Tick(JobContext context, string item, int target, bool own, out string activity, out Jalnolor.Jobs.Lines.LineWhy why)
        {
            why = Jalnolor.Jobs.Lines.LineWhy.None;

            UpgradeMemory mem = Mem(context);
            if (mem.Item != item || mem.Target != target || mem.Own != own)
            {
                // The work changed, so the old copy and its trip are let go before the new key is
                // written.
                Drop(context);

                // Read again because Drop forgot the old memory object, and writes to that old
                // reference would no longer be seen.
                mem = Mem(context);
                mem.Item = item;
                mem.Target = target;
                mem.Own = own;
            }

            Inventory bag = context.Bag != null ? context.Bag.GetInventory() : null;
            Inventory gear = context.Villager.Gear();
            // Without a bag nothing can be fetched or spent, so this is reported as missing
            // materials.
            if (bag == null)
            {
                return Skip(context, "no bag", Jalnolor.Jobs.Lines.LineWhy.NoMaterials, out activity, out why);
            }

            // A copy is picked again when none is held, or when the held one is no longer where it
            // should be: gear for own work, the bag otherwise.
            if (mem.Copy == null
                || !(own ? gear != null && gear.ContainsItem(mem.Copy) : bag.ContainsItem(mem.Copy)))
            {
                mem.Copy = Lowest(own ? gear : bag, item, target);
                if (mem.Copy == null)
                {
                    if (own)
                    {
                        // Own work never fetches from chests; it only upgrades what the villager
                        // already wears or carries.
                        return Skip(context, "nothing of mine to upgrade", Jalnolor.Jobs.Lines.LineWhy.None, out activity, out why);
                    }

                    // Nothing in hand: fetch the gear itself before any material is asked for.
                    JobResult? made = Errand.Fetch(context.Villager, context.Colony, context.Bag, context.Walk, context.State, context.DeltaTime,
                        inside => Lowest(inside, item, target),
                        ItemCatalogue.Label(item) + " to upgrade", out activity, 1);
                    // A value here means the fetch errand is still under way or just ended; only
                    // when it gives nothing does the work skip.
                    if (made.HasValue)
                    {
                        return made.Value;
                    }

                    return Skip(context, "none in the chests to upgrade", Jalnolor.Jobs.Lines.LineWhy.None, out activity, out why);
                }

                // Only a copy taken from the bag is noted as cargo; gear being upgraded for its
                // owner is not.
                if (!own)
                {
                    context.State.AddCargo(item);
                }
            }

            // The next step up: a copy at quality 2 asks for a recipe that makes quality 3.
            int quality = mem.Copy.m_quality + 1;
            Recipe recipe = RecipeFor(context, item, quality, out List<StructureRecord> benches, out Jalnolor.Jobs.Lines.LineWhy why2);
            if (recipe == null)
            {
                // An empty reason from RecipeFor is reported as no station.
                return Skip(context, "no bench can upgrade it", why2 == Jalnolor.Jobs.Lines.LineWhy.None ? Jalnolor.Jobs.Lines.LineWhy.NoStation : why2, out activity, out why);
            }

            // Per-material costs for this one step; Missing gives the first material the bag falls
            // short on, or an empty string.
            List<CraftNeed> needs = Needs(recipe, quality);
            string missing = CraftPlan.Missing(needs, need => Spending.Held(bag, need));
            if (missing.Length > 0)
            {
                int held = Jalnolor.Colonies.Stock.Fetchable(context.Colony, missing);
                int needed = needs.Find(n => n.Item == missing).Amount;
                // For example, if the step needs 10 wood, the bag holds 4 and the chests hold 3,
                // then 4 + 3 is below 10, so the work skips without walking anywhere.
                if (Spending.Held(bag, missing) + held < needed)
                {
                    return Skip(context, "no " + ItemCatalogue.Label(missing) + " in any chest", Jalnolor.Jobs.Lines.LineWhy.NoMaterials, out activity, out why);
                }

                // Fetch the very amount this copy's next step spends, taking what it already
                // holds off that.
                JobResult? fetched = Errand.Fetch(context.Villager, context.Colony, context.Bag, context.Walk, context.State, context.DeltaTime,
                    inside => StructureInventory.Find(inside, missing),
                    ItemCatalogue.Label(missing), out activity,
                    Math.Max(1, needed - Spending.Held(bag, missing)));
                // With 8 wood in chests instead, the fetch asks for max(1, 10 - 4) = 6.
                if (fetched.HasValue)
                {
                    return fetched.Value;
                }

                return Skip(context, "no " + ItemCatalogue.Label(missing) + " in any chest", Jalnolor.Jobs.Lines.LineWhy.NoMaterials, out activity, out why);
            }

            // The bench this villager already targets, if it is still among those that can serve.
            StructureRecord bench = benches.Find(b => b.Id == context.State.Target);
            if (bench == null)
            {
                // With no bench already targeted, the first candidate bench is committed to, and
                // the next Tick finds it through the target.
                return benches.Count == 0
                    ? Skip(context, "every bench that can is busy", Jalnolor.Jobs.Lines.LineWhy.StationBusy, out activity, out why)
                    : JobTrip.Commit(context, mem, benches[0].Id, "off to upgrade " + ItemCatalogue.Label(item), out activity);
            }

            // The live bench, for its exact place and what it looks like in use. When it is
            // not loaded, only its ZDO gives the place worth the walk.
            GameObject piece = Records.Instance(bench.Id);
            // An unloaded bench has no CraftStation to read, so the villager walks toward its
            // saved ZDO position until it loads.
            if (piece == null || !CraftProbe.TryFind(piece, out CraftStation station))
            {
                ZDO zdo = Records.Zdo(bench.Id);
                if (zdo == null)
                {
                    return Skip(context, "the bench is gone", Jalnolor.Jobs.Lines.LineWhy.StationBusy, out activity, out why);
                }

                if (context.Walk.MoveTowards(zdo.GetPosition(), SecondsPerUpgrade, run: false, context.DeltaTime) == MoveResult.PathFailed)
                {
                    return Skip(context, "cannot get to the bench", Jalnolor.Jobs.Lines.LineWhy.StationBusy, out activity, out why);
                }

                return JobOutcomes.Running("off to upgrade " + ItemCatalogue.Label(item), out activity);
            }

            if (!JobTrip.Within(context, mem, station.Position, SecondsPerUpgrade))
            {
                // If the villager cannot reach the bench, the target is cleared and the turn
                // skips, but the copy stays in memory.
                return JobTrip.Approach(context, mem, station.Position, SecondsPerUpgrade,
                    "off to upgrade " + ItemCatalogue.Label(item), bench.Id, (out string blocked) =>
                    {
                        context.State.ClearTarget();
                        return JobOutcomes.Skipped(context.State, "cannot get there", out blocked);
                    }, out activity, null);
            }

            // At the bench: walking stops, the station is marked in use, and the crafting
            // animation plays while the villager faces the station.
            context.Walk.Forget();
            station.PokeInUse();
            context.Animation?.Crafting(station.UseAnimation);
            context.Villager.FaceTowards(station.Position, context.DeltaTime);

            // Pace spaces the upgrades apart. For example, 2.5 s with a skill factor of 1.25
            // rearms for 2 s.
            if (!mem.Pace.Due)
            {
                activity = "upgrading " + ItemCatalogue.Label(item) + " to ★" + quality;
                return JobResult.Running;
            }

            mem.Pace.Rearm(SecondsPerUpgrade / VillagerSkills.Factor(context.Villager, Skill.Crafting));

            // A failed spend clears the target but keeps running, so the next Tick checks the
            // materials and the bench again.
            if (!Spend(context, recipe, quality, bag))
            {
                context.State.ClearTarget();
                activity = "could not spend the materials";
                return JobResult.Running;
            }

            // The new quality takes effect first, so GetMaxDurability gives the repaired
            // durability for that quality.
            mem.Copy.m_quality = quality;
            mem.Copy.m_durability = mem.Copy.GetMaxDurability();
            // Both inventories are marked changed because the copy may sit in either of them.
            bag.Changed(runAnimEffects: false, senderOnly: false);
            gear?.Changed(runAnimEffects: false, senderOnly: false);

            string done = ItemCatalogue.Label(item);
            Report.Say($"{context.State.Name} upgraded {(own ? "their " : string.Empty)}{done} to ★{quality}.");
            ChronicleLog.Note(context.Villager, ChronicleSection.Made, item, 1);
            VillagerSkills.Gain(context.Villager, Skill.Crafting, 4f);
            Turns.Served(bench.Id);

            // After a success, the target and memory are cleared, so the next Tick picks the
            // lowest copy again, which may be the same one.
            context.State.ClearTarget();
            Drop(context);
            return JobOutcomes.Completed(context.State, "upgraded " + done + " to ★" + quality, out activity);
        }

        /// <summary>The lowest-quality copy still below both the target and its own
        /// ceiling, so it can still advance.</summary>
        internal static ItemData Lowest(Inventory inventory, string item, int target)
        {
            if (inventory == null)
            {
                return null;
            }

            ItemData picked = null;
            foreach (ItemData data in inventory.GetAllItems())
            {
                // Entries are matched by drop prefab name, and entries without shared data are
                // passed over.
                if (data?.m_dropPrefab == null || data.m_shared == null || PrefabNames.Of(data.m_dropPrefab) != item)
                {
                    continue;
                }

                // A copy must still be below both the target and the item's own maximum quality.
                if (!UpgradeRules.Below(data.m_quality, target, data.m_shared.m_maxQuality))
                {
                    continue;
                }

                // The lowest quality wins, and on a tie the first one found is kept.
                if (picked == null || data.m_quality < picked.m_quality)
                {
                    picked = data;
                }
            }

            return picked;
        }

        /// <summary>A recipe that upgrades `item` to `quality`, at a bench someone is
        /// free to serve.</summary>
        private static Recipe RecipeFor(JobContext context, string item, int quality, out List<StructureRecord> benches, out Jalnolor.Jobs.Lines.LineWhy why)
        {
            benches = new List<StructureRecord>();
            why = Jalnolor.Jobs.Lines.LineWhy.NoStation;
            // Own work picks benches without this job, so the job's own bench choice does not
            // apply to it.
            JobDefinition borrowed = Mem(context).Own ? null : context.Job;

            // The first recipe with any serving bench wins. If none has one, why keeps the last
            // recipe's reason, starting from no station.
            foreach (Recipe recipe in CraftCatalogue.UpgradeRecipesFor(item))
            {
                List<StructureRecord> candidates = StationPick.Benches(context.Colony, borrowed, context.Villager,
                    recipe, quality, out Jalnolor.Jobs.Lines.LineWhy whyNot, out string _);
                if (candidates.Count > 0)
                {
                    benches = candidates;
                    why = Jalnolor.Jobs.Lines.LineWhy.None;
                    return recipe;
                }

                why = whyNot;
            }

            return null;
        }

        /// <summary>What one upgrade to `quality` costs, per material.</summary>
        internal static List<CraftNeed> Needs(Recipe recipe, int quality)
        {
            List<CraftNeed> needs = new List<CraftNeed>();
            if (recipe?.m_resources == null)
            {
                return needs;
            }

            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                // Amounts come from the quality-specific cost, and any material that costs nothing
                // at this step is left out.
                int amount = CraftCatalogue.Spends(requirement, quality);
                if (amount > 0)
                {
                    needs.Add(new CraftNeed(requirement.m_resItem.gameObject.name, amount));
                }
            }

            return needs;
        }

        private static bool Spend(JobContext context, Recipe recipe, int quality, Inventory bag)
        {
            // All amounts are checked before anything is removed, so a shortfall found here takes
            // nothing from the bag.
            foreach (CraftNeed need in Needs(recipe, quality))
            {
                if (Spending.Held(bag, need.Item) < need.Amount)
                {
                    return false;
                }
            }

            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                int amount = CraftCatalogue.Spends(requirement, quality);
                if (amount <= 0)
                {
                    continue;
                }

                // Removal goes by the item's shared name, not its prefab name, and the count is
                // measured before and after to see how much actually left the bag.
                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                int was = Spending.HeldByName(bag, name);
                bag.RemoveItem(name, amount);
                int now = Spending.HeldByName(bag, name);

                // A remove that did not take the whole amount would be a half spent upgrade,
                // so it stops here.
                if (was - now < amount)
                {
                    Log.Warning(
                        $"[make] {context.State.Name} could not spend {amount} {name} ({was} to {now}); nothing was upgraded.");
                    return false;
                }

                ChronicleLog.Note(context.Villager, ChronicleSection.Used,
                    requirement.m_resItem.gameObject.name, amount);
            }

            return true;
        }

        /// <summary>
        /// Every give-up sets its reason, clears the target and drops the memory, which also
        /// releases any picked copy.
        /// </summary>
        private static JobResult Skip(JobContext context, string reason, Jalnolor.Jobs.Lines.LineWhy reasonWhy, out string activity, out Jalnolor.Jobs.Lines.LineWhy why)
        {
            why = reasonWhy;
            context.State.ClearTarget();
            Drop(context);
            return JobOutcomes.Skipped(context.State, reason, out activity);
        }
    }
}
