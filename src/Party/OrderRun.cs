using System;
using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Resources;
using UnityEngine;

namespace Jalnolor.Party
{
    /// <summary>
    /// What a party sent out on a gathering order does: which workers take the order, when a rung
    /// reads dry, what the workers hand over at home, and the tools they fetch before setting out.
    /// </summary>
    internal static class OrderRun
    {
        /// <summary>
        /// Seconds a rung must read off before it is latched dry.
        /// </summary>
        internal const float DrySeconds = 30f;

        /// <summary>
        /// Unused by the code shown here; DrySeconds is the window Look applies.
        /// </summary>
        private const float DryFreshSeconds = 15f;

        // When each rung of an expedition first read off, per expedition.
        private static readonly Dictionary<string, float[]> DrySince = new Dictionary<string, float[]>();

        // Whether each rung has been latched dry, per expedition.
        private static readonly Dictionary<string, bool[]> DryLatched = new Dictionary<string, bool[]>();

        // What a trip's workers delivered, per expedition, folded into Brought once the party is back.
        // Volatile on purpose: nothing trusts a trip's count across a save.
        private static readonly Dictionary<string, int[]> Delivered = new Dictionary<string, int[]>();

        /// <summary>
        /// Static constructor, so the reset hook is registered once, before any clock is read or
        /// written.
        /// </summary>
        static OrderRun()
        {
            // The clocks are keyed by expedition id: a fresh world must not inherit a dry clock
            // from the last one.
            WorldScoped.OnReset(() => { DrySince.Clear(); DryLatched.Clear(); Delivered.Clear(); ToolTried.Clear(); });
        }

        /// <summary>Drops an expedition's clocks and, when it is an order's end, its gather latches.</summary>
        internal static void Forget(string id)
        {
            // Removing a missing key is a no-op, so Forget can be called for an expedition that
            // never read dry.
            DrySince.Remove(id);
            DryLatched.Remove(id);
            if (!string.IsNullOrEmpty(id))
            {
                // Order jobs already carry their own id as the latch key; any other expedition is
                // keyed under an "exp:" prefix, so both forms end in ":gather" and match what
                // LineLatches was given.
                Jobs.Lines.LineLatches.Forget((OrderPlan.IsOrderJob(id) ? id : "exp:" + id) + ":gather");
            }
        }

        /// <summary>
        /// Drops an expedition's per-trip counts too, for a record that is going away.
        /// </summary>
        internal static void ForgetAll(string id)
        {
            // Forget alone keeps Delivered, so a trip's count can still be folded after its dry
            // clocks are dropped; ForgetAll is for when nothing of the record will be read again.
            Forget(id);
            Delivered.Remove(id);
        }

        /// <summary>
        /// How a party's gathering looks right now.
        /// </summary>
        internal static OrderTrip Look(ExpeditionRecord record, List<ZDO> members)
        {
            // The record's id doubles as the dry-clock key, so every Look for one expedition
            // shares one clock.
            return Look(OrderPlan.Of(record), members, record.Id);
        }

        /// <summary>
        /// A party's gathering, read from the backpacks and the workers' line memory: how much of
        /// each item they carry in all, which rungs are latched dry, and which of those are
        /// blocked for every worker that holds the line.
        /// </summary>
        internal static OrderTrip Look(GatherOrder order, List<ZDO> members, string memory)
        {
            // Every array below is indexed by rung, in the order of order.Goods.
            int size = order.Goods.Count;
            var look = new OrderTrip { Carried = new int[size], Dry = new bool[size], Blocked = new bool[size] };
            var job = OrderPlan.JobFor(order);
            var holding = new int[size];
            var blocked = new int[size];
            foreach (var zdo in members)
            {
                var avatar = Villagers.Villager.ById(zdo.m_uid);
                // Carried counts only avatars that are present; a missing avatar still appears in
                // members but adds nothing.
                var carried = avatar != null && avatar.Bag != null ? avatar.Bag.GetInventory() : null;
                // A dead or despawned avatar carries nothing and blocks nobody.
                if (carried != null)
                {
                    for (int g = 0; g < size; g++)
                    {
                        look.Carried[g] += RouteCarry.Count(carried, order.Goods[g].Item);
                    }
                }
                // Without a job there is no line to be blocked on, so such a worker counts toward
                // neither holding nor blocked.
                if (avatar == null || job == null)
                {
                    continue;
                }
                var lines = avatar.Memory.Of<Jobs.Lines.LineMemory>();
                for (int g = 0; g < size; g++)
                {
                    // Every worker with an avatar counts as holding every rung, so "all blocked"
                    // means every present worker is blocked on it.
                    holding[g]++;
                    if (lines.Blocked(job.Id, order.Goods[g].Item))
                    {
                        blocked[g]++;
                    }
                }
            }
            // A missing entry or a changed rung count starts the clocks over; old indices would
            // point at the wrong goods.
            if (!DrySince.TryGetValue(memory, out var since) || since.Length != size)
            {
                // Once more than 32 expeditions are tracked the whole table is dropped rather than
                // pruned, which restarts every expedition's dry clock.
                if (DrySince.Count > 32) { DrySince.Clear(); }
                DrySince[memory] = since = new float[size];
            }
            if (!DryLatched.TryGetValue(memory, out var latched) || latched.Length != size)
            {
                if (DryLatched.Count > 32) { DryLatched.Clear(); }
                DryLatched[memory] = latched = new bool[size];
            }
            for (int g = 0; g < size; g++)
            {
                // A rung is off when none of it is to be had here, or when every worker holding
                // the line is blocked on it.
                bool all = holding[g] > 0 && blocked[g] == holding[g];
                // `|` binds tighter than `&&`, so this reads as job present and (none here, or all
                // blocked); without a job a rung is never off.
                bool off = job != null && Jobs.Lines.LineLatches.IsNoneHere(job, order.Goods[g].Item) | all;
                if (!off)
                {
                    // Reading on again resets the clock, so only an unbroken 30 s off latches. A
                    // latched rung is never unlatched here.
                    since[g] = 0f;
                }
                else if (since[g] <= 0f)
                {
                    // Zero marks "not running", so the first off reading starts the clock at the
                    // current time.
                    since[g] = Time.time;
                }
                else if (Time.time - since[g] >= DrySeconds)
                {
                    // Once this long off, the rung is latched dry and stays so.
                    latched[g] = true;
                }
                // Dry reports only the latch, not the raw off reading; a rung off for 10 s still
                // reads as not dry.
                look.Dry[g] = latched[g];
                // Blocked is the latched rungs whose cause is every worker being blocked, as
                // opposed to nothing being found there.
                look.Blocked[g] = latched[g] && all;
            }
            return look;
        }

        /// <summary>
        /// Lines up the party's workers with the order: a worker that can work an open rung gets
        /// the order in its party queue and the gleaner role; one that can work none has its
        /// queue cleared.
        ///
        /// Returns, per rung, whether it is workable, as OrderRules.Workable decides it.
        /// </summary>
        internal static bool[] Enlist(GatherOrder order, List<ZDO> members, bool[] open)
        {
            // can[w, g] keeps every worker's answer for OrderRules.Workable at the end; workable
            // is overwritten for each worker.
            int size = order.Goods.Count;
            var can = new bool[members.Count, size];
            // What the worker at hand can work, per rung.
            var workable = new bool[size];
            string id = OrderPlan.IdOf(order);
            for (int w = 0; w < members.Count; w++)
            {
                var avatar = Villagers.Villager.ById(members[w].m_uid);
                for (int g = 0; g < size; g++)
                {
                    can[w, g] = CanWork(avatar, order.Goods[g].Item);
                    // Assigned, not OR-ed, so workable holds only the current worker's answers
                    // when Enlists reads it.
                    workable[g] = can[w, g];
                }
                var zdo = members[w];
                var state = new Villagers.VillagerState(zdo);
                var queue = state.GetPartyQueue();
                bool onIt = OrderPlan.OnIt(order, queue);
                // A worker with nothing open it can work stands.
                if (!OrderRules.Enlists(open, workable))
                {
                    // Queues are written only through Ownership.Edit; a worker whose data this
                    // peer cannot edit is left as it is.
                    if (queue.Count > 0 && Core.Ownership.Edit(zdo))
                    {
                        state.SetPartyQueue(new List<string>());
                    }
                    continue;
                }
                // A worker already queued on this order is not rewritten, which keeps the role
                // grant and the join log to once per enlisting.
                if (onIt || !Core.Ownership.Edit(zdo))
                {
                    continue;
                }
                state.SetPartyQueue(new List<string> { id });
                // And the worker knows it has a job at all.
                state.SetPartyRoles(state.PartyRoles | PartyRole.Gleaner);
                global::Jalnolor.Core.Log.Info("[order] " + state.Name + " joins " + order.Name + "'s gathering");
            }
            // The return value comes from the whole can grid, not from the last worker's workable.
            OrderRules.Workable(open, can, out var on);
            return on;
        }

        /// <summary>
        /// Lines up a gathering or goods-route party with its workers.
        /// </summary>
        internal static bool[] Enlist(ExpeditionRecord record, List<ZDO> members, bool[] open)
        {
            return Enlist(OrderPlan.Of(record), members, open);
        }

        /// <summary>
        /// Whether the avatar can gather the item, judged without a colony.
        /// </summary>
        internal static bool CanWork(Villagers.Villager villager, string item)
        {
            // A null colony means the answer does not depend on what any colony holds.
            return OrderPlan.CanGather(villager, item, null);
        }

        /// <summary>
        /// Releases every member's worker nudge. The party stays - only the job is taken back.
        /// </summary>
        internal static void Stand(List<ZDO> members)
        {
            foreach (var zdo in members)
            {
                var state = new Villagers.VillagerState(zdo);
                // Skipping empty queues avoids taking ownership just to write an empty list again.
                if (state.GetPartyQueue().Count == 0 || !Core.Ownership.Edit(zdo))
                {
                    continue;
                }
                state.SetPartyQueue(new List<string>());
            }
        }

        /// <summary>Releases the worker nudge for a party standing down.</summary>
        internal static void Stand(ExpeditionRecord record, List<ZDO> members)
        {
            Stand(members);
        }

        /// <summary>
        /// Folds what the party's workers delivered on this trip into Brought. The doing line for
        /// the file phase, or null when nothing was delivered.
        /// </summary>
        internal static bool Fold(ExpeditionRecord record, out string line)
        {
            line = null;
            // No entry means nothing was counted since the last fold, or the table was reset or
            // trimmed.
            if (!Delivered.TryGetValue(record.Id, out var counted))
            {
                return false;
            }
            // Removed before folding, so a second Fold for the same trip adds nothing.
            Delivered.Remove(record.Id);
            // Brought may be shorter than Goods after goods were added; it is padded with zeros so
            // every rung index is valid.
            while (record.Brought.Count < record.Goods.Count)
            {
                record.Brought.Add(0);
            }
            var said = new List<string>();
            bool changed = false;
            // Bounded by both lengths, because counts taken under an older goods list may be
            // longer or shorter.
            for (int g = 0; g < counted.Length && g < record.Goods.Count; g++)
            {
                if (counted[g] <= 0)
                {
                    continue;
                }
                record.Brought[g] += counted[g];
                said.Add(counted[g] + " " + global::Jalnolor.Gui.ItemCatalogue.Label(record.Goods[g].Item));
                changed = true;
            }
            if (changed)
            {
                line = "brought home " + string.Join(", ", said);
            }
            return changed;
        }

        /// <summary>Counts what a party's worker handed over at home.</summary>
        private static void Deliver(ExpeditionRecord record, string item, int count)
        {
            // Zero or negative amounts, and items that are not one of the record's goods, are
            // dropped.
            if (count <= 0) { return; }
            int slot = record.Goods.FindIndex(good => good.Item == item);
            if (slot < 0) { return; }
            // A count array sized for an older goods list is grown or shrunk, keeping the shared
            // leading slots: counts of 3 and 5 over two goods become 3, 5, 0 over three.
            if (!Delivered.TryGetValue(record.Id, out var counted)
                || counted.Length != record.Goods.Count)
            {
                // Past 32 expeditions every uncounted trip total is dropped at once.
                if (Delivered.Count > 32) { Delivered.Clear(); }
                var grown = new int[record.Goods.Count];
                if (counted != null)
                {
                    Array.Copy(counted, grown, Mathf.Min(counted.Length, grown.Length));
                }
                Delivered[record.Id] = counted = grown;
            }
            counted[slot] += count;
        }

        /// <summary>
        /// A party worker at home while its order is working: after a trip it first hands over
        /// what it brought; while the order still runs, it then fetches the tools its rungs need.
        /// </summary>
        internal static bool AtHome(
            Villagers.Villager villager,
            Colonies.Colony home,
            Villagers.VillagerState state,
            Container bag,
            Villagers.Navigation.VillagerWalk walk,
            Villagers.VillagerAnimation animation,
            ExpeditionRecord record,
            float deltaTime,
            out string doing)
        {
            doing = string.Empty;
            if (record.Phase != ExpeditionPhase.Working || home == null)
            {
                return false;
            }
            // Unloading comes first and only after at least one trip, so a fresh party goes
            // straight to its tools.
            if (record.Trips > 0 && Unload(villager, home, state, bag, walk, animation, record, deltaTime, out doing))
            {
                return true;
            }
            // A recalled party, or one whose single trip is done, files what it brought but does
            // not re-arm.
            if (record.Recalled || (record.Trips > 0 && !record.Repeat))
            {
                return false;
            }
            return Tools(villager, home, state, bag, walk, record, deltaTime, out doing);
        }

        /// <summary>Hands over what the worker brought home of the order's goods.</summary>
        private static bool Unload(
            Villagers.Villager villager,
            Colonies.Colony home,
            Villagers.VillagerState state,
            Container bag,
            Villagers.Navigation.VillagerWalk walk,
            Villagers.VillagerAnimation animation,
            ExpeditionRecord record,
            float deltaTime,
            out string doing)
        {
            doing = string.Empty;
            var inside = bag.GetInventory();
            var ours = new List<ItemDrop.ItemData>();
            // Only stacks of the record's goods are handed over; anything else in the bag stays
            // there.
            foreach (var stack in inside.GetAllItems())
            {
                if (record.Goods.Exists(good => good.Item == Jobs.Carrying.NameOf(stack)))
                {
                    ours.Add(stack);
                }
            }
            if (ours.Count == 0)
            {
                return false;
            }
            // At most one stack goes to overflow per call, and the call then ends, so a bag with
            // several such stacks takes several ticks.
            foreach (var stack in ours)
            {
                string item = Jobs.Carrying.NameOf(stack);
                // What the Kolony already has enough of goes to its overflow, not into the bins.
                if (Jobs.KolonyStock.StoredEnough(home, item))
                {
                    // Read before Hold, since Hold may empty or remove the stack.
                    int counted = stack.m_stack;
                    if (!Jobs.Overflow.Hold(villager, inside, stack))
                    {
                        // A stack the overflow refuses falls through to normal filing below.
                        continue;
                    }
                    Deliver(record, item, counted);
                    doing = "handing what we have enough of to the Kolony's overflow";
                    return true;
                }
            }
            if (!Jobs.Selection.FirstDeliverable(home, ours, villager.transform.position, villager, out _, out _))
            {
                // Nothing of it can be delivered now. While a place for the first stack exists,
                // wait out the patience window; after that it goes to the overflow.
                var stack = ours[0];
                string item = Jobs.Carrying.NameOf(stack);
                // Waits only while a place exists at all and the phase is younger than 120 s; with
                // no place it overflows at once.
                if (Jobs.Selection.WhereFor(home, item, villager.transform.position, null, stack) != null
                    && WorldClock.Now - record.PhaseAt < UnloadPatienceSeconds)
                {
                    doing = "waiting to put things away";
                    return true;
                }
                // Only the first stack is overflowed per call; the rest wait for later ticks.
                int counted = stack.m_stack;
                if (!Jobs.Overflow.Hold(villager, inside, stack))
                {
                    return false;
                }
                Deliver(record, item, counted);
                doing = "handing it to the Kolony's overflow";
                return true;
            }
            // What counted as delivered is what left the bag, per rung.
            var arrived = new Dictionary<string, int>();
            foreach (var good in record.Goods)
            {
                // Bag totals before filing, so the difference afterwards is what this leg put
                // away.
                arrived[good.Item] = RouteCarry.Count(inside, good.Item);
            }
            bool filing = CargoFiling.File(villager, home, state, bag, walk, animation, ours, deltaTime, out var limited, out doing);
            // Deliveries are counted only when File reports limited; otherwise this leg adds
            // nothing to the trip's count.
            if (limited)
            {
                // What was actually handed over this filing leg is what left the bag.
                foreach (var good in record.Goods)
                {
                    Deliver(record, good.Item, arrived[good.Item] - RouteCarry.Count(inside, good.Item));
                }
            }
            return filing;
        }

        /// <summary>
        /// Fetches the tool a rung's gathering calls for when the avatar carries none. A Kolony
        /// with no such tool says so, and the worker is not asked again for a while.
        /// </summary>
        private static bool Tools(
            Villagers.Villager villager,
            Colonies.Colony home,
            Villagers.VillagerState state,
            Container bag,
            Villagers.Navigation.VillagerWalk walk,
            ExpeditionRecord record,
            float deltaTime,
            out string doing)
        {
            doing = string.Empty;
            // The retry gate is per avatar, not per tool, so one failed tool pauses every tool
            // fetch for that worker for 30 s.
            if (ToolTried.TryGetValue(villager.Id, out float tried) && Time.time - tried < ToolRetrySeconds)
            {
                return false;
            }
            foreach (var good in record.Goods)
            {
                // Goods that need no tool are skipped.
                if (!OrderPlan.ToolFor(good.Item, out var tool, out int level))
                {
                    continue;
                }
                if (global::Jalnolor.Villagers.GearView.Tool(villager, bag, tool, level) != null)
                {
                    continue;
                }
                var result = Jobs.ToolErrand.Run(villager, home, walk, state, deltaTime, tool, out string errand, level);
                // A busy errand owns the worker this tick; later goods wait for the next call.
                if (Jobs.ErrandRules.Busy(result))
                {
                    doing = errand;
                    return true;
                }
                // Checked again because a finished errand may have brought the tool.
                if (global::Jalnolor.Villagers.GearView.Tool(villager, bag, tool, level) != null)
                {
                    continue;
                }
                // Past 256 entries the whole table is dropped, which lets every avatar try again
                // at once.
                if (ToolTried.Count > 256) { ToolTried.Clear(); }
                ToolTried[villager.Id] = Time.time;
                // The key joins record id and tool, so the same line is keyed separately per order
                // and per tool.
                Chatter.Say(
                    "order tool " + record.Id + tool,
                    record.Name + ": no " + tool.ToString().ToLowerInvariant()
                    + " in the Kolony can gather " + global::Jalnolor.Gui.ItemCatalogue.Label(good.Item) + ".");
            }
            return false;
        }

        // Per avatar, when it last failed to find the tool its work gathers with.
        private static readonly Dictionary<ZDOID, float> ToolTried = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Seconds of Time.time, like the dry clock, not the world clock.
        /// </summary>
        private const float ToolRetrySeconds = 30f;

        // How long into the phase workers wait for a place to put what they carry before it goes
        // to the overflow instead.
        private const double UnloadPatienceSeconds = 120d;
    }
}
