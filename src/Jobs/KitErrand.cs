using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Party;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Jobs
{
    // Before the people work, when what they work with is bare-handed. A villager whose work is
    // hampered by what he holds goes for the tools before he goes about the work. Idle ticks only,
    // checkpointed, a few idle seconds between sweeps.
    internal static class KitErrand
    {
        private sealed class KitMemory
        {
            internal float Next;
            internal readonly Dictionary<ToolKind, float> MissingUntil = new Dictionary<ToolKind, float>();
            internal float BowMissingUntil;
        }
        private const float LookSeconds = 10f;
        private const float MissingSeconds = 60f;

        /// <summary>
        /// One dictionary is shared by every villager's sweep, and it is read only within the call
        /// that just planned into it.
        /// </summary>
        private static readonly Dictionary<ToolKind, int> Tiers = new Dictionary<ToolKind, int>();

        // True when this sweep owns the tick. Checkpointed between sweeps: a villager with nothing
        // left to wield does not open his chests again every few seconds. Only outside a party and
        // standing at the hearth.
        internal static bool Tick(Villager villager, Colony colony, VillagerState state, VillagerWalk walk,
            float deltaTime, out string doing)
        {
            doing = string.Empty;
            // A party member or an invalid state leaves the tick to other work.
            if (villager == null || colony == null || !state.IsValid || state.InAParty) return false;
            if (!colony.AtHearth(villager.transform.position)) return false;
            KitMemory memory = villager.Memory.Of<KitMemory>();
            // Between sweeps, this returns at once without opening any chest.
            if (Time.time < memory.Next) return false;

            bool combat = KitReader.Plan(colony, state, Tiers);
            Inventory locker = villager.Gear();
            Inventory bag = villager.Bag != null ? villager.Bag.GetInventory() : null;
            foreach (KeyValuePair<ToolKind, int> want in Tiers)
            {
                if (Holds(locker, bag, want.Key, want.Value)) continue;  // already has one good enough
                float until;
                // A kind found missing is not looked for again for 60 seconds.
                if (memory.MissingUntil.TryGetValue(want.Key, out until) && Time.time < until) continue;
                ToolOffer best = Errand.BestToolOffered(colony, villager, want.Key);
                // An offer below the wanted tier counts as none. If tier 2 is wanted and the best
                // chest holds tier 1, the kind is skipped for a minute.
                if (!best.Found || best.Tier < want.Value)
                {
                    memory.MissingUntil[want.Key] = Time.time + MissingSeconds;
                    Chatter.Say(Chatter.Key("kit", villager.Id), string.Format("[kit] {0}'s work needs a {1} of tier {2} - no chest has one", state.Name, want.Key.ToString().ToLowerInvariant(), want.Value));
                    continue;
                }
                JobResult? errand = ToolErrand.Run(villager, colony, walk, state, deltaTime, want.Key, out doing,
                    want.Value);
                // A running errand owns the tick, and the kinds after it wait for a later sweep.
                if (errand == JobResult.Running) { doing = "gearing up - " + doing; return true; }
                // A null result marks the kind missing for a minute. Any other finished result
                // moves on to the next kind.
                if (!errand.HasValue) memory.MissingUntil[want.Key] = Time.time + MissingSeconds;
            }
            // A ranged weapon, only when the plan calls for fighting and combat is on.
            if (combat && FeatureGates.Combat && Time.time >= memory.BowMissingUntil
                && GearView.Weapon(villager, villager.Bag, WeaponKind.Ranged) == null)
            {
                JobResult? errand = WeaponErrand.Run(villager, colony, walk, state, deltaTime, out doing, true);
                if (errand == JobResult.Running) { doing = "gearing up - " + doing; return true; }
                if (!errand.HasValue) memory.BowMissingUntil = Time.time + MissingSeconds;
            }
            // The checkpoint is set only when a sweep ends with nothing running, so a running
            // errand is picked up again on the next tick.
            memory.Next = Time.time + LookSeconds;
            // An errand that finished this tick may have written here.
            doing = string.Empty;
            return false;
        }

        // Holds a tool of at least the wanted tier: the one he wears, or one he carries.
        private static bool Holds(Inventory locker, Inventory bag, ToolKind kind, int tier)
        {
            return VillagerTool.BestAtLeast(locker, kind, tier, 0f) != null
                || VillagerTool.BestAtLeast(bag, kind, tier, 0f) != null;
        }
    }
}
