using System.Collections.Generic;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Jobs;
using Jalnolor.Resources;
using UnityEngine;

namespace Jalnolor.Villagers
{
    /// <summary>
    /// Keeps seat claims and seated state so that two villagers never settle on the same place.
    /// </summary>
    internal static class Sitting
    {
        // ---- who sits where --------------------------------------------------------------------------
        //
        // A villager picks a free seat by asking this rather than taking the nearest one. The claim gives
        // one a minute of grace, because a seat is chosen from pathfinding standing somewhere else and
        // nothing marks it taken by the villager still walking to it.

        private static SeatMemory Mem(Villager villager) => villager.Memory.Of<SeatMemory>();

        /// <summary>Stands a villager up whose seat has not been held for longer than the lapse.</summary>
        internal static void ReleaseIfLoose(Villager villager, VillagerAnimation animation)
        {
            if (villager == null) return;

            SeatMemory mem = Mem(villager);

            if (mem.Seat.IsNone()) return;

            // A seat still held within the lapse keeps the villager seated. Past it, Hold has
            // stopped being called and they stand up.
            if (Time.time - mem.HeldAt <= Lapse) return;

            Stand(villager, animation);
        }

        internal static SeatPlace Free(Villager villager, Colony colony) =>
            Free(villager, colony, float.MaxValue);

        /// <summary>
        /// The free seat nearest the villager and within <paramref name="within"/> of it, or
        /// <see cref="SeatPlace.None"/>. The budget bounds how far they will walk for one: a villager who is
        /// already at their post sits, one mid-errand does not detour to a bench on the far side of the
        /// colony. A bounded search only takes seats at the hearth or on the ground of the villager's own jobs.
        /// </summary>
        internal static SeatPlace Free(Villager villager, Colony colony, float within)
        {
            if (villager == null || colony == null || ZNetScene.instance == null) return SeatPlace.None;

            Vector3 here = villager.transform.position;

            SeatPlace chosen = SeatPlace.None;

            // Starts at the budget and shrinks to the best distance found, so later seats must be
            // strictly nearer.
            float choice = within;

            // The ground of the villager's own jobs. Resolved at most once, and only when the search is bounded.
            List<WorkArea> own = null;

            // Ask for the nearest seats rather than find all of them and measure them.
            foreach (ZDOID id in SeatingGround.Near(colony))
            {
                // Seats this villager has already failed to reach are skipped, which keeps them
                // from picking the same unreachable seat again.
                if (Unreachable.Refuses(villager, id)) continue;

                ZDO zdo = Records.Zdo(id);

                if (zdo == null) continue;

                // The 2 m slack lets a piece whose centre lies past the best distance through,
                // since one of its places may still be nearer.
                if (Utils.DistanceXZ(zdo.GetPosition(), here) - 2f >= choice) continue;

                // float.MaxValue marks an unbounded search, so only bounded searches limit seats
                // to the hearth or the villager's own work ground.
                if (within < float.MaxValue)
                {
                    // Computed lazily, once per search, and only if some seat passes the distance
                    // test.
                    own = own ?? OwnGround(villager, colony);

                    bool yours =
                        colony.AtHearth(zdo.GetPosition()) ||
                        own.Exists(area => area.Contains(zdo.GetPosition()));

                    if (!yours) continue;
                }

                Chair[] places = Seatable.Places(Records.Instance(id));

                // A piece with several places keeps them all (a pair of chairs must seat two): each place
                // is free on its own, and the one taken nearest this villager is kept.
                for (int i = 0; i < places.Length; i++)
                {
                    // Places without a seat point are skipped, because there is nowhere to put the
                    // body.
                    if (places[i] == null || places[i].m_attachPoint == null) continue;

                    float apart = Utils.DistanceXZ(places[i].m_attachPoint.position, here);

                    if (apart >= choice) continue;

                    SeatPlace here_ = new SeatPlace(id, i);

                    // Checked last, because Occupied walks every villager and character.
                    if (Occupied(here_, villager)) continue;

                    choice = apart;
                    chosen = here_;
                }
            }

            return chosen;
        }

        // Where this villager's own work is done: the ground their active jobs reach in this colony.
        private static List<WorkArea> OwnGround(Villager villager, Colony colony)
        {
            // Empty when the villager has no record or no active jobs, so a bounded search then
            // allows only hearth seats.
            List<WorkArea> areas = new List<WorkArea>();

            ZDO zdo = Records.ZdoOf(villager);

            List<string> active = zdo == null ? null : new VillagerState(zdo).ReadActiveQueue();

            if (active == null || active.Count == 0) return areas;

            List<WorkArea> reach = new List<WorkArea>();

            foreach (JobDefinition job in JobsIndex.Current(colony))
            {
                if (job == null || !active.Contains(job.Id)) continue;

                // Reach is reused as scratch space; AllFor is expected to refill it for each job
                // before AddRange.
                WorkArea.AllFor(colony, job, reach);

                areas.AddRange(reach);
            }

            return areas;
        }

        // The settlement's claims on its seats: who is walking to each, and until when.
        private static readonly Dictionary<SeatPlace, (ZDOID Who, float Expires)> Claims = new();

        // Well past any pathfinding repath or briefly slow frame, and short enough that a near miss frees
        // the seat for the next one rather than holding it.
        private const float ClaimSeconds = 60f;

        /// <summary>
        /// Claim times are Time.time values from this session, so they are dropped on world reset.
        /// </summary>
        static Sitting() => WorldScoped.OnReset(Claims.Clear);

        /// <summary>
        /// Claims a seat for the walk to it. Idempotent for the same villager; the claim lapses on its own
        /// after <see cref="ClaimSeconds"/>.
        /// </summary>
        internal static void Claim(Villager villager, SeatPlace seat)
        {
            if (villager == null || seat.IsNone()) return;

            // Overwrites any existing claim, including another villager's, and restarts the sixty
            // seconds.
            Claims[seat] = (villager.Id, Time.time + ClaimSeconds);
        }

        // How near a seat point a standing body must be for the seat to read as taken. A villager at their
        // desk is standing at it rather than on it, so proximity names a body not yet sat - which is what
        // keeps a second one off the same bench.
        private const float BodyRoom = 0.55f;

        // How far above or below a seat point a body may stand and still be that seat's. A lift column
        // reaches the floor above, whose chairs sit a storey up: a villager working at that floor was
        // counted as sitting every chair on it, and nobody came to take them.
        private const float SeatHeadroom = 1.2f;

        // How near the seat point, across the ground, a villager must be to count as on it.
        private const float OnSeat = 1.2f;

        /// <summary>
        /// Whether a seat already has a body at it or a claim on it; the asker itself is excepted.
        /// </summary>
        internal static bool Occupied(SeatPlace seat, Villager asker)
        {
            ZDOID who = asker != null ? asker.Id : ZDOID.None;

            // A villager already recorded as seated there wins over any claim or nearness.
            if (TakenByAnother(seat, who)) return true;

            if (Claims.TryGetValue(seat, out (ZDOID Who, float Expires) claim))
            {
                // A claim names the body it was made for. A claim that has lapsed, or whose villager is
                // gone, is worth nothing and is dropped.
                if (claim.Who != who && Time.time < claim.Expires && Records.Zdo(claim.Who) != null) return true;

                // Lapsed or orphaned claims are pruned only when someone asks about that seat;
                // nothing sweeps them otherwise.
                if (Time.time >= claim.Expires || Records.Zdo(claim.Who) == null) Claims.Remove(seat);
            }

            // The body standing at the seat is the thing itself: when that body is the asker's own the
            // seat reads free, which is what keeps the villager walking the last step instead of being
            // berthed while on it.
            return SpotOf(seat, out Vector3 spot, out Quaternion _) && BodyOn(spot, asker);
        }

        /// <summary>
        /// Some living body other than the asker standing on the seat point.
        /// </summary>
        private static bool BodyOn(Vector3 spot, Villager asker)
        {
            foreach (Character body in Character.GetAllCharacters())
            {
                // Dead bodies and the asker's own body never make a seat read as taken.
                if (body == null || body.IsDead() || (asker != null && body.gameObject == asker.gameObject)) continue;

                // Up and across both: a body standing a storey up beside the seat is not sitting in it,
                // and counting it locked the seat away from the villager who could actually use it.
                Vector3 at = body.transform.position;

                // Both limits must hold. For example, a body 0.4 m across but 3 m below is not
                // counted as on the seat.
                if (Utils.DistanceXZ(at, spot) <= BodyRoom && Mathf.Abs(at.y - spot.y) <= SeatHeadroom)
                    return true;
            }

            return false;
        }

        private static bool TakenByAnother(SeatPlace seat, ZDOID asker)
        {
            foreach (Villager other in Villager.Instances)
            {
                // The asker is matched by Id, so it never blocks itself even from an old seat
                // memory.
                if (other == null || other.Id == asker) continue;

                if (Mem(other).Seat == seat) return true;
            }

            return false;
        }

        /// <summary>Releases the claim this villager holds on a seat.</summary>
        internal static void Release(Villager villager, SeatPlace seat)
        {
            // Only a claim held by this villager is removed; another villager's claim on the same
            // seat is left alone.
            if (villager != null && !seat.IsNone() &&
                Claims.TryGetValue(seat, out (ZDOID Who, float Expires) claim) && claim.Who == villager.Id)
            {
                Claims.Remove(seat);
            }
        }
        // The seat's place in this world, from the seat point of the piece. False when the piece is
        // gone since the seat was chosen. A resolution, never stored: the record names the source by
        // identity and the index turns that identity back into a place when it is asked.

        internal static bool SpotOf(SeatPlace seat, out Vector3 spot, out Quaternion facing)
        {
            // Defaults are returned when the piece or its seat point is gone.
            spot = Vector3.zero;
            facing = Quaternion.identity;

            Chair chair = Seatable.Place(Records.Instance(seat.Piece), seat.Index);

            if (chair == null || chair.m_attachPoint == null) return false;

            spot = chair.m_attachPoint.position;
            facing = chair.m_attachPoint.rotation;

            return true;
        }
        // ---- while they stay -------------------------------------------------------------------------

        // How recently the seat must have been held for a villager to stay where they are. Four thinks at
        // their slowest is enough slack that a longer think cannot outlast it and leave a seated villager
        // standing between its turns, and short enough that one who moves on rejoins promptly.
        private static float Lapse => Mathf.Max(0.5f, ModConfig.VillagerFarThinkSeconds.Value * 2f + 0.2f);

        // How near the seat point a body must stand before it is treated as being in the seat.
        internal static bool IsOn(Villager villager, Vector3 spot)
        {
            if (villager == null) return false;

            Vector3 at = villager.transform.position;

            // Wider across the ground than BodyRoom, so a villager still walking the last step
            // counts as arrived here while the seat reads free to them in Occupied.
            return Utils.DistanceXZ(at, spot) <= OnSeat && Mathf.Abs(at.y - spot.y) <= SeatHeadroom;
        }

        /// <summary>
        /// Holds an already-seated villager in their seat: freezes their motion and, once the seat has had
        /// to be retaken, starts the sit clip. Returns false when they are not seated at all, so the caller
        /// thinks instead of standing around.
        /// </summary>
        internal static bool Hold(Villager villager, MonsterAI ai, SeatPlace seat, Vector3 spot,
            Quaternion facing, VillagerAnimation animation)
        {
            if (villager == null) return false;

            // Not close enough to the seat: gives it up, which releases the claim and turns
            // gravity back on.
            if (!IsOn(villager, spot))
            {
                Stand(villager, animation);
                return false;
            }

            // Whether the sit clip had to be put back on: renewing the claim needs none of it.
            bool retaking = Mem(villager).Seat != seat ||
                Time.time - Mem(villager).HeldAt > Lapse;

            // Another villager reached the seat first: release it and stand.
            if (retaking && Occupied(seat, villager))
            {
                Release(villager, seat);
                Stand(villager, animation);

                return false;
            }

            Mem(villager).Seat = seat;
            Mem(villager).HeldAt = Time.time;
            // Memory is updated before the body is moved, so TakenByAnother already names this
            // villager for everyone else.
            if (ai != null) VillagerMovement.Stop(ai);

            // Taking the seat is idling on purpose.
            villager.StandingStillOnPurpose();

            if (retaking)
            {
                GameObject piece = Records.Instance(seat.Piece);

                string asked = Utils.DistanceXZ(villager.transform.position, spot).ToString("0.00");

                float height = villager.transform.position.y - spot.y;

                string tall = height.ToString("+0.00;-0.00");

                Chatter.Say(
                    $"[sit] {villager.DisplayName()}",
                    $"[sit] {villager.DisplayName()} sat down on {(piece != null ? Utils.GetPrefabName(piece) : "?")}: " +
                    $"{asked} m from its seat point flat, {tall} m in height - put on it");
            }

            // The body is snapped only when it has drifted more than 2 cm, so small jitter does
            // not cause a snap every call.
            if (Vector3.Distance(villager.transform.position, spot) > 0.02f)
                villager.transform.position = spot;

            villager.transform.rotation = facing;

            // Bodies held by DeckHold keep their own physics. Gravity and velocity are left to it.
            Rigidbody body = villager.Body != null && !Party.DeckHold.Holds(villager.Body) ? villager.Body.m_body : null;

            if (body != null)
            {
                // Gravity is turned off so the snapped body does not sink off the seat point
                // between holds. Stand turns it back on.
                body.useGravity = false;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }

            animation?.Sitting(true);

            return true;
        }

        /// <summary>Gives the seat up - when they wander off, are routed elsewhere, or the reason lapses.</summary>
        internal static void Stand(Villager villager, VillagerAnimation animation)
        {
            if (villager == null) return;

            // The claim is released before the seat is forgotten, since Release needs the seat it
            // was held on.
            Release(villager, Mem(villager).Seat);
            Mem(villager).Seat = SeatPlace.None;

            animation?.Sitting(false);

            Rigidbody body = villager.Body != null && !Party.DeckHold.Holds(villager.Body) ? villager.Body.m_body : null;

            if (body != null) body.useGravity = true;
        }

        // ---- memory --------------------------------------------------------------------------------

        internal sealed class SeatMemory
        {
            // When the seat was last held, and which seat it is.
            internal float HeldAt;
            /// <summary>
            /// HeldAt starts at zero, so a fresh villager's seat reads as lapsed the first time it
            /// is held.
            /// </summary>
            internal SeatPlace Seat = SeatPlace.None;
        }
    }
}
