using System;
using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Net;
using Jalnolor.Villagers;

namespace Jalnolor.Party
{
    /// <summary>
    /// A party member who carries for their band instead of walking with it.
    /// </summary>
    /// <remarks>
    /// A villager with the pack mule role who belongs to the player, is not away on an expedition and stands within
    /// <see cref="Reach"/> takes what the player can hand over into their own bag. Nothing moves unless the mule's
    /// bag accepted it.
    /// </remarks>
    internal static class PackMule
    {
        /// <summary>How near the keeper a mule has to be standing - in metres, measured flat.</summary>
        internal const float Reach = 10f;

        /// <summary>Whether a record is one a party may make a pack mule of.</summary>
        internal static bool MayServe(VillagerState state) =>
            state.IsValid && PartyRoles.Has(state.PartyRoles, PartyRole.PackMule);

        /// <summary>
        /// The mules of this band who will take the player's overflow right now: one of their own, in this band,
        /// within <see cref="Reach"/>, and with room in their bag. Nearest first.
        /// </summary>
        internal static List<Villager> CarriersNear(BandRecord band, Player player)
        {
            var found = new List<Villager>();
            if (band == null || player == null) return found;
            long who = player.GetPlayerID();
            UnityEngine.Vector3 at = player.transform.position;
            foreach (string name in band.Members)
            {
                Villager member = Villager.ById(BandRoster.Resolve(name));
                if (member == null) continue;
                VillagerState state = member.State;
                if (!MayServe(state) || state.PartyOwner != who) continue;
                if (state.OnExpedition) continue;
                // Reach is measured flat, so a height difference does not put a mule out of reach.
                if (Utils.DistanceXZ(member.transform.position, at) > Reach) continue;
                // A bag with no empty slot has no room.
                ZDO zdo = Records.ZdoOf(member);
                if (zdo == null || VillagerInventory.Stored(zdo).GetEmptySlots() == 0) continue;
                found.Add(member);
            }
            found.Sort((a, b) => Utils.DistanceXZ(a.transform.position, at)
                .CompareTo(Utils.DistanceXZ(b.transform.position, at)));
            return found;
        }

        /// <summary>Whether the player has somebody in the band allowed to carry for them.</summary>
        internal static bool CarriesFor(BandRecord band, Player player) =>
            Serving(band, player).Count > 0;

        /// <summary>
        /// Why nothing would be taken off the player, in words a player can act on - or <see langword="null"/> when
        /// a mule beside them has room.
        /// </summary>
        internal static string WhyNot(BandRecord band, Player player)
        {
            if (player == null) return "You are not in the world.";
            if (Overflow(player).Count == 0) return "Nothing you carry can be handed over - your hotbar and what you wear stay with you.";
            List<ZDO> serving = Serving(band, player);
            if (serving.Count == 0) return "Nobody in the party carries for you - tick Carry for you.";
            UnityEngine.Vector3 at = player.transform.position;
            bool nearby = false, roomy = false;
            foreach (ZDO state in serving)
            {
                if (Utils.DistanceXZ(state.GetPosition(), at) > Reach) continue;
                nearby = true;
                roomy |= VillagerInventory.Stored(state).GetEmptySlots() > 0;
            }
            // Room in some nearby bag is not enough. CarriersNear must also find a loaded
            // villager; otherwise the answer falls through to the not-beside-you message.
            if (roomy && CarriersNear(band, player).Count > 0) return null;
            return nearby && !roomy
                ? "Their bags are full - nobody beside you has room."
                : $"Nobody who carries for you is beside you - come within {Reach:0} m of one.";
        }

        /// <summary>The mules of a band who are allowed to serve this player - theirs, and not away.</summary>
        private static List<ZDO> Serving(BandRecord band, Player player)
        {
            var found = new List<ZDO>();
            if (band == null || player == null) return found;
            long who = player.GetPlayerID();
            foreach (ZDOID id in BandRoster.Members(band))
            {
                ZDO state = Records.Zdo(id);
                if (state == null) continue;
                var invalid = new VillagerState(state);
                // Serving reads stored records rather than loaded villagers, so it also counts
                // mules that are not loaded nearby.
                if (!MayServe(invalid) || invalid.PartyOwner != who || invalid.OnExpedition) continue;
                found.Add(state);
            }
            return found;
        }

        /// <summary>
        /// The stacks of the player's that can be handed over, in the order to take them.
        /// </summary>
        /// <remarks>
        /// While the load is over the limit, only the stacks needed to bring it back under, heaviest first; otherwise
        /// every stack that can be handed over, largest first.
        /// </remarks>
        internal static List<ItemDrop.ItemData> Overflow(Player player)
        {
            var shed = new List<ItemDrop.ItemData>();
            if (player == null) return shed;
            Inventory player_pack = player.GetInventory();
            var items = new List<ItemDrop.ItemData>(player_pack.GetAllItems());
            var weights = new List<float>(items.Count);
            var stacks = new List<int>(items.Count);
            var transferable = new List<bool>(items.Count);
            foreach (ItemDrop.ItemData item in items)
            {
                weights.Add(item?.GetWeight() ?? 0f);
                stacks.Add(item?.m_stack ?? 0);
                // Row zero of the grid counts as the hotbar. A stack with no drop prefab is never
                // handed over.
                transferable.Add(item?.m_dropPrefab != null && MuleRules.Transferable(item.m_equipped, item.m_gridPos.y == 0));
            }
            float total = player_pack.GetTotalWeight();
            float most = player.GetMaxCarryWeight();
            // Over the limit, only the shed stacks are handed over; otherwise every transferable
            // stack goes, largest first.
            IEnumerable<int> order = total > most
                ? (IEnumerable<int>)MuleRules.Shed(weights, transferable, total, most)
                : MuleRules.PlanOrder(stacks);
            // The transferable check is repeated here because PlanOrder returns every index.
            foreach (int index in order) if (transferable[index]) shed.Add(items[index]);
            return shed;
        }

        /// <summary>
        /// Hand the player's overflow to whoever of these will take it, in this order. Returns how many
        /// stacks were moved and names who carried them.
        /// </summary>
        internal static int HandOver(Player from, List<Villager> carriers, out string to)
        {
            to = string.Empty;
            List<ItemDrop.ItemData> left = Overflow(from);
            int moved = 0;
            var names = new List<string>();
            foreach (Villager carrier in carriers)
            {
                if (left.Count == 0) break;
                // TakeItems removes the moved stacks from the list, so the next carrier is offered
                // only what is left.
                int took = TakeItems(from, carrier, left);
                if (took == 0) continue;
                moved += took;
                names.Add(carrier.DisplayName());
            }
            to = string.Join(" and ", names.ToArray());
            return moved;
        }

        /// <summary>
        /// Hand the player's overflow to one named pack mule of theirs.
        /// </summary>
        internal static int TakeOverflow(Player from, Villager mule) => TakeItems(from, mule, Overflow(from));

        private static int TakeItems(Player from, Villager mule, List<ItemDrop.ItemData> items)
        {
            if (from == null || mule == null) return 0;
            if (!mule.TryGetComponent(out ZNetView view) || !view.IsValid()) return 0;
            VillagerState state = mule.State;
            if (!MayServe(state)) return 0;

            // Where this side must ask, each stack goes out as a request, as many as the mule's bag has empty slots.
            if (ColonyCommands.MustAsk)
            {
                // When a request must be sent, the list drops each stack as soon as its request
                // goes out, without knowing whether the mule accepted it. Only the empty slot
                // count limits this.
                int room = VillagerInventory.Stored(view.GetZDO()).GetEmptySlots();
                int took = 0;
                for (int index = 0; index < items.Count && took < room; index++)
                {
                    VillagerRequests.RequestGive(view.GetZDO().m_uid, "bag", items[index], true);
                    // The index is stepped back after the removal, so the next stack is not
                    // skipped.
                    items.RemoveAt(index--);
                    took++;
                }
                return took;
            }

            bool owned = view.IsOwner();
            // Ownership is taken before editing. A villager that was not owned here rereads its
            // record first, so the edit starts from current state.
            Ownership.Edit(view);
            if (!owned) mule.ReadRecord();
            Container container = VillagerInventory.Attach(mule.gameObject, view);
            Inventory carried = container.GetInventory();
            Inventory pack = from.GetInventory();

            // Copy into the mule's bag as far as it has room, then remove only the stacks that were placed.
            int moved = 0;
            for (int index = 0; index < items.Count; index++)
            {
                ItemDrop.ItemData item = items[index];
                if (!carried.AddItem(item)) continue; // not placed, so the player keeps it
                // Removal from the player happens only after AddItem succeeds, so a stack never
                // leaves both bags.
                pack.RemoveItem(item);
                state.AddCargo(PrefabNames.Of(item.m_dropPrefab));
                items.RemoveAt(index--);
                moved++;
            }
            if (moved > 0) state.MarkWorked();
            return moved;
        }
    }
}
