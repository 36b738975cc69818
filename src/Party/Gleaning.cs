/*
 * Each tick, a villager with the Gleaner role in a party either keeps after the drop it remembered
 * or, at most every half second, scans every item drop for the nearest one it may take, then walks
 * to it and picks it up into its bag. The chosen drop and the next scan time live in a GleanMemory
 * kept in the villager's memory. Whether a drop may be taken depends on the gather order, flat
 * distance from the leader, band spacing, claims by others and refused targets. Forgetting that
 * memory after a pickup, a full bag or a failed path makes the next tick start afresh.
 */
using System;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;

namespace Jalnolor.Party
{
    /// <summary>A party's Gleaner picking up what lies on the ground around the leader.</summary>
    internal static class Gleaning
    {
        /// <summary>How often a gleaner with nothing chosen looks for a drop.</summary>
        private const float ScanSeconds = 0.5f;

        /// <summary>
        /// One step of gleaning. Returns whether the villager was busy gleaning this tick, and what they are doing.
        /// </summary>
        internal static bool Tick(Villager villager, VillagerState state, Container bag, VillagerWalk walk,
            VillagerAnimation animation, float deltaTime, out string doing)
        {
            doing = string.Empty;
            if (villager == null || bag == null || !state.IsValid) return false;
            if (!state.InAParty || !PartyRoles.Has(state.PartyRoles, PartyRole.Gleaner)) return false;
            if (!PartyMembership.TryLocate(state, out PartyAnchor leader)) return false;

            Inventory inventory = bag.GetInventory();
            if (inventory == null) return false;
            // A bag with no empty slot stops gleaning before anything is chosen. A gleaner who is
            // also a supply runner makes no remark about it; any other gleaner's remark is keyed
            // to that villager.
            if (!inventory.HaveEmptySlot())
            {
                if (!PartyRoles.Has(state.PartyRoles, PartyRole.SupplyRunner))
                {
                    string key = "[glean] " + villager.Id;
                    if (Chatter.Due(key)) Chatter.Say(key, villager.DisplayName() + "'s bag is full, and the ground is not");
                }
                return false;
            }

            GleanMemory memory = villager.Memory.Of<GleanMemory>();
            Memory mind = memory.Mind;
            ItemDrop drop = mind.Chosen;
            // A remembered drop that is gone or no longer eligible is dropped. A new one is looked
            // for only once NextScan has passed, so between scans the drop stays null and the tick
            // returns false.
            if (!Wanted(drop, leader, state, villager))
            {
                drop = null;
                if (UnityEngine.Time.time >= mind.NextScan)
                {
                    drop = Choose(leader, state, villager);
                    mind.NextScan = UnityEngine.Time.time + ScanSeconds;
                }
            }
            // The walk starts a new leg only when the choice changes, including a change to
            // nothing.
            if (mind.Chosen != drop)
            {
                mind.Chosen = drop;
                walk.NewLeg();
            }
            // Memory is a struct, so mind is a copy; without writing it back, the new Chosen and
            // NextScan would be lost.
            memory.Mind = mind;
            if (drop == null) return false;

            // Any result other than a failed path or still moving counts as having arrived within
            // 3.5, and the villager reaches for the drop.
            switch (walk.MoveTowards(drop.transform.position, 3.5f, false, deltaTime, 0f, 0f))
            {
                case MoveResult.PathFailed:
                    // Refusing the drop makes Eligible reject it until the refusal lapses, so the
                    // next scan picks something else.
                    Unreachable.Refuse(villager, DropId(drop), 20f);
                    villager.Memory.Forget<GleanMemory>();
                    doing = "couldn't reach a dropped thing";
                    return true;
                case MoveResult.Moving:
                    doing = "going to pick up " + Carrying.NameOf(drop.m_itemData);
                    return true;
            }

            animation.Reach();
            switch (Carrying.TakeFromGround(drop, inventory, out string taken))
            {
                case TakeResult.Took:
                    state.AddCargo(taken);
                    ChronicleLog.Note(villager, ChronicleSection.Collected, taken, Carrying.LastMoved);
                    state.MarkWorked();
                    villager.Memory.Forget<GleanMemory>();
                    doing = "gleaned something";
                    return true;
                case TakeResult.Waiting:
                    doing = "reaching for a dropped thing";
                    return true;
                case TakeResult.Full:
                    villager.Memory.Forget<GleanMemory>();
                    doing = "my bag is full";
                    return true;
            }

            // Any other take result clears the memory and reports the villager as not gleaning.
            villager.Memory.Forget<GleanMemory>();
            return false;
        }

        /// <summary>Whether a chosen drop still exists and is still worth going after.</summary>
        private static bool Wanted(ItemDrop drop, PartyAnchor leader, VillagerState state, Villager asker)
        {
            if (drop == null || !drop.TryGetComponent(out ZNetView view) || !view.IsValid()) return false;
            return Eligible(drop, leader, state, asker);
        }

        /// <summary>The nearest eligible drop to the asker, or <see langword="null"/>.</summary>
        private static ItemDrop Choose(PartyAnchor leader, VillagerState state, Villager asker)
        {
            ItemDrop best = null;
            float nearest = float.MaxValue;
            UnityEngine.Vector3 from = asker.transform.position;
            // A drop that is not nearer than the best so far is skipped before the costlier
            // eligibility check. On equal distance, the first drop found is kept.
            foreach (ItemDrop drop in ItemDrop.s_instances)
            {
                if (drop == null || !drop.TryGetComponent(out ZNetView view) || !view.IsValid()) continue;
                float distance = UnityEngine.Vector3.Distance(from, drop.transform.position);
                if (distance >= nearest) continue;
                if (!Eligible(drop, leader, state, asker)) continue;
                best = drop;
                nearest = distance;
            }
            return best;
        }

        /// <summary>Whether a drop is one this gleaner may take, measured flat from the leader.</summary>
        private static bool Eligible(ItemDrop drop, PartyAnchor leader, VillagerState state, Villager asker)
        {
            GatherOrder order = OrderPlan.OrderOf(state);
            // Under an order, a drop is taken only if the order picks up everything or lists the
            // drop's name.
            if (order != null && !GleanerRules.Takes(order.PickUpAll, order.LineOf(Carrying.NameOf(drop.m_itemData)) >= 0))
                return false;

            UnityEngine.Vector3 at = drop.transform.position;
            UnityEngine.Vector3 centre = leader.Position;
            float toLeader = new UnityEngine.Vector2(at.x - centre.x, at.z - centre.z).magnitude;

            Spacing spacing = BandSpacing.Of(asker != null ? asker.State : default(VillagerState));
            bool inZone = leader.Facts.GathersInZone;
            float radius = inZone ? leader.WorkRadius : spacing.WorkRadius;
            // Gathering in a zone, or working under an order, removes the stand-off. For example,
            // with a stand-off of 3 and a radius of 10, drops at 2 and 11 are rejected and one at
            // 6 is accepted.
            float standOff = inZone || OrderPlan.OrderOf(state) != null ? 0f : spacing.GleanerStandOff;

            ZDOID id = DropId(drop);
            // Room in the bag is passed as true because Tick has already checked for an empty
            // slot.
            return GleanerRules.Eligible(toLeader, standOff, radius,
                TargetClaims.IsClaimedByOther(id, asker), Unreachable.Refuses(asker, id), true);
        }

        /// <summary>
        /// A drop without a valid network view gets ZDOID.None.
        /// </summary>
        private static ZDOID DropId(ItemDrop drop) =>
            drop.TryGetComponent(out ZNetView view) && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;

        /// <summary>What a gleaner remembers between ticks.</summary>
        internal sealed class GleanMemory
        {
            internal Memory Mind;
        }

        internal struct Memory
        {
            internal float NextScan;
            internal ItemDrop Chosen;
        }
    }
}
