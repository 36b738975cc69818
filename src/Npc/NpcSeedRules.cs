using System;

namespace Jalnolor.Npc
{
    /// <summary>
    /// Where NPC villages go, as a pure function of the world seed and the attempt number - so any
    /// machine computes the same answer and nothing needs storing.
    /// </summary>
    internal static class NpcSeedRules
    {
        internal readonly struct Candidate
        {
            internal Candidate(float x, float z)
            {
                X = x;
                Z = z;
            }

            internal float X { get; }
            internal float Z { get; }

            internal float DistanceFromCentre => (float)Math.Sqrt(X * X + Z * Z);
        }

        internal static Candidate At(int worldSeed, int n, float minDistance, float maxDistance)
        {
            // Odd and even counters give two independent draws per attempt: n = 0 uses 1 and 2, n
            // = 1 uses 3 and 4.
            uint a = Hash((uint)worldSeed, (uint)(n * 2 + 1));
            uint b = Hash((uint)worldSeed, (uint)(n * 2 + 2));

            // Dividing by uint.MaxValue maps the hash to 0..1 inclusive, so angle spans a full
            // turn.
            double angle = a / (double)uint.MaxValue * Math.PI * 2.0;
            double fraction = b / (double)uint.MaxValue;

            // equal area across the band: r2 uniform between the squares of the two radii, so the
            // outer reaches are not starved of spots by sheer circumference
            double distance = Math.Sqrt(minDistance * minDistance +
                                        fraction * (maxDistance * maxDistance - minDistance * minDistance));

            return new Candidate(
                (float)(distance * Math.Cos(angle)),
                (float)(distance * Math.Sin(angle)));
        }

        /// <summary>
        /// A candidate is worth keeping only if it is in the band and somewhere a village can
        /// stand. <paramref name="onLand"/> and <paramref name="biomeAllowed"/> are supplied by
        /// the caller so this class does not need the game loaded to have its arithmetic checked.
        /// </summary>
        internal static bool Accepts(float distanceFromCentre, float minDistance, float maxDistance,
            bool biomeAllowed, bool onLand)
            => biomeAllowed && onLand && distanceFromCentre >= minDistance && distanceFromCentre <= maxDistance;

        /// <summary>
        /// Whether a point lies within the circle. Edges count inside.
        /// </summary>
        internal static bool InsideCircle(float px, float pz, float cx, float cz, float radius)
        {
            float dx = px - cx;
            float dz = pz - cz;

            return dx * dx + dz * dz <= radius * radius;
        }

        // A cheap integer mix (lowbias32). Being deterministic is the whole point: every machine
        // must reach the same answer with nothing stored.
        private static uint Hash(uint seed, uint counter)
        {
            // Multiplication wraps modulo 2^32 in unchecked context; the result must stay
            // bit-identical on every machine.
            uint x = seed ^ (counter * 0x9E3779B9u);
            x ^= x >> 16;
            x *= 0x7FEB352Du;
            x ^= x >> 15;
            x *= 0x846CA68Bu;
            x ^= x >> 16;
            return x;
        }
    }
}
