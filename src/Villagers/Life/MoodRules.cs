using System;
using System.Collections.Generic;

namespace Jalnolor.Villagers.Life
{
    /// <summary>
    /// One reason for the way somebody feels -- a warm meal and a ruined
    /// village do not cancel each other out and call it 'fine'. Points is the
    /// signed contribution (negative when it hurts); Words is what the player
    /// reads in /kolony and the card; Want is what would mend it, empty when
    /// nothing at home can.
    /// </summary>
    internal struct MoodReason
    {
        internal int Points;
        internal string Words;
        internal string Want;

        internal MoodReason(int points, string words, string want = "")
        {
            Points = points;
            Words = words;
            Want = want ?? string.Empty;
        }
    }

    /// <summary>
    /// Mood is a 0-100 number with bands, and it eases -- a happy villager
    /// does not become miserable in one moment, and does not cheer up in one
    /// either. Kept out of LifeTalk, the pure-logic shape the earlier levels
    /// follow, so tests can prove the grammar, and so /kolony wear can say why
    /// somebody feels the way they feel.
    /// </summary>
    internal static class MoodRules
    {
        internal const float Start = 60f;

        /// Most a mood moves in an hour, toward whatever the facts say: a long
        /// nap lifts it over a few hours, a missing bed does not crash it in
        /// one cold night.
        internal const float PerHour = 12f;

        /// What memories may pull mood up or down at most at once -- the facts
        /// of daily life still count for more.
        internal const int MostFromMemories = 30;

        /// 0-100 -> the band the rest of the game reads.
        internal static MoodBand Band(float mood)
        {
            // 70 and up is Happy; 30 itself is Unhappy and 15 Miserable, since the lower bounds
            // are strict.
            return mood >= 70f ? MoodBand.Happy
                 : mood > 30f ? MoodBand.Content
                 : mood > 15f ? MoodBand.Unhappy
                 : MoodBand.Miserable;
        }

        /// What /kolony calls the band.
        internal static string Word(MoodBand band)
        {
            switch (band)
            {
                case MoodBand.Happy: return "Happy";
                case MoodBand.Content: return "Content";
                case MoodBand.Unhappy: return "Unhappy";
                case MoodBand.Miserable: return "Miserable";
                default: return "Miserable";
            }
        }

        /// What the mood would settle at, and why. Every input is a real fact
        /// -- food, rest, a bed and its shelter and comfort, who is nearby and
        /// whether they get on, what happened lately -- so the same world
        /// always makes the same villager feel the same. reasons is filled
        /// strongest-first so /kolony and the card show the thing that matters
        /// most.
        internal static float Target(MoodFacts f, IList<Trait> traits, int fromMemories,
            List<MoodReason> reasons)
        {
            reasons.Clear();

            if (f.Starving) reasons.Add(new MoodReason(-25, "starving", "food in the chests"));
            else if (f.Hungry) reasons.Add(new MoodReason(-10, "hungry", "food in the chests"));
            else if (f.WellFed)
                reasons.Add(new MoodReason(
                    f.GoodMeal ? (int)(8f * TraitRules.MealJoy(traits)) : 4,
                    f.GoodMeal ? "a good meal" : "well fed"));

            if (f.Energy < 20f) reasons.Add(new MoodReason(-10, "worn out", "a bed to rest in"));
            else if (f.Energy > 70f) reasons.Add(new MoodReason(3, "well rested"));

            float care = TraitRules.HomeCare(traits);
            if (!f.HasBed)
                reasons.Add(new MoodReason((int)Math.Round(-10f * care),
                    "no bed of its own", "a bed of its own"));
            else
            {
                reasons.Add(new MoodReason(5, "a bed of its own"));
                if (!f.BedSheltered)
                    reasons.Add(new MoodReason((int)Math.Round(-6f * care),
                        "no roof over its bed", "a roof over its bed"));
                if (f.Comfort >= 3)
                    reasons.Add(new MoodReason((int)Math.Round(
                        Math.Min(8, (f.Comfort - 2) * 2) * care), "a comfortable home"));
                else if (f.Comfort <= 1)
                    reasons.Add(new MoodReason((int)Math.Round(-5f * care),
                        "a bare home", "a fire and a chair near its bed"));
            }

            bool social = traits != null && traits.Contains(Trait.Social);
            bool loner = traits != null && traits.Contains(Trait.Loner);
            if (f.Friends > 0) reasons.Add(new MoodReason(5, "friends nearby"));
            if (f.Rivals > 0) reasons.Add(new MoodReason(-5, "a rival nearby"));
            if (f.HasPartner) reasons.Add(new MoodReason(4, "a partner"));
            if (social && f.Company == 0) reasons.Add(new MoodReason(-5, "lonely", "company at the fire"));
            if (loner && f.Company >= 3) reasons.Add(new MoodReason(-4, "too many people about"));

            int manner = TraitRules.MoodBase(traits);
            if (manner != 0) reasons.Add(new MoodReason(manner, manner > 0 ? "a cheerful nature" : "a grumpy nature"));

            // Memories are clamped to plus or minus 30 before joining, so they cannot outweigh
            // daily facts.
            int pull = Math.Max(-MostFromMemories, Math.Min(MostFromMemories, fromMemories));
            if (pull != 0) reasons.Add(new MoodReason(pull, "what happened lately"));

            // Sorted by size only; the sum is order-free but callers read the first entries as the
            // strongest.
            reasons.Sort((a, b) => Math.Abs(b.Points).CompareTo(Math.Abs(a.Points)));
            float target = Start;
            foreach (MoodReason r in reasons) target += r.Points;
            // E.g. start 60, starving -25, no bed -10, friends +5 gives 30, which is Unhappy.
            float clamped = Math.Max(0f, Math.Min(100f, target));
            return clamped;
        }

        /// One step toward a target over some hours: bounded per in-game hour
        /// so a late arrival catches up rather than sprinting, and it can
        /// never pass the target.
        internal static float Step(float mood, float target, float hours)
        {
            float step = PerHour * Math.Max(0f, hours);
            float delta = target - mood;
            // When within one step it lands exactly on target, so it never overshoots or
            // oscillates.
            if (Math.Abs(delta) <= step) return target;
            // E.g. mood 40, target 70, half an hour: 40 + 6 = 46.
            return mood + Math.Sign(delta) * step;
        }

        /// How mood bends speed -- a small nudge, not a punishment.
        /// <paramref name="swing"/> is the mood.speed knob's multiplier on the
        /// whole effect (1 = full, 0 = speed untouched).
        internal static float Pace(MoodBand band, float swing)
        {
            // swing 0.5 on Miserable gives 1 - 0.06 = 0.94.
            return 1f + (Pace(band) - 1f) * swing;
        }

        internal static float Pace(MoodBand band)
        {
            switch (band)
            {
                case MoodBand.Happy: return 1.10f;
                case MoodBand.Unhappy: return 0.94f;
                case MoodBand.Miserable: return 0.88f;
                default: return 1f;
            }
        }

        /// What the player can do about it -- the first unhappy reason that
        /// has one, or empty.
        internal static string Want(List<MoodReason> reasons)
        {
            foreach (MoodReason r in reasons)
                if (r.Points < 0 && r.Want.Length > 0) return r.Want;
            return string.Empty;
        }
    }
}
