/*
 * Runs a villager's supply trip. When the bag fills past a configured share, or a tool run is set,
 * the villager walks home and files its cargo into the Kolony. Items nothing at home wants go to
 * overflow, and a missing tool is fetched before the run ends. Tick starts a run through SetOff or
 * Trigger, then drives Step, which asks SupplyRules.Next for an action from facts about the
 * colony, arrival and what can be delivered. The leg lives on VillagerState, and per-villager
 * SupplyMemory keeps the retry time and whether anything was filed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.IO;
using System.Reflection.Emit;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;

namespace Jalnolor.Party
{
    internal static class SupplyRules
    {
        // decides, it does not read clocks: the retry after a run that filed nothing is the caller's
        internal static bool ShouldRun(float usedFraction, float threshold, int cargoCount,
            bool alreadyRunning, bool coolingDown)
        {
            // Any blocker outweighs fullness, and zero cargo never starts a run, even with a full
            // bag. Example: 0.8 used against a threshold of 0.75 with 3 cargo items runs.
            if (alreadyRunning || coolingDown || cargoCount <= 0) return false;
            return usedFraction >= threshold;
        }

        /// <summary>
        /// All four must hold: the villager is blocked, the Kolony has the tool, no fetch is under
        /// way and no cooldown is running.
        /// </summary>
        internal static bool ShouldFetchTool(bool blocked, bool kolonyHasOne, bool alreadyGone,
            bool coolingDown) => blocked && kolonyHasOne && !alreadyGone && !coolingDown;

        /// <summary>
        /// GoingHome walks until at home, then files. Filing repeats File while anything is
        /// deliverable and ends otherwise. No colony, or any other leg, ends the run and resets the
        /// leg to None.
        /// </summary>
        internal static SupplyStep Next(SupplyLeg leg, SupplyFacts facts)
        {
            if (!facts.HasColony) return new SupplyStep(SupplyAction.EndRun, SupplyLeg.None);
            switch (leg)
            {
                case SupplyLeg.GoingHome:
                    return facts.AtHome
                        ? new SupplyStep(SupplyAction.File, SupplyLeg.Filing)
                        : new SupplyStep(SupplyAction.WalkHome, SupplyLeg.GoingHome);
                case SupplyLeg.Filing:
                    return facts.HasDeliverable
                        ? new SupplyStep(SupplyAction.File, SupplyLeg.Filing)
                        : new SupplyStep(SupplyAction.EndRun, SupplyLeg.None);
                default:
                    return new SupplyStep(SupplyAction.EndRun, SupplyLeg.None);
            }
        }
    }

    /// <summary>
    /// The three measurements Step takes each tick and hands to SupplyRules.Next.
    /// </summary>
    internal readonly struct SupplyFacts
    {
        internal SupplyFacts(bool hasColony, bool atHome, bool hasDeliverable)
        {
            HasColony = hasColony;
            AtHome = atHome;
            HasDeliverable = hasDeliverable;
        }

        internal bool HasColony { get; }
        internal bool AtHome { get; }
        internal bool HasDeliverable { get; }
    }

    /// <summary>
    /// The action to take now and the leg to store for the next tick.
    /// </summary>
    internal readonly struct SupplyStep
    {
        internal SupplyStep(SupplyAction action, SupplyLeg next)
        {
            Action = action;
            Next = next;
        }

        internal SupplyAction Action { get; }
        internal SupplyLeg Next { get; }
    }

    internal static class SupplyRun
    {
        /// <summary>
        /// A run counts as suspended while the state is valid and holds any leg other than None.
        /// </summary>
        internal static bool IsSuspended(Jalnolor.Villagers.VillagerState state) =>
            state.IsValid && state.SupplyLeg != SupplyLeg.None;

        /// <summary>
        /// Returns true while the run owns the villager this tick, with doing set to a status line;
        /// false leaves the villager to other behaviour. Control needs a party whose facts send
        /// supplies home, plus either a tool run or the SupplyRunner role.
        /// </summary>
        internal static bool Tick(Villager villager, Colony colony, Jalnolor.Villagers.VillagerState state,
            Container bag, VillagerWalk walk, VillagerAnimation animation, float deltaTime, out string doing)
        {
            doing = string.Empty;
            if (villager == null || bag == null || !state.IsValid) return false;
            // Kind and tier are discarded here; only whether a tool run is set matters.
            bool onRun = state.OnToolRun(out _, out _);
            bool controlled = state.InAParty && state.PartyFacts.SupplyRunsHome &&
                              (onRun || PartyRoles.Has(state.PartyRoles, PartyRole.SupplyRunner));
            if (state.SupplyLeg == SupplyLeg.None)
            {
                // With no leg yet, a tool run sets off at once, whatever the bag holds; otherwise
                // Trigger judges the bag.
                if (controlled && onRun) return SetOff(state, walk, colony, villager, out doing);
                return controlled && Trigger(villager, colony, state, bag, walk, out doing);
            }
            // Control lost mid-run, through leaving the party or losing the role, clears the leg
            // so the run does not resume.
            if (!controlled) { state.SetSupplyLeg(SupplyLeg.None); return false; }
            return Step(villager, colony, state, bag, walk, animation, deltaTime, out doing);
        }

        private static bool SetOff(Jalnolor.Villagers.VillagerState state, VillagerWalk walk,
            Colony colony, Villager villager, out string doing)
        {
            doing = string.Empty;
            // Aboard a ship the run does not start, and a later Tick tries again.
            if (Sailing.IsAboard(state)) return false;
            // With no colony there is nowhere to go, so the tool run is cleared instead of being
            // kept waiting.
            if (colony == null)
            {
                state.SetToolRun(false, ToolKind.Axe, 0);
                return false;
            }
            state.SetSupplyLeg(SupplyLeg.GoingHome);
            walk.NewLeg();
            state.OnToolRun(out ToolKind kind, out _);
            doing = "off home for " + Called(kind) + ", filing my bag there";
            return true;
        }

        /// <summary>
        /// The result always holds an article and a space, which ToolFor relies on when it strips
        /// the article.
        /// </summary>
        private static string Called(ToolKind kind) => kind == ToolKind.Pickaxe ? "a pickaxe"
            : kind == ToolKind.Axe ? "an axe" : "a tool";

        private static bool Trigger(Villager villager, Colony colony, Jalnolor.Villagers.VillagerState state,
            Container bag, VillagerWalk walk, out string doing)
        {
            doing = string.Empty;
            if (Sailing.IsAboard(state)) return false;
            Inventory inventory = bag.GetInventory();
            if (inventory == null) return false;
            // Capacity is taken as four rows of six slots. Example: 6 empty slots give 1 - 6/24 =
            // 0.75 used.
            int size = 4 * 6;
            float usedFraction = 1f - (float)inventory.GetEmptySlots() / size;
            int cargoCount = Carrying.Cargo(inventory, state.Cargo).Count;
            SupplyMemory memory = villager.Memory.Of<SupplyMemory>();
            Memory mind = memory.Mind;
            float threshold = ModConfig.SupplyRunThreshold.Value;
            // NextRunAt is set by End after a run that filed nothing.
            bool coolingDown = Time.time < mind.NextRunAt;
            // alreadyRunning is false because Tick calls Trigger only when no leg is set.
            if (!SupplyRules.ShouldRun(usedFraction, threshold, cargoCount, false, coolingDown)) return false;
            if (colony == null)
            {
                Chatter.Say("[supply] " + villager.Id, villager.DisplayName() + "'s bag is full, and it has no Kolony to carry it to");
                // With no colony this returns false on each tick and the bag stays full.
                return false;
            }
            // marks only when the run sets off: the journal squelches a repeat by the same key, so a
            // mark that preceded this check kept later run's file walks out of the bubble all day
            Chatter.Forget("[supply] " + villager.Id);
            // Each run starts with FiledAnything false, so End can tell whether this run filed
            // something.
            mind.FiledAnything = false;
            // Memory is a struct, so the edited copy must be stored back for the change to last.
            memory.Mind = mind;
            state.SetSupplyLeg(SupplyLeg.GoingHome);
            walk.NewLeg();
            doing = "off home with a full bag";
            return true;
        }

        private static bool Step(Villager villager, Colony colony, Jalnolor.Villagers.VillagerState state,
            Container bag, VillagerWalk walk, VillagerAnimation animation, float deltaTime, out string doing)
        {
            doing = string.Empty;
            SupplyMemory memory = villager.Memory.Of<SupplyMemory>();
            Memory mind = memory.Mind;
            // Read once per tick and shared by LeaveBeside and File.
            List<ItemDrop.ItemData> carried = Carrying.Cargo(bag.GetInventory(), state.Cargo);
            // judged on the walk, not on the step that will END the run: EndRun on arrival left the
            // tool need with no errand and filed whatever happened to be in the bag
            bool atHome = colony != null && Utils.DistanceXZ(villager.transform.position,
                colony.transform.position) <= colony.EffectiveRadius;
            // Only whether some carried item has a place at home matters; the place found is
            // discarded.
            bool hasDeliverable = colony != null && carried.Count > 0 &&
                                  Selection.FirstDeliverable(colony, carried, villager.transform.position,
                                      villager, out _, out _);
            // At home with cargo but nothing deliverable, unwanted items go to overflow one per
            // tick. Only when none can be handed over does the step fall through to the rules.
            if (atHome && carried.Count > 0 && !hasDeliverable &&
                LeaveBeside(villager, colony, state, bag, walk, animation, carried, deltaTime, ref mind, out doing)) return true;
            SupplyStep step = SupplyRules.Next(state.SupplyLeg,
                new SupplyFacts(colony != null, atHome, hasDeliverable));
            // A run that would end at home during a tool run goes to ToolFor instead, so the tool
            // is sought first. The leg is left to ToolFor in that case.
            if (step.Action == SupplyAction.EndRun && atHome && state.OnToolRun(out ToolKind kind, out int tier))
                return ToolFor(villager, colony, state, bag, walk, deltaTime, kind, tier, out doing);
            // The next leg is stored before acting, so EndRun has already set it to None when End
            // runs.
            state.SetSupplyLeg(step.Next);
            switch (step.Action)
            {
                case SupplyAction.WalkHome:
                    return WalkHome(villager, colony, state, walk, deltaTime, ref mind, out doing);
                case SupplyAction.File:
                    return File(villager, colony, state, bag, walk, animation, carried, deltaTime, ref mind, out doing);
                default:
                    End(villager, ref mind);
                    return false;
            }
        }

        // at home, the leg's reason: the tool, if the Kolony has one and the bag does not
        private static bool ToolFor(Villager villager, Colony colony, Jalnolor.Villagers.VillagerState state,
            Container bag, VillagerWalk walk, float deltaTime, ToolKind kind, int tier, out string doing)
        {
            doing = string.Empty;
            // The errand runs only when the bag lacks a fitting tool; a villager already holding
            // one ends at once.
            if (GearView.Tool(villager, bag, kind, tier) == null)
            {
                JobResult? step = ToolErrand.Run(villager, colony, walk, state, deltaTime, kind, out string errandDoing, tier);
                // While the errand is busy the leg is held at Filing. On the next tick Step files
                // anything deliverable first, and otherwise comes back here through EndRun.
                if (ErrandRules.Busy(step))
                {
                    state.SetSupplyLeg(SupplyLeg.Filing);
                    doing = errandDoing;
                    return true;
                }
                // A second look tells whether the errand brought a tool. The message strips the
                // article, so "an axe" becomes "axe".
                if (GearView.Tool(villager, bag, kind, tier) == null)
                    Chatter.Say("[supply] " + villager.Id, villager.DisplayName() + " found no " +
                        Called(kind).Substring(Called(kind).IndexOf(' ') + 1) + " at home good enough");
            }
            // The tool run and the leg are cleared whether or not a tool was found, so the
            // villager does not loop back for it.
            state.SetToolRun(false, ToolKind.Axe, 0);
            state.SetSupplyLeg(SupplyLeg.None);
            SupplyMemory memory = villager.Memory.Of<SupplyMemory>();
            Memory mind = memory.Mind;
            // Reset without calling End, so no retry delay follows a tool run.
            mind.FiledAnything = false;
            memory.Mind = mind;
            return false;
        }

        private static bool WalkHome(Villager villager, Colony colony, Jalnolor.Villagers.VillagerState state,
            VillagerWalk walk, float deltaTime, ref Memory mind, out string doing)
        {
            // A stuck trip ends the whole run: leg and tool run are cleared, End sets the retry
            // delay if nothing was filed, and the walk stops.
            if (JobOutcomes.TripStuck(walk))
            {
                Chatter.Say("[supply] " + villager.Id, villager.DisplayName() + " couldn't get its load home");
                state.SetSupplyLeg(SupplyLeg.None);
                state.SetToolRun(false, ToolKind.Axe, 0);
                End(villager, ref mind);
                walk.Stop();
                doing = string.Empty;
                return false;
            }
            // Arrival is not read from this result; Step's distance check against the colony
            // radius decides when the leg changes.
            Reached reachedHome = Reaching.Step(walk, villager.transform.position, colony.transform.position,
                0f, Approach.ReachOf(colony.gameObject, 5f), deltaTime, false, false, colony.gameObject);
            // NoPath keeps the run going, returning true with a searching status.
            if (reachedHome == Reached.NoPath) { doing = "looking for a way home"; return true; }
            doing = state.OnToolRun(out ToolKind kind, out _)
                ? "going home for " + Called(kind) : "carrying the load home";
            return true;
        }

        private static bool File(Villager villager, Colony colony, Jalnolor.Villagers.VillagerState state,
            Container bag, VillagerWalk walk, VillagerAnimation animation, List<ItemDrop.ItemData> carried,
            float deltaTime, ref Memory mind, out string doing)
        {
            // Under a gather order, carried items on the order that the Kolony already stores
            // enough of go to overflow, one per tick, before normal filing.
            GatherOrder order = OrderPlan.OrderOf(state);
            if (order != null)
            {
                Inventory inventory = bag.GetInventory();
                foreach (ItemDrop.ItemData item in carried)
                {
                    string name = Carrying.NameOf(item);
                    // A line below zero means the item is not on the order.
                    if (order.LineOf(name) < 0 || !KolonyStock.StoredEnough(colony, name)) continue;
                    // When overflow will not take this item, the next one is tried.
                    if (!Overflow.Hold(villager, inventory, item)) continue;
                    // the list only when the last of this kind came out of the bag
                    if (!inventory.GetAllItems().Exists(held => Carrying.NameOf(held) == name))
                        state.DropCargo(name);
                    mind.FiledAnything = true;
                    villager.Memory.Of<SupplyMemory>().Mind = mind;
                    doing = "handing what we have enough of to the Kolony's overflow";
                    return true;
                }
            }
            // busy keeps the villager under the run's control; filed says something was put away
            // this tick.
            bool busy = CargoFiling.File(villager, colony, state, bag, walk, animation,
                carried, deltaTime, out bool filed, out doing);
            if (filed)
            {
                mind.FiledAnything = true;
                villager.Memory.Of<SupplyMemory>().Mind = mind;
            }
            // On false the leg stays Filing, and the next Step decides again from fresh facts.
            return busy;
        }

        // an item no place at home wants is handed to the Kolony's overflow
        private static bool LeaveBeside(Villager villager, Colony colony, Jalnolor.Villagers.VillagerState state,
            Container bag, VillagerWalk walk, VillagerAnimation animation, List<ItemDrop.ItemData> carried,
            float deltaTime, ref Memory mind, out string doing)
        {
            doing = string.Empty;
            Inventory inventory = bag.GetInventory();
            foreach (ItemDrop.ItemData item in carried)
            {
                string kind = Carrying.NameOf(item);
                // Items that have any place at home are left for normal filing; only items nothing
                // accepts are handed over.
                if (Selection.WhereFor(colony, kind, villager.transform.position, villager, item) != null) continue;
                if (!Overflow.Hold(villager, inventory, item)) continue;
                // only when that was the last of this kind - leaving it on the list with none in
                // hand strands it on the road with no one able to place what it says it carries
                if (!inventory.GetAllItems().Exists(other => Carrying.NameOf(other) == kind))
                    state.DropCargo(kind);
                // One item per call; the next tick hands over the next.
                mind.FiledAnything = true;
                villager.Memory.Of<SupplyMemory>().Mind = mind;
                doing = "handing it to the Kolony's overflow";
                return true;
            }
            return false;
        }

        private static void End(Villager villager, ref Memory mind)
        {
            // A run that filed nothing delays the next Trigger by the configured retry seconds and
            // says so. A run that filed something sets no new delay.
            if (!mind.FiledAnything)
            {
                mind.NextRunAt = Time.time + ModConfig.SupplyRetrySeconds.Value;
                Chatter.Say("[supply] " + villager.Id, villager.DisplayName() + " found no chest that wanted its load");
            }
            // Reset here, and also by Trigger, since SetOff starts a tool run without resetting
            // it.
            mind.FiledAnything = false;
            villager.Memory.Of<SupplyMemory>().Mind = mind;
        }

        /// <summary>
        /// Holder found through villager.Memory, so the struct lasts between ticks.
        /// </summary>
        internal sealed class SupplyMemory
        {
            internal Memory Mind;
        }

        internal struct Memory
        {
            /// <summary>
            /// The Time.time before which Trigger will not start a run.
            /// </summary>
            internal float NextRunAt;
            internal bool FiledAnything;
        }
    }
}
