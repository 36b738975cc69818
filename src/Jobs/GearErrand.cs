using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// The shopping itself: walk to the chest, take a piece that beats the best of its kind the
    /// villager already holds, and carry it back. One piece per trip.
    /// </summary>
    internal static class GearErrand
    {
        /// <summary>
        /// After a visit that finds nothing, shopping waits at least sixty seconds.
        /// </summary>
        const float CooldownSeconds = 60f;

        internal sealed class GearMemory
        {
            internal float NextShopAt;
            internal bool BetweenJobs;
        }

        /// <summary>
        /// Between jobs only: one errand at a time, and false once there is nothing to fetch,
        /// letting the flag fall.
        /// </summary>
        internal static bool BetweenJobs(Villager villager, Colony colony, VillagerState state,
                                         VillagerWalk walk, float deltaTime, out string activity)
        {
            activity = string.Empty;
            if (villager == null) return false;
            GearMemory shop = villager.Memory.Of<GearMemory>();
            if (!shop.BetweenJobs) return false;
            bool atHearth = !(colony == null) && colony.AtHearth(villager.transform.position);
            // Whether shopping is allowed here is left to GearRules, given only whether the
            // villager is at the hearth.
            if (!GearRules.MayShopNow(atHearth)) return false;
            // Running and Completed keep the flag up. Any other result, null included, ends this
            // round of shopping.
            if (ErrandRules.Busy(Tick(villager, colony, state, walk, deltaTime, out activity)))
                return true;
            // once no piece beats what is held the errand is done until next time
            shop.BetweenJobs = false;
            return false;
        }

        internal static JobResult? Tick(Villager villager, Colony colony,
                                                       VillagerState state, VillagerWalk walk,
                                                       float deltaTime, out string activity)
        {
            activity = string.Empty;
            if (villager == null || colony == null) return null;
            // Gear is only fetched while at the hearth, so it never pulls a villager away from the
            // yard.
            if (!colony.AtHearth(villager.transform.position)) return null;
            GearMemory shop = villager.Memory.Of<GearMemory>();
            if (Time.time < shop.NextShopAt) return null;

            // fresh per visit — what counts as "best" is what is held this minute
            Inventory locker = villager.Gear();
            ZNetView view = Records.View(villager);
            // Computed before the fetch, so the selector compares against what was held at the
            // start of this tick.
            Dictionary<GearCategory, float> owned = BestOwned(locker);
            bool combat = FeatureGates.Combat;
            JobResult? fetching = Errand.FetchInto(villager, colony, locker,
                                                   () => GearStore.Persist(locker, view),
                                                   walk, state, deltaTime,
                                                   inside => Wanted(inside, owned, locker, combat),
                                                   "better gear", out activity, 1);
            // nothing to fetch: wait a while before looking again
            if (fetching == null)
                shop.NextShopAt = Time.time + CooldownSeconds + Mathf.Abs(villager.Id.GetHashCode() % 20);
            return fetching;
        }

        /// <summary>
        /// The first piece of a wanted category that fits in the locker and beats the best
        /// of that category already held.
        /// </summary>
        static ItemDrop.ItemData Wanted(Inventory inside, Dictionary<GearCategory, float> owned,
                                               Inventory locker, bool combat)
        {
            if (inside == null) return null;
            foreach (ItemDrop.ItemData item in inside.GetAllItems())
            {
                GearCategory category = GearReader.Classify(item);
                if (!GearRules.WantsCategory(category, combat)) continue;
                // A piece that cannot fit is passed over, so Full is not reached from a chest
                // holding fitting alternatives.
                if (!locker.CanAddItem(item)) continue;
                // A category with nothing held compares against zero.
                owned.TryGetValue(category, out float held);
                if (GearRules.Better(GearReader.WorthOf(item, category), held)) return item;
            }
            return null;
        }

        /// <summary>The worth of the best piece held in each category.</summary>
        static Dictionary<GearCategory, float> BestOwned(Inventory locker)
        {
            var best = new Dictionary<GearCategory, float>();
            if (locker == null) return best;
            foreach (ItemDrop.ItemData item in locker.GetAllItems())
            {
                GearCategory category = GearReader.Classify(item);
                if (category == GearCategory.None) continue;
                float worth = GearReader.WorthOf(item, category);
                if (!best.TryGetValue(category, out float held) || worth > held)
                    best[category] = worth;
            }
            return best;
        }
    }
}
