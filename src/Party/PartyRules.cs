using System;
using Jalnolor.Villagers.Navigation;
using Jalnolor.Core;
using UnityEngine;
using Action = System.Action;

namespace Jalnolor.Party
{
    /// <summary>
    /// The pure part of pursuit: where the raider should go and how fast.
    /// Far off, the raider heads for a point ahead of the prey and off its beam;
    /// close in, it holds station beside, behind or clear of the prey.
    /// </summary>
    internal static class PursuitRules
    {
        /// <summary>The longest the prey is led, in seconds.</summary>
        internal const float LeadMostSeconds = 20f;

        /// <summary>How far off the prey's beam to hold.</summary>
        internal const float StandOff = 25f;

        /// <summary>Beyond this distance the raider runs at full speed.</summary>
        internal const float FarMeters = 120f;

        /// <summary>The least margin over the prey's speed while closing.</summary>
        internal const float Margin = 1.5f;

        /// <summary>Extra closing speed per meter between them.</summary>
        internal const float ClosingPerMeter = 0.04f;

        /// <summary>The least speed the raider keeps.</summary>
        internal const float Least = 3f;

        internal const float Lying = 0.5f;

        /// <summary>Within this distance the raider holds station instead of closing.</summary>
        internal const float AlongsideMeters = 60f;

        /// <summary>Closer than this the raider peels off the prey.</summary>
        internal const float TooCloseMeters = 12f;

        /// <summary>How far off the beam to peel a raider that is too close.</summary>
        internal const float PeelOffMeters = 35f;

        /// <summary>How far astern of the prey to trail when not beam-deep.</summary>
        internal const float TrailMeters = 30f;

        /// <summary>Seconds along the prey's course at which the hold is set.</summary>
        internal const float ParallelSeconds = 3f;

        /// <summary>How strongly speed corrects the raider's fore-and-aft offset.</summary>
        internal const float Gain = 0.15f;

        /// <summary>
        /// Where the raider should be headed.
        /// </summary>
        internal static Flat Aim(Flat raider, Flat prey, Flat preyVelocity, float raiderSpeed)
        {
            // toIt points from the prey to the raider.
            Flat toIt = raider - prey;
            float distance = toIt.Length;

            // Lead the prey by the time the raider needs to cover the gap, capped.
            float lead = raiderSpeed > 0.5f ? distance / raiderSpeed : LeadMostSeconds;
            if (lead > LeadMostSeconds)
                lead = LeadMostSeconds;

            // The prey's own direction, or from the raider towards it when it is still.
            Flat heading = preyVelocity.Length >= 0.5f ? preyVelocity.Unit : toIt.Unit * -1f;
            // Both fallbacks are zero when the two boats share a point, so the heading defaults to
            // +Z.
            if (heading.Length < 0.5f)
                heading = new Flat(0f, 1f);

            // A prey that is still is aimed at where it lies, with no lead.
            Flat ahead = preyVelocity.Length >= 0.5f ? prey + preyVelocity * lead : prey;

            // This is the heading turned a quarter turn. For a heading of (0,1) it gives (1,0).
            Flat alongside = new Flat(heading.Z, -heading.X);
            // Stays on whichever side of the prey's course the raider is already on, so the raider
            // never crosses the prey's bow to reach its stand-off point.
            float side = (toIt.X * alongside.X) + (toIt.Z * alongside.Z) >= 0f ? 1f : -1f;
            return ahead + (alongside * (side * StandOff));
        }

        /// <summary>
        /// Where to hold, and how fast: closing while far off, then beside the
        /// prey at rest, clear of it when too close, trailing it or alongside it.
        /// </summary>
        internal static Station Hold(Flat raider, Flat prey, Flat preyVelocity, float raiderSpeed,
            float cap, bool beamDeep)
        {
            // The branch order matters: distance first, then a still prey, then too close, then
            // depth off the beam.
            Flat toIt = raider - prey;
            float distance = toIt.Length;
            float preySpeed = preyVelocity.Length;

            Flat heading = preySpeed >= 0.5f ? preyVelocity.Unit : (toIt * -1f).Unit;
            if (heading.Length < 0.5f)
                heading = new Flat(0f, 1f);
            Flat alongside = new Flat(heading.Z, -heading.X);

            // Positive when the raider is ahead of the prey along its course.
            float ahead = (toIt.X * heading.X) + (toIt.Z * heading.Z);
            float off = (toIt.X * alongside.X) + (toIt.Z * alongside.Z);
            float turn = off >= 0f ? 1f : -1f;

            Station s = new Station { Ahead = ahead, Off = off };

            if (distance > AlongsideMeters)
            {
                s.Phase = HuntPhase.Closing;
                s.Aim = Aim(raider, prey, preyVelocity, raiderSpeed);
                s.Speed = Speed(distance, preySpeed, cap);
                return s;
            }

            if (preySpeed < 0.5f)
            {
                s.Phase = HuntPhase.Lying;
                s.Aim = prey + (alongside * (turn * StandOff));
                s.Speed = Least;
                s.Rest = true;
                return s;
            }

            // The prey's position in 3 s. At 8 m/s that is 24 m ahead.
            Flat whereHe = prey + (heading * (preySpeed * ParallelSeconds));

            if (distance < TooCloseMeters)
            {
                s.Phase = HuntPhase.TooClose;
                s.Aim = whereHe + (alongside * (turn * PeelOffMeters));
                s.Speed = Clamp(preySpeed, 0.5f, cap);
                return s;
            }

            if (!beamDeep)
            {
                s.Phase = HuntPhase.Trailing;
                s.Aim = prey - (heading * TrailMeters);
                // The speed corrects toward 30 m astern. At ahead -30 the speed matches the
                // prey's, and at ahead -40 it is the prey's speed plus 1.5.
                s.Speed = Clamp(preySpeed - (Gain * (ahead + TrailMeters)), 0.5f, cap);
                return s;
            }

            s.Phase = HuntPhase.Alongside;
            s.Aim = whereHe + (alongside * (turn * StandOff));
            // A raider 10 m ahead of the beam slows by 1.5 m/s below the prey's speed.
            s.Speed = Clamp(preySpeed - (Gain * ahead), 0.5f, cap);
            return s;
        }

        /// <summary>
        /// The low bound is tested first, so a cap below the low bound yields the low bound.
        /// </summary>
        private static float Clamp(float v, float least, float most) => v < least ? least : (v > most ? most : v);

        /// <summary>
        /// What pace to keep: full speed when far off, otherwise the prey's own
        /// plus a margin that grows with the distance, within the cap and never
        /// below <see cref="Least"/>.
        /// </summary>
        internal static float Speed(float distance, float preySpeed, float cap)
        {
            // A 100 m gap with a prey at 5 m/s gives 5 + max(1.5, 4) = 9. A 30 m gap gives 5 + 1.5
            // = 6.5. Least is applied after the cap, so a cap below 3 still gives 3.
            float speed = distance > FarMeters ? cap : preySpeed + Math.Max(Margin, distance * ClosingPerMeter);

            if (speed > cap)
                speed = cap;
            return speed < Least ? Least : speed;
        }
    }

    /// <summary>
    /// A flat (X/Z world) vector.
    /// </summary>
    internal struct Flat
    {
        internal float X;
        internal float Z;

        internal Flat(float x, float z)
        {
            X = x;
            Z = z;
        }

        internal float Length => (float)Math.Sqrt(X * X + Z * Z);

        internal Flat Unit
        {
            get
            {
                float r = Length;
                // A near-zero vector gives a zero unit, which is why callers test for Length below
                // 0.5.
                return r > 0.0001f ? new Flat(X / r, Z / r) : new Flat(0f, 0f);
            }
        }

        public static Flat operator +(Flat a, Flat b) => new Flat(a.X + b.X, a.Z + b.Z);

        public static Flat operator -(Flat a, Flat b) => new Flat(a.X - b.X, a.Z - b.Z);

        public static Flat operator *(Flat a, float k) => new Flat(a.X * k, a.Z * k);
    }
}
