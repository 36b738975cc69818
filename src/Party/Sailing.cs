/*
 * Runs a villager's boat behaviour each tick. Tick branches on whether the saved state names a
 * ship the villager is aboard: if not, Boarding walks or lifts the villager onto the ship chosen
 * by ShipFor; if so, Aboard keeps him on the helm, a seat or a deck spot, and decides when he
 * crosses to another boat or steps ashore. ShipFor ranks the candidate ships, and most decisions
 * compare the boat in question against its answer. Where a villager is placed (ship, chair number,
 * local seat position) lives on VillagerState, while timers and the current attached pose live in
 * a per-villager SailMemory. Shore searches go through TryShore or TryShoreNear down to Probe over
 * ZoneSystem ground heights, and DeckPoint snaps positions onto the ship's own colliders.
 */
using System;
using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Party.Voyages;
using Jalnolor.Villagers;
using Jalnolor.Villagers.Navigation;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jalnolor.Party
{
    /// <summary>
    /// Stateless apart from the cached layer mask. Every call works on the villager, state and
    /// components passed in, plus the SailMemory attached to that villager.
    /// </summary>
    internal static class Sailing
    {
        /// <summary>
        /// Seconds between a standing villager's checks for a free seat, so ShipBerths.Free runs
        /// every two seconds instead of every frame.
        /// </summary>
        private const float SeatLookSeconds = 2f;
        /// <summary>
        /// ShipChair values below zero are not seat indices: Helm marks the helm and Standing a
        /// deck spot. Seats are numbered from zero, so "place &gt;= 0 || place == Helm" means
        /// sitting somewhere.
        /// </summary>
        private const int Helm = -2;
        private const int Standing = -1;
        
        /// <summary>
        /// Zero means not yet looked up. FootingMask fills it on first use.
        /// </summary>
        private static int _footingMask;

        /// <summary>
        /// The villager's own SailMemory, taken from its memory store on every call.
        /// </summary>
        private static SailMemory Mem(Villager villager)
        {
            return villager.Memory.Of<SailMemory>();
        }

        /// <summary>
        /// The ship this villager belongs on, or null. A voyage's ship comes first, then the
        /// ship a raider is aboard, and otherwise the ship a party member was called aboard.
        /// </summary>
        internal static Ship ShipFor(VillagerState state, out bool voyage)
        {
            // A voyage record only counts while VoyageRules.Aboard accepts its phase. In any other
            // phase the lookup falls through to the raider and party cases.
            voyage = false;
            Ship ship = Voyages.Voyages.ShipOf(state, out VoyageRecord record);
            if (record != null && VoyageRules.Aboard(record.Phase))
            {
                voyage = true;
                return ship;
            }

            // A raider's ship is simply the one the state says he is aboard. It counts as a
            // voyage, so Boarding does not need him to be in a party.
            if (state.Raider)
            {
                voyage = true;
                GameObject aboard = Records.Instance(state.AboardShip);
                return aboard != null ? aboard.GetComponent<Ship>() : null;
            }

            // Anyone who is neither on a voyage nor a raider and is outside a party has no ship.
            return state.InAParty ? Called(state) : null;
        }

        internal static Ship Called(VillagerState state)
        {
            // CalledAboardAt of zero means no order stands, so the stored ship id is not even
            // resolved.
            if (!SailRules.CalledAboard(state.CalledAboardAt)) return null;
            GameObject called = Records.Instance(state.CalledAboard);
            return called != null ? called.GetComponent<Ship>() : null;
        }
        
        internal static bool IsAboard(VillagerState state)
        {
            // Being aboard is only the saved ship id. BelongsAboard and Aboard check it against
            // the loaded boat.
            return state.IsValid && !state.AboardShip.IsNone();
        }

        internal static bool Tick(Villager villager, VillagerState state, VillagerWalk walk, float deltaTime, out string doing)
        {
            doing = string.Empty;
            if (villager == null || !state.IsValid) return false;
            if (!villager.TryGetComponent(out Character body)) return false;
            // Not aboard: release any leftover deck hold and pose first, so a villager knocked off
            // a ship is not pinned back to his old place.
            if (!IsAboard(state))
            {
                LetGo(villager, body);
                Ship standingOn = body.GetStandingOnShip();

                // Already standing on the very ship he belongs on, for example after walking up a
                // ramp, so he is registered aboard at once without the hop range check.
                if (standingOn != null && standingOn == ShipFor(state, out _)
                    && standingOn.TryGetComponent(out ZNetView view) && view.IsValid())
                {
                    Board(villager, state, body, standingOn, view);
                    walk.Stop();

                    doing = "sailing";
                    return true;
                }

                // On a boat that is not the leader's while the leader is more than WadeRange (30)
                // away: return false and leave the villager to other behaviour, so he follows off
                // it instead of standing stranded.
                if (standingOn != null && state.InAParty && PartyMembership.TryLocate(state, out PartyAnchor leader)
                    && SailRules.FollowsOffAStrangeBoat(true, PartyMembership.LeaderShip(state) == standingOn,
                        Utils.DistanceXZ(leader.Position, villager.transform.position)))
                {
                    return false;
                }

                // Any other boat underfoot is one he does not belong on. He stops walking, and he
                // is only moved off it when it is nearly still and there is ground within
                // gangplank reach (8).
                if (standingOn != null)
                {
                    walk.Stop();
                    Rigidbody rb = standingOn.GetComponent<Rigidbody>();
                    float speed = rb != null ? rb.linearVelocity.magnitude : 0f;
                    // The speed check here and inside StrandedStepsOff are the same MooredSpeed
                    // limit. TryShoreNear runs only once the speed and collider checks pass,
                    // because it needs the float collider.
                    if (speed <= SailRules.MooredSpeed && standingOn.m_floatCollider != null
                        && SailRules.StrandedStepsOff(speed, TryShoreNear(standingOn, villager, out Vector3 shore, SailRules.GangplankRange)))
                    {
                        villager.Displace(shore);
                        Log.Info(string.Format("[sail] {0} was stranded on a moored boat - stepped ashore at ({1:0}, {2:0})", state.Name, shore.x, shore.z));

                        doing = "stepping ashore";
                        return true;
                    }

                    doing = "stranded aboard a boat";
                    return true;
                }

                // Party members without a ship of their own stay put while the leader sails,
                // instead of trying to board the leader's boat.
                if (state.InAParty && ShipFor(state, out _) == null && PartyMembership.LeaderShip(state) != null)
                {
                    walk.Stop();

                    doing = "waiting ashore while you sail";
                    return true;
                }

                // Only reached when the villager is on no boat at all.
                return Boarding(villager, state, body, walk, deltaTime, ref doing);
            }
            return Aboard(villager, state, body, walk, deltaTime, ref doing);
        }
        
        private static bool Boarding(Villager villager, VillagerState state, Character body, VillagerWalk walk, float deltaTime, ref string doing)
        {
            Ship ship = ShipFor(state, out bool voyage);
            // Returning false hands the villager back to other behaviour when there is nothing to
            // board.
            if (!voyage && !state.InAParty) return false;

            // Voyagers want to board whenever their ship exists. Party members also need a ship
            // (the leader is aboard) and must not be suspended by a supply run.
            bool wants = voyage ? ship != null : SailRules.WantsToBoard(state.InAParty, ship != null, SupplyRun.IsSuspended(state));
            if (!wants)
            {
                Mem(villager).TryingSince = -1f;
                return false;
            }
            
            // Boarding needs the float collider for distances and a valid network view for the
            // ship id, so without either the attempt is dropped.
            if (ship == null || ship.m_floatCollider == null || !ship.TryGetComponent(out ZNetView view) || !view.IsValid()) return false;
            // A full ship sends a party member ashore and has him tell the leader. The reset
            // TryingSince means a later attempt starts its rescue timer afresh.
            if (ShipBerths.For(ship, view.GetZDO().m_uid, villager, out int noRoom) == Berth.NoRoom)
            {
                Mem(villager).TryingSince = -1f;
                walk.Stop();
                if (!voyage && state.InAParty)
                {
                    state.SendAshore();
                    PartyMembership.SayToLeader(state, villager.DisplayName() + ": no room aboard - staying here, will catch you up when you land.");
                }

                doing = "no room aboard - waiting ashore";
                return true;
            }
            
            Vector3 position = villager.transform.position;
            Vector3 hull = ship.m_floatCollider.ClosestPoint(position);
            Rigidbody body2 = ship.GetComponent<Rigidbody>();
            float shipSpeed = body2 != null ? body2.linearVelocity.magnitude : 0f;
            
            // CanHop needs the closest hull point under HopRange (4) away and a speed under
            // MooredSpeed (2) in magnitude. For example, 3 units away at speed 1 hops; 3 units
            // away at speed 2.5 does not.
            if (SailRules.CanHop(Vector3.Distance(position, hull), shipSpeed))
            {
                Mem(villager).TryingSince = -1f;
                Board(villager, state, body, ship, view);
                walk.Stop();

                doing = "climbing aboard";
                return true;
            }
            
            // Stuck at the water's edge is not the same as refusing: after long enough, or when
            // called aboard this very ship, they are helped aboard.
            if (Mem(villager).TryingSince < 0f) Mem(villager).TryingSince = Time.time;
            // TryingSince is set on the first tick he could not hop and reset whenever he boards
            // or stops wanting to, so the elapsed time counts only this attempt.
            float trying = Mem(villager).TryingSince;
            if (RescueRules.HelpAboard(true, Time.time - trying) || Called(state) == ship)
            {
                Mem(villager).TryingSince = -1f;
                Board(villager, state, body, ship, view);
                walk.Stop();
                PartyMembership.SayToLeader(state, villager.DisplayName() + " was helped aboard.");

                doing = "helped aboard";
                return true;
            }
            
            // Nobody walks out to a boat that is still moving.
            if (shipSpeed >= 2f)
            {
                // Matches the MooredSpeed threshold: at 2 or more he neither hops nor walks out,
                // only waits.
                walk.Stop();

                doing = "waiting at the water's edge";
                return true;
            }
            
            // Walks to the nearest hull point and keeps retrying the hop each tick. The third
            // argument turns true once the hull is more than 15 units away.
            walk.MoveTowards(hull, 2f, Vector3.Distance(position, hull) > 15f, deltaTime);
            doing = "going aboard";
            return true;
        }

        /// <summary>
        /// A seat if there is one, a place to stand on the deck if there is not. The helmsman
        /// of this voyage takes the helm first.
        /// </summary>
        private static void Board(Villager villager, VillagerState state, Character body, Ship ship, ZNetView shipView)
        {
            // Hands are emptied before anything else, so he never carries a weapon onto a seat or
            // the deck.
            villager.BareHands();

            ZDOID shipId = shipView.GetZDO().m_uid;
            state.SetAboard(shipId);
            // Clearing Mind zeroes NextZdoSync, so the first Aboard tick after boarding writes the
            // villager's position to the network straight away.
            Mem(villager).Mind = default;

            // The helm goes only to the helmsman of the voyage whose ship this is, and only if
            // nobody else holds it. Everyone else competes for seats.
            if (state.Helmsman && state.VoyageShip == shipId && !ShipBerths.HelmTaken(ship, shipId, villager))
            {
                TakeSeat(villager, state, body, ship, Helm);
                return;
            }

            // When no seat is free the berth is Stand or NoRoom. Either way the villager is put on
            // the deck, because Board has already recorded him aboard.
            Berth berth = ShipBerths.For(ship, shipId, villager, out int seat);
            if (berth == Berth.Seat)
            {
                TakeSeat(villager, state, body, ship, seat);
                return;
            }

            StandOnDeck(villager, state, body, ship, shipId);
        }
        
        private static void TakeSeat(Villager villager, VillagerState state, Character body, Ship ship, int place)
        {
            // With no attach point the chair is left unset and the method returns. The villager is
            // still recorded aboard from Board and stays on his current ShipChair.
            Transform attach = ShipBerths.AttachOf(ship, place);
            if (attach == null) return;

            state.SetShipChair(place);
            // The seat is kept in the ship's local space, so it stays valid however the ship moves
            // or turns.
            state.SetSeat(ship.transform.InverseTransformPoint(attach.position));
            villager.Displace(attach.position);
            DeckHold.Seat(body, ship, place);
            Pose(villager, ShipBerths.PoseOf(ship, place));
            villager.StandingStillOnPurpose();
        }

        private static void StandOnDeck(Villager villager, VillagerState state, Character body, Ship ship, ZDOID shipId)
        {
            // Standing has no attached pose, so any seated pose is switched off first.
            Pose(villager, null);

            Vector3 half = ship.m_floatCollider.size * 0.5f;
            // A guess at deck height in ship space, half a unit above the float collider's top.
            // DeckPoint later snaps it onto the real deck.
            float deck = ship.m_floatCollider.center.y + half.y + 0.5f;

            // Around the rail, not at the middle, and never on a spot somebody already stands on.
            List<Vector3> taken = new List<Vector3>();
            // Gathers the local spots of every other villager standing on this same ship, by
            // ShipChair == Standing and matching ship id.
            foreach (Villager other in Villager.Instances)
            {
                if (other == null || ReferenceEquals(other, villager)) continue;
                VillagerState b = other.State;
                if (b.IsValid && b.AboardShip == shipId && b.ShipChair == Standing) taken.Add(b.Seat);
            }

            Vector3 at = Vector3.zero;
            // Tries SailRules.SeatOffset places in order round the rail, then the overflow spiral
            // past the rail's capacity. It takes the first one more than 0.5 away horizontally
            // from every taken spot. If all 64 are taken, at stays at the ship's local origin.
            for (int slot = 0; slot < 64; slot++)
            {
                SailRules.SeatOffset(slot, half.x, half.z, out float x, out float z);
                if (taken.Exists(t => new Vector2(t.x - x, t.z - z).magnitude < 0.5f)) continue;
                at = new Vector3(x, deck, z);
                break;
            }

            // Snapped to a real deck surface in world space, then turned back into local space, so
            // the stored seat sits on the planks.
            Vector3 spot = DeckPoint(ship, at);
            at = ship.transform.InverseTransformPoint(spot);

            state.SetShipChair(Standing);
            state.SetSeat(at);
            villager.Displace(spot);
            DeckHold.Stand(body, ship, at);
        }
        
        private static void Pose(Villager villager, string pose)
        {
            SailMemory mem = Mem(villager);
            // Animation is only touched when the pose changes. The old attached pose is switched
            // off before the new one is switched on, and null means none.
            if (mem.Pose == pose) return;

            if (mem.Pose != null) villager.Animation?.Attached(mem.Pose, false);
            mem.Pose = pose;
            if (pose != null) villager.Animation?.Attached(pose, true);
        }

        /// <summary>
        /// A saved boarding is not proof of anything: while the boat is loaded, it counts only
        /// if that boat is still the ship this villager belongs on. The boat is the authority.
        /// </summary>
        internal static bool BelongsAboard(VillagerState state)
        {
            if (!IsAboard(state)) return false;
            GameObject here = Records.Instance(state.AboardShip);
            Ship ship = here != null ? here.GetComponent<Ship>() : null;
            // An unloaded boat (no Ship component found) gives no grounds to drop the boarding, so
            // it still counts. A loaded one counts only if ShipFor points at it.
            return ship == null || ShipFor(state, out bool voyage) == ship;
        }
        
        internal static bool AtTheHelm(Villager villager)
        {
            // Both conditions are needed: the hold must still be active and its place must be the
            // Helm value.
            return villager != null && villager.TryGetComponent(out Character body) && DeckHold.Holds(body) && DeckHold.PlaceOf(body) == Helm;
        }
        
        /// <summary>
        /// A man on a bench cannot fire from it, so when he fires he stands up where he is.
        /// </summary>
        internal static void StandToShoot(Villager villager)
        {
            if (villager == null || !villager.TryGetComponent(out Character body)) return;
            int place = DeckHold.PlaceOf(body);
            // Only seated villagers stand. A negative place (Standing, or Helm) or no active hold
            // leaves him as he is.
            if (place < 0 || !DeckHold.Holds(body)) return;

            GameObject her = Records.Instance(villager.State.AboardShip);
            Ship ship = her != null ? her.GetComponent<Ship>() : null;
            if (ship == null) return;

            // Pins him standing at his current world position converted to ship space, so he stays
            // where the bench was rather than jumping to a deck spot.
            DeckHold.Stand(body, ship, ship.transform.InverseTransformPoint(body.transform.position));
            Pose(villager, null);
        }
        
        private static void LetGo(Villager villager, Character body)
        {
            // Undoes both parts of a placement: the physical hold and the attached animation pose.
            DeckHold.Release(body);
            Pose(villager, null);
        }
        
        private static bool Aboard(Villager villager, VillagerState state, Character body, VillagerWalk walk, float deltaTime, ref string doing)
        {
            // If the record existed yet no Ship comes back, the boarding is dropped. Otherwise the
            // villager is kept aboard, still, until the ship resolves.
            GameObject here = Records.Resolve(state.AboardShip, out bool recordExisted);
            Ship ship = here != null ? here.GetComponent<Ship>() : null;
            if (ship == null)
            {
                if (recordExisted)
                {
                    LetGo(villager, body);
                    state.SetAboard(ZDOID.None);
                    return false;
                }
                
                walk.Stop();
                doing = "sailing";
                return true;
            }

            bool located = PartyMembership.TryLocate(state, out PartyAnchor leader);
            // close means this is his voyage ship. Called aboard or party members are never close,
            // which is what lets the party branch below move them.
            bool close = Object.ReferenceEquals(ShipFor(state, out bool voyaging), ship) && voyaging;
            bool strandShore = false;
            bool strandWade = false;
            bool waiting = false;

            // strand is true only when the leader is located, is off this boat and is not within 3
            // of its hull. strandShore and strandWade then tell land from water.
            bool strand = located && LeaderAshore(state, ship, leader, out strandShore, out strandWade);
            
            // A party member on a boat that is neither his voyage ship nor the one he was called
            // to either moves to the ship he belongs on or tries to get ashore.
            if (state.InAParty && !close && !Object.ReferenceEquals(Called(state), ship))
            {
                // If ShipFor now gives a different boat with room, he transfers directly, without
                // touching shore.
                Ship shore = ShipFor(state, out _);
                if (shore != null && shore != ship && shore.TryGetComponent(out ZNetView shoreView) && shoreView.IsValid()
                    && ShipBerths.For(shore, shoreView.GetZDO().m_uid, villager, out _) != Berth.NoRoom)
                {
                    // They step off here, and climb the other.
                    LetGo(villager, body);
                    villager.Memory.Of<SailMemory>().Mind = default;
                    Board(villager, state, body, shore, shoreView);
                    PartyMembership.SayToLeader(state, villager.DisplayName() + " came across.");

                    doing = "coming across";
                    return true;
                }

                Rigidbody rb = ship.GetComponent<Rigidbody>();
                float speed = rb != null ? rb.linearVelocity.magnitude : 0f;
                if (Mem(villager).AshoreSince < 0f) Mem(villager).AshoreSince = Time.time;

                Vector3 toShore = Vector3.zero;
                // First choice: step off on the leader's side, looking from the nearest hull point
                // towards the leader for ground within 8. This needs the leader on land, not
                // swimming.
                bool stepping = strand && strandShore && !strandWade && TryShore(ship, leader.Position, out toShore);
                // Fallback once the boat is moored: any ground within 30, searched toward his
                // colony, then round the compass.
                if (!stepping && speed <= SailRules.MooredSpeed) stepping = TryShoreNear(ship, villager, out toShore, 30f);

                // With no ground to step onto, once the leader has waited ashore long enough
                // they are put beside him.
                bool helpAshore = false;
                // AshoreSince counts from the first tick he was found needing to leave. Only
                // RescueRules decides how long that must be before he is placed beside the leader.
                if (!stepping && strand && strandShore && !strandWade && RescueRules.HelpAshore(Time.time - Mem(villager).AshoreSince))
                {
                    toShore = PartyMembership.Beside(leader);
                    helpAshore = true;
                }

                // Either way he leaves the ship completely: the timer resets, the hold and aboard
                // id are cleared, and he is moved onto the ground.
                if (stepping || helpAshore)
                {
                    Mem(villager).AshoreSince = -1f;
                    if (helpAshore) PartyMembership.SayToLeader(state, villager.DisplayName() + " was helped ashore.");
                    LetGo(villager, body);
                    state.SetAboard(ZDOID.None);
                    Mem(villager).Mind = default;
                    villager.Displace(toShore);

                    doing = helpAshore ? "helped ashore" : "stepping ashore";
                    return true;
                }

                // No way off yet. He still keeps his place below this tick, and the status reports
                // that he is waiting for shore.
                waiting = true;
            }
            else
            {
                // He belongs here, so any earlier ashore timer is cleared.
                Mem(villager).AshoreSince = -1f;
            }

            // Mind is a struct copy. Changes to it are lost unless written back, which is why
            // every return below that follows a Board call (which resets it) stores it again.
            Memory mind = Mem(villager).Mind;

            // Outside a party and off their own voyage, they step ashore wherever the boat is moored.
            if (!state.InAParty && !close)
            {
                Rigidbody rb = ship.GetComponent<Rigidbody>();
                float speed = rb != null ? rb.linearVelocity.magnitude : 0f;
                if (speed <= SailRules.MooredSpeed
                    && TryShoreNear(ship, villager, out Vector3 toShoreGreeting, 30f))
                {
                    LetGo(villager, body);
                    state.SetAboard(ZDOID.None);
                    Mem(villager).Mind = default;
                    villager.Displace(toShoreGreeting);

                    doing = "stepping ashore";
                    return true;
                }
            }

            // Snapshot of the placement before any helm or seat change below.
            ZDOID shipId = state.AboardShip;
            int place = state.ShipChair;

            // He holds the helm but is no longer this ship's helmsman, so he is marked Standing
            // and reseated through Board like a newcomer.
            if (place == Helm && (!state.Helmsman || state.VoyageShip != shipId))
            {
                LetGo(villager, body);
                state.SetShipChair(Standing);
                Board(villager, state, body, ship, ship.GetComponent<ZNetView>());

                doing = "giving up the helm";
                Mem(villager).Mind = mind;
                return true;
            }

            // The helmsman of this voyage who is not at the helm takes it as soon as it is free,
            // leaving his seat or deck spot.
            if (state.Helmsman && state.VoyageShip == shipId && place != Helm && !ShipBerths.HelmTaken(ship, shipId, villager))
            {
                LetGo(villager, body);
                TakeSeat(villager, state, body, ship, Helm);

                doing = "taking the helm";
                Mem(villager).Mind = mind;
                return true;
            }
            
            if (place >= 0 || place == Helm)
            {
                // A seat is lost when its place no longer exists or ShipBerths reports someone
                // else in it, and the helm when another holds it. Either way he is placed afresh.
                bool gone = place == Helm ? ShipBerths.HelmTaken(ship, shipId, villager) : ShipBerths.Seat(ship, place) == null || ShipBerths.Taken(ShipBerths.Seat(ship, place), place, shipId, villager);
                if (gone)
                {
                    LetGo(villager, body);
                    Board(villager, state, body, ship, ship.GetComponent<ZNetView>());

                    doing = place == Helm ? "giving up the helm" : "giving up its seat";
                    Mem(villager).Mind = mind;
                    return true;
                }
                
                // Still his: the hold and pose are reapplied every tick, which keeps him fixed to
                // the moving ship.
                DeckHold.Seat(body, ship, place);
                Pose(villager, ShipBerths.PoseOf(ship, place));
            }
            else
            {
                // Standing villagers look for a seat every SeatLookSeconds. The first look happens
                // immediately, because NextSeatLook starts at zero.
                if (Time.time >= Mem(villager).NextSeatLook)
                {
                    Mem(villager).NextSeatLook = Time.time + SeatLookSeconds;
                    int free = ShipBerths.Free(ship, shipId, villager);
                    if (free >= 0)
                    {
                        TakeSeat(villager, state, body, ship, free);

                        doing = "sitting down";
                        return true;
                    }
                }

                // Standing, the stored position is THE position: recompute it from the world and
                // a deck that tilts, or that quietly moved, carries them with it.
                if (!DeckHold.Holds(body))
                {
                    // Write back only what moved - this runs every frame.
                    Vector3 fresh = ship.transform.InverseTransformPoint(DeckPoint(ship, state.Seat));
                    // Only a height change of more than 0.05 is written back. For example, a deck
                    // point 0.03 higher keeps the old seat, and one 0.2 higher replaces it.
                    if (Mathf.Abs(fresh.y - state.Seat.y) > 0.05f) state.SetSeat(fresh);
                }

                // Reapplied every tick, with the stored local spot as the authority for where he
                // stands.
                DeckHold.Stand(body, ship, state.Seat);
            }

            walk.Stop();
            villager.StandingStillOnPurpose();
            
            // The villager's network position is written at most once per SeatSyncSeconds (1), not
            // every frame.
            if (Time.time >= mind.NextZdoSync)
            {
                mind.NextZdoSync = Time.time + SailRules.SeatSyncSeconds;
                if (villager.TryGetComponent(out ZNetView view) && view.IsValid())
                {
                    view.GetZDO().SetPosition(villager.transform.position);
                }
            }

            Mem(villager).Mind = mind;

            // The status word comes from the place snapshot taken before this tick's changes.
            string perch = place == Helm ? "at the helm" : place >= 0 ? "seated" : "standing";

            if (waiting)
            {
                doing = "waiting for the boat to touch shore";
            }
            else if (located)
            {
                doing = "sailing with " + leader.Name + " - " + perch;
            }
            else
            {
                // With no leader located, the status falls back to the voyage's own record for
                // phase, leg and distance left.
                ZDO order = state.VoyageShip.IsNone() ? null : Records.Zdo(state.VoyageShip);
                if (order != null)
                {
                    VoyageRecord rec = Voyages.Voyages.Read(order);
                    float left = 0f;
                    HelmOrder h = HelmOrders.Read(order);
                    if (h != null)
                    {
                        int from = HelmOrders.IndexOf(order);
                        Vector3 at = ship.transform.position;
                        // Distance left along the helm route, measured flat: from the ship to
                        // point "from", then point to point. For example, with from = 1 and points
                        // P0, P1, P2, left = |ship-P1| + |P1-P2|. If from is past the end, it
                        // stays 0.
                        for (int i = from; i < h.Points.Count; i++)
                        {
                            left += Utils.DistanceXZ(i == from ? at : h.Points[i - 1], h.Points[i]);
                        }
                    }

                    doing = VoyageRules.Words(rec.Phase, rec.Leg, rec.Problem, left, false) + " - " + perch;
                }
                else
                {
                    doing = "waiting for someone";
                }
            }
            return true;
        }

        /// <summary>
        /// Ground under the feet inside the boat's footprint: the nearest upward-facing surface
        /// of this ship below the spot, never its float collider.
        /// </summary>
        internal static Vector3 DeckPoint(Ship ship, Vector3 seatLocal)
        {
            // The seat is in ship space, so it is turned to world space before casting along the
            // ship's own up axis, which follows a tilting deck.
            Vector3 point = ship.transform.TransformPoint(seatLocal);
            Vector3 up = ship.transform.up;

            // Casts from 3 above the spot to 3 below it on all layers, ignoring triggers, and then
            // filters the hits by hand.
            RaycastHit[] all = Physics.RaycastAll(point + up * 3f, -up, 6f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            Vector3 point2 = point;
            foreach (RaycastHit hit in all)
            {
                if (hit.collider == null || hit.collider.isTrigger || hit.collider == ship.m_floatCollider) continue;
                // Only colliders belonging to this very ship count, so a neighbouring boat or the
                // ground under a beached hull is never chosen.
                if (hit.collider.GetComponentInParent<Ship>() != ship) continue;
                // The surface must face within about 45 degrees of the ship's up, so walls and
                // rails are skipped.
                if (Vector3.Dot(hit.normal, up) < 0.7f) continue;
                // Keeps the hit nearest the cast start, which is the highest qualifying surface
                // over the spot.
                if (hit.distance >= best) continue;
                best = hit.distance;
                // Lifted a little so feet sit on the surface, not in it.
                point2 = hit.point + up * 0.05f;
            }

            // With no qualifying hit the unsnapped world point is returned.
            return point2;
        }

        // The layers a foot can stand on - cached, because every ray asks the same question.
        private static int FootingMask
        {
            get
            {
                if (_footingMask == 0)
                    _footingMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

                return _footingMask;
            }
        }

        /// <summary>
        /// Is the captain off his own boat - and is he on land, or swimming?
        /// </summary>
        private static bool LeaderAshore(VillagerState state, Ship ship, PartyAnchor leader, out bool ashore, out bool swimming)
        {
            ashore = false;
            swimming = false;
            // False when the leader is on this same boat, or within 3 of its hull (treated as
            // still alongside). Both out values then stay false.
            if (Object.ReferenceEquals(PartyMembership.LeaderShip(state), ship)) return false;
            if (ship.m_floatCollider != null
                && Vector3.Distance(ship.m_floatCollider.ClosestPoint(leader.Position), leader.Position) < 3f) return false;

            // Sea level comes from the world's zone system, with 30 if it is not running.
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

            // A ray cast down for the footing he is actually on, leaving out anything carried by a rigidbody.
            bool footing = Physics.Raycast(leader.Position + Vector3.up * 0.5f, Vector3.down, out RaycastHit step,
                1.5f, FootingMask, QueryTriggerInteraction.Ignore)
                && step.collider.attachedRigidbody == null;

            // On land if well above sea level, or standing on static footing and not deeper than
            // 0.8 below it. For example, with sea 30, y 29.5 on terrain is ashore, while y 29.5
            // with no footing is swimming.
            ashore = leader.Position.y > sea + 0.2f || (footing && leader.Position.y > sea - 0.8f);
            swimming = !ashore;
            return true;
        }

        /// <summary>
        /// Look for ground within reach of the ship, from the hull towards the leader.
        /// </summary>
        private static bool TryShore(Ship ship, Vector3 leader, out Vector3 shore)
        {
            shore = Vector3.zero;
            if (ZoneSystem.instance == null) return false;

            // Starts from the hull point nearest the leader, so the search runs across the
            // shortest stretch of water to him, within Probe's default 8.
            Vector3 hull = ship.m_floatCollider.ClosestPoint(leader);
            return Probe(hull, leader - hull, out shore);
        }

        /// <summary>
        /// Look for ground around the ship: towards the villager's own colony first, then along
        /// the eight compass bearings.
        /// </summary>
        private static bool TryShoreNear(Ship ship, Villager villager, out Vector3 shore, float range = 8f)
        {
            shore = Vector3.zero;
            if (ZoneSystem.instance == null) return false;

            // Used only to aim the compass probes from the villager's side of the boat.
            Vector3 position = villager.transform.position;

            // Towards their own colony first.
            Colony mine = Colony.FindFor(Records.ZdoOf(villager));
            // His colony's direction is tried first, so he lands nearer home when ground lies that
            // way.
            if (mine != null)
            {
                Vector3 hull = ship.m_floatCollider.ClosestPoint(mine.transform.position);
                if (Probe(hull, mine.transform.position - hull, out shore, range)) return true;
            }

            for (int wind = 0; wind < 8; wind++)
            {
                float angle = wind * 45f * Mathf.Deg2Rad;
                Vector3 way = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));

                // For each of the eight bearings, 45 degrees apart, the start is the hull point
                // nearest a spot 20 units out from the villager that way.
                Vector3 hull = ship.m_floatCollider.ClosestPoint(position + way * 20f);
                if (Probe(hull, way, out shore, range)) return true;
            }

            return false;
        }

        private static bool Probe(Vector3 hull, Vector3 towards, out Vector3 shore, float range = 8f)
        {
            shore = Vector3.zero;

            // Only the horizontal direction matters. A direction shorter than 0.5, such as the
            // hull point itself, has none to follow and fails.
            towards.y = 0f;
            float along = towards.magnitude;
            if (along < 0.5f) return false;
            towards /= along;

            // Samples every 2 units out to range, so range 8 checks 2, 4, 6 and 8, and range 30
            // checks fifteen points.
            for (float step = 2f; step <= range; step += 2f)
            {
                Vector3 ahead = hull + towards * step;

                if (!ZoneSystem.instance.GetSolidHeight(ahead, out float height, 1000)) continue;
                // Ground that is not more than 0.1 above the water level counts as water and is
                // skipped.
                if (height <= ZoneSystem.instance.m_waterLevel + 0.1f) continue;

                // The returned point sits 0.2 above the found ground.
                ahead.y = height + 0.2f;
                shore = ahead;
                return SailRules.CanStepOff(true);
            }

            return false;
        }
        /// <summary>
        /// Per-villager sail state that is not saved on VillagerState. Both timers use -1 to mean
        /// not running.
        /// </summary>
        internal sealed class SailMemory
        {
            /// <summary>
            /// NextZdoSync lives in this copied struct. Aboard reads it into a local and must write
            /// it back.
            /// </summary>
            internal Memory Mind;
            internal string Pose;
            /// <summary>
            /// Game time of the next free-seat check for a standing villager, where 0 means check
            /// now.
            /// </summary>
            internal float NextSeatLook;

            /// <summary>When someone first began trying to get aboard; they are helped aboard
            /// only after waiting long enough.</summary>
            internal float TryingSince = -1f;
            
            /// <summary>When the captain was first seen ashore with the boat out of reach.</summary>
            internal float AshoreSince = -1f;
        }

        internal struct Memory
        {
            internal float NextZdoSync;
        }
    }
}
