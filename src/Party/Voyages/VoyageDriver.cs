/*
 * Drives boat voyages on the server. Each frame, Update steps the pending route searches (SeaPlan)
 * in the Plans map, either on SeaWorker or in-frame within one shared time budget. Once a second,
 * Beat runs Advance for every voyage in VoyageBook, moving it through Charting, Boarding, Sailing,
 * Moored, Ashore and back to Idle. SailTo, SteerFor, SailHome, Stop, Halt and TakeWheel each write
 * a VoyageRecord to the book and, where a course is needed, queue a Charting. Charted then reads
 * the finished search and either hands the course to the helm through VoyageBook.SetCourse, sends
 * her to Boarding, moors her or ends the voyage. The book record is the lasting state; the static
 * maps keyed by boat or player id are in-memory helpers, cleared on world reset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Net;
using Jalnolor.Patches;
using Jalnolor.Villagers;

namespace Jalnolor.Party.Voyages
{
    // Sails the boats for their crews, server side. It charts each voyage's
    // course, waits for the crew to board and then hands the course to the
    // helm. It watches how she gets on, re-charts or stops her when she is
    // stuck, and ends voyages that can no longer go on.
    internal sealed class VoyageDriver : MonoBehaviour
    {
        /// <summary>
        /// Milliseconds per frame shared by all in-frame searches when the worker is off; with four
        /// running searches each gets 1 ms of stepping.
        /// </summary>
        const double BudgetMs = 4.0;

        /// <summary>
        /// One pending search per boat. Resume tells Charted what to do with the result: sail
        /// straight on if any crew is aboard, or moor rather than end the voyage when no route is
        /// found.
        /// </summary>
        sealed class Charting
        {
            internal SeaPlan Plan;
            internal bool Resume;                                 // carry on sailing after a re-chart
            /// <summary>
            /// Set by the field initializer, so it holds Time.time at the moment this Charting is
            /// created; Charted uses it only to log how long the search took.
            /// </summary>
            internal readonly float Started = Time.time;          // wall time, for the log only
        }

        /// <summary>
        /// Keyed by boat id. Every write assigns by key, so a boat holds at most one search, and a
        /// new chart replaces any older one.
        /// </summary>
        static readonly Dictionary<ZDOID, Charting> Plans = new Dictionary<ZDOID, Charting>();
        /// <summary>
        /// Scratch set rebuilt each frame from Plans and handed to SeaWorker.Drain, so Drain sees
        /// exactly the plans still held here.
        /// </summary>
        static readonly HashSet<SeaPlan> Wanted = new HashSet<SeaPlan>();

        // Where each sail has got to - when she stopped getting nearer.
        sealed class Progress
        {
            /// <summary>
            /// Time of the last real gain towards the target; the stall checks measure from here.
            /// </summary>
            internal double Since;                  // WorldClock seconds
            /// <summary>
            /// Re-charts since the last real gain; Rechart and Blocked both add to it, and a gain
            /// resets it to zero.
            /// </summary>
            internal int Fruitless;
            /// <summary>
            /// Starts at MaxValue so the first distance reading always counts as nearer and sets
            /// the baseline.
            /// </summary>
            internal float Best = float.MaxValue;
        }
        /// <summary>
        /// Progress per sailing boat, created lazily in the Sailing case and dropped on arrival,
        /// dormancy, give-up, stop, halt, wheel-taking and End.
        /// </summary>
        static readonly Dictionary<ZDOID, Progress> Going = new Dictionary<ZDOID, Progress>();
        /// <summary>
        /// Metres a boat must gain over her best before it counts as progress: with Best at 500, a
        /// reading of 486 is not progress but 484 is.
        /// </summary>
        const float Nearer = 15f;

        // When each party voyage first found its leader off the boat.
        static readonly Dictionary<ZDOID, float> LeaderOff = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Per-instance throttle for Beat; Update advances it by one second each time a beat runs.
        /// </summary>
        float _nextBeat;

        // The boat each party's own leader is on, so the party can follow
        // the player aboard.
        static readonly Dictionary<long, ZDOID> LeaderDeck = new Dictionary<long, ZDOID>();
        /// <summary>
        /// Scratch set of party owners, refilled on every FollowAboard.
        /// </summary>
        static readonly HashSet<long> Leaders = new HashSet<long>();
        /// <summary>
        /// Static, so the one-minute prune timer is shared by all instances.
        /// </summary>
        static float _nextPrune;

        /// <summary>
        /// Scratch list reused for each boat prefab during EndStrays.
        /// </summary>
        static readonly List<ZDO> ShipRecords = new List<ZDO>();

        /// <summary>
        /// Horizontal distance in metres within which BringParty calls a party member aboard.
        /// </summary>
        const float BringReach = 300f;

        /// <summary>
        /// Internal so other code can recognise these reasons by comparing voyage.Problem against
        /// them.
        /// </summary>
        internal const string Halted = "you called a halt";
        internal const string LeftHer = "waiting for you to come back aboard";
        internal const string TookTheWheel = "the captain took the wheel";

        /// <summary>
        /// On a world reset, drops the per-boat and per-player memory so none of it carries into
        /// the next world; the scratch collections are refilled where they are used.
        /// </summary>
        static VoyageDriver()
        {
            WorldScoped.OnReset(() =>
            {
                Plans.Clear();
                LeaderOff.Clear();
                Going.Clear();
                LastDiag.Clear();
                LeaderDeck.Clear();
            });
        }

        /// <summary>
        /// Adds the driver to the given object; Update then does nothing unless this peer is the
        /// server.
        /// </summary>
        internal static void Register(GameObject host) => host.AddComponent<VoyageDriver>();

        void Update()
        {
            // Voyages are driven only on the server; clients and the main menu return at once.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            // Step the searches that are running now: on the worker when it
            // is on, else here, together and within one budget.
            if (Plans.Count > 0)
            {
                // First pass sends each running, unqueued plan to the worker when it is on, and
                // otherwise only counts them; the second pass then splits the budget over that
                // count.
                bool useWorker = SeaWorker.Enabled;
                int tiered = 0;
                foreach (Charting chart in Plans.Values)
                {
                    // Finished plans and plans already queued on the worker are left alone, so no
                    // plan is stepped twice in one frame.
                    if (chart.Plan.State != ChartState.Running || chart.Plan.Queued) continue;
                    if (useWorker) SeaWorker.Run(chart.Plan);
                    else tiered++;
                }
                if (tiered > 0)
                {
                    // With three in-frame searches each gets about 1.33 ms, so the total stays
                    // near BudgetMs whatever the number of boats charting.
                    double each = BudgetMs / tiered;
                    foreach (Charting chart in Plans.Values)
                        if (chart.Plan.State == ChartState.Running && !chart.Plan.Queued)
                            chart.Plan.Step(each);
                }
            }

            // Rebuilt after stepping, so any plan removed from Plans since the last frame is no
            // longer in the set passed to Drain.
            Wanted.Clear();
            foreach (Charting chart in Plans.Values)
                Wanted.Add(chart.Plan);
            SeaWorker.Drain(Wanted);

            // Everything below runs at most once per second of game time, however high the frame
            // rate.
            if (Time.time < _nextBeat) return;
            _nextBeat = Time.time + 1f;
            // Guarded, so one failing beat does not stop the ones after it.
            Guarded.Watch("VoyageDriver.Beat", Beat);
        }

        /// <summary>
        /// One beat: advance every voyage in the book, then publish and reconcile, then pull
        /// parties aboard after their leaders, then prune once a minute.
        /// </summary>
        static void Beat()
        {
            foreach (var entry in VoyageBook.All())
            {
                // A voyage whose boat or colony record is not found is skipped this beat and tried
                // again on the next.
                ZDO boat = Records.Zdo(entry.Ship);
                ZDO colonyZdo = Records.Zdo(entry.Kolony);
                if (boat == null || colonyZdo == null) continue;
                // The settlement view is built fresh each beat from the colony record, so Advance
                // sees current colony state.
                var colonyState = new ColonyState(colonyZdo);
                var settlement = new Settlement(colonyState, colonyZdo.m_uid, colonyZdo.GetPosition());
                Advance(settlement, boat);
            }
            // These run after all voyages have advanced, so they see this beat's phase changes.
            FarSail.Publish();
            VoyageBook.Reconcile();
            SeaWar.Reconcile();
            FollowAboard();

            // Once a minute, let go of voyages the book no longer has and of
            // route memory that has had its day.
            if (Time.time >= _nextPrune)
            {
                // Sets the next prune one minute on, so EndStrays and the route-memory sweep run
                // at most once a minute.
                _nextPrune = Time.time + 60f;
                EndStrays();
                WorldChart.Forget();
                // LastDiag is capped by clearing it; each voyage then logs its diagnostic line
                // again on its next beat.
                if (LastDiag.Count > 256) LastDiag.Clear();
            }
            // Called on every beat, after any prune of route memory.
            WorldChart.SaveNow(false);
        }

        // Once a second: every party leader who stepped aboard a boat since
        // the last look has their party called aboard after them.
        static void FollowAboard()
        {
            // Every valid villager in a party and not on an expedition adds its owner, so this set
            // holds each player who has a party out.
            Leaders.Clear();
            foreach (Villager v in Villager.Instances)
            {
                if (v == null) continue;
                VillagerState s = v.State;
                if (s.IsValid && s.InAParty && !s.OnExpedition)
                    Leaders.Add(s.PartyOwner);
            }

            foreach (long player in Leaders)
            {
                Ship at = PartyMembership.ShipOf(player);
                // ZDOID.None when the leader is on no boat.
                ZDOID deck = at != null ? Records.IdOf(at) : ZDOID.None;
                ZDOID was;
                // Stored before the checks below, so a leader still on the same boat next beat
                // compares equal and their party is not called again.
                LeaderDeck.TryGetValue(player, out was);
                LeaderDeck[player] = deck;
                // Only a move onto a different boat triggers a call; stepping off writes None, so
                // boarding again later counts as fresh.
                if (deck.IsNone() || deck == was) continue;   // not aboard, or already known

                ZDO boatRecord = Records.Zdo(deck);
                // A boat whose record is not found is skipped; the deck is already stored, so it
                // is not retried until the leader changes boat.
                if (boatRecord == null) continue;
                BringParty(boatRecord, player, out string brought);
                Log.Info("[sail] player " + player + " stepped aboard "
                    + at.name + " - their party follows: " + brought);
            }

            // Capped at 64 players by clearing; after a clear, a leader still aboard looks freshly
            // aboard and their party is called once more.
            if (LeaderDeck.Count > 64) LeaderDeck.Clear();
        }

        // The once-a-minute sweep: a boat that still carries a voyage the
        // book does not have is reset and her crew stood down.
        static void EndStrays()
        {
            // Walks every boat record of each boat prefab, not only those the book lists, to find
            // voyages the book has lost.
            if (ZDOMan.instance == null) return;
            foreach (string prefab in Boats.PrefabNames)
            {
                ShipRecords.Clear();
                int cursor = 0;
                int tries = 0;
                // The iterative call returns true once the whole set is gathered; the try count
                // stops the loop after 10000 rounds if it never reports done.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(
                    prefab, ShipRecords, ref cursor))
                    if (++tries > 10000) break;   // safety: never loop forever

                foreach (ZDO record in ShipRecords)
                {
                    // Only boats that carry a voyage which the book cannot find are touched;
                    // raider boats are passed over.
                    if (!Voyages.On(record) || VoyageBook.Find(record.m_uid) != null) continue;
                    if (Raiders.Is(record)) continue;
                    VoyageRecord voyage = Voyages.Read(record);
                    // The crew are stood down before the course is cleared and an Idle record is
                    // written, which keeps only Home and Kolony from the old voyage.
                    foreach (ZDOID member in voyage.Crew) Enlist(member, ZDOID.None, false);
                    VoyageBook.SetCourse(record, null);
                    VoyageBook.Write(record, new VoyageRecord
                    {
                        Phase = VoyagePhase.Idle,
                        Home = voyage.Home,
                        Kolony = voyage.Kolony,
                        Problem = "voyage reset by an update",
                        Since = WorldClock.Now
                    });
                    Log.Info("[sail-diag] " + record.m_uid.ID + " carried a " + voyage.Phase
                        + " voyage the book does not have - ended");
                }
            }
            // Emptied after the sweep so the list holds no boat records between sweeps.
            ShipRecords.Clear();
        }

        // A colony voyage: the crew sail her to `target`, the first of them
        // at the helm.
        internal static bool SailTo(Settlement colony, ZDO boat, Vector3 target, List<ZDOID> crew, out string said)
        {
            // Refused unless the rules say the current phase takes orders; nothing is written or
            // enlisted on refusal.
            VoyageRecord current = VoyageBook.Read(boat);
            if (!VoyageRules.TakesOrders(current.Phase))
            {
                said = "That boat is busy - stop it first.";
                return false;
            }
            // An empty or null crew is refused because the first crew member becomes the helmsman.
            if (crew == null || crew.Count == 0)
            {
                said = "Choose who sails her - the first chosen takes the helm.";
                return false;
            }

            // Starting from Idle records where she floats as Home; continuing from another phase
            // keeps the earlier Home, so SailHome can still aim for the first starting place.
            bool fromHome = current.Phase == VoyagePhase.Idle;
            // The whole record is replaced, so any earlier Problem, Mooring or Leader is dropped.
            var voyage = new VoyageRecord
            {
                Phase = VoyagePhase.Charting,
                Leg = VoyageLeg.Out,
                Target = target,
                Home = fromHome ? boat.GetPosition() : current.Home,
                Kolony = colony.Id,
                Helmsman = crew[0],
                Since = WorldClock.Now
            };
            voyage.Crew.AddRange(crew);
            // Written before anyone is enlisted, so a failed write leaves the crew as they were.
            if (!VoyageBook.Write(boat, voyage))
            {
                said = "Could not take the boat just now - try again.";
                return false;
            }

            // Each member is bound to this boat, and only crew[0] is marked as helmsman.
            foreach (ZDOID member in crew) Enlist(member, boat.m_uid, member == crew[0]);
            // A bare chart with no hull, mooring or lanes, straight to the target. Resume is set
            // when the voyage does not start from Idle, so once charted she may sail on at once if
            // any crew is already aboard.
            Plans[boat.m_uid] = new Charting
            {
                Plan = new SeaPlan(boat.GetPosition(), target, null, null, null),
                Resume = !fromHome
            };
            said = "Charting a way for " + Names(crew) + ".";
            return true;
        }

        // A party voyage: one villager steers the player's boat for them,
        // to a mooring when one is named, else to the spot.
        internal static bool SteerFor(Settlement colony, ZDO ship, Vector3 target, string mooringId, ZDOID helmsman, long leader, out string said)
        {
            // The rules are given the current kind, phase and whether the asker is the same
            // leader; a refusal is logged with both player ids.
            VoyageRecord current = VoyageBook.Read(ship);
            if (!VoyageRules.TakesNewCourse(current.Kind, current.Phase, current.Leader == leader))
            {
                Log.Info(string.Format("[sail-diag] {0} steer refused: {1} {2} for player {3}, asked by {4}",
                    ship.m_uid.ID, current.Kind, current.Phase, current.Leader, leader));
                said = "Someone is already steering her.";
                return false;
            }

            // Re-steering a live voyage first drops its chart, its progress and its course, and
            // stands down an old helmsman who is being replaced.
            if (current.Phase != VoyagePhase.Idle)
            {
                Plans.Remove(ship.m_uid);
                Going.Remove(ship.m_uid);
                GiveOrders(ship, null);
                if (current.Helmsman != helmsman && !current.Helmsman.IsNone())
                    Enlist(current.Helmsman, ZDOID.None, false);
            }

            // When the mooring id matches, its point replaces the requested spot as the target and
            // its id is saved so PlanFor can find it again.
            Mooring mooring = Moorings.Find(colony.State, mooringId);
            var voyage = new VoyageRecord
            {
                Kind = VoyageKind.Party,
                Leader = leader,
                Mooring = mooring != null ? mooring.Id : string.Empty,
                Phase = VoyagePhase.Charting,
                Leg = VoyageLeg.Out,
                Target = mooring != null ? mooring.Point : target,
                Home = ship.GetPosition(),
                Kolony = colony.Id,
                Helmsman = helmsman,
                Since = WorldClock.Now
            };
            // A party voyage's crew is the helmsman alone.
            voyage.Crew.Add(helmsman);
            if (!VoyageBook.Write(ship, voyage))
            {
                said = "Could not take the boat just now - try again.";
                return false;
            }

            // One party voyage per player: any other boat steering for them
            // is let go.
            foreach (var entry in VoyageBook.All())
            {
                if (entry.Ship == ship.m_uid || entry.Voyage.Kind != VoyageKind.Party
                    || entry.Voyage.Leader != leader) continue;
                // Idle entries already have no voyage to end.
                if (entry.Voyage.Phase == VoyagePhase.Idle) continue;
                ZDO other = Records.Zdo(entry.Ship);
                if (other == null) continue;
                Log.Info("[sail-diag] " + entry.Ship.ID + " left for " + ship.m_uid.ID
                    + ": its " + entry.Voyage.Phase + " voyage ends");
                // The other boat's record is read fresh, so End stands down that boat's own crew.
                End(other, VoyageBook.Read(other), string.Empty);
            }

            Vector3 from = ship.GetPosition();
            Log.Info("[sail-diag] " + ship.m_uid.ID + " steer: " + VillagerRoster.Name(helmsman)
                + " for player " + leader
                + " from (" + from.x.ToString("0") + "," + from.z.ToString("0") + ") "
                + "to (" + voyage.Target.x.ToString("0") + "," + voyage.Target.z.ToString("0") + ")"
                + (mooring != null ? " mooring " + mooring.Name : string.Empty)
                + ", was " + current.Phase);

            // Enlisted first, then called aboard only when this peer can edit the helmsman's
            // record; otherwise they are enlisted but not called.
            Enlist(helmsman, ship.m_uid, true);
            ZDO helmsmanRecord = Records.Zdo(helmsman);
            if (helmsmanRecord != null && Ownership.Edit(helmsmanRecord))
                new VillagerState(helmsmanRecord).CallAboard(ship.m_uid);
            // A new voyage starts with no leader-off timer, so PartyEnds counts from scratch.
            LeaderOff.Remove(ship.m_uid);
            // Resume is false: a chart that finds no route ends this voyage, and a good chart
            // leads to Boarding.
            Plans[ship.m_uid] = new Charting { Plan = PlanFor(ship, voyage), Resume = false };

            string forWhere = mooring != null ? " for " + mooring.Name : string.Empty;
            ZDO atHelm = Records.Zdo(helmsman);
            // Only used to word the reply: the helmsman is already on this boat in chair -2.
            bool alreadySteering = atHelm != null
                && new VillagerState(atHelm).AboardShip == ship.m_uid
                && new VillagerState(atHelm).ShipChair == -2;   // -2: the helm
            said = alreadySteering
                ? VillagerRoster.Name(helmsman) + " is already at the helm - steering from here" + forWhere + "."
                : VillagerRoster.Name(helmsman) + " takes the helm" + forWhere + ".";
            return true;
        }

        // A fresh chart from where she floats now, to her mooring if she
        // has one, else to her target.
        static SeaPlan PlanFor(ZDO boat, VoyageRecord voyage)
        {
            // Colony, hull and lanes are looked up fresh each time, so a re-chart uses the current
            // colony state and hull.
            Colony colony = Colony.ById(voyage.Kolony);
            Mooring mooring = colony != null ? Moorings.Find(colony.State, voyage.Mooring) : null;
            Hull hull = Boats.HullOf(boat);
            ZDO colonyRecord = Records.Zdo(voyage.Kolony);
            List<Lane> lanes = colonyRecord != null ? Lanes.Of(new ColonyState(colonyRecord)) : null;
            // A saved mooring that is still found wins over voyage.Target; otherwise the chart
            // goes to the target.
            return mooring != null
                ? new SeaPlan(boat.GetPosition(), mooring.Point, hull, mooring, lanes)
                : new SeaPlan(boat.GetPosition(), voyage.Target, hull, null, lanes);
        }

        internal static bool SailHome(ZDO boat, out string said)
        {
            VoyageRecord voyage = VoyageBook.Read(boat);
            // Only a Moored voyage can turn for home; Idle means she is already at her mooring,
            // and any other phase means she is busy.
            if (voyage.Phase != VoyagePhase.Moored)
            {
                said = voyage.Phase == VoyagePhase.Idle
                    ? "That boat is at its mooring."
                    : "That boat is busy - stop it first.";
                return false;
            }

            voyage.Phase = VoyagePhase.Charting;
            voyage.Leg = VoyageLeg.Home;
            Colony colony = Colony.ById(voyage.Kolony);
            // The home mooring is looked up for this boat; without one the target is the nearest
            // shore found around the Home position saved when the voyage began.
            Mooring home = colony != null ? Moorings.HomeOf(colony.State, boat) : null;
            voyage.Mooring = home != null ? home.Id : string.Empty;
            voyage.Target = home != null ? home.Point : ShoreNear(voyage.Home);
            // The old Problem is cleared so the Moored reason does not linger on the new leg.
            voyage.Problem = string.Empty;
            voyage.Since = WorldClock.Now;
            if (!VoyageBook.Write(boat, voyage))
            {
                said = "Could not take the boat just now - try again.";
                return false;
            }

            // Resume is true, so a failed chart moors her instead of ending the voyage, and a good
            // chart sails at once if any crew is aboard.
            Plans[boat.m_uid] = new Charting { Plan = PlanFor(boat, voyage), Resume = true };
            said = home != null ? "Charting the way home to " + home.Name + "." : "Charting the way home.";
            return true;
        }

        internal static bool Stop(ZDO boat, out string said)
        {
            VoyageRecord voyage = VoyageBook.Read(boat);
            if (voyage.Phase == VoyagePhase.Idle)
            {
                said = "That boat is not sailing.";
                return false;
            }

            // Chart, progress and course are all dropped before the phase is changed.
            Plans.Remove(boat.m_uid);
            Going.Remove(boat.m_uid);
            GiveOrders(boat, null);
            // A voyage that has not yet sailed ends and its crew stand down; one under way is
            // moored with the crew kept, so SailHome or a new order can carry on.
            if (voyage.Phase == VoyagePhase.Charting || voyage.Phase == VoyagePhase.Boarding)
            {
                End(boat, voyage, "stopped before it sailed");
            }
            else
            {
                voyage.Phase = VoyagePhase.Moored;
                voyage.Problem = "stopped";
                voyage.Since = WorldClock.Now;
                VoyageBook.Write(boat, voyage);
            }
            said = "Stopped.";
            return true;
        }

        // Calls the player's party aboard - everyone within reach of her.
        internal static bool BringParty(ZDO boat, long player, out string said)
        {
            // The result is true only when at least one member was called; members too far away
            // are counted separately for the reply.
            int called = 0;
            int tooFar = 0;
            foreach (Villager v in Villager.Instances)
            {
                if (v == null) continue;
                VillagerState s = v.State;
                if (!s.IsValid || s.PartyOwner != player || s.OnExpedition) continue;

                // A party member more than 300 m from her horizontally is counted as too far and
                // not called.
                if (Utils.DistanceXZ(v.transform.position, boat.GetPosition()) > BringReach)
                {
                    tooFar++;
                    continue;
                }
                ZDO record = Records.Zdo(v.Id);
                // A member whose record is not found or cannot be edited here is skipped without
                // being counted either way.
                if (record == null || !Ownership.Edit(record)) continue;
                new VillagerState(record).CallAboard(boat.m_uid);
                called++;
            }

            // For example, five members with two beyond reach reply "3 of your party are coming
            // aboard (2 too far from her)."
            if (called > 0)
                said = called + " of your party " + (called == 1 ? "is" : "are") + " coming aboard"
                    + (tooFar > 0 ? " (" + tooFar + " too far from her)" : string.Empty) + ".";
            else if (tooFar > 0)
                said = "Your party is too far from her - go nearer with them first.";
            else
                said = "Nobody is out with you.";
            Log.Info("[sail-diag] " + boat.m_uid.ID + " bring party for player " + player
                + ": " + called + " called, " + tooFar + " too far");
            return called > 0;
        }

        internal static bool SendPartyAshore(long player, out string said)
        {
            int sent = 0;
            foreach (Villager v in Villager.Instances)
            {
                if (v == null) continue;
                VillagerState s = v.State;
                if (!s.IsValid || s.PartyOwner != player || s.OnExpedition) continue;
                // Only members who were called aboard or are aboard count; the rest are already
                // ashore.
                if (s.CalledAboard.IsNone() && s.AboardShip.IsNone()) continue;
                ZDO record = Records.Zdo(v.Id);
                if (record == null || !Ownership.Edit(record)) continue;
                new VillagerState(record).SendAshore();
                sent++;
            }

            said = sent > 0
                ? sent + " of your party " + (sent == 1 ? "is" : "are") + " going ashore."
                : "None of your party is aboard.";
            Log.Info("[sail-diag] party ashore for player " + player + ": " + sent);
            return sent > 0;
        }

        internal static bool Halt(ZDO boat, long player, out string said)
        {
            VoyageRecord voyage = VoyageBook.Read(boat);
            // The rules decide from kind, phase and whether this player leads the voyage.
            if (!VoyageRules.Halts(voyage.Kind, voyage.Phase, voyage.Leader == player))
            {
                said = "Nobody is steering a boat for you.";
                return false;
            }

            // Moored with the Halted reason and crew kept in place; LeaderOff is left as it is.
            Plans.Remove(boat.m_uid);
            Going.Remove(boat.m_uid);
            GiveOrders(boat, null);
            voyage.Phase = VoyagePhase.Moored;
            voyage.Problem = Halted;
            voyage.Since = WorldClock.Now;
            VoyageBook.Write(boat, voyage);
            said = VillagerRoster.Name(voyage.Helmsman)
                + " brings her to a stop. Shift + the party key again to sail on.";
            Log.Info("[voyage] halted at its player's call");
            return true;
        }

        internal static bool TakeWheel(ZDO boat, long player, out string said)
        {
            VoyageRecord voyage = VoyageBook.Read(boat);
            // Any voyage that is not Idle can be taken over, but only by a player who is standing
            // aboard.
            if (voyage.Phase == VoyagePhase.Idle)
            {
                said = "Nobody is steering her.";
                return false;
            }
            if (!PartyMembership.Aboard(player, boat))
            {
                said = "Stand on the boat to take her wheel.";
                return false;
            }

            // Going is not removed here; the ending and pausing paths below each remove it.
            Plans.Remove(boat.m_uid);
            GiveOrders(boat, null);
            // Before she sails, or once ashore, the voyage ends with an empty reason, so a party
            // leader is not sent a message.
            if (voyage.Phase == VoyagePhase.Charting || voyage.Phase == VoyagePhase.Boarding
                || voyage.Phase == VoyagePhase.Ashore)
            {
                End(boat, voyage, string.Empty);
                said = "You have the wheel.";
                return true;
            }

            PauseForWheel(boat, voyage);
            said = "You have the wheel - " + VillagerRoster.Name(voyage.Helmsman) + " steps away from it.";
            return true;
        }

        // A player has the wheel: the crew keep their places, the voyage
        // waits, moored, until it is asked to go on.
        static void PauseForWheel(ZDO boat, VoyageRecord voyage)
        {
            // Course, chart and progress are dropped so the helm stops steering while the player
            // holds the wheel.
            Plans.Remove(boat.m_uid);
            Going.Remove(boat.m_uid);
            GiveOrders(boat, null);
            // The helmsman stays bound to this boat but is no longer marked as helmsman.
            if (!voyage.Helmsman.IsNone()) Enlist(voyage.Helmsman, boat.m_uid, false);
            voyage.Phase = VoyagePhase.Moored;
            voyage.Problem = TookTheWheel;
            voyage.Since = WorldClock.Now;
            VoyageBook.Write(boat, voyage);
            Log.Info("[sail-diag] " + boat.m_uid.ID + " a player took the wheel - the voyage waits for Shift+E");
        }

        // Called once a second for every voyage in the book.
        static void Advance(Settlement colony, ZDO boat)
        {
            // Called by Beat; Idle voyages need nothing, so they return at once.
            VoyageRecord voyage = VoyageBook.Read(boat);
            if (voyage.Phase == VoyagePhase.Idle) return;

            // What the helm reported in her way goes on the chart, except
            // inside the settlement's own moorings.
            foreach (Vector3 seen in Helm.TakeReported(boat))
                if (!Moorings.Protects(colony.State, seen))
                    WorldChart.MarkObstacle(seen, 1.5f);

            // Logs at most once every ten seconds per boat, before any phase change this beat.
            Diagnose(boat, voyage);
            // Seconds since the record's Since, which each phase change resets; Boarding and
            // Ashore use it as their timer.
            double stalled = WorldClock.Now - voyage.Since;

            // A party voyage whose helmsman left the party is over.
            if (voyage.Kind == VoyageKind.Party
                && !voyage.Helmsman.IsNone()
                && Records.Zdo(voyage.Helmsman) is ZDO helmsmanRecord
                && new VillagerState(helmsmanRecord).PartyOwner != voyage.Leader)
            {
                End(boat, voyage, "the helmsman left the party");
                return;
            }

            // Leader checks wait until charting is over, so a leader stepping off during the
            // search does not end the voyage.
            if (voyage.Kind == VoyageKind.Party && voyage.Phase != VoyagePhase.Charting
                && PartyEnds(boat, voyage)) return;

            switch (voyage.Phase)
            {
                case VoyagePhase.Charting:
                    // A chart lost to a restart is started again.
                    if (!Plans.ContainsKey(boat.m_uid))
                    {
                        Plans[boat.m_uid] = new Charting { Plan = PlanFor(boat, voyage), Resume = false };
                        Log.Info("[voyage] charting again after a restart");
                    }
                    // Returns quietly while the search is still running.
                    Charted(boat, voyage);
                    break;

                case VoyagePhase.Boarding:
                    // Cast off once the rules say enough are aboard; a
                    // helmsman who never comes aboard ends the voyage.
                    int aboard = 0;
                    bool helmsmanAboard = false;
                    foreach (ZDOID member in voyage.Crew)
                    {
                        // Aboard means the villager's record names this boat.
                        if (!IsAboard(member, boat.m_uid)) continue;
                        aboard++;
                        if (member == voyage.Helmsman) helmsmanAboard = true;
                    }

                    // The rules get whether the helmsman is aboard and the seconds spent boarding.
                    if (VoyageRules.NoHelmsman(helmsmanAboard, stalled))
                    {
                        End(boat, voyage, "the helmsman never came aboard");
                        return;
                    }
                    // Until the rules allow casting off, the boat keeps waiting and is checked
                    // again next beat.
                    if (!VoyageRules.CastsOff(helmsmanAboard, aboard,
                            voyage.Crew.Count, stalled)) return;

                    // Whoever did not make it stays behind, off this boat.
                    voyage.Crew.RemoveAll(delegate(ZDOID member)
                    {
                        if (IsAboard(member, boat.m_uid)) return false;
                        Enlist(member, ZDOID.None, false);   // they did not come aboard - stand them down
                        return true;
                    });

                    // If the chart has gone, after a restart or a replacement, or has no course
                    // yet, the voyage returns to Charting with Resume set.
                    if (!Plans.TryGetValue(boat.m_uid, out Charting booked)
                        || booked.Plan.Order == null)
                    {
                        // No course to hand over - re-chart from where she floats.
                        Plans[boat.m_uid] = new Charting { Plan = PlanFor(boat, voyage), Resume = true };
                        voyage.Phase = VoyagePhase.Charting;
                        voyage.Since = WorldClock.Now;
                        VoyageBook.Write(boat, voyage);
                        return;
                    }

                    // The course is handed to the helm first, then the plan is dropped and the
                    // phase written.
                    GiveOrders(boat, booked.Plan.Order);
                    Plans.Remove(boat.m_uid);
                    voyage.Phase = VoyagePhase.Sailing;
                    voyage.Since = WorldClock.Now;
                    VoyageBook.Write(boat, voyage);
                    Log.Info(
                        "[voyage] " + Names(voyage.Crew) + " cast off - "
                        + booked.Plan.Length.ToString("0") + " m to sail");
                    break;

                case VoyagePhase.Sailing:
                {
                    if (!VoyageBook.InStep(boat))
                    {
                        // Her course was lost before she carried it: unless
                        // one is on its way, chart again.
                        if (VoyageBook.HasCourse(boat.m_uid)) return;
                        Plans[boat.m_uid] = new Charting { Plan = PlanFor(boat, voyage), Resume = true };
                        voyage.Phase = VoyagePhase.Charting;
                        voyage.Since = WorldClock.Now;
                        VoyageBook.Write(boat, voyage);
                        Log.Info("[sail-diag] " + boat.m_uid.ID
                            + " her course was lost before she carried it - charting again");
                        return;
                    }

                    // Dormant is read here but acted on only after the Yielded and Arrived checks,
                    // so those still apply while she is dormant.
                    bool dormant = FarSail.Step(
                        Records.Zdo(voyage.Kolony), boat, voyage);

                    HelmState steering = HelmOrders.StateOf(boat);

                    // A player took the wheel.
                    if (steering == HelmState.Yielded)
                    {
                        PauseForWheel(boat, voyage);
                        break;
                    }

                    if (steering == HelmState.Arrived)
                    {
                        // The rules map the leg to the phase that follows arrival.
                        voyage.Phase = VoyageRules.Arrived(voyage.Leg);
                        voyage.Problem = string.Empty;
                        voyage.Since = WorldClock.Now;
                        VoyageBook.Write(boat, voyage);
                        Going.Remove(boat.m_uid);
                        Vector3 there = boat.GetPosition();
                        Log.Info("[voyage] arrived "
                            + (voyage.Leg == VoyageLeg.Home ? "home" : "")
                            + " at (" + there.x.ToString("0") + "," + there.z.ToString("0") + ")");
                        break;
                    }

                    // A dormant boat keeps no progress, so the stall timer starts again once she
                    // is stepped normally.
                    if (dormant) { Going.Remove(boat.m_uid); break; }

                    // Still on her way: watch whether she is getting nearer.
                    HelmOrder order = HelmOrders.Read(boat);
                    // Computed from the helm's current point index and the order's CarefulFrom,
                    // with -1 standing in when no order is read.
                    bool forgiven = VoyageRules.GaveUpArrives(
                        HelmOrders.IndexOf(boat),
                        order != null ? order.CarefulFrom : -1);

                    // Blocked where giving up counts as arriving: arrive here.
                    if (steering == HelmState.Blocked && forgiven)
                    {
                        ArriveHere(boat, voyage, "as close in as she safely goes");
                        break;
                    }

                    // Progress is created lazily at her first sailing beat, with the stall clock
                    // starting now.
                    if (!Going.TryGetValue(boat.m_uid, out Progress progress))
                    {
                        progress = new Progress { Since = WorldClock.Now };
                        Going[boat.m_uid] = progress;
                    }

                    float togo = Voyages.MetresToGo(boat);
                    // Best only moves by more than Nearer, so small drift does not keep resetting
                    // the stall timer.
                    if (togo < progress.Best - Nearer)
                    {
                        progress.Best = togo;
                        progress.Since = WorldClock.Now;
                        progress.Fruitless = 0;
                    }

                    // The rules get the seconds since the last gain, the fruitless re-chart count
                    // and whether giving up counts as arriving.
                    StallAction stall = VoyageRules.Stalled(
                        WorldClock.Now - progress.Since,
                        progress.Fruitless,
                        forgiven);
                    if (stall == StallAction.Arrive)
                    {
                        ArriveHere(boat, voyage, "no nearer for two minutes on her last leg");
                        break;
                    }
                    if (stall == StallAction.GiveUp)
                    {
                        // Giving up moors her with the reason kept in Problem; crew stay aboard,
                        // and a party leader is told how to ask for another course.
                        Going.Remove(boat.m_uid);
                        Plans.Remove(boat.m_uid);
                        GiveOrders(boat, null);
                        voyage.Phase = VoyagePhase.Moored;
                        voyage.Problem = "stuck - she can find no way on from here";
                        if (voyage.Kind == VoyageKind.Party)
                            TellLeader(voyage, VillagerRoster.Name(voyage.Helmsman)
                                + ": stuck - no way on from here. Shift+E for another course.");
                        voyage.Since = WorldClock.Now;
                        VoyageBook.Write(boat, voyage);
                        Vector3 stuckAt = boat.GetPosition();
                        Log.Info("[voyage] stuck at (" + stuckAt.x.ToString("0") + "," + stuckAt.z.ToString("0")
                            + ") after " + progress.Fruitless
                            + " charts that got her no nearer");
                        break;
                    }
                    if (stall == StallAction.Rechart)
                    {
                        // The timer is reset so the next stall check waits a full interval again.
                        progress.Since = WorldClock.Now;
                        progress.Fruitless++;
                        // A point 8 m ahead of her bow along her heading is marked as an obstacle,
                        // so the new chart steers round whatever stopped her.
                        Vector3 spot = boat.GetPosition()
                            + boat.GetRotation() * Vector3.forward * 8f;
                        if (!Moorings.Protects(colony.State, spot))
                            WorldChart.MarkObstacle(spot, 1.5f);
                        // Only one search is queued at a time; the Charted call below picks it up
                        // once the search is finished.
                        if (!Plans.ContainsKey(boat.m_uid))
                            Plans[boat.m_uid] = new Charting { Plan = PlanFor(boat, voyage), Resume = true };
                        Log.Info("[voyage] no nearer for two minutes - charting again ("
                            + progress.Fruitless + ")");
                        // Falls through to the checks below.
                    }

                    if (steering == HelmState.Blocked)
                    {
                        // Uses the spot the helm stored under BlockedAtKey, or her own position if
                        // none is stored.
                        Vector3 spot = boat.GetVec3(Helm.BlockedAtKey,
                            boat.GetPosition());
                        if (!Moorings.Protects(colony.State, spot))
                            WorldChart.MarkObstacle(spot, 1.5f);
                        // Fruitless rises only when a new search is queued here, so one block seen
                        // over several beats counts once.
                        if (!Plans.ContainsKey(boat.m_uid))
                        {
                            progress.Fruitless++;
                            Plans[boat.m_uid] = new Charting { Plan = PlanFor(boat, voyage), Resume = true };
                            Log.Info("[voyage] re-charting round (" + spot.x.ToString("0") + ","
                                + spot.z.ToString("0") + ")");
                        }
                        Charted(boat, voyage);
                    }
                    else if (Plans.ContainsKey(boat.m_uid))
                    {
                        Charted(boat, voyage);
                    }
                    else if (steering == HelmState.Idle)
                    {
                        // Idle with no course: chart one again.
                        Plans[boat.m_uid] = new Charting { Plan = PlanFor(boat, voyage), Resume = true };
                        voyage.Phase = VoyagePhase.Charting;
                        VoyageBook.Write(boat, voyage);
                    }
                    break;
                }

                case VoyagePhase.Ashore:
                    // Over once nobody is aboard, or after a minute and a half
                    // unless she is far off.
                    bool anyAboard = voyage.Crew.Exists(
                        member => IsAboard(member, boat.m_uid));
                    if (!anyAboard || stalled >= 90 && !FarSail.IsFar(boat))
                        End(boat, voyage, string.Empty);
                    break;
            }
        }

        // A line in the log every few seconds per voyage with what she is
        // doing, where her crew are and how she is getting on.
        static readonly Dictionary<ZDOID, float> LastDiag = new Dictionary<ZDOID, float>();
        const float DiagSeconds = 10f;

        static void Diagnose(ZDO boat, VoyageRecord voyage)
        {
            // Each boat logs at most once every DiagSeconds.
            if (LastDiag.TryGetValue(boat.m_uid, out float when)
                && Time.time - when < DiagSeconds) return;
            LastDiag[boat.m_uid] = Time.time;

            Vector3 there = boat.GetPosition();
            HelmOrder order = HelmOrders.Read(boat);
            string chart = Plans.TryGetValue(boat.m_uid, out Charting current)
                ? "chart " + current.Plan.State + " " + current.Plan.Expanded + " cells, "
                  + current.Plan.Shape + (current.Resume ? " (resume)" : "")
                : "no chart";

            // What the physics is actually doing.
            var instance = Records.Instance(boat.m_uid);
            var ship = instance != null ? instance.GetComponent<Ship>() : null;
            var body = instance != null ? instance.GetComponent<Rigidbody>() : null;
            string physics = ship == null
                ? "not loaded here"
                : "sail " + ship.m_speed + " rudder " + ship.m_rudderValue.ToString("0.00")
                  + " vel " + (body != null ? body.linearVelocity.magnitude : 0f).ToString("0.0")
                  + " kinematic " + (body != null && body.isKinematic)
                  + " players " + ship.m_players.Count
                  + " wheel " + (ship.m_shipControlls != null && ship.m_shipControlls.HaveValidUser());

            // Who is where, and - for a party voyage - where her player is.
            var crewWhere = new List<string>();
            foreach (ZDOID member in voyage.Crew)
            {
                ZDO record = Records.Zdo(member);
                if (record == null) { crewWhere.Add(VillagerRoster.Name(member) + "=?"); continue; }
                var state = new VillagerState(record);
                // Chair -2 is the helm, a chair of 0 or more is a seat, and anything else aboard
                // is standing; a star marks the helmsman.
                string place = state.AboardShip != boat.m_uid ? "ashore"
                    : state.ShipChair == -2 ? "helm"
                    : state.ShipChair >= 0 ? "seat" : "standing";
                crewWhere.Add(VillagerRoster.Name(member)
                    + "=" + place + (member == voyage.Helmsman ? "*" : ""));
            }

            // Progress is null unless she is sailing, so those fields are left off the line.
            Going.TryGetValue(boat.m_uid, out Progress progress);
            string leaderWhere = string.Empty;
            if (voyage.Kind == VoyageKind.Party)
            {
                leaderWhere = PartyMembership.TryLocate(voyage.Leader, out PartyAnchor leader)
                    ? " | leader at (" + leader.Position.x.ToString("0") + "," + leader.Position.y.ToString("0.0") + "," + leader.Position.z.ToString("0") + ") aboard " + PartyMembership.Aboard(voyage.Leader, boat)
                    : " | leader not found";
            }

            var entry = VoyageBook.Find(boat.m_uid);
            Log.Info("[sail-diag] " + boat.m_uid.ID + " " + voyage.Kind + " "
                + voyage.Phase + "/" + voyage.Leg + " '" + voyage.Problem + "' "
                + "at (" + there.x.ToString("0") + "," + there.z.ToString("0")
                + ") to (" + voyage.Target.x.ToString("0") + "," + voyage.Target.z.ToString("0") + ")"
                + (voyage.Mooring.Length > 0 ? " mooring " + voyage.Mooring : "")
                + " | helm " + HelmOrders.StateOf(boat)
                + " point " + HelmOrders.IndexOf(boat) + "/" + (order != null ? order.Points.Count : 0)
                + " careful<=" + (order != null ? order.CarefulUntil : -1)
                + " >=" + (order != null ? order.CarefulFrom : -1)
                + " speed " + HelmOrders.SpeedOf(boat).ToString("0.0")
                + " togo " + Voyages.MetresToGo(boat).ToString("0")
                + " | " + chart + " | holder " + VoyageBook.Holder(boat)
                + " command " + (entry?.Revision ?? 0) + "/" + ShipCommands.Carried(boat)
                + " course " + (entry?.CourseRevision ?? 0) + "/" + ShipCommands.CarriedCourse(boat)
                + " | " + physics
                + " | crew " + string.Join(" ", crewWhere.ToArray())
                + (progress != null
                    ? " | best " + progress.Best.ToString("0")
                      + " stall " + (WorldClock.Now - progress.Since).ToString("0") + "s"
                      + " fruitless " + progress.Fruitless
                    : "")
                + leaderWhere);
        }

        // Tells a party voyage's player what became of it: through their
        // peer when they have one, else on this screen if they play here.
        static void TellLeader(VoyageRecord voyage, string text)
        {
            // A non-zero peer gets the message through ColonyCommands; otherwise it shows on this
            // screen only if the local player is the leader, and if neither holds it is only
            // logged.
            long peer = PartyMembership.PeerOf(voyage.Leader);
            bool here = Player.m_localPlayer != null
                && Player.m_localPlayer.GetPlayerID() == voyage.Leader;
            if (peer != 0L) ColonyCommands.Tell(peer, text, true);
            else if (here) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
            Log.Info("[sail-diag] told player " + voyage.Leader + " ("
                + (peer != 0L ? "peer " + peer : (here ? "here" : "NOT FOUND - not told"))
                + "): " + text);
        }

        static void ArriveHere(ZDO boat, VoyageRecord voyage, string why)
        {
            // Drops progress, chart and course, then writes the arrival phase, in the same steps
            // as a normal arrival.
            Going.Remove(boat.m_uid);
            Plans.Remove(boat.m_uid);
            GiveOrders(boat, null);
            voyage.Phase = VoyageRules.Arrived(voyage.Leg);
            voyage.Problem = string.Empty;
            voyage.Since = WorldClock.Now;
            VoyageBook.Write(boat, voyage);
            Vector3 there = boat.GetPosition();
            Log.Info("[voyage] arrived - " + why + " - at (" + there.x.ToString("0") + ","
                + there.z.ToString("0") + ")");
        }

        // Reads back a finished chart and moves the voyage on accordingly.
        static void Charted(ZDO boat, VoyageRecord voyage)
        {
            // Returns with no change when no search is held or it is still running, so it can be
            // called every beat.
            if (!Plans.TryGetValue(boat.m_uid, out Charting job)) return;
            ChartState result = job.Plan.State;
            if (result == ChartState.Running) return;

            if (result == ChartState.NoRoute)
            {
                Plans.Remove(boat.m_uid);
                GiveOrders(boat, null);
                Log.Info("[voyage] no route: " + job.Plan.Problem);

                // On a fresh voyage's first chart, no route ends the voyage and tells a party
                // leader; a resumed chart instead moors her where she is, crew kept.
                if (voyage.Phase == VoyagePhase.Charting && !job.Resume)
                {
                    End(boat, voyage, "no way by water - " + job.Plan.Problem);
                    return;
                }
                // Under way already: she stops where she is.
                Going.Remove(boat.m_uid);
                voyage.Phase = VoyagePhase.Moored;
                voyage.Problem = "no way on from here - " + job.Plan.Problem;
                voyage.Since = WorldClock.Now;
                VoyageBook.Write(boat, voyage);
                return;
            }

            // Every chart leaves a line saying what it did: how long it took
            // and the hull it charted for.
            float seconds = Time.time - job.Started;
            Hull shown = job.Plan.Hull;
            Log.Info("[sail-diag] " + boat.m_uid.ID + " chart done: " + result + " in "
                + seconds.ToString("0.0") + "s (" + (seconds * 1000f / Mathf.Max(0.1f, job.Plan.Length / 1000f)).ToString("0") + " ms/km), "
                + job.Plan.Expanded + " cells, " + job.Plan.Shape + ", "
                + job.Plan.LaneLegs + " lane legs; hull "
                + shown.Beam.ToString("0.0") + " x " + shown.Length.ToString("0.0")
                + " m draft " + shown.Draft.ToString("0.00")
                + ", needs " + HullRules.Required(shown).ToString("0.0") + " m clear");
            Log.Info("[voyage] charted " + job.Plan.Length.ToString("0") + " m in "
                + job.Plan.Order.Points.Count + " points (" + job.Plan.Expanded
                + " cells looked at)"
                + (job.Plan.ShortBy > 0f
                    ? " - no way straight in; ends " + job.Plan.ShortBy.ToString("0") + " m short"
                    : ""));
            // A course that stops short of the target also logs what blocks the way from where it
            // ends.
            if (job.Plan.ShortBy > 0f)
                Log.Info("[sail-diag] " + boat.m_uid.ID
                    + " what is in the way, from where the course ends: " + job.Plan.Blocker);

            // A course ending 30 m short is sailed; one ending 55 m short is not, and the voyage
            // ends or moors depending on Resume and phase.
            if (job.Plan.ShortBy > 40f)
            {
                Plans.Remove(boat.m_uid);
                // A course that ends this far short is not sailed.
                string reason = job.Plan.OutOfCells
                    ? "too far round to chart in one go - choose somewhere nearer and sail on from there"
                    : "no way by water nearer than "
                        + job.Plan.ShortBy.ToString("0") + " m to there - choose a shore on the water she is on";
                if (voyage.Phase == VoyagePhase.Charting && !job.Resume)
                    End(boat, voyage, reason);
                else
                {
                    GiveOrders(boat, null);
                    voyage.Phase = VoyagePhase.Moored;
                    voyage.Problem = reason;
                    voyage.Since = WorldClock.Now;
                    VoyageBook.Write(boat, voyage);
                }
                return;
            }

            // Any crew member aboard is enough for a resumed chart to sail at once.
            bool aboard = voyage.Crew.Exists(
                member => IsAboard(member, boat.m_uid));
            if (job.Resume && aboard)
            {
                GiveOrders(boat, job.Plan.Order);
                Plans.Remove(boat.m_uid);
                voyage.Phase = VoyagePhase.Sailing;
                voyage.Problem = string.Empty;
                voyage.Since = WorldClock.Now;
                VoyageBook.Write(boat, voyage);
                return;
            }

            // A first chart, or a resumed one with nobody aboard, moves to Boarding; the plan
            // stays in Plans until Boarding hands its course over.
            voyage.Phase = VoyagePhase.Boarding;
            voyage.Since = WorldClock.Now;
            VoyageBook.Write(boat, voyage);
        }

        // The nearest land to `at`, within 150 m, at water level.
        internal static Vector3 ShoreNear(Vector3 at)
        {
            // With no world generator, the given point is returned unchanged.
            if (WorldGenerator.instance == null) return at;
            float water = WorldChart.Water;
            // Rings 4 m apart, from 4 m out to 148 m, are searched outwards, so the nearest ring
            // that has land wins.
            for (float step = 4f; step <= 150f; step += 4f)
            {
                // About one probe per 4 m of ring circumference: the 4 m ring gets ceil(2π) = 7
                // probes, the 148 m ring gets 233.
                int steps = Mathf.CeilToInt(step * Mathf.PI * 2f / 4f);
                for (int i = 0; i < steps; i++)
                {
                    float angle = i * Mathf.PI * 2f / steps;
                    Vector3 probe = at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * step;
                    // Land means terrain more than 0.3 m above the water level; the point returned
                    // sits at water height above that land.
                    if (WorldGenerator.instance.GetHeight(probe.x, probe.z) > water + 0.3f)
                        return new Vector3(probe.x, water, probe.z);
                }
            }
            // If no ring finds land, the given point is returned.
            return at;
        }

        // Whether a party voyage ends, or waits, because its player is not
        // aboard: a player gone from the game a minute ends it, one ashore
        // away from her ends or pauses it as VoyageRules decide.
        static bool PartyEnds(ZDO boat, VoyageRecord voyage)
        {
            // Counts as aboard only if the leader is not swimming beside her off the deck.
            bool aboard = PartyMembership.Aboard(voyage.Leader, boat);
            // Beside her in the water is not aboard.
            if (aboard && !PartyMembership.OnDeck(voyage.Leader, boat)
                && PartyMembership.TryLocate(voyage.Leader, out PartyAnchor near)
                && VoyageRules.Swimming(near.Position.y, WorldChart.Water))
                aboard = false;

            if (aboard)
            {
                LeaderOff.Remove(boat.m_uid);
                return false;
            }

            // The first beat off only starts the timer, so any ending or waiting comes from a
            // later beat.
            if (!LeaderOff.TryGetValue(boat.m_uid, out float since))
            {
                LeaderOff[boat.m_uid] = Time.time;
                return false;
            }

            bool found = PartyMembership.TryLocate(voyage.Leader, out PartyAnchor leader);
            // A leader not found anywhere for 60 s ends the voyage with no message, as there is no
            // one to tell.
            if (!found && Time.time - since >= 60.0)
            {
                LeaderOff.Remove(boat.m_uid);
                End(boat, voyage, string.Empty);
                Log.Info("[sail-diag] " + boat.m_uid.ID + " party voyage over - its player "
                    + voyage.Leader + " left the game");
                return true;
            }

            // Ashore needs the leader found, standing on land by LandingRules and more than 3 m
            // horizontally from the boat.
            bool ashore = found && WorldGenerator.instance != null
                && LandingRules.Land(WorldGenerator.instance.GetHeight(leader.Position.x, leader.Position.z), WorldChart.Water)
                && Utils.DistanceXZ(leader.Position, boat.GetPosition()) > 3f;
            double away = Time.time - since;
            if (VoyageRules.PartyVoyageEnds(false, ashore, away))
            {
                LeaderOff.Remove(boat.m_uid);
                End(boat, voyage, string.Empty);
                return true;
            }
            // Only a sailing boat is made to wait; she is moored with the LeftHer reason and her
            // crew kept.
            if (voyage.Phase == VoyagePhase.Sailing && VoyageRules.PartyVoyageWaits(false, away))
            {
                GiveOrders(boat, null);
                voyage.Phase = VoyagePhase.Moored;
                voyage.Problem = LeftHer;
                voyage.Since = WorldClock.Now;
                VoyageBook.Write(boat, voyage);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Null clears the helm's course; every stopping path in this class goes through here.
        /// </summary>
        static void GiveOrders(ZDO boat, HelmOrder order) => VoyageBook.SetCourse(boat, order);

        // Ends the voyage: the crew are stood down and the boat is left idle,
        // with the reason if there was one.
        static void End(ZDO boat, VoyageRecord voyage, string problem)
        {
            // Only party voyages with a reason tell their leader; an empty reason ends quietly.
            if (voyage.Kind == VoyageKind.Party && !string.IsNullOrEmpty(problem))
                TellLeader(voyage, VillagerRoster.Name(voyage.Helmsman) + " cannot: " + problem + ".");
            // Chart, progress, diagnostic and leader-off memory are all dropped, so nothing from
            // this voyage carries into the next one on this boat.
            Plans.Remove(boat.m_uid);
            Going.Remove(boat.m_uid);
            LastDiag.Remove(boat.m_uid);
            GiveOrders(boat, null);
            foreach (ZDOID member in voyage.Crew) Enlist(member, ZDOID.None, false);
            LeaderOff.Remove(boat.m_uid);
            // The fresh Idle record keeps only Home and Kolony; Kind, Leader, Crew and Mooring are
            // left at the record's defaults.
            VoyageBook.Write(boat, new VoyageRecord
            {
                Phase = VoyagePhase.Idle,
                Home = voyage.Home,
                Kolony = voyage.Kolony,
                Problem = problem ?? string.Empty,
                Since = WorldClock.Now
            });
            Log.Info("[voyage] ended" + (string.IsNullOrEmpty(problem) ? string.Empty : " - " + problem));
        }

        static void Enlist(ZDOID member, ZDOID boat, bool helmsman)
        {
            // Skipped silently when the villager's record is not found or cannot be edited on this
            // peer, so their state may keep the old voyage.
            ZDO record = Records.Zdo(member);
            if (record == null || !Ownership.Edit(record)) return;
            new VillagerState(record).SetVoyage(boat, helmsman);
        }

        static bool IsAboard(ZDOID member, ZDOID boat)
        {
            // A missing villager record counts as not aboard.
            ZDO record = Records.Zdo(member);
            return record != null && new VillagerState(record).AboardShip == boat;
        }

        static string Names(List<ZDOID> crew)
        {
            var names = new List<string>();
            foreach (ZDOID member in crew) names.Add(VillagerRoster.Name(member));
            // An empty crew reads as "nobody" in replies and logs.
            return names.Count == 0 ? "nobody" : string.Join(", ", names.ToArray());
        }
    }
}
