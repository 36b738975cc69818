using System;

namespace Jalnolor.Party
{
    /// <summary>
    /// Where somebody sits on a boat, and when he gets on or off it, as pure numbers and
    /// rules, separate from <see cref="Sailing"/>.
    /// </summary>
    internal static class SailRules
    {
        /// <summary>
        /// Speeds at or below this count as moored. The water's-edge wait in Sailing uses the same
        /// value of 2.
        /// </summary>
        internal const float MooredSpeed = 2f;
        internal const float HopRange = 4f;
        internal const float SeatSyncSeconds = 1f;
        internal const float GangplankRange = 8f;

        /// <summary>Beyond this distance from the leader, a party member follows off a boat
        /// that is not the leader's.</summary>
        internal const float WadeRange = 30f;

        /// <summary>How far a standing man may drift aside from his spot before he is off it.</summary>
        internal const float HoldDrift = 0.3f;

        private const float SeatSpacing = 1.2f;
        private const float SeatInset = 0.6f;
        internal const float AreaPerBody = 2.5f;

        /// <summary>
        /// Sit wherever there is a seat, otherwise find a patch of deck to stand on while
        /// there is standing room.
        /// </summary>
        internal static Berth Choose(bool seatFree, int standing, int standingRoom)
        {
            if (seatFree) return Berth.Seat;
            // Boarding is refused only when no seat is free and standing has reached standingRoom.
            return standing < standingRoom ? Berth.Stand : Berth.NoRoom;
        }

        /// <summary>
        /// How many men a deck can physically hold: the area of the deck divided by what a
        /// man takes up, and never more than the rail has places for.
        /// </summary>
        internal static int StandingRoom(float halfWidth, float halfLength)
        {
            // A hull too small for a rail still holds one person.
            if (!Rail(halfWidth, halfLength, out float rx, out float rz)) return 1;

            float width = halfWidth - SeatInset;
            // Fore-aft reach is capped at 45% of the half-length, matching the rail.
            float fore = Math.Min(halfLength - SeatInset, halfLength * 0.45f);

            // For example, halfWidth 2 and halfLength 5 give width 1.4 and fore 2.25. The area is
            // then 12.6, which fits 5 by area.
            float area = 4f * width * fore;
            int byArea = (int)(area / AreaPerBody);

            // The rail limits the count too, and the answer is never below one.
            return Math.Max(1, Math.Min(Capacity(rx, rz), byArea));
        }

        /// <summary>A standing man is off his spot as soon as he has drifted aside from it,
        /// or is too far below or above it.</summary>
        internal static bool OffItsPlace(float aside, float above)
        {
            // Below means down to 0.6 under the spot, and above means up to 1.5 over it; beyond
            // either, the man is off it.
            return aside > HoldDrift || above < -0.6f || above > 1.5f;
        }

        /// <summary>A nonzero stamp means an order stands; zero, that nobody gave one.</summary>
        internal static bool CalledAboard(double calledAt)
        {
            return calledAt > 0d;
        }

        /// <summary>
        /// A party member on a boat that is not the leader's follows off it when the leader is
        /// further away than <see cref="WadeRange"/>.
        /// </summary>
        internal static bool FollowsOffAStrangeBoat(bool inParty, bool leaderOnThisBoat, float leaderDistance)
        {
            return inParty && !leaderOnThisBoat && leaderDistance > WadeRange;
        }

        /// <summary>
        /// Whether a party member on his own feet wants to board: only when the leader is
        /// aboard, and not while he is suspended.
        /// </summary>
        internal static bool WantsToBoard(bool inParty, bool leaderAboard, bool suspended)
        {
            return inParty && leaderAboard && !suspended;
        }

        /// <summary>
        /// May a man step over for the boat? Only within reach of the hull, and only when it
        /// has come to a standstill.
        /// </summary>
        internal static bool CanHop(float distToHull, float shipSpeed)
        {
            if (distToHull >= HopRange) return false;
            // The negative bound lets a signed speed work too, though magnitudes passed in are
            // never negative.
            return shipSpeed < MooredSpeed && shipSpeed > -MooredSpeed;
        }

        /// <summary>
        /// Where place number <paramref name="index"/> sits, relative to the centre of a
        /// hull that measures <paramref name="halfWidth"/> wide and
        /// <paramref name="halfLength"/> long.
        ///
        /// Places are spaced by arc length round the rail, so a larger hull takes more;
        /// beyond the rail's capacity the rest stand near the middle.
        /// </summary>
        internal static void SeatOffset(int index, float halfWidth, float halfLength, out float x, out float z)
        {
            if (!Rail(halfWidth, halfLength, out float rx, out float rz))
            {
                Overflow(index, out x, out z);
                return;
            }

            if (index >= Capacity(rx, rz))
            {
                Overflow(index, out x, out z);
                return;
            }

            // Places are walked clockwise from the port-fore corner, 1.2 apart, along a rectangle
            // of 2rx by 2rz.
            float run = index * SeatSpacing;
            if (run < 2f * rx)  { x = -rx + run;       z = rz;  return; }
            run -= 2f * rx;
            if (run < 2f * rz)  { x = rx;              z = rz - run;  return; }
            run -= 2f * rz;
            if (run < 2f * rx)  { x = rx - run;        z = -rz;  return; }
            run -= 2f * rx;
                                  // The last side takes what is left. Index stays below Capacity,
                                  // so run stays under 2rz.
                                  x = -rx;             z = -rz + run;
        }

        /// <summary>The rail itself - not the whole walkable deck.</summary>
        private static bool Rail(float halfWidth, float halfLength, out float railX, out float railZ)
        {
            railX = halfWidth - SeatInset;
            // Capped at 35% of the half-width, so the rail stays inboard of the gunwales.
            if (railX > halfWidth * 0.35f) railX = halfWidth * 0.35f;

            railZ = halfLength - SeatInset;
            if (railZ > halfLength * 0.45f) railZ = halfLength * 0.45f;

            // With a non-positive side, SeatOffset and StandingRoom fall back to their overflow
            // answers.
            return railX > 0f && railZ > 0f;
        }

        private static int Capacity(float railX, float railZ)
        {
            // The perimeter is 4(rx+rz), cut into 1.2 gaps. For example, rx 0.7 and rz 2.25 give
            // (int)9.83 = 9 places.
            int byEye = (int)(4f * (railX + railZ) / SeatSpacing);
            return byEye < 1 ? 1 : byEye;
        }

        /// <summary>
        /// Whether a colonist should step off and return to land: only when the leader is not
        /// aboard this ship and is on the ground, not swimming.
        /// </summary>
        internal static bool ShouldDisembark(bool leaderAboardThisShip, bool leaderOnGround, bool leaderSwimming)
        {
            if (leaderAboardThisShip) return false;
            return leaderOnGround && !leaderSwimming;
        }

        /// <summary>
        /// A man stranded aboard a boat that has stopped steps off when there is shore within
        /// gangplank reach.
        /// </summary>
        internal static bool StrandedStepsOff(float shipSpeed, bool shoreWithinGangplank)
        {
            return shipSpeed <= MooredSpeed && shoreWithinGangplank;
        }

        /// <summary>
        /// Whether the ground found within gangplank reach is one a man can step onto.
        /// </summary>
        internal static bool CanStepOff(bool standableWithinGangplank)
        {
            return standableWithinGangplank;
        }

        private static void Overflow(int index, out float x, out float z)
        {
            // Golden angle, with the radius wrapped so the extra men do not all stand
            // on one ring.
            float angle = index * 2.399963f;
            // Radii run from 0 to 6/7 of HoldDrift, repeating every 7, so overflow spots stay
            // within 0.3 of the middle.
            float radius = HoldDrift * (index % 7) / 7f;

            x = (float)Math.Sin(angle) * radius;
            z = (float)Math.Cos(angle) * radius;
        }
    }
}
