using System.Collections.Generic;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Party;

/// <summary>Sends villagers out with a player's party, briefs them from their band, and brings them home.</summary>
internal static class BandDeployment
{
    /// <summary>
    /// Takes each listed member out with the player and briefs him from the band, returning how
    /// many were taken. Members already out with this player are counted apart and not briefed
    /// again; missing, unreadable or unclaimable ones are counted as missing.
    /// </summary>
    internal static int Take(Colonies.Colony colony, BandRecord band, List<ZDOID> members,
        long player, out string said)
    {
        // Set first so every early return still leaves the caller a string, empty when nothing was
        // tried.
        said = string.Empty;
        // Player 0 stands for nobody throughout, so it cannot own a party.
        if (band == null || members == null || player == 0) return 0;
        int took = 0;
        int missing = 0;
        int already = 0;
        long claimed = 0;
        foreach (ZDOID id in members)
        {
            ZDO zdo = Records.Zdo(id);
            if (zdo == null) { missing++; continue; }
            VillagerState state = new(zdo);
            if (!state.IsValid) { missing++; continue; }
            if (state.PartyOwner == player) { already++; continue; }
            // Only the last other owner seen is kept; it names who has the band when nobody could
            // be taken.
            if (state.PartyOwner != 0) claimed = state.PartyOwner;
            if (!MayTake(colony, zdo, state)) { missing++; continue; }
            // The member's record is only written where this machine could take it over; otherwise
            // he counts as missing.
            if (!Ownership.Edit(zdo)) { missing++; continue; }

            state.SetPartyOwner(player);
            Brief(band, PersistentZdoReference.Get(zdo), state);
            took++;
        }
        said = Bands.Sentence(band, took, already, missing);
        // Replaces the usual sentence only when the whole band was held by someone else, so the
        // player learns who has it.
        if (took == 0 && already == 0 && claimed != 0)
            said = band.Name + " is out with " + (PartyMembership.TryLocate(claimed, out PartyAnchor p) ? p.Name : "another player") + ".";
        return took;
    }

    /// <summary>
    /// A villager who woke up again comes back to the party he was out with. The band is found from
    /// his own record and the player from another member of that band who is still out.
    /// 0 when he was not one of us, or the player is not here.
    /// </summary>
    internal static long RejoinAfterRevival(Colonies.Colony colony, ZDO woken)
    {
        string token = woken != null ? PersistentZdoReference.Get(woken) : null;
        if (colony == null || string.IsNullOrEmpty(token)) return 0;
        // The first band holding him decides; a second band with the same token is never looked
        // at.
        foreach (BandRecord band in colony.State.GetBands())
        {
            if (band == null || !band.Members.Contains(token)) continue;
            long player = 0;
            foreach (string member in band.Members)
            {
                // The woken villager himself is skipped, since his own owner may already be
                // cleared.
                if (member == token) continue;
                ZDO other = Records.Zdo(BandRoster.Resolve(member));
                if (other == null) continue;
                VillagerState state = new(other);
                // Members on an expedition are passed over, so the player is taken from someone
                // walking with the party.
                if (state.IsValid && state.PartyOwner != 0 && !state.OnExpedition) { player = state.PartyOwner; break; }
            }
            // Returns at once, without trying another band, when no member of his band is out.
            if (player == 0) return 0;
            VillagerState mine = new(woken);
            if (!mine.IsValid || mine.PartyOwner == player || !MayTake(colony, woken, mine)) return 0;
            if (!Ownership.Edit(woken)) return 0;
            mine.SetPartyOwner(player);
            Brief(band, token, mine);
            return player;
        }
        return 0;
    }

    /// <summary>
    /// Everyone who came in with that player comes back to the colony, and is left free to be
    /// taken out again. Returns how many.
    /// </summary>
    internal static int SendHome(List<ZDOID> members, long player)
    {
        if (members == null || player == 0) return 0;
        int home = 0;
        foreach (ZDOID id in members)
        {
            ZDO zdo = Records.Zdo(id);
            if (zdo == null) continue;
            VillagerState state = new(zdo);
            // Only members owned by this player are sent home; those with anyone else stay out.
            if (!state.IsValid || state.PartyOwner != player) continue;
            if (!Ownership.Edit(zdo)) continue;
            PartyMembership.Leave(state);
            home++;
        }
        return home;
    }

    /// <summary>
    /// Writes the band's roles, spacing, stance, formation place and gather order onto one member.
    /// </summary>
    internal static void Brief(BandRecord band, string token, VillagerState state)
    {
        if (band == null || !state.IsValid) return;
        state.SetPartyRoles(RolesOf(band));
        state.SetCloseness(band.Closeness);
        state.SetStance(band.Stance);
        // A member not found among the places gets the default place, slot 0 with count 0.
        Places(band).TryGetValue(token ?? string.Empty, out Place place);
        state.SetFormation(band.Formation, place.Slot, place.Count, place.Line);
        state.SetPartyGather(OrderPlan.PartyCopy(band.Id, band.Gather));
        GatherOrder kept = OrderPlan.FromCopy(state.PartyGather);
        List<string> mine = state.GetPartyQueue();
        // A queue the new order does not cover is emptied so he does not keep working an old
        // order.
        if (mine.Count > 0 && !OrderPlan.OnIt(kept, mine)) state.SetPartyQueue(new List<string>());
    }

    /// <summary>
    /// Every member carries Portaging, and Gleaner is added whenever the band has anything to
    /// gather.
    /// </summary>
    internal static PartyRole RolesOf(BandRecord band)
    {
        PartyRole roles = Bands.Duties(band);
        if (band != null && band.Gather.Count > 0) roles |= PartyRole.Gleaner;
        return roles | PartyRole.PackMule;
    }

    /// <summary>
    /// Briefs again every member of each band who is out with a party and no longer matches what
    /// the band says, leaving alone those on an expedition that carries its own orders.
    /// </summary>
    internal static void ReapplyOut(List<BandRecord> bands, ZDOID colony)
    {
        if (bands == null) return;
        foreach (BandRecord band in bands)
        {
            if (band == null) continue;
            foreach (string token in band.Members)
            {
                ZDO zdo = Records.Zdo(BandRoster.Resolve(token));
                if (zdo == null || !Colonies.Kolony.Holds(colony, zdo)) continue;
                VillagerState state = new(zdo);
                if (!state.IsValid || !state.InAParty) continue;
                // Expeditions that carry orders of their own keep them and are not rebriefed here.
                if (state.OnExpedition && Expeditions.Of(state)?.Orders == true) continue;
                // Checked before taking ownership, so members already in step are not written
                // again.
                if (Briefed(band, token, state)) continue;
                if (!Ownership.Edit(zdo)) continue;
                Brief(band, token, state);
            }
        }
    }

    /// <summary>
    /// Per band id, the time the places were worked out and the places themselves.
    /// </summary>
    private static readonly Dictionary<string, (float at, Dictionary<string, Place> at2)>
        PlacesKept = new();

    /// <summary>
    /// Where each member stands in the band's formation, worked out once for the band and kept for
    /// a few seconds rather than worked out again for every member.
    /// </summary>
    private static Dictionary<string, Place> Places(BandRecord band)
    {
        if (band == null) return new Dictionary<string, Place>();
        // Within four seconds of the last working-out the kept places are reused, even if members
        // changed meanwhile.
        if (PlacesKept.TryGetValue(band.Id, out var kept) && Time.time - kept.at < PlacesSeconds)
            return kept.at2;
        List<string> tokens = new();
        List<FormationMember> read = new();
        foreach (string token in band.Members)
        {
            ZDO zdo = Records.Zdo(BandRoster.Resolve(token));
            tokens.Add(token);
            // A member with no record still takes a slot, rated as melee with no strength, so the
            // count stays the band's size.
            read.Add(zdo == null ? new FormationMember(false, 0f) : Rate(zdo));
        }
        FormationRules.Order(read, out int[] slot, out FormationLine[] line);
        Dictionary<string, Place> places = new(tokens.Count);
        for (int i = 0; i < tokens.Count; i++)
            places[tokens[i]] = new Place { Slot = slot[i], Count = tokens.Count, Line = line[i] };
        // Cleared outright past 64 bands so the cache cannot grow without bound; it is rebuilt on
        // demand.
        if (PlacesKept.Count > 64) PlacesKept.Clear();
        PlacesKept[band.Id] = (Time.time, places);
        return places;
    }

    /// <summary>How a member fights from his stored gear: at range or not, and how strong.</summary>
    private static FormationMember Rate(ZDO zdo)
    {
        Inventory stored = GearStore.Stored(zdo);
        ItemDrop.ItemData melee = VillagerWeapon.Best(stored, WeaponKind.Melee);
        ItemDrop.ItemData ranged = VillagerWeapon.Best(stored, WeaponKind.Ranged);
        float meleeScore = melee?.m_shared != null ? VillagerWeapon.Score(melee.m_shared) : 0f;
        float rangedScore = ranged?.m_shared != null ? VillagerWeapon.Score(ranged.m_shared) : 0f;
        // Ranged wins only on a strictly higher score; a tie, or any melee weapon scoring the
        // same, keeps him in melee.
        bool atRange = ranged != null && (melee == null || rangedScore > meleeScore);
        float shield = 0f;
        foreach (ItemDrop.ItemData item in stored.GetAllItems())
        {
            if (item == null || GearReader.Classify(item) != GearCategory.Shield) continue;
            // Only the best shield counts, not the sum of several.
            shield = System.Math.Max(shield, GearReader.WorthOf(item, GearCategory.Shield));
        }
        // Strength adds melee score, best shield and fighting skill, so 10, 5 and 3 rate 18, even
        // for a ranged member.
        return new FormationMember(atRange, meleeScore + shield + VillagerSkills.Level(zdo, Skill.Fighting));
    }

    private struct Place
    {
        internal int Slot;
        internal int Count;
        internal FormationLine Line;
    }

    private const float PlacesSeconds = 4f;
    /// <summary>
    /// Per order key, where the party stood and since when, to judge whether it has stayed put.
    /// </summary>
    private static readonly Dictionary<string, (Vector3 spot, float since)> DryHere = new();
    private const float DryHoldSeconds = 180f;

    /// <summary>
    /// Sets every member of each party out on gathering to work the band's order, and sends someone
    /// home for a tool where a good cannot be gathered without one.
    /// </summary>
    internal static void Gather(List<BandRecord> bands, ZDOID colony)
    {
        if (bands == null) return;
        foreach (BandRecord band in bands)
        {
            if (band == null || band.Gather.Count == 0) continue;
            List<ZDO> members = new();
            foreach (string token in band.Members)
            {
                ZDO zdo = Records.Zdo(BandRoster.Resolve(token));
                if (zdo == null || !Colonies.Kolony.Holds(colony, zdo)) continue;
                VillagerState state = new(zdo);
                if (!state.IsValid || state.PartyOwner == 0 || state.OnExpedition) continue;
                // Only members briefed with the band's current order join the run.
                if (state.PartyGather != OrderPlan.PartyCopy(band.Id, band.Gather)) continue;
                members.Add(zdo);
            }
            if (members.Count == 0) continue;

            GatherOrder order = OrderPlan.FromCopy(OrderPlan.PartyCopy(band.Id, band.Gather));
            if (order == null) continue;
            // The first member stands for the whole party's position.
            Forgets(order, members[0]);
            OrderTrip trip = OrderRun.Look(order, members, order.Key);
            bool[] blocked = trip.Open();
            bool[] sent = OrderRun.Enlist(order, members, blocked);
            SendForTools(band, order, members, sent);
        }
    }

    /// <summary>
    /// Forgets what the run has learned about the order once the party has stayed in one place long
    /// enough, so that goods found dry there are looked for again.
    /// </summary>
    private static void Forgets(GatherOrder order, ZDO member)
    {
        if (!PartyMembership.TryLocate(new VillagerState(member), out PartyAnchor at))
            return;
        bool watched = DryHere.TryGetValue(order.Key, out (Vector3 spot, float since) seen);
        if (!watched)
        {
            // Cleared past 64 orders so the table stays small; an order found missing starts
            // watching afresh.
            if (DryHere.Count > 64) DryHere.Clear();
            DryHere[order.Key] = (at.Position, Time.time);
            return;
        }
        float stayed = Utils.DistanceXZ(seen.spot, at.Position);
        // Dry marks are forgotten only once the party has stayed near one spot long enough, with
        // 180 seconds as the hold.
        if (!OrderRules.DryClears(stayed, at.WorkRadius, Time.time - seen.since, DryHoldSeconds))
            return;
        OrderRun.Forget(order.Key);
        // Watching restarts from here, so the next forgetting needs another full stay.
        DryHere[order.Key] = (at.Position, Time.time);
    }

    private static readonly Dictionary<string, float> ToolSentAt = new();
    private const float ToolRetrySeconds = 120f;

    /// <summary>
    /// For each good needing a tool that no member can gather, sends the least loaded member home
    /// for one, at most once per band, tool and tier every 120 seconds.
    /// </summary>
    private static void SendForTools(
        BandRecord band, GatherOrder order, List<ZDO> members, bool[] blocked)
    {
        for (int goal = 0; goal < order.Goods.Count; goal++)
        {
            if (!OrderPlan.ToolFor(order.Goods[goal].Item, out ToolKind kind, out int tier))
                continue;
            List<ZDO> on = new();
            foreach (ZDO zdo in members)
            {
                if (new VillagerState(zdo).OnToolRun(out ToolKind k, out int t)
                    && k == kind && t >= tier) on.Add(zdo);
            }
            // Once the good can be gathered again, anyone still on a run for that tool is called
            // off.
            if (!blocked[goal])
            {
                foreach (ZDO zdo in on)
                    if (Ownership.Edit(zdo)) new VillagerState(zdo).SetToolRun(false, ToolKind.Axe, 0);
                continue;
            }
            Villager runner = null;
            int best = int.MaxValue;
            foreach (ZDO zdo in members)
            {
                Villager who = Villager.ById(zdo.m_uid);
                // Only a member who is here, not on a supply leg and not aboard a boat may go.
                VillagerState weighed = new(zdo);
                if (who == null || weighed.SupplyLeg != SupplyLeg.None) continue;
                if (Sailing.IsAboard(weighed)) continue;
                // A supply runner scores -1 and so is picked before anyone by bag load; otherwise
                // the member with the fewest items goes.
                int load = PartyRoles.Has(weighed.PartyRoles, PartyRole.SupplyRunner) ? -1
                    : who.Bag?.GetInventory()?.NrOfItems() ?? 0;
                if (load < best) { best = load; runner = who; }
            }
            if (runner == null) continue;
            Colonies.Colony home = Colonies.Colony.FindFor(Records.ZdoOf(runner));
            ToolOffer have = Errand.BestToolOffered(home, runner, kind);
            // Key of band, tool kind and tier, so each band waits apart for each tool.
            string slot = band.Id + ":" + kind + ":" + tier;
            bool cooling = ToolSentAt.TryGetValue(slot, out float when)
                           && Time.time - when < ToolRetrySeconds;
            // Nobody is sent while the colony offers no tool of the needed tier, someone is
            // already on the way, or the wait has not passed.
            if (!SupplyRules.ShouldFetchTool(true, have.Found && have.Tier >= tier, on.Count > 0, cooling))
                continue;
            ZDO rund = Records.ZdoOf(runner);
            if (!Ownership.Edit(rund)) continue;
            new VillagerState(rund).SetToolRun(true, kind, tier);
            // Cleared past 64 entries, which also forgets the waits then running.
            if (ToolSentAt.Count > 64) ToolSentAt.Clear();
            ToolSentAt[slot] = Time.time;
            Log.Info($"[party] {runner.DisplayName()} of {band.Name} goes home for a {kind} (tier {tier}) for {order.Goods[goal].Item}");
        }
    }

    /// <summary>
    /// Called with the bands as they were and as they now are: anyone who has just been cut from a
    /// band is let back into the colony, so leaving the party brings its people home.
    /// </summary>
    internal static void ReleaseRemoved(List<BandRecord> before, List<BandRecord> after)
    {
        if (before == null || after == null) return;
        foreach (BandRecord band in before)
        {
            if (band == null) continue;
            foreach (string token in band.Members)
            {
                // A member still in any band in the new list is left out with his party.
                if (Bands.PartyOf(after, token) != null) continue;
                ZDO zdo = Records.Zdo(BandRoster.Resolve(token));
                if (zdo == null) continue;
                VillagerState state = new(zdo);
                if (!state.IsValid || state.PartyOwner == 0) continue;
                if (!Ownership.Edit(zdo)) continue;
                PartyMembership.Leave(state);
            }
        }
    }

    /// <summary>Whether a member already carries everything the band would brief him with.</summary>
    private static bool Briefed(BandRecord band, string token, VillagerState state)
    {
        if (state.PartyRoles != RolesOf(band)) return false;
        if (state.Closeness != band.Closeness || state.Stance != band.Stance) return false;
        Places(band).TryGetValue(token ?? string.Empty, out Place place);
        if (state.Formation != band.Formation || state.FormationSlot != place.Slot
            || state.FormationCount != place.Count || state.FormationLine != place.Line) return false;
        return state.PartyGather == OrderPlan.PartyCopy(band.Id, band.Gather);
    }

    /// <summary>
    /// Only a member owned by nobody and not on an expedition can be taken; the colony is not
    /// consulted.
    /// </summary>
    private static bool MayTake(Colonies.Colony colony, ZDO zdo, VillagerState state)
        => state.PartyOwner == 0 && !state.OnExpedition;
}
