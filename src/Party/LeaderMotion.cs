using System.Collections.Generic;
using Jalnolor.Core;

namespace Jalnolor.Party
{
    /// <summary>
    /// Which way a party's leader is going, where they are heading rather than pointing.
    /// </summary>
    /// <remarks>
    /// The bearing starts as the leader's facing and is then eased toward the way the leader actually moves. It is
    /// advanced at most every quarter of a second, so every consumer within that span reads the same bearing, and
    /// only while the leader is moving: standing still is not turning around.
    /// </remarks>
    internal static class LeaderMotion
    {
        private struct Sample
        {
            internal UnityEngine.Vector3 At;
            internal float Time;
            internal UnityEngine.Vector3 Going;
        }

        private static readonly Dictionary<long, Sample> Seen = new Dictionary<long, Sample>();

        private const float EverySeconds = 0.25f;

        static LeaderMotion() => WorldScoped.OnReset(Seen.Clear);

        /// <summary>
        /// The bearing the leader is travelling in, flat and of unit length.
        /// </summary>
        internal static UnityEngine.Vector3 Travel(long player, UnityEngine.Vector3 at, UnityEngine.Vector3 facing)
        {
            facing.y = 0f;
            // A straight-up or zero facing has no flat direction, so world forward stands in.
            if (facing.sqrMagnitude < 0.0001f) facing = UnityEngine.Vector3.forward;
            facing.Normalize();
            float now = UnityEngine.Time.time;
            if (!Seen.TryGetValue(player, out Sample sample))
            {
                // The cache is wiped outright once it holds over 64 entries, so every leader then
                // starts again from their facing.
                if (Seen.Count > 64) Seen.Clear();
                Seen[player] = new Sample { At = at, Time = now, Going = facing };
                return facing;
            }
            float elapsed = now - sample.Time;
            // Within the quarter second the stored bearing is returned unchanged, so every caller
            // in that span agrees.
            if (elapsed < EverySeconds) return sample.Going;
            UnityEngine.Vector3 going = sample.Going;
            if (FormationRules.Steer(sample.Going.x, sample.Going.z, at.x - sample.At.x, at.z - sample.At.z,
                    elapsed, out float x, out float z))
            {
                going = new UnityEngine.Vector3(x, 0f, z);
            }
            // The sample is refreshed even when Steer refused, so the next movement is measured
            // from here rather than from the old point.
            Seen[player] = new Sample { At = at, Time = now, Going = going };
            return going;
        }
    }
}
