using System.Collections.Generic;
using Jalnolor.Villagers;
using UnityEngine;

namespace Jalnolor.Jobs
{
    /// <summary>
    /// What a villager has given up on for a while: a target that could not be walked to, or that
    /// never came to anything. Each villager keeps their own list, in their memory, so one
    /// villager's blocked path does not keep the others away.
    /// </summary>
    internal static class Unreachable
    {
        /// <summary>Why a target was given up, which sets how long it is passed over.</summary>
        internal enum Cause { GaveUp, PathBlocked }

        /// <summary>
        /// A target given up on is left for five minutes, as long as a crop or an animal that
        /// could not be reached.
        /// </summary>
        internal const float GaveUpSeconds = 300f;

        /// <summary>A path that was not there is tried again after two minutes.</summary>
        internal const float PathBlockedSeconds = 120f;

        /// <summary>
        /// Past this many entries the ones run out are swept before another is added.
        /// </summary>
        private const int MostRemembered = 256;

        internal static void Refuse(Villager villager, ZDOID id, Cause cause)
            => Refuse(villager, id, cause == Cause.PathBlocked ? PathBlockedSeconds : GaveUpSeconds);

        /// <summary>Passes over the target for this many seconds from now.</summary>
        internal static void Refuse(Villager villager, ZDOID id, float seconds)
        {
            if (villager == null || id.IsNone()) return;
            Refusals refusals = villager.Memory.Of<Refusals>();
            float now = Time.time;
            if (refusals.Until.Count >= MostRemembered) Sweep(refusals, now);
            // A later refusal replaces an earlier one, so the newest reason sets the time.
            refusals.Until[id] = now + seconds;
        }

        /// <summary>True while the villager still passes over this target.</summary>
        internal static bool Refuses(Villager villager, ZDOID id)
        {
            if (villager == null || id.IsNone()) return false;
            Refusals refusals = villager.Memory.Of<Refusals>();
            if (!refusals.Until.TryGetValue(id, out float until)) return false;
            if (Time.time < until) return true;
            // Run out: forgotten, so the next ask takes the fast path.
            refusals.Until.Remove(id);
            return false;
        }

        private static void Sweep(Refusals refusals, float now)
        {
            refusals.Swept.Clear();
            foreach (KeyValuePair<ZDOID, float> held in refusals.Until)
                if (now >= held.Value) refusals.Swept.Add(held.Key);
            foreach (ZDOID id in refusals.Swept) refusals.Until.Remove(id);
            // Still full of live refusals: they all go at once, and are booked again as met.
            if (refusals.Until.Count >= MostRemembered) refusals.Until.Clear();
        }

        /// <summary>One villager's refusals: until when each target is passed over.</summary>
        private sealed class Refusals
        {
            internal readonly Dictionary<ZDOID, float> Until = new Dictionary<ZDOID, float>();
            internal readonly List<ZDOID> Swept = new List<ZDOID>();
        }
    }
}
