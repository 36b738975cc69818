using System.Collections.Generic;
using Jalnolor.Core;
using UnityEngine;

namespace Jalnolor.Party
{
    /// <summary>
    /// A route party at home: what the last outing left unfetched is loaded before the next one,
    /// and what the party carried back is filed into the kolony's bins.
    /// </summary>
    internal static class RouteCarry
    {
        /// <summary>
        /// Unused by the code shown here.
        /// </summary>
        internal const string Rung = "carrying";

        // Per route, what each good's outing left unfetched. Volatile on purpose: it does not
        // survive into the next world.
        private static readonly Dictionary<string, Dictionary<string, int>> Left =
            new Dictionary<string, Dictionary<string, int>>();

        static RouteCarry()
        {
            // Keyed by expedition id, so a new world must not inherit remainders from the last.
            WorldScoped.OnReset(Left.Clear);
        }

        /// <summary>Records what an outing left behind, for the next load to fetch again.</summary>
        internal static void Remains(string expedition, string item, int amount)
        {
            if (!Left.TryGetValue(expedition, out var left))
            {
                // Past 32 routes every remainder is dropped, and those routes load nothing extra
                // on the next outing.
                if (Left.Count > 32) { Left.Clear(); }
                Left[expedition] = left = new Dictionary<string, int>();
            }
            // Overwrites rather than adds, so the latest outing's shortfall replaces the earlier
            // one.
            left[item] = amount;
        }

        internal static void Forget(string expedition)
        {
            Left.Remove(expedition);
        }

        internal static bool AnyLeft(string expedition)
        {
            if (!Left.TryGetValue(expedition, out var left))
            {
                return false;
            }
            foreach (var remainder in left.Values)
            {
                if (remainder > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A party avatar at home while on an expedition: an order's party works its order; a
        /// route's party loads what was left while preparing and files what it carried while working.
        /// </summary>
        internal static bool Tick(
            Villagers.Villager villager,
            Colonies.Colony home,
            Villagers.VillagerState state,
            Container bag,
            Villagers.Navigation.VillagerWalk walk,
            Villagers.VillagerAnimation animation,
            float deltaTime,
            out string doing)
        {
            doing = string.Empty;
            if (villager == null || bag == null || !state.IsValid || !state.OnExpedition)
            {
                return false;
            }
            if (state.PartyKind == PartyKind.Expedition && home != null)
            {
                var order = Expeditions.Of(state);
                // An order party never reaches the route code below, whatever its phase.
                return order != null && order.Orders && OrderRun.AtHome(
                    villager, home, state, bag, walk, animation, order, deltaTime, out doing);
            }
            if (state.PartyKind != PartyKind.Route || home == null)
            {
                return false;
            }
            var record = Expeditions.Of(state);
            // A camping route does no home work.
            if (record == null || record.Camping)
            {
                return false;
            }
            switch (record.Phase)
            {
                case ExpeditionPhase.Preparing:
                    return Load(villager, home, state, bag, walk, record, deltaTime, out doing);
                case ExpeditionPhase.Working:
                    return Unload(villager, state, bag, walk, animation, record, deltaTime, out doing);
            }
            return false;
        }

        /// <summary>
        /// Fetches from home what the last outing left unfetched, one good at a time.
        /// </summary>
        private static bool Load(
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
            if (!Left.TryGetValue(record.Id, out var left))
            {
                return false;
            }
            // One free slot is required before any fetch, even when an existing stack could take
            // more.
            if (!bag.GetInventory().HaveEmptySlot())
            {
                // No room in the bag.
                return false;
            }
            foreach (var good in record.Goods)
            {
                // Goods without a positive remainder are passed over.
                if (!left.TryGetValue(good.Item, out int remainder) || remainder <= 0)
                {
                    continue;
                }
                string item = good.Item;
                int before = Count(bag.GetInventory(), item);
                var result = Jobs.Errand.Fetch(
                    villager,
                    home,
                    bag,
                    walk,
                    state,
                    deltaTime,
                    inside => Colonies.StructureInventory.Find(inside, item),
                    global::Jalnolor.Gui.ItemCatalogue.Label(item),
                    out doing,
                    remainder,
                    true);
                // A null or skipped result moves on to the next good; any other result ends the
                // call, so one good is handled per tick.
                if (result == null || result == Jobs.JobResult.Skipped)
                {
                    // Nothing fetched: try the next good.
                    continue;
                }
                // The remainder is lowered only by what actually arrived in the bag and is clamped
                // at zero.
                int gained = Count(bag.GetInventory(), item) - before;
                if (gained > 0)
                {
                    left[item] = Mathf.Max(0, remainder - gained);
                    // Marked as cargo, so it is filed on the way back.
                    state.AddCargo(item);
                    // Home stock is recounted after anything leaves it.
                    Colonies.Stock.Recount(home.Id);
                }
                doing = "loading " + global::Jalnolor.Gui.ItemCatalogue.Label(item) + " for " + record.Name;
                return true;
            }
            return false;
        }

        private static bool Unload(
            Villagers.Villager villager,
            Villagers.VillagerState state,
            Container bag,
            Villagers.Navigation.VillagerWalk walk,
            Villagers.VillagerAnimation animation,
            ExpeditionRecord record,
            float deltaTime,
            out string doing)
        {
            doing = string.Empty;
            // Cargo goes to the record's target base, not to the villager's own colony.
            var home = Colonies.Colony.ById(PersistentZdoReference.Resolve(record.ToBase));
            if (home == null)
            {
                return false;
            }
            var inside = bag.GetInventory();
            // File only the trip's own goods.
            var all = Jobs.Carrying.Cargo(inside, state.Cargo);
            all.RemoveAll(stack => !record.Goods.Exists(good => good.Item == Jobs.Carrying.NameOf(stack)));
            if (all.Count == 0)
            {
                return false;
            }
            // Checked first so that File is never started when nothing can be put away.
            if (!Jobs.Selection.FirstDeliverable(
                    home,
                    all,
                    villager.transform.position,
                    villager,
                    out _,
                    out _))
            {
                // Nothing at home can take any of it.
                return false;
            }
            return CargoFiling.File(villager, home, state, bag, walk, animation, all, deltaTime, out _, out doing);
        }

        internal static int Count(Inventory inside, string item)
        {
            int count = 0;
            // A null inventory counts zero.
            if (inside == null)
            {
                return count;
            }
            foreach (var stack in inside.GetAllItems())
            {
                if (Jobs.Carrying.NameOf(stack) == item)
                {
                    count += stack.m_stack;
                }
            }
            return count;
        }
    }
}
