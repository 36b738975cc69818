using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.KeepAlive;
using Jalnolor.Resources;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Party
{
    /// <summary>Sending an expedition out. Only a whole band may be sent, by its captain.</summary>
    internal static class ExpeditionRun
    {
        /// <summary>Send <paramref name="band"/> along <paramref name="route"/>. False with <paramref name="said"/> when it cannot go.
        /// <paramref name="to"/> is the base a route trades to. <paramref name="route"/> may be empty when
        /// the goal works where it is asked to - a gather route whose stock is where the Kolony stands, 11. <paramref name="goods"/> is what a
        /// trade route carries, or what a gather route picks up.</summary>
        internal static bool Send(Colony home, BandRecord band, List<Vector3> route, ExpeditionGoal goal, float radius, bool repeat, out string said, ZDO to = null, List<RouteGood> goods = null, float mostDays = 0f)
        {
            if (home == null || band == null || route == null) { said = "That party cannot be sent."; return false; }
            bool trades = ExpeditionGoalTable.Of(goal).CarriesGoods;
            if (trades)
            {
                // The target must be a different base of the same Kolony: a null target, the home
                // base itself, or a base of another Kolony is refused.
                if (to == null || to.m_uid == home.Id || !Kolony.Same(to.m_uid, home.Id)) { said = "A route runs from this base to another base of the Kolony."; return false; }
                // Goods with no item, or with an amount of zero or less, are dropped before
                // counting, so a list made only of those is treated as empty.
                goods = goods?.FindAll(g => !string.IsNullOrEmpty(g.Item) && g.Amount > 0);
                if (goods == null || goods.Count == 0 || goods.Count > 16) { said = "Choose what the route carries, and how many."; return false; }
                // The base is added to a copy, so the caller's list is left as it was; every trade
                // route ends at the base it trades to.
                route = new List<Vector3>(route) { Kolony.Beside(to) };                                                      // the base itself is the last point - one way for every route
            }
            bool gathers = goal == ExpeditionGoal.Gather && goods != null && goods.Count > 0;
            string worked = null;                                                                                            // where the Kolony had worked out the stock is (11)
            if (gathers)
            {
                List<RouteGood> clean = Gatherable(goods);
                if (clean.Count == 0 || clean.Count > 16) { said = "Choose what to gather - things found in the world."; return false; }
                goods = clean;
                if (route.Count == 0)                                                                                        // the stock is where the Kolony is short (11): gather there
                {
                    // With no route plotted, a gather route gets one point, found from the home
                    // base for the goods asked for; "where" is the refusal on failure and the
                    // spoken place on success.
                    if (!OrderSite.Plan(Kolony.Beside(Records.ZdoOf(home)), goods, out Vector3 mine, out string where)) { said = where; return false; }
                    route = new List<Vector3> { mine };
                    worked = where;
                }
            }
            // These switches are checked after the route and goods checks, so bad input gets its
            // own answer even on a world where expeditions are off.
            if (!Expeditions.Enabled) { said = "Expeditions are switched off on this world."; return false; }
            if (!ModConfig.KeepAliveEnabled.Value) { said = "Expeditions need the Kolony's ground kept alive while nobody is near (KeepAliveEnabled)."; return false; }

            ColonyState kolony = home.State;
            List<ExpeditionRecord> away = Expeditions.Of(kolony, out bool read);
            if (!read) { said = "The Kolony's list of expeditions cannot be read, and is left alone."; return false; }
            if (away.Exists(e => e.Band == band.Id)) { said = band.Name + " is out already."; return false; }
            // Full returns null when there is room, so the assignment both fills in the refusal
            // and tests it.
            if ((said = Full(away)) != null) return false;
            if (!RouteOk(route, out said)) return false;

            Vector3 start = Kolony.Beside(Records.ZdoOf(home));
            ExpeditionRecord record = new ExpeditionRecord
            {
                Id = Guid.NewGuid().ToString("N"), Band = band.Id, Name = band.Name, HomeBase = PersistentZdoReference.Get(Records.ZdoOf(home)) ?? string.Empty,
                Start = start, Route = new List<Vector3>(route), Radius = Mathf.Clamp(radius, 24f, 96f),
                Goal = goal, Phase = ExpeditionPhase.Preparing,
                Path = new List<Vector3> { start }, Repeat = repeat,
                StartedAt = WorldClock.Now, PhaseAt = WorldClock.Now,
                ToBase = trades ? PersistentZdoReference.Ensure(to) ?? string.Empty : string.Empty,                            // by name (42)
                Goods = trades || gathers ? goods : new List<RouteGood>(),
                MostDays = mostDays > 0f ? Mathf.Min(mostDays, ModConfig.ExpeditionMaxDays.Value) : 0f,
            };
            // Distance is judged on the whole way out from the start, not only on the plotted
            // points, so a short route far from home can still be too far.
            float outward = ExpeditionRules.Length(ExpeditionRecord.Flat(record.Outward(start)));
            if (!NearEnough(outward, out said)) return false;

            List<ZDO> going = new List<ZDO>();
            foreach (ZDOID id in BandRoster.Members(band))
            {
                ZDO villager = Records.Zdo(id);
                VillagerState state = new VillagerState(villager);
                // The state is built before the null test, so VillagerState must accept a null
                // ZDO. Members already on another party are skipped.
                if (villager == null || !state.IsValid || state.InAParty) continue;
                if (ColonyMembership.BelongsTo(villager, home.Id)) going.Add(villager);                                        // at this base
            }
            if (going.Count == 0)
            {
                said = "Nobody of " + band.Name + " lives at " + kolony.BaseLabel + " and is free to go.";
                return false;
            }

            // A copy of the list with the new record added is written, so a failed write leaves
            // the list that was read unchanged.
            List<ExpeditionRecord> updated = new List<ExpeditionRecord>(away) { record };
            Expeditions.Write(kolony, updated);
            // The list is read back after the write, and only then are villagers given the
            // expedition id, so a write that did not take leaves nobody holding an id with no
            // record behind it.
            if (Expeditions.Find(kolony, record.Id) == null) { said = "The expedition could not be written - nobody was sent."; return false; }

            PartyKind joined = ExpeditionGoalTable.KindOf(goal);
            int brought = 0;
            foreach (ZDO villager in going)
            {
                // A villager this client cannot take control of is skipped, not counted, so
                // brought can be less than going.Count.
                if (!Ownership.Edit(villager)) continue;                                                                     // taken over since, not torn away (40)
                VillagerState state = new VillagerState(villager);
                state.SetExpedition(record.Id, joined);
                BandDeployment.Brief(band, PersistentZdoReference.Get(villager), state);                                     // this band's orders apply now (42)
                // A gather member starts with an empty queue and gets the Gleaner role added to
                // the roles it already has.
                if (gathers) { state.SetPartyQueue(new List<string>()); state.SetPartyRoles(state.PartyRoles | PartyRole.Gleaner); }
                brought++;
            }

            string doing = ExpeditionGoalTable.Of(goal).Name.ToLowerInvariant();
            // The line is worded before the plan check; when the Kolony chose the place, the next
            // lines replace it with where they are going.
            said = string.Format("{0} is getting ready to {1}: {2} going, {3:0} m out.", band.Name, doing, brought, outward);
            if (worked != null)
            {
                said = band.Name + " is getting ready to gather - going " + worked + ".";                                     // where the plan stands (11)
                Expeditions.Note(record, "chose where to go: " + worked);
                // The note is added after the first write, so the stored list is read again and
                // only this record is swapped in. Any other entry keeps what the store holds now.
                Expeditions.Write(kolony, Expeditions.Of(kolony).ConvertAll(e => e.Id == record.Id ? record : e));
            }
            Log.Info(string.Format("[expedition] {0} sent from {1} to {2}: {3} member(s), {4:0} m, radius {5:0}", band.Name, kolony.BaseLabel, doing, brought, outward, record.Radius));
            ChronicleLog.Event(home.Id, band.Name + " set out to " + doing);
            return true;
        }

        private static bool RouteOk(List<Vector3> route, out string said)
        {
            said = null;
            // Between 1 and 32 points; an empty route gets its own message.
            if (route.Count == 0 || route.Count > 32) { said = route.Count == 0 ? "Plot somewhere for them to go." : "That route has too many turns."; return false; }
            // Only x and z are checked: height is not used for a route point.
            foreach (Vector3 p in route) if (float.IsNaN(p.x) || float.IsNaN(p.z) || float.IsInfinity(p.x) || float.IsInfinity(p.z)) { said = "That is not a place on the map."; return false; }
            Vector3 end = route[route.Count - 1];
            // Only the last point must be on land; without a world generator this check is
            // skipped.
            if (WorldGenerator.instance != null && Expeditions.Sea(WorldGenerator.instance.GetHeight(end.x, end.z))) { said = "The route ends in open water - end it on land."; return false; }
            return true;
        }

        internal static string Full(List<ExpeditionRecord> away)
        {
            int most = ModConfig.ExpeditionsAtOnce.Value;
            // Sixteen at once is the most, whatever the setting says; with a setting of 20 and 16
            // out, the message still says "20 at a time".
            if (away.Count < Mathf.Min(most, 16)) return null;
            return most == 1 ? "The Kolony already has a party out; one at a time." : string.Format("The Kolony already has {0} parties out; {1} at a time.", away.Count, most);
        }

        /// <summary>What the panel shows while a route is being built: the reason it cannot be sent yet, or null - including while it is still
        /// too short to judge. Full is not part of it: that answer is for a route that is whole.</summary>
        internal static string Problem(Vector3 from, List<Vector3> route)
        {
            if (route == null) return "Plot somewhere for them to go.";
            if (!RouteOk(route, out string said)) return said;
            var path = new List<Vector3> { from };                                                                           // the way there counts the ground walked there (39)
            path.AddRange(route);
            // Measured from the given start through every point, so the panel answers as Send
            // would for the way out.
            return NearEnough(ExpeditionRules.Length(ExpeditionRecord.Flat(path)), out said) ? null : said;
        }

        private static bool NearEnough(float length, out string said)
        {
            float reach = ModConfig.ExpeditionMaxDistance.Value;
            said = length > reach ? string.Format("That is {0:0} m of walking; the furthest a party may be sent is {1:0} m.", length, reach) : null;
            return said == null;
        }

        /// <summary>Give a party out a new route. From waiting at the starting point it takes the new route as it is;
        /// from walking, the ground walked stands and the new route follows on from there.</summary>
        internal static bool Reroute(ColonyState kolony, string id, List<Vector3> route, out string said)
        {
            var away = Expeditions.Of(kolony, out bool read);
            var record = read ? away.Find(e => e.Id == id) : null;
            if (record == null || route == null) { said = "That party is not out."; return false; }
            var facts = ExpeditionGoalTable.Of(record.Goal);
            if (!ExpeditionRules.MayReroute(facts, record.Phase, record.Recalled))
            {
                // A route that ends at a base can never be rerouted; any other refusal means it is
                // already going home.
                said = facts.EndsAtBase ? record.Name + " carries between two bases - call it home and send another to change that."
                                        : record.Name + " is on its way home - send it again when it is back.";
                return false;
            }
            if (!RouteOk(route, out said)) return false;
            var flat = new List<Vector3> { record.Start };
            flat.AddRange(route);
            // This checks the new route from the start. Once walking, the walked ground plus the
            // new route is checked again below.
            if (!NearEnough(ExpeditionRules.Length(ExpeditionRecord.Flat(flat)), out said)) return false;

            // A party still preparing only swaps its route; its path and progress are left alone.
            bool walking = record.Phase != ExpeditionPhase.Preparing;
            if (walking)
            {
                // The ground walked stands as walked (39/12): the plot is every point where there is not.
                List<float> done = ExpeditionRules.Walked(record.FlatPath(), Expeditions.ProgressOf(record));
                var plot = new List<Vector3>();
                // Walked gives flat x,z pairs; each pair becomes a point at the start height, and
                // an odd float left over at the end is never read.
                for (int i = 0; i + 1 < done.Count; i += 2) plot.Add(new Vector3(done[i], record.Start.y, done[i + 1]));
                float covered = ExpeditionRules.Length(done);
                plot.AddRange(route);
                // Every reroute while walking puts the points already walked in front of the new
                // route, so the path grows each time; past 64 points no more reroutes are taken.
                if (plot.Count > 64) { said = record.Name + " has been turned aside too often to take another route - call it home and send it again."; return false; }
                if (!NearEnough(ExpeditionRules.Length(ExpeditionRecord.Flat(plot)), out said)) return false;
                record.Path = plot;
                // Progress starts at the length already walked, so the party carries on from the
                // end of that stretch and does not walk it again.
                record.Progress = covered;
                record.Phase = ExpeditionPhase.Outbound;
                record.PhaseAt = WorldClock.Now;
                // The walk is remembered by record id, so it is dropped here or the party would
                // keep following the old line from where it had got to.
                Expeditions.Forget(record.Id);                                                                               // the walk to it begins again, along the new line (38)
            }
            record.Route = new List<Vector3>(route);
            Expeditions.Write(kolony, new List<ExpeditionRecord>(away));
            said = record.Name + " has a new route.";
            Log.Info(string.Format("[expedition] {0} rerouted: {1} point(s)", record.Name, route.Count));
            return true;
        }

        /// <summary>Goods whose item is found in the world, each once (11).</summary>
        private static List<RouteGood> Gatherable(List<RouteGood> goods)
        {
            var kept = new List<RouteGood>();
            foreach (RouteGood good in goods)
            {
                if (string.IsNullOrEmpty(good.Item) || good.Amount <= 0 || kept.Exists(k => k.Item == good.Item)) continue;
                if (!Sources.Gatherable(good.Item)) continue;
                kept.Add(new RouteGood { Item = good.Item, Amount = good.Amount });
            }
            return kept;
        }

        /// <summary>Pick all up or what was sent for.</summary>
        internal static bool SetPickUp(ColonyState kolony, string id, bool all, out string said)
        {
            var away = Expeditions.Of(kolony, out bool read);
            var record = read ? away.Find(e => e.Id == id) : null;
            if (record == null || !record.Orders) { said = "That party is not out gathering."; return false; }
            if (record.PickUpAll != all)
            {
                record.PickUpAll = all;
                Expeditions.Write(kolony, new List<ExpeditionRecord>(away));
            }
            said = all ? record.Name + " picks up everything." : record.Name + " picks up only what it was sent for.";
            return true;
        }

        /// <summary>Gather something else instead. What was already brought home stays - carried against its own amount where the
        /// item is still wanted - and what has already gone to the Kolony's chests is not taken back.</summary>
        internal static bool ChangeOrder(ColonyState kolony, string id, List<RouteGood> goods, out string said)
        {
            var away = Expeditions.Of(kolony, out bool read);
            var record = read ? away.Find(e => e.Id == id) : null;
            if (record == null || !record.Orders || record.Recalled) { said = "That party is not out gathering."; return false; }

            List<RouteGood> clean = Gatherable(goods ?? new List<RouteGood>());
            if (clean.Count > 16) { said = "That is more than a party can be sent for."; return false; }
            if (clean.Count == 0)                                                                                            // nothing left in what reaches - bring it home
            {
                // Recall's own message is replaced; true is returned even if the party was already
                // going home.
                Recall(kolony, id, out said);
                said = record.Name + " has nothing left to gather - coming home.";
                return true;
            }

            // Fold is called before the indexes are read, so what is in hand counts in Brought.
            OrderRun.Fold(record, out _);                                                                                    // what is in hand comes home first (38)
            var carried = new List<int>(clean.Count);
            // Each kept item takes over what was brought of it under the old order; a new item
            // gets whatever BroughtOf gives for index -1.
            foreach (RouteGood good in clean) carried.Add(record.BroughtOf(record.Goods.FindIndex(g => g.Item == good.Item)));
            record.Goods = clean;
            record.Brought = carried;
            // With DryStops at zero, stops that found nothing under the old order do not count
            // against the new one.
            record.DryStops = 0;                                                                                             // a new order gets a fresh turn, whatever it found last time (9)
            OrderRun.Forget(record.Id);                                                                                      // the walk out to it begins again, towards the new order (38)
            ExpeditionDriver.AssignSoon(record.Id);                                                                          // and it goes as soon as it is found, not when the watch next runs (22)
            Expeditions.Write(kolony, new List<ExpeditionRecord>(away));
            said = record.Phase == ExpeditionPhase.Homebound ? record.Name + " will gather that on its next trip." : record.Name + " gathers that now.";
            Log.Info(string.Format("[expedition] {0}: order changed to {1} item(s)", record.Name, clean.Count));
            return true;
        }

        /// <summary>Call a party home. One walking out or at work turns home at once.</summary>
        internal static bool Recall(ColonyState kolony, string id, out string said)
        {
            List<ExpeditionRecord> away = Expeditions.Of(kolony);
            ExpeditionRecord record = away.Find(e => e.Id == id);
            if (record == null) { said = "That party is not out."; return false; }
            if (!ExpeditionRules.MayRecall(record.Phase, record.Recalled)) { said = record.Name + " is already on its way home."; return false; }
            record.Recalled = true;
            // A party still preparing is only marked; it does not turn until it moves.
            if (record.Phase == ExpeditionPhase.Outbound || record.Phase == ExpeditionPhase.Working)
            {
                TurnHome(kolony, record);
            }
            Expeditions.Write(kolony, new List<ExpeditionRecord>(away));
            said = record.Name + " is coming home.";
            Log.Info("[expedition] " + record.Name + " recalled");
            return true;
        }

        /// <summary>Gather what a party carries and send the way back. It turns where it stands; the
        /// skipped part of the route is not walked.</summary>
        internal static void TurnHome(ColonyState kolony, ExpeditionRecord record)
        {
            // The home base is checked first, so Start may be changed before the way back to it is
            // built.
            Rehome(kolony, record);
            var back = new List<Vector3>();
            // Gather routes with more than one point go back from the centre of the zone being
            // worked; every other party goes back along the ground it walked.
            if (record.Orders && record.Route.Count > 1)
            {
                back = record.BackFrom(Expeditions.ZoneOf(record, out Vector3 _).Centre, record.Stop);                        // from the zone itself while it is worked (11)
            }
            else
            {
                List<float> home = ExpeditionRules.WayBack(record.FlatPath(), Expeditions.ProgressOf(record));
                for (int i = 0; i + 1 < home.Count; i += 2) back.Add(new Vector3(home[i], record.Start.y, home[i + 1]));
                // The start is added unless the way back already ends within a metre of it, so the
                // party always reaches home.
                if (back.Count == 0 || Utils.DistanceXZ(back[back.Count - 1], record.Start) > 1f) back.Add(record.Start);
            }
            record.Path = back;
            record.Progress = 0f;                                                                                            // the way back is walked on its own (38)
            record.Phase = ExpeditionPhase.Homebound;
            record.PhaseAt = WorldClock.Now;
            Expeditions.Forget(record.Id);
            if (record.Orders)
            {
                var who = new List<ZDO>();
                Expeditions.Members(kolony, record.Id, who);
                OrderRun.Stand(record, who);                                                                                  // let go of what they were doing (9)
            }
        }

        /// <summary>Has the home base gone since (a loss is rare, 5)? Comes home to the nearest base of the Kolony instead (27).</summary>
        private static void Rehome(ColonyState kolony, ExpeditionRecord record)
        {
            ZDO base0 = string.IsNullOrEmpty(record.HomeBase) ? null : Records.Zdo(PersistentZdoReference.Resolve(record.HomeBase, default(ZDOID)));
            // If the base is still there, nothing changes; if no other base is found, the record
            // keeps its old home.
            if (Kolony.IsPlayerHearth(base0)) return;
            Circle now = Expeditions.ZoneOf(record, out Vector3 _);
            ZDO other = Kolony.NearestBase(kolony.KolonyId, now.Centre, ZDOID.None);                                          // any base of the Kolony in reach (26)
            if (other == null) return;
            record.HomeBase = PersistentZdoReference.Get(other) ?? string.Empty;
            record.Start = Kolony.Beside(other);
            Log.Info("[expedition] " + record.Name + "'s base is gone - it comes home to " + new ColonyState(other).BaseLabel);
        }

        /// <summary>Wind a party up from wherever its route has reached - on arriving home, at end of day, on death.</summary>
        internal static int StandDown(ColonyState kolony, ExpeditionRecord record)
        {
            var who = new List<ZDO>();
            Expeditions.Members(kolony, record.Id, who);
            int back = 0;
            // Members this client cannot edit are left as they are and not counted.
            foreach (ZDO member in who) if (StandDown(member)) back++;
            StrikeCamp(record);
            Expeditions.Forget(record.Id);
            RouteCarry.Forget(record.Id);
            ExpeditionDriver.Forget(record.Id);
            FarGround.Release(record.Id);
            return back;
        }

        /// <summary>Take away a post made for the wait and the rest - the villagers came down when the post did (8).</summary>
        internal static void StrikeCamp(ExpeditionRecord record)
        {
            ZDO post = record.Camping ? Records.Zdo(PersistentZdoReference.Resolve(record.Camp, default(ZDOID))) : null;
            // The camp is cleared before the post is looked at, so the record counts as struck
            // even when the post is already gone.
            record.Camping = false;
            record.Camp = string.Empty;
            if (post == null) return;
            GameObject built = Records.Instance(post.m_uid);
            // A post that is loaded is removed through its object; one that is not loaded has only
            // its stored data destroyed, and only if this client can edit it.
            if (built != null) Ownership.Destroy(built);
            else if (Ownership.Edit(post)) ZDOMan.instance.DestroyZDO(post);
        }

        /// <summary>Put one villager down at his base again. False if that is not what he was.</summary>
        internal static bool StandDown(ZDO villager)
        {
            if (villager == null || !Ownership.Edit(villager)) return false;
            new VillagerState(villager).SetExpedition(string.Empty, PartyKind.WithPlayer);
            return true;
        }
    }

    /// <summary>The string encoding of what an expedition is given to do.</summary>
    internal static class ExpeditionWire
    {
        internal const string Send = "send";                   // colony, the band, route, radius, goal, repeat, what [, to  max days]
        internal const string Recall = "recall";               // colony, the record, home
        internal const string Reroute = "reroute";             // colony, the record, the rest of the route
        internal const string Order = "order";                 // colony, the record, what is gathered
        internal const string PickUp = "pickup";               // colony, the record, all or only what it was sent for

        private const char Between = ';';
        private const char Within = ',';

        /// <summary>Flat x,z pairs written as text for the wire.</summary>
        internal static string Points(IReadOnlyList<float> flat)
        {
            var text = new StringBuilder();
            // The builder is made before the null test; for null input it is never used.
            if (flat == null) return string.Empty;
            for (int i = 0; i + 1 < flat.Count; i += 2)
            {
                if (text.Length > 0) text.Append(Between);
                // The invariant culture keeps the decimal point a dot, so it cannot clash with the
                // ',' separator. "0.#" keeps one decimal: 12.34 is sent as "12.3".
                text.Append(flat[i].ToString("0.#", CultureInfo.InvariantCulture)).Append(Within)
                    .Append(flat[i + 1].ToString("0.#", CultureInfo.InvariantCulture));
            }
            return text.ToString();
        }

        /// <summary>Parse points read from the wire. False on anything malformed - a bad packet is not a crash (27).</summary>
        internal static bool TryPoints(string text, int most, out List<float> flat)
        {
            flat = new List<float>();
            if (string.IsNullOrEmpty(text)) return true;
            string[] pairs = text.Split(Between);
            // Too many pairs is refused before any parsing, so an oversized packet costs no more
            // work.
            if (pairs.Length > most) return false;
            foreach (string pair in pairs)
            {
                string[] at = pair.Split(Within);
                // One bad pair throws away every point read so far, so the caller never gets a
                // half-read route.
                if (at.Length != 2 || !Number(at[0], out float x) || !Number(at[1], out float z)) return Unread(flat);
                flat.Add(x); flat.Add(z);
            }
            return true;
        }

        private static bool Unread(List<float> partial) { partial.Clear(); return false; }
        /// <summary>
        /// Only finite numbers are accepted, so NaN and infinity never reach a route.
        /// </summary>
        private static bool Number(string text, out float value) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>What a gather route is given - item, amount, keep at no more than. A packet this mod did not write
        /// carries none of it, and the route is unchanged.</summary>
        internal const int MostAmount = 99999;

        internal static string Goods(IReadOnlyList<(string Item, int Amount, int Keep)> goods)
        {
            var text = new StringBuilder();
            if (goods == null) return string.Empty;
            foreach (var (item, amount, keep) in goods)                                                                      // the seam (25): a pair from another mod that slipped
            {
                // A name with no text, or holding ';' or ',', is skipped when writing, because it
                // would split wrongly on reading.
                if (!Nameable(item)) continue;                                                                               // past the checks meets one, not a crash
                if (text.Length > 0) text.Append(Between);
                text.Append(item).Append(Within).Append(amount.ToString(CultureInfo.InvariantCulture)).Append(Within).Append(keep.ToString(CultureInfo.InvariantCulture));
            }
            return text.ToString();
        }

        internal static bool TryGoods(string text, int most, out List<(string Item, int Amount, int Keep)> goods)
        {
            goods = new List<(string Item, int Amount, int Keep)>();
            if (string.IsNullOrEmpty(text)) return true;
            string[] parts = text.Split(Between);
            if (parts.Length > most) return false;
            foreach (string part in parts)
            {
                string[] at = part.Split(Within);
                if (at.Length != 3 || !Nameable(at[0])
                    || !int.TryParse(at[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount)
                    || !int.TryParse(at[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int keep)
                    || amount < 1 || amount > MostAmount || keep < 0 || keep > MostAmount)
                { goods.Clear(); return false; }
                goods.Add((at[0], amount, keep));
            }
            return true;
        }

        private static bool Nameable(string item) => !string.IsNullOrEmpty(item) && item.IndexOf(Between) < 0 && item.IndexOf(Within) < 0;
    }

    /// <summary>What the Kolony says of its expeditions - on the colony panel, the chronicle and the report.
    /// Pure words: no Unity type in it.</summary>
    internal static class ExpeditionWords
    {
        /// <summary>What the band is doing now. Not the goal: a scout on the walk out is heading out, on the walk
        /// back it comes home. <paramref name="camping"/> is
        /// the band waiting or resting at its turn-back point, which is not any walk.</summary>
        internal static string Doing(ExpeditionGoal goal, ExpeditionPhase phase, bool camping, bool recalled)
        {
            // Camping comes before phase: a camping party reads as resting, whatever its phase.
            if (camping) return "resting at camp";
            switch (phase)
            {
                case ExpeditionPhase.Preparing: return goal == ExpeditionGoal.Supply ? "loading" : "getting ready";
                case ExpeditionPhase.Outbound: return goal == ExpeditionGoal.Supply ? "on the road" : goal == ExpeditionGoal.Patrol ? "patrolling" : "heading out";
                case ExpeditionPhase.Working: return goal == ExpeditionGoal.Gather ? "gathering" : goal == ExpeditionGoal.Guard ? "standing guard"
                    : goal == ExpeditionGoal.Supply ? "unloading" : "at the end of its route";
                case ExpeditionPhase.Homebound: return recalled ? "called home" : "coming home";
                default: return "home";
            }
        }

        internal static string About(ExpeditionGoal goal)
        {
            switch (goal)
            {
                case ExpeditionGoal.Scout: return "They walk the route and come back, marking what they pass on your map.";
                case ExpeditionGoal.Gather: return "Say what to gather and in what mix, and plot the points to gather at. They work out the jobs and tools, gather at each point in turn, bring it home and go again.";
                case ExpeditionGoal.Patrol: return "They walk the route round and round, fighting what they meet, until you call them home.";
                case ExpeditionGoal.Guard: return "They hold where the route ends until you call them home.";
                default: return "They carry goods to another base, and go again while there is more to carry.";
            }
        }

        /// <summary>How far a party has been taken against how far it is to go - every whole metre, so it reads the same everywhere.</summary>
        internal static string Progress(float done, float length) => string.Format("{0:0} m of {1:0} m", Math.Max(0f, Math.Min(done, length)), Math.Max(0f, length));

        /// <summary>A route on the men's card and the panel - how many points and how far, with the words (singular / plural) it can use.</summary>
        internal static string Trip(int points, float metres) => points <= 0 ? "Not plotted yet" : (points == 1 ? "1 point" : points + " points") + string.Format(", {0:0} m", metres);

        /// <summary>A march as the days it has gone on - "day 12 of 60" when a MostDays is set, otherwise just "day 12".</summary>
        internal static string Days(double days, float most)
        {
            // Days count from 1: 0.5 days gone is "day 1", and a negative reading is treated as 0.
            int day = (int)Math.Floor(Math.Max(0, days)) + 1;
            // The most is shown with up to one decimal: 7.5 reads "day 3 of 7.5".
            return most > 0f ? string.Format("day {0} of {1:0.#}", day, most) : "day " + day;
        }
    }

    /// <summary>The words the finds table shows for what it points at. Labels end in a noun that
    /// names the kind - the panel draws the same kind of point another colared, so its own colour, icon and size (13) - and
    /// goal sentences are built from them ("gather the ore of the barrow").</summary>
    internal static class FindTable
    {
        /// <summary>The label prefix of an ore point - the Kolony naming the stone out loud, because a
        /// point that has to be chased is worth more than one walked to.</summary>
        private const string OreMark = "ore:";

        /// <summary>How far apart two of the same thing count as one in the chronicle (8): another point closer to an
        /// entry has been passed, not found - the second barrow is a metre past the first and the Kolony has the diary.</summary>
        internal const float SameFindMeters = 40f;

        /// <summary>How many a single haul is sent for at most.</summary>
        internal const int MostFinds = 24;

        /// <summary>The words one of these is called, or null for anything the table does not name - a mod's own location keeps
        /// its own word, and a boss spawned somewhere else is cobble, not a find (1).</summary>
        internal static string Label(string location)
        {
            if (string.IsNullOrEmpty(location)) return null;
            // Rows is searched in order and the first prefix that matches wins, so a longer name
            // must come before any shorter name it starts with: "SunkenCrypt" sits before "Crypt",
            // or every sunken crypt would be labelled burial chambers.
            foreach (string[] row in Rows) if (location.StartsWith(row[0], StringComparison.OrdinalIgnoreCase)) return row[1];
            return null;
        }

        /// <summary>The leading pair of an ore node's drop table, if what it names is not stone itself (10): the table lists
        /// stone first and the metal after, and a sample that found only stone is an unexplored face.</summary>
        internal static string OreOf(IReadOnlyList<string> yields)
        {
            if (yields == null) return null;
            foreach (string item in yields)
                if (!string.IsNullOrEmpty(item) && !string.Equals(item, "Stone", StringComparison.OrdinalIgnoreCase)) return item;
            return null;
        }

        /// <summary>The label an ore point carries until a miner sees what it is worth.</summary>
        internal static string Ore(string item) => OreMark + item;

        /// <summary>Is this an ore point still to be sampled, and if so of what.</summary>
        internal static bool IsOre(string label, out string item)
        {
            // The ore prefix is matched by exact case, unlike labels, which match location names
            // in any case.
            bool ore = !string.IsNullOrEmpty(label) && label.StartsWith(OreMark, StringComparison.Ordinal);
            item = ore ? label.Substring(OreMark.Length) : null;
            return ore;
        }

        /// <summary>Is a find new - no entry of the same label within SameFindMeters of it (12 chronicle). A negative
        /// distance means the label is new to the table.</summary>
        internal static bool IsNew(float nearestSame) => nearestSame < 0f || nearestSame > SameFindMeters;

        private static readonly string[][] Rows =
        {
            new[] { "Vendor_BlackForest", "Trader" }, new[] { "Hildir_camp", "Hildir's camp" }, new[] { "BogWitch_Camp", "Bog witch" }, new[] { "Hildir_crypt", "Smouldering tomb" }, new[] { "Hildir_cave", "Howling cavern" },
            new[] { "Hildir_plainsfortress", "Sealed tower" }, new[] { "Eikthyrnir", "Forsaken altar" }, new[] { "GDKing", "Forsaken altar" }, new[] { "Bonemass", "Forsaken altar" }, new[] { "Dragonqueen", "Forsaken altar" },
            new[] { "GoblinKing", "Forsaken altar" }, new[] { "Mistlands_DvergrBossEntrance", "Forsaken altar" }, new[] { "FaderLocation", "Forsaken altar" }, new[] { "Mistlands_DvergrTownEntrance", "Infested mine" },
            new[] { "SunkenCrypt", "Sunken crypt" }, new[] { "Crypt", "Burial chambers" }, new[] { "TrollCave", "Troll cave" }, new[] { "MountainCave", "Frost cave" }, new[] { "MorgenHole", "Putrid hole" },
            new[] { "CharredFortress", "Charred fortress" }, new[] { "GoblinCamp", "Fuling village" }, new[] { "TarPit", "Tar pit" }, new[] { "FireHole", "Surtling geyser" }, new[] { "DrakeNest", "Drake nest" },
            new[] { "InfectedTree", "Guck tree" }, new[] { "Mistlands_Giant", "Giant's remains" }, new[] { "ShipWreck", "Shipwreck" }, new[] { "Runestone", "Runestone" },
        };
    }
}
