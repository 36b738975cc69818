using System;
using System.Collections.Generic;

namespace Jalnolor.Villagers.Life
{
    /// <summary>
    /// Relationships are FLOATS, clamped -100..100, decaying toward zero when
    /// the people are kept apart ("this prevents permanent resentment or
    /// permanent obsession"). Kept out of LifeTalk for
    /// the same reason MoodRules is: so the grammar is provable, and so
    /// /kolony can say how things stand.
    /// </summary>
    internal static class RelationRules
    {
        internal const float Most = 100f;
        internal const float FriendAt = 50f;
        internal const float CloseAt = 80f;     // 'close friend'
        internal const float RivalAt = -50f;    // also what an enemy is
        internal const float PartnerAt = 85f;   // and the other way round
        internal const float PerMinute = 0.5f;  // closeness, together
        internal const float FadePerDay = 2f;   // per day apart, toward 0

        /// How much a pairing likes the other at all, from the traits they
        /// share and the ones that clash, clamped to -2..3.
        internal static float Affinity(IList<Trait> a, IList<Trait> b)
        {
            float shared = 1f;
            foreach (Trait x in a) if (b.Contains(x)) shared += 0.5f;
            int clash = 0;
            foreach (Trait x in a) foreach (Trait y in b)
                if (TraitRules.Opposed(x, y) && (!TraitRules.DayTrait(x) || !TraitRules.DayTrait(y))) clash++;
            float n = shared - clash;
            // The character traits speak too: a sociable pair warm faster,
            // a grumpy one cool, a cheerful one a little of either.
            if (a.Contains(Trait.Social) && b.Contains(Trait.Social)) n += 0.5f;
            if (a.Contains(Trait.Grumpy) || b.Contains(Trait.Grumpy)) n -= 0.5f;
            if (a.Contains(Trait.Cheerful) || b.Contains(Trait.Cheerful)) n += 0.3f;
            // Warmth is affinity:
            // the warm reach out, the reserved reach less.
            n += TraitRules.Warmth(a) + TraitRules.Warmth(b);
            // Clamped to -2..3 so gain per minute together lies between -1 and 1.5 points.
            return Math.Max(-2f, Math.Min(3f, n));
        }

        /// What a pairing feels for each other after some time together.
        /// Capped at Most, after the affinity is applied.
        internal static float Gain(float score, float secondsTogether, float affinity)
        {
            // Affinity halved per minute; e.g. affinity 2 for 120 s adds 2 points.
            return Clamp(score + (affinity * 0.5f) * secondsTogether / 60f);
        }

        /// ...and what a pairing keeps after some time APART. SAME-BAND drift
        /// -- never negative-to-positive, so no pair is both rivals and friends
        /// from one tick of jealousy.
        internal static float Fade(float score, float daysApart)
        {
            float decay = FadePerDay * Math.Max(0f, daysApart);
            // A score within one decay step of zero stops at 0 instead of crossing the sign.
            if (Math.Abs(score) <= decay) return 0f;
            return score - Math.Sign(score) * decay;
        }

        /// 'Reconciliation should be possible BUT DIFFICULT'. A rivalry cools
        /// to half on a meeting -- never all the way, and never warms on one.
        internal static float Reconcile(float score)
        {
            // Positive scores are unchanged; e.g. -60 becomes -30, no longer a rival.
            return score < 0f ? score * 0.5f : score;
        }

        /// What the pairing is worth saying out loud, or nothing.
        internal static string Label(float score)
        {
            // Checked strongest first, so a score of 90 reads close friend, not friend.
            if (score >= CloseAt) return "close friend";
            if (score >= FriendAt) return "friend";
            if (score <= RivalAt) return "rival";
            if (score >= 20f) return "on good terms";
            if (score <= -20f) return "on bad terms";
            return string.Empty;
        }

        /// A partnership forms when both sides have grown to mind about the
        /// other AND both are free AND they are together in the evening.
        internal static bool Partners(float ab, float ba, bool aFree, bool bFree, bool eveningTogether)
        {
            // Both directions must reach 85; one-sided feeling never forms a pair.
            return ab >= PartnerAt && ba >= PartnerAt && aFree && bFree && eveningTogether;
        }

        private static float Clamp(float v)
        {
            return Math.Max(-Most, Math.Min(Most, v));
        }
    }
}
