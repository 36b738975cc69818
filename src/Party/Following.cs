using System;
using Jalnolor.Core;

namespace Jalnolor.Party
{
    /// <summary>How close a villager should be standing to their leader.</summary>
    internal static class Following
    {
        /// <summary>
        /// Slack added to the work radius for the leash: a villager may stand this much outside the circle their work
        /// sets for them.
        /// </summary>
        internal const float Margin = 8f;

        /// <summary>Slack added to the comfort distance for a villager who is idle.</summary>
        internal const float IdleSlack = 4f;

        /// <summary>The leash for a configured distance: never shorter than the work radius plus <see cref="Margin"/>.</summary>
        internal static float LeashFor(float configured, float workRadius)
        {
            // Example: a work radius of 30 gives a floor of 38, so a configured 20 becomes 38
            // while a configured 50 stays 50.
            float least = workRadius + Margin;
            return configured > least ? configured : least;
        }

        /// <summary>Whether a villager should close the distance to the leader, when not gathering.</summary>
        internal static Keeping Decide(float distance, float leash, float comfort, bool alreadyClosing, bool busy = true) =>
            Decide(distance, leash, comfort, alreadyClosing, busy, false);

        /// <summary>Whether a villager should close the distance to the leader.</summary>
        /// <param name="comfort">The distance the rule asks to be within.</param>
        /// <param name="leash">The most a villager may end up from the leader.</param>
        /// <param name="alreadyClosing">Whether the villager is already in the act of closing their distance.</param>
        /// <param name="busy">Whether the villager is busy, which lets them range up to the leash.</param>
        /// <param name="gathering">Whether the villager is gathering, which counts as busy and widens the comfort.</param>
        internal static Keeping Decide(float distance, float leash, float comfort, bool alreadyClosing, bool busy, bool gathering)
        {
            // The comfort distance can never exceed the leash.
            float target = comfort < leash ? comfort : leash;
            // A gatherer may settle as far as the leash less Margin: with a leash of 38 and a
            // comfort of 5, the target becomes 30.
            if (gathering) target = Math.Max(target, leash - Margin);
            // Once closing, the villager keeps closing until inside the target rather than the
            // wider allowance, which keeps them from stopping and starting at one edge.
            if (alreadyClosing) return distance > target ? Keeping.Closing : Keeping.Holding;
            if (gathering) busy = true;
            // An idle villager gets IdleSlack past the target; a busy one may range out to the
            // leash.
            float allowed = busy ? leash : target + IdleSlack;
            // IdleSlack can push the allowance past the leash; the leash always wins.
            if (allowed > leash) allowed = leash;
            return distance > allowed ? Keeping.Closing : Keeping.Holding;
        }
    }
}
