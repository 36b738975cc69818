using System;
using System.Collections.Generic;

namespace Jalnolor.Party
{
    /// <summary>One member of the party as the formation sees them.</summary>
    internal readonly struct FormationMember
    {
        internal FormationMember(bool ranged, float frontScore)
        {
            Ranged = ranged;
            FrontScore = frontScore;
        }

        /// <summary>Whether this member fights at range - their line, when the party is spread.</summary>
        internal bool Ranged { get; }

        /// <summary>Larger for a member placed further forward; ties are broken deterministically.</summary>
        internal float FrontScore { get; }
    }

    /// <summary>
    /// What shapes a party keeps between its members, and the arithmetic that turns "keep a distance" into where
    /// each one stands.
    /// </summary>
    internal static class FormationRules
    {
        /// <summary>How far a member may be from their slot before being taken back to keep their place.</summary>
        internal const float HomeSlack = 2f;

        /// <summary>Below this speed a member is not walking - they have stopped, and the turn is no longer theirs to say.</summary>
        internal const float MovingSpeed = 1f;

        /// <summary>Within this distance of a foe a back-line member steps back.</summary>
        internal const float KeepAwayMeters = 5f;

        /// <summary>The gap a formation asks between neighbours at a setting.</summary>
        internal static float Gap(Closeness closeness)
        {
            switch (closeness)
            {
                case Closeness.Tight: return 2f;
                case Closeness.Spread: return 5f;
                default: return 3f;
            }
        }

        /// <summary>
        /// Where a member stands, as a bearing from the leader's facing - <paramref name="right"/> is sideways and
        /// <paramref name="back"/> is how far behind the leader the shape puts them.
        /// </summary>
        /// <param name="slot">Their place in the formation's order - 0 is the one that walks nearest the leader.</param>
        /// <param name="count">How many are being formed.</param>
        /// <param name="gap">Metres between neighbours - <see cref="Gap"/>.</param>
        internal static void Offset(Formation formation, int slot, int count, float gap,
            out float right, out float back)
        {
            right = 0;
            back = 0;
            // A negative slot or a count of zero leaves the member on the leader, so the Ring case
            // never divides by zero.
            if (slot < 0 || count <= 0) return;
            switch (formation)
            {
                case Formation.Column:
                    // One file behind the leader.
                    back = gap * (slot + 1);
                    break;
                case Formation.Wedge:
                    // Points out either side, further back and further apart with each pair.
                    int rank = slot / 2 + 1;
                    right = (slot % 2 == 0 ? 1f : -1f) * gap * rank;
                    back = gap * rank;
                    break;
                case Formation.Ring:
                    // An even share of a circle large enough to leave the asked gap between neighbours.
                    double perimeter = Math.Max(gap * 1.5, gap * count / (2 * Math.PI));
                    double angle = 2 * Math.PI * slot / count;
                    right = (float)(Math.Sin(angle) * perimeter);
                    // Back is negated, so slot 0 at angle zero stands ahead of the leader and the
                    // ring goes round from there.
                    back = (float)(-Math.Cos(angle) * perimeter);
                    break;
            }
        }

        /// <summary>
        /// Who is in each member's place: melee members first, ranged members behind them, each line ordered by
        /// front score.
        /// </summary>
        /// <param name="members">One entry per member, for however many will be walking.</param>
        /// <param name="slots">Each member's place, 0 at the front.</param>
        /// <param name="lines">Which line each one walks in.</param>
        internal static void Order(
            IReadOnlyList<FormationMember> members, out int[] slots, out FormationLine[] lines)
        {
            int count = members?.Count ?? 0;
            slots = new int[count];
            lines = new FormationLine[count];
            if (count == 0) return;

            var ranks = new List<int>(count);
            for (int index = 0; index < count; index++) ranks.Add(index);
            ranks.Sort((a, b) =>
            {
                bool rangedA = members[a].Ranged;
                bool rangedB = members[b].Ranged;
                // Melee members always sort before ranged ones, whatever their scores.
                if (rangedA != rangedB) return rangedA ? 1 : -1;
                // The arguments are swapped so that a higher front score comes first.
                int byFront = members[b].FrontScore.CompareTo(members[a].FrontScore);
                // Equal scores fall back to the index, so the order stays the same from tick to
                // tick.
                return byFront != 0 ? byFront : a.CompareTo(b);
            });

            for (int rank = 0; rank < ranks.Count; rank++)
            {
                int who = ranks[rank];
                slots[who] = rank;
                lines[who] = members[who].Ranged ? FormationLine.Back : FormationLine.Front;
            }
        }

        /// <summary>
        /// Whether a member should be taken back to keep their place: not busy, and further than
        /// <see cref="HomeSlack"/> from their slot.
        /// </summary>
        internal static bool Returns(float distanceToSlot, bool busy) => !busy && distanceToSlot > HomeSlack;

        /// <summary>
        /// The point a front-line member walks to to engage: along the line between the leader and the foe, at
        /// <paramref name="fraction"/> of the way there. Horizontal only.
        /// </summary>
        internal static void Intercept(float leaderX, float leaderZ, float foeX, float foeZ,
            float fraction, out float x, out float z)
        {
            // The fraction is clamped to 0..1, so the point never lies behind the leader or past
            // the foe.
            float t = Math.Max(0f, Math.Min(1f, fraction));
            x = leaderX + (foeX - leaderX) * t;
            z = leaderZ + (foeZ - leaderZ) * t;
        }

        /// <summary>
        /// The point a back-line member stands at: straight back from the foe toward the leader, no further than
        /// the current distance plus <paramref name="behind"/> and no further than nine tenths of
        /// <paramref name="range"/> (at least a metre).
        /// </summary>
        internal static void BackSpot(float leaderX, float leaderZ, float foeX, float foeZ,
            float range, float behind, out float x, out float z)
        {
            float awayX = leaderX - foeX;
            float awayZ = leaderZ - foeZ;
            float current = (float)Math.Sqrt(awayX * awayX + awayZ * awayZ);
            // With the foe on top of the leader there is no direction to back away in, so the
            // member stands at the leader.
            if (current < 0.01f) { x = leaderX; z = leaderZ; return; }
            awayX /= current;
            awayZ /= current;
            float pad = Math.Max(0f, behind);
            // Example: at a current distance of 4, with behind 3 and a range of 20, the result is
            // min(7, 18) = 7. The at-least-one-metre floor holds even for a range of zero.
            float distance = Math.Min(current + pad, Math.Max(1f, range * 0.9f));
            x = foeX + awayX * distance;
            z = foeZ + awayZ * distance;
        }

        /// <summary>
        /// Eases a unit bearing toward the direction of a movement, over a second and a half. Returns
        /// <see langword="false"/>, leaving the bearing as it was, when the movement was slower than
        /// <see cref="MovingSpeed"/>.
        /// </summary>
        internal static bool Steer(float wasX, float wasZ, float movedX, float movedZ, float seconds,
            out float x, out float z)
        {
            x = wasX;
            z = wasZ;
            // A zero or negative elapsed time would divide by zero in the speed check.
            if (seconds <= 0f) return false;
            float moved = (float)Math.Sqrt(movedX * movedX + movedZ * movedZ);
            // Below MovingSpeed the bearing is not changed, so jitter while standing still never
            // turns it.
            if (moved / seconds < MovingSpeed) return false;
            // The blend reaches full after 1.5 s: a quarter-second step moves the bearing one
            // sixth of the way to the new direction.
            float blend = Math.Min(1f, seconds / 1.5f);
            float blendedX = wasX + (movedX / moved - wasX) * blend;
            float blendedZ = wasZ + (movedZ / moved - wasZ) * blend;
            float length = (float)Math.Sqrt(blendedX * blendedX + blendedZ * blendedZ);
            // Moving straight against the old bearing can cancel the blend to nothing; the old
            // bearing is then kept rather than normalising zero.
            if (length < 0.001f) return false;
            x = blendedX / length;
            z = blendedZ / length;
            return true;
        }

        /// <summary>
        /// Whether the member should walk away from the foe to keep their distance rather than hold their post - the
        /// line between a hold and a step back from it.
        /// </summary>
        internal static bool StepsBack(FormationLine line, float foeDistance) =>
            line == FormationLine.Back && foeDistance < KeepAwayMeters;

        /// <summary>
        /// These must stay in the same order as the Formation values if they are looked up by the
        /// value.
        /// </summary>
        internal static readonly string[] Names = { "Loose", "Column", "Wedge", "Ring" };
    }
}
