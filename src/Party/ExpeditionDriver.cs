using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Gui;
using Jalnolor.Jobs;
using Jalnolor.Net;
using Jalnolor.Resources;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Party
{
    /// <summary>
    /// The ticking half of an expedition. A party walks its route, works a spot
    /// while it goes, and comes home laden with goods; a mapping party walks the
    /// way out and draws what it finds.
    ///
    /// Run only on the server.
    /// </summary>
    sealed class ExpeditionDriver : MonoBehaviour
    {
        const float StepSeconds = 1f;

        // How far a walk goes between writes of its progress to the record:
        // far enough apart that travel is not written every step, close enough
        // that a restart puts nobody far back from where they were.
        const float PersistMeters = 120f;

        // A party fetches its own tools and goods before it sets off (Preparing)
        // for at least the floor. A party still dressing past the ceiling sets
        // out regardless - the tools are a luxury, the trip is the point.
        const double PrepareLeastSeconds = 8d;
        const double PrepareMostSeconds = 60d;
        // Members whose record names an expedition nobody is running are pulled
        // back on this cadence rather than every step.
        const float StrayedSeconds = 10f;
        // One summary line an expedition speaks about itself: where it is, what it
        // is doing, how the party is, how far it has gone. It exists because these
        // walks take real time and used to land as nothing but their movement.
        const float HeartbeatSeconds = 15f;
        Cadence _step;
        Cadence _strayed;
        Cadence _beat;
        /// <summary>
        /// Scratch list shared by every helper below (Busy, Carried, Fullness, Farthest, Camp,
        /// GetUp, KeepTogether). It holds only the party last filled into it, so each helper is
        /// valid only after Advance or Heartbeat has filled it for the party in hand.
        /// </summary>
        static readonly List<ZDO> Members = new List<ZDO>();

        // An orders trip can do a day's legs, searches and carrying between
        // tasks, so it gets a longer leash than a single walk's minute.
        const double OrderPrepareMostSeconds = 180d;

        // How often an expedition asks its members for its goods again, so a
        // task that was dropped is taken up again.
        const float AssignSeconds = 5f;
        /// <summary>
        /// The value is the Time.time of the last ask. Above 64 entries the whole map is cleared,
        /// which keeps it bounded; the only effect is that some parties are asked again early.
        /// </summary>
        static readonly Dictionary<string, float> AssignAt = new Dictionary<string, float>();
        /// <summary>
        /// The carried total at arrival at the current point. It is the baseline for telling a
        /// productive point from a dry one.
        /// </summary>
        static readonly Dictionary<string, int> ArrivedWith = new Dictionary<string, int>();

        // When something in the party last had a carry on its back: a trip is
        // over when nobody has, not when a refill falls between two tasks or a
        // goods chest is found full.
        static readonly Dictionary<string, float> CarryingAt = new Dictionary<string, float>();
        const float CarryLullSeconds = 5f;

        // A delivery trip counts what it brought home and what it took away, so a
        // trip the base has no room for - one whose goods walked straight back
        // out - is called off rather than looping forever.
        static readonly Dictionary<string, KeyValuePair<int, int>> Trips =
            new Dictionary<string, KeyValuePair<int, int>>();
        /// <summary>
        /// Set when a carrying trip turns home with at least its outbound load. The next departure
        /// uses it up in Fruitless.
        /// </summary>
        static readonly HashSet<string> UnloadedNothing = new HashSet<string>();
        const double UnloadLeastSeconds = 6d;
        const float UnloadLullSeconds = 20f;
        const int MostFruitlessTrips = 2;

        // ---- Camping ------------------------------------------------------
        //
        // A party whose least rested member falls tired pitches a camp in its
        // zone, rests, and picks its walk up where it stopped once rested. Being
        // called home breaks the camp whatever the tiredness says.
        //
        // A rest has a longest stay, and one that ends unrested is not asked
        // again for a while.
        const float CampMostSeconds = 480f;
        const float CampAgainSeconds = 600f;
        // How long a party that found nowhere to pitch waits before it tries
        // again.
        const float PitchRetrySeconds = 20f;

        // A party whose fire is gone before it is rested pitches again, up to
        // this many times.
        const int MostRepitches = 2;

        // What each party's camp remembers between steps: when it was pitched,
        // how often it was pitched again, and until when no pitch is tried.
        // Run-scoped by design: the record outlives a restart and this does not.
        static readonly Dictionary<string, CampMemory> Camps =
            new Dictionary<string, CampMemory>();

        sealed class CampMemory
        {
            internal float NoPitchUntil;
            internal int Repitched;
            /// <summary>
            /// A value below zero means no camp stay is being timed.
            /// </summary>
            internal float Since = -1f;
        }

        // ---- Finds --------------------------------------------------------
        //
        // A mapping party draws what it walks past into its record: locations in
        // its zone and ore deposits near its kolony, on a cadence rather than
        // every step.
        const float MarkSeconds = 5f;
        static readonly Dictionary<string, float> MarkedAt = new Dictionary<string, float>();

        // A scratch set for walking a zone's cells without allocating per step.
        static readonly HashSet<Vector2s> ZoneScratch = new HashSet<Vector2s>();

        // How long a waiting party stays held up before members outside its
        // zone are put back in it - long enough that one that stepped out to
        // chop, fish or fight is not hauled in.
        const float PutBackSeconds = 30f;
        static readonly Dictionary<string, float> WaitingSince =
            new Dictionary<string, float>();

        // How long a gathering party keeps at it once its bags have stopped
        // filling.
        const float GatherGiveUpSeconds = 180f;
        /// <summary>
        /// Key is the best fullness seen so far. Value is the Time.time at which it was reached.
        /// </summary>
        static readonly Dictionary<string, KeyValuePair<float, float>> Gathered =
            new Dictionary<string, KeyValuePair<float, float>>();

        /// <summary>
        /// A value below zero means no step has run yet.
        /// </summary>
        float _last = -1f;

        /// <summary>
        /// Registered once for the type, so a reset clears every party's state together.
        /// </summary>
        static ExpeditionDriver()
        {
            // Everything kept per party is run-scoped and goes with the world.
            WorldScoped.OnReset(() =>
            {
                WaitingSince.Clear(); MarkedAt.Clear(); CarryingAt.Clear();
                AssignAt.Clear(); ArrivedWith.Clear(); Trips.Clear();
                UnloadedNothing.Clear(); Camps.Clear(); Gathered.Clear();
            });
        }

        /// <summary>Drops everything kept about a party that has left the run.</summary>
        internal static void Forget(string id)
        {
            WaitingSince.Remove(id);
            MarkedAt.Remove(id);
            CarryingAt.Remove(id);
            Trips.Remove(id);
            UnloadedNothing.Remove(id);
            Camps.Remove(id);
            Gathered.Remove(id);
        }

        internal static void Register(GameObject host) =>
            host.AddComponent<ExpeditionDriver>();

        void Update()
        {
            // Clients and a world not yet loaded do nothing here.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return;
            // Rearmed only once it is due, so Update does its work at most once per StepSeconds.
            if (!_step.Due)
                return;
            _step.Rearm(StepSeconds);

            // How long it has been since the last step, so speed is spread over
            // real seconds rather than frames, and a long server stall does not
            // teleport everyone (clamped to three seconds).
            float seconds = _last < 0f ? StepSeconds : Mathf.Min(Time.time - _last, 3f);
            // This is stamped before the empty-server return below, so the time spent with nobody
            // on is thrown away rather than charged to the next step.
            _last = Time.time;

            // Nobody to walk: the time that passed while it was empty must not
            // be paid out to the first connection, which would arrive it home
            // on one step.
            if (ZNet.instance.IsDedicated() && ZNet.instance.GetNrOfPlayers() == 0)
                return;

            foreach (Colony colony in Kolony.EachOnce())
            {
                ColonyState state = colony.State;
                List<ExpeditionRecord> records = Expeditions.Of(state, out bool readable);
                // A colony whose list could not be read is never written, so a bad read cannot
                // replace its parties with an empty list.
                if (!readable || records.Count == 0)
                    continue;

                bool write = false;
                // Made on the first change only, so the common tick allocates
                // nothing.
                List<ExpeditionRecord> remaining = null;
                foreach (ExpeditionRecord record in records)
                {
                    bool stillOut;
                    // Advance changes the record in place. The whole list is written afterwards if
                    // anything asked for it.
                    try { stillOut = Advance(state, record, seconds, ref write); }
                    catch (Exception ex)
                    {
                        // A read or write that faulted leaves this party waiting
                        // for the next tick; it must not take the others with it.
                        Chatter.Warn("[expedition] " + record.Id,
                            "[expedition] " + record.Name + " could not be moved: " + ex.Message);
                        // The party stays in the list and is tried again next step. Changes it
                        // made before the fault are still in the record, and they are written if
                        // another party sets the write flag.
                        continue;
                    }
                    if (stillOut)
                        continue;

                    remaining ??= new List<ExpeditionRecord>();
                    remaining.Add(record);
                    // Dropping a party always forces the write, even if Advance did not set the
                    // flag.
                    write = true;
                }

                if (!write)
                    continue;
                List<ExpeditionRecord> survivors =
                    new List<ExpeditionRecord>(records);
                if (remaining != null)
                    survivors.RemoveAll(remaining.Contains);
                Expeditions.Write(state, survivors);
            }

            // Both slower cadences are only looked at on a step tick, so each fires at most once
            // per step and can run up to a step late.
            if (_strayed.Due)
            {
                _strayed.Rearm(StrayedSeconds);
                BringHomeStrayed();
            }
            if (_beat.Due)
            {
                _beat.Rearm(HeartbeatSeconds);
                Heartbeat();
            }
        }

        /// <summary>
        /// One line to the log per expedition every <see cref="HeartbeatSeconds"/>.
        /// These walks can take many minutes and read as silence while they do; this
        /// is what has been missing when someone asks why one has not come back.
        /// Server only - the party is walked here.
        /// </summary>
        static void Heartbeat()
        {
            foreach (Colony colony in Kolony.EachOnce())
            {
                ColonyState state = colony.State;
                foreach (ExpeditionRecord record in Expeditions.Of(state, out bool readable))
                {
                    if (!readable || record.Phase == ExpeditionPhase.Home) continue;
                    // This overwrites the shared member list. That is harmless only because
                    // Heartbeat runs after every Advance of this step has finished.
                    Expeditions.Members(state, record.Id, Members);
                    Circle zone = Expeditions.ZoneOf(record, out _);
                    float length = ExpeditionRules.Length(record.FlatPath());
                    float progress = Expeditions.ProgressOf(record);
                    int inside = 0;
                    foreach (ZDO member in Members)
                    {
                        Villager live = Villager.ById(member.m_uid);
                        // A live member's position is used when loaded; otherwise the position on
                        // its record.
                        Vector3 at = live != null ? live.transform.position : member.GetPosition();
                        if (zone.Contains(at)) inside++;
                    }

                    string doing = ExpeditionWords.Doing(record.Goal, record.Phase,
                                                         record.Camping, record.CalledHome);
                    if (!string.IsNullOrEmpty(record.Why)) doing += " (" + record.Why + ")";
                    Log.Info($"[expedition] {record.Name}: {doing}, " +
                             $"{progress:0}/{length:0} m, " +
                             $"{inside}/{Members.Count} in zone, {Farthest(zone.Centre):0} m out, " +
                             $"day {Expeditions.DaysOut(record):0.0}, at ({zone.Centre.x:0},{zone.Centre.z:0})");
                }
            }
        }

        /// <summary>
        /// Moves one party on by a step; <c>true</c> while it stays out. A
        /// party out longer than its days away is called home by that clock
        /// here, so hitting the limit runs the same turn-for-home path as
        /// asking.
        /// </summary>
        static bool Advance(ColonyState kolony, ExpeditionRecord record, float seconds, ref bool write)
        {
            // Every helper called below reads this list, so it must be filled first, before
            // anything else in this method.
            Expeditions.Members(kolony, record.Id, Members);
            if (Members.Count == 0)
            {
                // Everyone stood down somewhere else. Nothing ends it if it is
                // left here, so it ends here.
                Log.Info($"[expedition] {record.Name} has nobody left in it - ended");
                // StandDown and a false return make Update take the record out of the list.
                ExpeditionRun.StandDown(kolony, record);
                return false;
            }

            // If the band this party was out with is gone, the party is called
            // home like a recall.
            if (!record.Recalled && !kolony.GetBands(out bool bandsReadable)
                    .Exists(band => band.Id == record.Band) && bandsReadable)
            {
                record.Recalled = true;
                write = true;
                Log.Info($"[expedition] {record.Name}'s party is no more - coming home");
            }

            ExpeditionGoalFacts goal = ExpeditionGoalTable.Of(record.Goal);
            double now = WorldClock.Now;
            double waited = now - record.PhaseAt;
            double daysAway = Expeditions.DaysAway(record);
            float mostDays = Expeditions.MostDaysOf(record);

            // A running orders trip folds its members' tallies into its record.
            if (record.Orders && OrderRun.Fold(record, out string why))
            {
                Expeditions.Note(record, why);
                write = true;
            }

            // Out of days counts only once a party has set out - or, for an
            // orders trip, once it has made a trip.
            bool outOfDays = daysAway >= mostDays &&
                             (record.Phase != ExpeditionPhase.Preparing ||
                              (record.Orders && record.Trips > 0));
            bool calledHome = record.Recalled || outOfDays;

            // How far the party has walked along its path.
            List<float> path = record.FlatPath();
            float length = ExpeditionRules.Length(path);
            float progress = Expeditions.ProgressOf(record);

            Circle zone = Expeditions.ZoneOf(record, out _);
            // Keeps the ground in the party's zone loaded.
            KeepAlive.FarGround.Hold(record.Id, zone);

            // A party still preparing at the hearth neither marks finds nor camps.
            if (record.Phase != ExpeditionPhase.Preparing)
            {
                // Once out, a mapping party marks what it finds, and a tired
                // party camps.
                if (goal.MarksFinds) Mark(record, zone, ref write);

                // While camped, nothing below runs, so the party neither walks nor works this
                // step.
                if (Camp(record, zone, calledHome, ref write))
                    return true;
            }

            switch (record.Phase)
            {
                case ExpeditionPhase.Preparing:
                {
                    // A carrying party first counts what it is to load, and notes
                    // while anyone is still fetching a carry.
                    if (goal.CarriesGoods)
                    {
                        // Losing the base it carries to ends the trip before anything is loaded.
                        if (!CountLoads(record))
                            return End(kolony, record, "has no base to carry to any more");
                        // Stamps the carry time so the lull tests below run from the last time
                        // someone was fetching.
                        if (Busy("carrying")) CarryingAt[record.Id] = UnityEngine.Time.time;
                    }
                    // The ceiling is 180 s for an orders trip and 60 s otherwise. Past it, the
                    // party sets out even if someone is still busy.
                    if (!ExpeditionRules.Prepared(Ready(waited), waited,
                                             record.Orders ? OrderPrepareMostSeconds : PrepareMostSeconds))
                    {
                        if (record.Orders)
                            Say(record, record.Trips == 0 ? "getting ready - fetching tools" : "home - unloading", ref write);
                        return true;
                    }
                    // A party that would come straight home, or an orders trip
                    // not going again, ends here.
                    if (ExpeditionRules.After(record.Phase, goal, calledHome, record.Repeat) == ExpeditionPhase.Home
                        || (record.Orders && record.Trips > 0 &&
                            !OrderRules.GoesAgain(true, calledHome, outOfDays, false)))
                        return End(kolony, record, record.Trips > 0
                            ? "came home" : "stood down before it set out");

                    if (goal.CarriesGoods)
                    {
                        // The call stands while anything in the party still has
                        // a request open, so a member who walked out of reach
                        // before filling does not strand the trip; everyone full
                        // means everyone answered.
                        bool has = Carrying(record);
                        // A request still counts only before PrepareMostSeconds, whether or not
                        // this is an orders trip, and only while somebody carried within the last
                        // 5 s.
                        bool pending = RouteCarry.AnyLeft(record.Id) &&
                                       waited < PrepareMostSeconds &&
                                       (!CarryingAt.TryGetValue(record.Id, out float last) ||
                                        UnityEngine.Time.time - last < 5f);
                        switch (ExpeditionRules.Loaded(has, pending, record.Repeat))
                        {
                            case RouteCall.Wait:
                                // Empty with nothing pending: the wait starts over.
                                if (!has && !pending) record.PhaseAt = now;
                                return true;
                            case RouteCall.StandDown:
                                return End(kolony, record, "had nothing to carry");
                        }
                        // What is carried now is what the trip takes; requests
                        // still open are dropped.
                        CarryingAt.Remove(record.Id);
                        RouteCarry.Forget(record.Id);

                        // A trip whose loads keep coming back unloaded is
                        // called off.
                        int load = CarriedGoods(record);
                        // This runs after the load is fixed, so the count is what this trip
                        // actually takes.
                        if (Fruitless(record.Id, load))
                            return End(kolony, record, "found no room for its goods where it carries them");
                    }

                    SetOut(record, now);
                    write = true;
                    if (record.Orders)
                    {
                        // Trips counts departures, so a trip that is home and unloading still
                        // shows the number it came home from.
                        record.Trips++;
                        // The report's clock starts at the first trip out.
                        if (record.SentAt <= 0d) record.SentAt = now;
                        record.Search = 0;
                        OrderRun.Forget(record.Id);
                        Say(record, $"heading out - trip {record.Trips}, working on the way", ref write);
                        Expeditions.Note(record, $"set out on trip {record.Trips}");
                    }
                    Log.Info($"[expedition] {record.Name} set out: {ExpeditionRules.Length(record.FlatPath()):0} m to go");
                    return true;
                }

                case ExpeditionPhase.Outbound:
                case ExpeditionPhase.Homebound:
                {
                    // A party called home on its way out is turned around where
                    // it stands rather than walked out to its far end.
                    if (calledHome && record.Phase == ExpeditionPhase.Outbound)
                    {
                        record.Recalled = true;
                        ExpeditionRun.TurnHome(kolony, record);
                        write = true;
                        return true;
                    }

                    // The trip's own tasks while it travels: a member who meets
                    // one on the way out fills up on the way. A task can let go
                    // on its own, so this is kept fresh rather than set once.
                    if (record.Orders && record.Phase == ExpeditionPhase.Outbound)
                        WorkOnTheWay(record);

                    // Walked from where they actually are, never teleported to the
                    // stored progress.
                    bool water = Expeditions.OverWater(zone);
                    // Progress is held back by the member farthest from the zone centre, measured
                    // against the zone radius, so a party cannot outrun its stragglers.
                    float now2 = ExpeditionRules.Step(progress, length, seconds,
                                                     ModConfig.ExpeditionSpeed.Value,
                                                     Farthest(zone.Centre), zone.Radius,
                                                     false);
                    // Progress is only recorded when it changed, so a party standing still writes
                    // nothing.
                    if (now2 != progress)
                        Expeditions.Moved(record, now2);
                    // The put-back clock runs only while the party made no progress, is not over
                    // water and has not arrived. Any step that moves it resets the clock.
                    KeepTogether(record, zone,
                                 waiting: now2 == progress && !water && !ExpeditionRules.Arrived(progress, length));
                    if (!ExpeditionRules.Arrived(now2, length))
                    {
                        // Only the in-run progress moves every step; the record copy trails it by
                        // less than PersistMeters. For example, stored 100 m and walked to 219 m
                        // writes nothing, but 220 m writes.
                        if (Mathf.Abs(now2 - record.Progress) >= PersistMeters)
                        {
                            record.Progress = now2;
                            write = true;
                        }
                        return true;
                    }
                    return Arrive(kolony, record, goal, calledHome, now, ref write);
                }

                case ExpeditionPhase.Working:
                {
                    // An orders trip works its spot by its own rules.
                    if (record.Orders)
                        return WorkOrder(kolony, record, calledHome, outOfDays, ref write);

                    // A carrying party notes when anyone in it last had a carry,
                    // so a lull during a fetch is not read as the kolony having
                    // nothing to take.
                    if (goal.CarriesGoods && (Busy("carrying") || !CarryingAt.ContainsKey(record.Id)))
                    {
                        CarryingAt[record.Id] = UnityEngine.Time.time;
                    }

                    // Done when the goal's own test says the trip has a reason to return.
                    bool settled = goal.CarriesGoods && waited >= UnloadLeastSeconds &&
                                   CarryingAt.TryGetValue(record.Id, out float carriedAt) &&
                                   (UnityEngine.Time.time - carriedAt >= UnloadLullSeconds ||
                                    (!Carrying(record) && UnityEngine.Time.time - carriedAt >= CarryLullSeconds));

                    // A fraction from 0 to 1 of all loaded bag slots that are filled. It is
                    // compared against ExpeditionFullAt.
                    float full = Fullness();

                    // Only a gathering party that does not carry goods can give up. When it does,
                    // this skips the goal's own WorkDone test.
                    bool notClosing = goal.ComesHomeWhenFull && !goal.CarriesGoods &&
                                      GaveUpGathering(record.Id, full);
                    if (!notClosing && !ExpeditionRules.WorkDone(
                            goal, calledHome, full,
                            ModConfig.ExpeditionFullAt.Value, daysAway, mostDays, settled))
                    {
                        return true;
                    }
                    if (notClosing)
                    {
                        Log.Info($"[expedition] {record.Name} found nothing to gather for a " +
                                 "while - heading home");
                        ColonyCommands.TellMembers(kolony,
                            $"{record.Name} found nothing to gather, and is coming home.");
                    }
                    // A carrying party that goes home with at least as much as it
                    // set out with counts the trip as unloading nothing.
                    if (goal.CarriesGoods &&
                        Trips.TryGetValue(record.Id, out var kept) && kept.Key > 0 &&
                        CarriedGoods(record) >= kept.Key)
                    {
                        UnloadedNothing.Add(record.Id);
                    }
                    // Cleared so the next arrival starts its lull clock fresh.
                    CarryingAt.Remove(record.Id);

                    Log.Info($"[expedition] {record.Name} is done where it went - heading home");
                    ExpeditionRun.TurnHome(kolony, record);
                    write = true;
                    return true;
                }

                default:
                    // Home, or anything else: the party ends here.
                    return End(kolony, record, "came home");
            }
        }

        /// <summary>Which phase comes after reaching the end of the current walk.</summary>
        static bool Arrive(ColonyState kolony, ExpeditionRecord record, ExpeditionGoalFacts goal,
                           bool recalled, double now, ref bool write)
        {
            // An orders trip that gets home refits for a new trip; everything
            // else takes the turn the goal gives.
            ExpeditionPhase next = record.Orders && record.Phase == ExpeditionPhase.Homebound
                ? ExpeditionPhase.Preparing
                : ExpeditionRules.After(record.Phase, goal, recalled, record.Repeat);
            // Any arrival changes the phase or the path, so the record is always written.
            write = true;
            switch (next)
            {
                case ExpeditionPhase.Outbound:
                    // A repeating party walks on around from where its last
                    // walk ended rather than standing where it turned.
                    record.Path = record.Around(record.Path.Count > 0
                        ? record.Path[record.Path.Count - 1] : record.Start);
                    record.Progress = 0f;
                    record.PhaseAt = now;
                    Expeditions.Forget(record.Id);
                    return true;
                case ExpeditionPhase.Working:
                    // The walk is done; the party starts working where it stands.
                    record.Progress = ExpeditionRules.Length(record.FlatPath());
                    record.Phase = ExpeditionPhase.Working;
                    record.PhaseAt = now;
                    Expeditions.Forget(record.Id);
                    CarryingAt.Remove(record.Id);
                    Gathered.Remove(record.Id);
                    // Seeding the carry time at arrival makes the unload lull count from here, not
                    // from an earlier trip.
                    if (goal.CarriesGoods) CarryingAt[record.Id] = UnityEngine.Time.time;
                    if (record.Orders)
                    {
                        record.Search = 0;
                        OrderRun.Forget(record.Id);
                        AssignAt.Remove(record.Id);
                        // This spot's brought-home baseline.
                        if (ArrivedWith.Count > 64) ArrivedWith.Clear();
                        // Members still holds this party here, since Advance filled it. This total
                        // is the baseline WorkOrder compares with to tell whether the point gave
                        // anything.
                        ArrivedWith[record.Id] = OrderRun.Look(record, Members).TotalCarried;
                        record.Why = "gathering";
                        Expeditions.Note(record, record.Route.Count > 1
                            ? $"reached point {record.Stop + 1} of {record.Route.Count}"
                            : "arrived and started gathering");
                    }
                    Log.Info($"[expedition] {record.Name} reached the end of its route");
                    return true;
                case ExpeditionPhase.Homebound:
                    ExpeditionRun.TurnHome(kolony, record);
                    Log.Info($"[expedition] {record.Name} reached the end of its route - turning for home");
                    return true;
                case ExpeditionPhase.Preparing:
                    // Back at the hearth: the next trip starts from here.
                    CarryingAt.Remove(record.Id);
                    // A trip home starts its next walk from Start.
                    record.Path = new List<Vector3> { record.Start };
                    record.Progress = 0f;
                    record.Phase = ExpeditionPhase.Preparing;
                    record.PhaseAt = now;
                    Expeditions.Forget(record.Id);
                    if (record.Orders)
                    {
                        // One that is going out again has its Why settled by the
                        // Preparing branch instead.
                        if (!record.Recalled) record.Why = "home - unloading";
                        Expeditions.Note(record, $"home from trip {record.Trips}");
                    }
                    Log.Info(record.Orders && (!record.Repeat || recalled)
                        ? $"[expedition] {record.Name} is home, and unloading"
                        : $"[expedition] {record.Name} is home, and getting ready to go again");
                    return true;
                default:
                    return End(kolony, record, "came home");
            }
        }

        /// <summary>
        /// Starts the next walk from the hearth - setting out after the
        /// prepare-before-departure beat, or going out again on a repeating
        /// trip, which is the same walk with the same wait in front of it.
        /// </summary>
        static void SetOut(ExpeditionRecord record, double now)
        {
            // An orders trip walks to its current stop. Any other trip walks outward from Start.
            record.Path = record.Orders
                ? record.OutwardTo(record.Stop)
                : record.Outward(record.Start);
            record.Progress = 0f;
            record.Phase = ExpeditionPhase.Outbound;
            record.PhaseAt = now;
            // StartedAt is stamped on every departure; SentAt on the first only.
            record.StartedAt = now;
            Expeditions.Forget(record.Id);
        }

        static bool End(ColonyState kolony, ExpeditionRecord record, string how)
        {
            if (record.Orders)
            {
                // An orders trip folds in its members' tallies one last time so
                // the report says what actually came home.
                OrderRun.Fold(record, out _);
            }
            string chatter = record.Orders ? Report(record, how) : $"{record.Name} {how}";
            OrderRun.ForgetAll(record.Id);
            AssignAt.Remove(record.Id);
            ArrivedWith.Remove(record.Id);
            int stood = ExpeditionRun.StandDown(kolony, record);
            Log.Info($"[expedition] {record.Name} {how}: {stood} member(s) stood down");
            ChronicleLog.Event(kolony.KolonyId, chatter);
            ColonyCommands.TellMembers(kolony, chatter + ".");
            // False tells Update to drop this record.
            return false;
        }

        /// <summary>
        /// What a finished orders trip is worth saying: what it brought home,
        /// how long it was away, and how that had to end.
        /// </summary>
        static string Report(ExpeditionRecord record, string how)
        {
            List<string> brought = new List<string>();
            // Goods and BroughtOf share the same index.
            for (int i = 0; i < record.Goods.Count; i++)
            {
                // What each good got home by the members.
                int took = record.BroughtOf(i);
                if (took <= 0) continue;
                brought.Add($"{took} {ItemCatalogue.Label(record.Goods[i].Item)}");
            }
            string what = brought.Count > 0 ? "brought home " + string.Join(", ", brought) : "brought nothing home";
            double days = Expeditions.DaysAway(record);
            string trips = record.Trips == 1 ? "1 trip" : $"{record.Trips} trips";
            string found = record.Found.Count > 0 ? $"; found {record.Found.Count} thing(s) worth a mark" : string.Empty;
            string company = string.IsNullOrEmpty(record.Why) ? string.Empty : " (" + record.Why + ")";
            return $"{record.Name} {how}: {what} in {trips} over {days:0.#} day(s){found}{company}";
        }

        /// <summary>
        /// Puts a new reason on the record only when it differs, so an
        /// unchanged reason costs no write.
        /// </summary>
        static void Say(ExpeditionRecord record, string why, ref bool write)
        {
            // A reason that has not changed does not set the write flag.
            if (record.Why == why)
                return;
            record.Why = why;
            write = true;
        }

        /// <summary>
        /// Lets the next step ask the trip's members for its goods again at
        /// once, rather than waiting out the standing cadence.
        /// </summary>
        internal static void AssignSoon(string id) => AssignAt.Remove(id);

        /// <summary>
        /// One tick of an Orders run's working phase: keeps a searcher that
        /// finished its last order busy on the next one, and decides whether
        /// the trip is over - told home, bags full, or out of places to look.
        /// Returns true while the party stays out; <c>write</c> is set when
        /// the record changed.
        /// </summary>
        static bool WorkOrder(ColonyState kolony, ExpeditionRecord record,
                              bool recalled, bool outOfDays, ref bool write)
        {
            OrderTrip trip = OrderRun.Look(record, Members);
            bool[] open = trip.Open();
            // True while any of the trip's goods is still open to gather.
            bool gathering = Array.Exists(open, has => has);

            bool stopDone = false;

            if (!gathering && record.Route.Count > 1)
            {
                // This point is worked out; a party that is not to circle comes
                // home once it has worked the whole route once.
                bool found = !ArrivedWith.TryGetValue(record.Id, out int shared)
                    || trip.TotalCarried > shared;
                record.DryStops = found ? 0 : record.DryStops + 1;
                // A trip that does not repeat goes home after one pass of the whole route.
                if (!record.Repeat && OrderRules.RouteDone(record.Stop, record.Route.Count))
                {
                    record.Recalled = true;
                    Say(record, "worked every point of the route - coming home", ref write);
                    Expeditions.Note(record, "worked every point of the route");
                    OrderRun.Stand(record, Members);
                    Log.Info($"[expedition] {record.Name}: worked every point of its route - coming home");
                    ExpeditionRun.TurnHome(kolony, record);
                    write = true;
                    return true;
                }
                // The party moves on to the next point until the whole route
                // has run dry.
                if (!OrderRules.RouteWorkedOut(
                        record.DryStops, record.Route.Count))
                {
                    MoveOn(record, trip);
                    write = true;
                    return true;
                }
                stopDone = true;
            }

            // With one point only, a worked-out spot is searched further out,
            // step by step, before the trip is done.
            else if (!gathering)
            {
                int steps = OrderRules.SearchSteps(ModConfig.ExpeditionSearchMeters.Value, record.Radius);
                if (record.Search < steps)
                {
                    // One search step is taken per dry tick. Clearing the trip's order state and
                    // its assign time makes the next tick ask the members again at once.
                    record.Search++;
                    OrderRun.Forget(record.Id);
                    AssignAt.Remove(record.Id);
                    string dry = Short(record, trip);
                    Say(record, $"no {dry} here - searching further out", ref write);
                    Expeditions.Note(record, $"found no more {dry} - moving on");
                    Log.Info($"[expedition] {record.Name}: no {dry} left in the zone - " +
                             $"search step {record.Search} of {steps}");
                    write = true;
                    return true;
                }
                stopDone = true;
            }

            bool full = Fullness() >= ModConfig.ExpeditionFullAt.Value;
            if (OrderRules.TripDone(recalled, outOfDays, full, stopDone))
            {
                // The reasons are checked in this order, so a recall outranks days, and days
                // outrank a worked-out spot or full bags.
                string why = record.Recalled ? "called home"
                    : outOfDays ? "out of days - coming home"
                    : stopDone && Blocked(record, trip) != null
                        ? "nobody can gather " +
                          $"{Blocked(record, trip)} - no tool good enough, or no way to it - coming home"
                    : stopDone && record.Route.Count > 1 ? "nothing more along the route - coming home"
                    : stopDone ? $"nothing more within {ModConfig.ExpeditionSearchMeters.Value:0} m - coming home"
                    : "bags full - coming home";
                // Marking the trip recalled is what ends it once it is home: the Preparing branch
                // then sees calledHome and ends the trip rather than setting out again.
                if (stopDone)
                    record.Recalled = true;
                Say(record, why, ref write);
                Expeditions.Note(record, why);
                OrderRun.Stand(record, Members);
                Log.Info($"[expedition] {record.Name}: {why}");
                ExpeditionRun.TurnHome(kolony, record);
                write = true;
                return true;
            }

            // Not settled yet: ask the members for the trip's goods again every
            // AssignSeconds; if nobody can gather any of them, the trip comes
            // home.
            if (!AssignAt.TryGetValue(record.Id, out float last) ||
                UnityEngine.Time.time - last >= AssignSeconds)
            {
                // Same bound as the other per-party maps: clearing only causes an early ask.
                if (AssignAt.Count > 64) AssignAt.Clear();
                AssignAt[record.Id] = UnityEngine.Time.time;
                // Enlist answers per good. If no open good can be taken by anyone, the trip goes
                // home rather than waiting forever.
                bool[] change = OrderRun.Enlist(record, Members, open);
                if (OrderRules.NoneWorkable(open, change))
                {
                    string why2 = $"nobody has a tool good enough for " +
                                  $"{Blocked(record, change)} - coming home";
                    record.Recalled = true;
                    Say(record, why2, ref write);
                    Expeditions.Note(record, why2);
                    OrderRun.Stand(record, Members);
                    Log.Info($"[expedition] {record.Name}: {why2}");
                    ExpeditionRun.TurnHome(kolony, record);
                    write = true;
                    return true;
                }
            }

            string stopSeen = record.Route.Count > 1 ? $" at point {record.Stop + 1} of {record.Route.Count}" : string.Empty;
            Say(record, (record.Search > 0 ? "gathering further out" : "gathering") + stopSeen, ref write);
            return true;
        }

        /// <summary>
        /// What an orders trip's members do while it is still walking to its
        /// spot: every member is asked for every good, re-asked on the
        /// standing cadence so a task that was dropped is taken up again.
        /// </summary>
        static void WorkOnTheWay(ExpeditionRecord record)
        {
            if (AssignAt.TryGetValue(record.Id, out float last) && UnityEngine.Time.time - last < AssignSeconds) return;
            if (AssignAt.Count > 64) AssignAt.Clear();
            AssignAt[record.Id] = UnityEngine.Time.time;

            // On the way out, every good is asked for, not only those still open.
            bool[] any = new bool[record.Goods.Count];
            for (int i = 0; i < any.Length; i++) any[i] = true;
            OrderRun.Enlist(record, Members, any);
        }

        /// <summary>
        /// Sends the party on from a worked-out point to the next one on its
        /// route, saying why.
        /// </summary>
        static void MoveOn(ExpeditionRecord record, OrderTrip trip)
        {
            int from = record.Stop;
            int next = OrderRules.NextStop(from, record.Route.Count);
            // The new path starts from the centre of the zone being left. It is read before Stop
            // moves on.
            Vector3 centre = Expeditions.ZoneOf(record, out _).Centre;
            record.Stop = next;
            // The new walk is two points: from here to the next stop.
            record.Path = new List<Vector3> { centre, record.Route[next] };
            record.Progress = 0f;
            // Back to Outbound, so reaching the next point goes through Arrive and into Working
            // again.
            record.Phase = ExpeditionPhase.Outbound;
            record.PhaseAt = WorldClock.Now;
            record.Search = 0;
            Expeditions.Forget(record.Id);
            OrderRun.Forget(record.Id);
            AssignAt.Remove(record.Id);
            string dry = Short(record, trip);
            string blocked = Blocked(record, trip);
            record.Why = blocked != null
                ? $"nobody can gather {blocked} at point " +
                  $"{from + 1} (no tool good enough, or no way to it) - moving on to point {next + 1}"
                : $"no more {dry} at point {from + 1} - moving on to point {next + 1}";
            Expeditions.Note(record, $"worked out point {from + 1}; on to point {next + 1}");
            Log.Info($"[expedition] {record.Name}: point {from + 1} worked out " +
                     $"({record.DryStops} dry in a row) - on to point {next + 1} of {record.Route.Count}");
        }

        static string Blocked(ExpeditionRecord record, OrderTrip trip) => Blocked(record, trip.Blocked);

        static string Blocked(ExpeditionRecord record, bool[] blocked)
        {
            List<string> names = new List<string>();
            // The loop is bounded by both lengths. Null means nothing is blocked, and callers test
            // for that.
            for (int i = 0; i < record.Goods.Count && i < blocked.Length; i++)
            {
                if (blocked[i]) names.Add(ItemCatalogue.Label(record.Goods[i].Item).ToLowerInvariant());
            }
            return names.Count == 0 ? null : string.Join(" or ", names);
        }

        /// <summary>
        /// The names of the goods the trip has run dry of, for the record's
        /// reason line.
        /// </summary>
        static string Short(ExpeditionRecord record, OrderTrip trip)
        {
            List<string> names = new List<string>();
            for (int i = 0; i < record.Goods.Count; i++)
            {
                if (trip.Dry[i]) names.Add(ItemCatalogue.Label(record.Goods[i].Item).ToLowerInvariant());
            }
            // With no dry goods named, this gives "more", so the line reads "no more".
            return names.Count == 0 ? "more" : (string.Join(" or ", names));
        }

        /// <summary>True once everyone's assignment has been drawn and left long enough ago
        /// that nobody is still in the middle of dressing out.</summary>
        static bool Ready(double waited) => waited >= PrepareLeastSeconds && !Busy("dressing") && !Busy("carrying");

        /// <summary>True while any member of the expedition has taken the tick for that task.</summary>
        static bool Busy(string rung)
        {
            foreach (ZDO member in Members)
            {
                // Members not loaded are never counted as busy.
                Villager villager = Villager.ById(member.m_uid);
                if (villager != null && villager.TookTheTick == rung)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sets each good's load to what the home base can spare of it, given
        /// what the base carried to already holds and what the party already
        /// carries.
        /// </summary>
        /// <returns>False when the base it carries to is gone, true to go on.</returns>
        static bool CountLoads(ExpeditionRecord record)
        {
            // The far end must be a player hearth. If the home hearth is known, both must belong
            // to the same kolony. A missing home hearth is allowed.
            ZDO fromHearth = Records.Zdo(PersistentZdoReference.Resolve(record.HomeBase, default));
            ZDO toHearth = Records.Zdo(PersistentZdoReference.Resolve(record.ToBase, default));
            if (!Kolony.IsPlayerHearth(toHearth) ||
                (fromHearth != null && !Kolony.Same(fromHearth.m_uid, toHearth.m_uid)))
                return false;

            Settlement fromSett = DeathLedger.HomeOf(fromHearth != null ? fromHearth.m_uid : ZDOID.None);
            Settlement toSett = DeathLedger.HomeOf(toHearth.m_uid);
            // Without a settlement at either end, no loads are set, and the trip goes on.
            if (!fromSett.IsValid || !toSett.IsValid)
                return true; // no settlement at either end - nothing to count

            foreach (RouteGood good in record.Goods)
            {
                // Only stock above the base's keep-back is offered to the trip.
                int held = StockRules.Spare(
                    Stock.Held(fromSett, good.Item),
                    KolonyStock.For(fromSett, good.Item).KeepBack);
                RouteCarry.Remains(record.Id, good.Item, ExpeditionRules.ToLoad(
                    good.Amount, good.KeepThere,
                    Stock.Held(toSett, good.Item), Carried(good.Item), held));
            }
            return true;
        }

        /// <summary>How much of this the expedition's members carry between them.</summary>
        static int Carried(string item)
        {
            int total = 0;
            foreach (ZDO member in Members)
            {
                Villager villager = Villager.ById(member.m_uid);
                if (villager == null || villager.Bag == null) continue;
                // Only what the member's state counts as cargo.
                foreach (ItemDrop.ItemData load in Jobs.Carrying.Cargo(villager.Bag.GetInventory(), new VillagerState(member).Cargo))
                {
                    if (Jobs.Carrying.NameOf(load) == item) total += load.m_stack;
                }
            }
            return total;
        }

        static int CarriedGoods(ExpeditionRecord record)
        {
            int total = 0;
            foreach (RouteGood good in record.Goods) total += Carried(good.Item);
            return total;
        }

        /// <summary>True while any member is carrying anything at all.</summary>
        static bool Carrying(ExpeditionRecord record) => CarriedGoods(record) > 0;

        /// <summary>
        /// Whether this trip's loads have amounted to nothing - the same
        /// load coming back as went out. After the second one says so the
        /// trip is called off: the kolony is offering nowhere to store
        /// what is brought in.
        /// </summary>
        static bool Fruitless(string id, int load)
        {
            // A party with no entry reads as (0, 0). Value is a run of trips in a row that
            // unloaded nothing: it goes up by one when the last trip was marked, and otherwise
            // starts again at 0. For example, two marked trips in a row give 2, which ends the
            // trip.
            Trips.TryGetValue(id, out KeyValuePair<int, int> before);
            int marched = UnloadedNothing.Remove(id) ? before.Value + 1 : 0;
            // Above 64 entries every run of dry trips is forgotten, which starts the count over.
            if (Trips.Count > 64) Trips.Clear();
            Trips[id] = new KeyValuePair<int, int>(load, marched);
            return marched >= MostFruitlessTrips;
        }

        /// <summary>How far the member farthest from the zone centre is from it - what
        /// walking the party back out to its place is measured with.</summary>
        static float Farthest(Vector3 centre)
        {
            // With no members this is 0.
            float most = 0f;
            foreach (ZDO member in Members)
            {
                Villager live = Villager.ById(member.m_uid);
                Vector3 at = live != null ? live.transform.position : member.GetPosition();
                most = Mathf.Max(most, Utils.DistanceXZ(at, centre));
            }
            return most;
        }

        /// <summary>
        /// Keeps a party's camp, or ends it, once per step - <c>true</c> while
        /// the party is camped. Only kinds of party that rest at their own
        /// camp are asked.
        /// </summary>
        static bool Camp(ExpeditionRecord record, Circle zone, bool recalled, ref bool write)
        {
            if (!PartyKindTable.Of(ExpeditionGoalTable.KindOf(record.Goal)).RestsAtOwnCamp)
                return false;

            // The whole party decides together, by its least rested member, so
            // the party rests until its slowest member is up.
            float least = 100f;
            foreach (ZDO member in Members)
            {
                // Members not loaded have no say in the party's tiredness.
                if (Villager.ById(member.m_uid) == null) continue;
                least = Mathf.Min(least, Resting.Now(new VillagerState(member)));
            }

            if (!Camps.TryGetValue(record.Id, out CampMemory memory))
            {
                // Clearing forgets every stay and retry time; camped parties then start timing
                // again from now.
                if (Camps.Count > 64) Camps.Clear();
                Camps[record.Id] = memory = new CampMemory();
            }
            float now = UnityEngine.Time.time;
            // The record can say it is camping while this run has no memory of it, for example
            // after a restart. The stay is then counted from now.
            if (record.Camping && memory.Since < 0f) memory.Since = now;

            // The party's own fire, by reference: the one this record pitched.
            // Looked up every call, so a camp that went away is noticed here.
            ZDOID campId = record.Camping ? PersistentZdoReference.Resolve(record.Camp, default) : ZDOID.None;
            ZDO camp = Records.Zdo(campId);

            // A camp cannot be pitched over water, nor while a failed pitch
            // waits out its retry, nor once it has been pitched again too often.
            bool canPitch = !Expeditions.OverWater(zone) &&
                            now >= memory.NoPitchUntil && memory.Repitched < MostRepitches;

            // A camp waited out for its longest stay is broken.
            bool denied = record.Camping && now - memory.Since >= CampMostSeconds;

            // The rested-enough setting is scaled by 100 before the compare, so 0.8 becomes 80,
            // the same scale as the other rest values.
            switch (ExpeditionRules.Camp(record.Camping, camp != null, least,
                                         ModConfig.TiredBelow.Value,
                                         ModConfig.RestedAbove.Value,
                                         ModConfig.ExpeditionRestedEnough.Value * 100f,
                                         recalled || denied, canPitch))
            {
                case CampCall.Pitch:
                    // Pitched on a safe spot in the zone; with none, the party
                    // tries again after a while.
                    ZDO firePlace = null;
                    if (Journey.SafeSpotIn(zone, zone.Centre, VillagerNav.Agent,
                            Journey.Body.Standard, out Vector3 spot))
                        firePlace = Records.Zdo(CampPlacement.PitchFree(spot));

                    // When there is no safe spot or the pitch fails, the party waits
                    // PitchRetrySeconds before trying again.
                    if (firePlace == null) memory.NoPitchUntil = now + PitchRetrySeconds;
                    else
                    {
                        // A pitch while already camping means the fire went away. That counts
                        // toward MostRepitches. Only the first pitch starts the stay clock.
                        bool again = record.Camping;
                        if (again) memory.Repitched++;
                        else memory.Since = now;
                        record.Camping = true;
                        record.Camp = PersistentZdoReference.Ensure(firePlace);
                        write = true;
                        Log.Info(again
                            ? $"[expedition] {record.Name}'s fire was gone before it was rested - pitched another"
                            : $"[expedition] {record.Name} is tired ({least:0}) - made camp");
                    }
                    // If the first pitch failed, this returns false and the party goes on walking
                    // this step.
                    return record.Camping;

                case CampCall.Rest:
                    return true;

                case CampCall.Strike:
                case CampCall.MoveOn:
                {
                    // A camp broken before the party is rested is not asked
                    // again for a while.
                    bool rested = least >= ModConfig.RestedAbove.Value;

                    ExpeditionRun.StrikeCamp(record);
                    GetUp();
                    write = true;
                    memory.Since = -1f;
                    memory.Repitched = 0;
                    // A camp broken before the party is rested blocks pitching for
                    // CampAgainSeconds. A rested one may pitch again whenever it tires.
                    if (!rested) memory.NoPitchUntil = now + CampAgainSeconds;
                    Log.Info(rested
                        ? $"[expedition] {record.Name} is rested - broke camp"
                        : $"[expedition] {record.Name} broke camp at {least:0} - {(recalled ? "called home" : denied ? "camped long enough" : "its fire is gone")}");
                    // The party is free this same step and goes on to its walk.
                    return false;
                }
            }
            return false;
        }

        static void GetUp()
        {
            foreach (ZDO member in Members)
            {
                Villager villager = Villager.ById(member.m_uid);
                if (villager != null) villager.GetUp();
            }
        }

        /// <summary>
        /// Records what the expedition's members have walked past since the
        /// last look: locations the zone system holds inside the zone, and the
        /// ore deposits near the kolony that <see cref="MiningGround"/> knows of.
        /// </summary>
        static void Mark(ExpeditionRecord record, Circle zone, ref bool write)
        {
            float now = UnityEngine.Time.time;
            // The timestamp is taken before the zone-system check, so a missing zone system is
            // also asked only on this cadence.
            if (MarkedAt.TryGetValue(record.Id, out float last) && now - last < MarkSeconds) return;
            if (MarkedAt.Count > 64) MarkedAt.Clear();
            MarkedAt[record.Id] = now;
            // No zone system, no locations to look at.
            if (ZoneSystem.instance == null) return;

            ZoneScratch.Clear();
            zone.ZonesInto(ZoneScratch, zone.Radius);
            foreach (Vector2s cell in ZoneScratch)
            {
                // Only one location is looked up per cell; only locations inside the circle itself
                // are kept.
                if (!ZoneSystem.instance.m_locationInstances.TryGetValue(cell, out ZoneSystem.LocationInstance instance))
                    continue;
                if (instance.m_location == null || !zone.Contains(instance.m_position))
                    continue;
                if (Found(record, FindTable.Label(instance.m_location.m_prefabName), instance.m_position))
                    write = true;
            }

            // Ore is looked for around the party's home kolony, not around the zone itself.
            Colony kolony = Colony.ById(PersistentZdoReference.Resolve(record.HomeBase, default));
            if (kolony == null) return;
            foreach (ZDOID id in MiningGround.Near(kolony))
            {
                ZDO deposit = Records.Zdo(id);
                if (deposit == null || !zone.Contains(deposit.GetPosition())) continue;
                // Nothing above this height counts as a find.
                if (deposit.GetPosition().y > 3000f) continue;
                // Only prefabs that mine as a deposit are kept.
                if (Mineable.Of(deposit.GetPrefab()) != MineKind.Deposit) continue;
                string ore = FindTable.OreOf(Mineable.Yields(deposit.GetPrefab()));
                if (ore != null && Found(record, FindTable.Ore(ore), deposit.GetPosition()))
                    write = true;
            }
        }

        /// <summary>
        /// Adds a find unless the record already has the same label close by
        /// (<see cref="FindTable"/>).
        /// </summary>
        static bool Found(ExpeditionRecord record, string label, Vector3 at)
        {
            if (string.IsNullOrEmpty(label)) return false;

            // This stays -1 when no find has the same label, and IsNew is asked with that value.
            float nearest = -1f;
            foreach (ExpeditionFind kept in record.Found)
            {
                if (kept.Label != label) continue;
                float at2 = Utils.DistanceXZ(kept.At, at);
                if (nearest < 0f || at2 < nearest) nearest = at2;
            }
            if (!FindTable.IsNew(nearest)) return false;

            record.Found.Add(new ExpeditionFind { Label = label, At = at });
            // Few enough that the record stays small.
            while (record.Found.Count > 24) record.Found.RemoveAt(0);
            Log.Info($"[expedition] {record.Name} found {label} at {at:F0}");
            return true;
        }

        /// <summary>
        /// Remembers how long a party has been held up waiting, and once that
        /// has gone on for <see cref="PutBackSeconds"/> puts members outside
        /// its zone back in it - long enough that one who stepped out to chop,
        /// fish or fight and came back on their own is not hauled in.
        /// </summary>
        static void KeepTogether(ExpeditionRecord record, Circle zone, bool waiting)
        {
            if (!waiting)
            {
                WaitingSince.Remove(record.Id);
                return;
            }
            if (!WaitingSince.TryGetValue(record.Id, out float since))
            {
                // The first waiting step only starts the clock.
                if (WaitingSince.Count > 64) WaitingSince.Clear();
                WaitingSince[record.Id] = UnityEngine.Time.time;
                return;
            }
            if (UnityEngine.Time.time - since < PutBackSeconds) return;
            // Kinds of party that are not put back keep their clock cleared only when they stop
            // waiting.
            if (!PartyKindTable.Of(ExpeditionGoalTable.KindOf(record.Goal)).PutsBackWhenStuck)
                return;
            // The clock is cleared, so a party still stuck waits another PutBackSeconds before its
            // next put-back.
            WaitingSince.Remove(record.Id);

            // With no safe spot found, members are put at the zone centre, raised 0.3 m.
            Vector3 standing = zone.Centre + Vector3.up * 0.3f;
            if (Journey.SafeSpotIn(zone, zone.Centre, VillagerNav.Agent,
                Journey.Body.Standard, out Vector3 free)) standing = free;
            foreach (ZDO member in Members)
            {
                Villager villager = Villager.ById(member.m_uid);
                Vector3 at = villager != null ? villager.transform.position : member.GetPosition();
                if (zone.Contains(at)) continue;
                string name = new VillagerState(member).Name;
                // A live member is displaced; one that is not loaded is moved
                // on its record, if that can be edited here.
                if (villager != null) villager.Displace(standing);
                else if (Ownership.Edit(member)) member.SetPosition(standing);
                Log.Info($"[expedition] {name} was left outside {record.Name}'s zone " +
                         $"for {PutBackSeconds:0} s - put back in it");
            }
        }

        /// <summary>
        /// True when a gathering party's bags have stopped filling for
        /// <see cref="GatherGiveUpSeconds"/>. A party that is still finding
        /// things resets the clock on its own.
        /// </summary>
        static bool GaveUpGathering(string id, float fullness)
        {
            // A rise of more than 0.001 counts as new best fullness and restarts the clock. For
            // example, a party stuck at 0.40 from t=100 gives up at t=280.
            if (!Gathered.TryGetValue(id, out KeyValuePair<float, float> best) ||
                fullness > best.Key + 0.001f)
            {
                if (Gathered.Count > 64) Gathered.Clear();
                Gathered[id] = new KeyValuePair<float, float>(fullness, UnityEngine.Time.time);
                return false;
            }
            return UnityEngine.Time.time - best.Value >= GatherGiveUpSeconds;
        }

        /// <summary>How full, across everyone's bags at once: filled slots
        /// over total slots.</summary>
        static float Fullness()
        {
            int total = 0, slots = 0;
            foreach (ZDO member in Members)
            {
                Villager live = Villager.ById(member.m_uid);
                Inventory bag = live != null && live.Bag != null ? live.Bag.GetInventory() : null;
                if (bag == null) continue;
                // Slots are counted as width times height; filled slots as the number of items in
                // the bag.
                slots += bag.GetWidth() * bag.GetHeight();
                total += bag.NrOfItems();
            }
            return slots == 0 ? 0f : (float)total / slots;
        }

        /// <summary>
        /// Pulls back any live villager whose record names an expedition its
        /// kolony no longer runs. Goes via ExpeditionRun.StandDown, the same
        /// teardown a recall uses.
        /// </summary>
        static void BringHomeStrayed()
        {
            foreach (Villager villager in Villager.Instances)
            {
                // The state is built even for a null record. The null check just below is what
                // skips it.
                ZDO member = villager != null ? Records.ZdoOf(villager) : null;
                VillagerState state = new VillagerState(member);
                if (member == null || !state.IsValid || !state.OnExpedition)
                    continue;
                ZDO kolony = Records.Zdo(ColonyMembership.GetColony(member));
                if (kolony == null) continue;

                var colonyState = new ColonyState(kolony);
                // A kolony whose state cannot be read is skipped this pass and tried again on the
                // next.
                if (!colonyState.KolonyReadable) continue;
                // Readable means a walk that is not there is gone, and one whose
                // record could not be read is left alone.
                List<ExpeditionRecord> walks = Expeditions.Of(
                    colonyState, out bool readable);
                // An unreadable list leaves the member alone; a readable list without its
                // expedition sends it home.
                if (!readable ||
                    walks.Exists(record => record.Id == state.Expedition))
                    continue;

                // The log line is written only when StandDown reports it did something.
                if (ExpeditionRun.StandDown(member))
                    Log.Info($"[expedition] {state.Name}'s expedition is no more - going home");
            }
        }
    }
}
