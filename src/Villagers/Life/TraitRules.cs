/*
 * Rolls a villager's traits from a seed and turns a trait list into display text and multipliers
 * for work, tiring, walking, damage, mood, appetite, talk, leisure, homes, raids and skills. Roll
 * draws from a seeded xorshift generator and rejects repeats and any trait that Opposed pairs with
 * one already kept, so the same seed and version give the same list. Version feeds both the trait
 * count and the seed mix, so passing an older version reproduces lists rolled under it. The
 * multiplier methods read the list through Has, so a null list behaves like an empty one and
 * yields neutral values.
 */
using System.Collections.Generic;

namespace Jalnolor.Villagers.Life
{
    internal static class TraitRules
    {
        /// <summary>
        /// Roll maps each random value into 0 to Count-1 before casting it to Trait.
        /// </summary>
        internal const int Count = 29;

        /// <summary>
        /// Rule set that Roll(seed) uses. Version 2 and above give 3 or 4 traits, and older
        /// versions give 2 or 3.
        /// </summary>
        internal const int Version = 2;

        /// <summary>
        /// Pairs of traits Roll never puts in one list; order within a pair doesn't matter. A trait
        /// can sit in several pairs: EarlyRiser is kept apart from NightOwl, LightSleeper and
        /// DeepSleeper, and Cheerful from both Grumpy and Neurotic.
        /// </summary>
        private static readonly int[][] Opposites =
        {
            new[] { (int)Trait.HardWorker, (int)Trait.Lazy },
            new[] { (int)Trait.Cheerful, (int)Trait.Grumpy },
            new[] { (int)Trait.Social, (int)Trait.Loner },
            new[] { (int)Trait.EarlyRiser, (int)Trait.NightOwl },
            new[] { (int)Trait.Glutton, (int)Trait.Frugal },
            new[] { (int)Trait.Brave, (int)Trait.Timid },
            new[] { (int)Trait.Homebody, (int)Trait.Wanderer },
            new[] { (int)Trait.Tidy, (int)Trait.Lazy },
            new[] { (int)Trait.LightSleeper, (int)Trait.DeepSleeper },
            new[] { (int)Trait.Handy, (int)Trait.Clumsy },
            new[] { (int)Trait.Kind, (int)Trait.Abrasive },
            new[] { (int)Trait.IronWilled, (int)Trait.Neurotic },
            new[] { (int)Trait.Cheerful, (int)Trait.Neurotic },
            new[] { (int)Trait.Homebody, (int)Trait.Wanderer },
            new[] { (int)Trait.EarlyRiser, (int)Trait.LightSleeper },
            new[] { (int)Trait.NightOwl, (int)Trait.DeepSleeper },
            new[] { (int)Trait.EarlyRiser, (int)Trait.DeepSleeper },
            new[] { (int)Trait.NightOwl, (int)Trait.LightSleeper }
        };

        /// <summary>
        /// Linear scan that is true if a and b match some pair in either order. A trait is never
        /// opposed to itself, since no pair lists one trait twice.
        /// </summary>
        internal static bool Opposed(Trait a, Trait b)
        {
            for (int i = 0; i < Opposites.Length; i++)
            {
                if ((int)a == Opposites[i][0] && (int)b == Opposites[i][1]) return true;
                if ((int)a == Opposites[i][1] && (int)b == Opposites[i][0]) return true;
            }
            return false;
        }

        internal static List<Trait> Roll(int seed)
        {
            return Roll(seed, Version);
        }

        internal static List<Trait> Roll(int seed, int version)
        {
            // Mixes seed and version into the 32-bit state with wrapping unsigned arithmetic in
            // the default unchecked context, so negative seeds work and changing the version
            // changes every draw.
            uint s = (uint)seed * 2654435761u + 0x9E3779B9u + (uint)version * 0x9E37u;
            // A xorshift step keeps a zero state at zero, so a zero state is replaced to keep
            // draws from repeating.
            if (s == 0u) s = 1u;

            // From version 2: 3 traits, or 4 when the draw is a multiple of 3, about one time in
            // three. Before that: 2 traits, or 3 about one time in four.
            int count = version >= 2
                ? 3 + (Next(ref s) % 3 == 0u ? 1 : 0)
                : 2 + (Next(ref s) % 4 == 0u ? 1 : 0);

            var traits = new List<Trait>(4);
            int tries = 0;
            // Every pass counts as a try, successful or not, so at most 64 draws happen. If enough
            // draws repeat or clash, the list comes back shorter than count.
            while (traits.Count < count && tries < 64)
            {
                Trait t = (Trait)(Next(ref s) % (uint)Count);
                if (traits.Contains(t)) { tries++; continue; }
                bool clash = false;
                // Each new trait is checked against every trait kept so far, so the first drawn of
                // an opposed pair stays.
                foreach (Trait existing in traits) clash |= Opposed(existing, t);
                if (!clash) traits.Add(t);
                tries++;
            }
            return traits;
        }

        /// <summary>
        /// Xorshift step with shifts 13, 17 and 5. It updates the state in place and returns it,
        /// and a nonzero state stays nonzero.
        /// </summary>
        private static uint Next(ref uint s)
        {
            s ^= s << 13;
            s ^= s >> 17;
            s ^= s << 5;
            return s;
        }

        /// <summary>
        /// Some display names differ from the enum name, such as HardWorker shown as Industrious
        /// and Frugal as Ascetic. Values not listed fall back to the enum name.
        /// </summary>
        internal static string Name(Trait t)
        {
            switch (t)
            {
                case Trait.HardWorker: return "Industrious";
                case Trait.Lazy: return "Lazy";
                case Trait.Cheerful: return "Cheerful";
                case Trait.Grumpy: return "Grumpy";
                case Trait.Social: return "Sociable";
                case Trait.Loner: return "Loner";
                case Trait.EarlyRiser: return "Early riser";
                case Trait.NightOwl: return "Night owl";
                case Trait.Glutton: return "Glutton";
                case Trait.Frugal: return "Ascetic";
                case Trait.Brave: return "Brave";
                case Trait.Timid: return "Timid";
                case Trait.Homebody: return "Homebody";
                case Trait.Wanderer: return "Wanderer";
                case Trait.Tidy: return "Tidy";
                case Trait.GreenThumb: return "Green thumb";
                case Trait.StrongBack: return "Strong back";
                case Trait.Curious: return "Curious";
                case Trait.LightSleeper: return "Light sleeper";
                case Trait.DeepSleeper: return "Deep sleeper";
                case Trait.Jogger: return "Jogger";
                case Trait.Handy: return "Handy";
                case Trait.Clumsy: return "Clumsy";
                case Trait.Kind: return "Kind";
                case Trait.Abrasive: return "Abrasive";
                case Trait.IronWilled: return "Iron-willed";
                case Trait.Neurotic: return "Neurotic";
                case Trait.Tough: return "Tough";
                case Trait.Hardy: return "Hardy";
                default: return t.ToString();
            }
        }

        /// <summary>
        /// Player-facing text for each trait. Values not listed give an empty string.
        /// </summary>
        internal static string Describe(Trait t)
        {
            switch (t)
            {
                case Trait.HardWorker: return "Works faster and tires less; takes half the free time after work.";
                case Trait.Lazy: return "Works slower and tires sooner; takes an hour more free time after work.";
                case Trait.Cheerful: return "Happier by nature; talks a little more.";
                case Trait.Grumpy: return "Harder to please; complains more.";
                case Trait.Social: return "Seeks company at leisure, talks often, and is lonely without it.";
                case Trait.Loner: return "Keeps to itself at leisure, talks little, and dislikes a crowd.";
                case Trait.EarlyRiser: return "Up at 04:00 and in bed by 19:00 - its day starts two hours early.";
                case Trait.NightOwl: return "Works the night: up at 18:00, sleeps from 08:00 through the day.";
                case Trait.Glutton: return "Eats a quarter more, and a good meal pleases it twice as much.";
                case Trait.Frugal: return "Eats a fifth less, and minds a bare home or no bed half as much.";
                case Trait.Brave: return "Learns fighting quicker; a raid fought off lifts it more.";
                case Trait.Timid: return "A raid shakes it more than the others.";
                case Trait.Homebody: return "Prefers the fire and a seat at home to wandering.";
                case Trait.Wanderer: return "Likes to stroll; less fussed about home comforts.";
                case Trait.Tidy: return "Hauls and stores quicker; a bare home bothers it more.";
                case Trait.GreenThumb: return "Farms and forages quicker and learns them quicker.";
                case Trait.StrongBack: return "Mines and hauls quicker; tires less.";
                case Trait.Curious: return "Learns every skill a little quicker.";
                case Trait.LightSleeper: return "Sleeps an hour less.";
                case Trait.DeepSleeper: return "Sleeps an hour more.";
                case Trait.Jogger: return "Walks and runs faster.";
                case Trait.Handy: return "Builds and mends faster, and learns building quicker.";
                case Trait.Clumsy: return "Builds and mends slower.";
                case Trait.Kind: return "Gets on with everyone - friendships come easier.";
                case Trait.Abrasive: return "Rubs others the wrong way - rivals come easier.";
                case Trait.IronWilled: return "Its mood moves its work half as much, good or bad.";
                case Trait.Neurotic: return "Works faster for its nerves, and is a little less happy for them.";
                case Trait.Tough: return "Takes a quarter less damage.";
                case Trait.Hardy: return "Minds having no bed, and a bare home, less.";
                default: return string.Empty;
            }
        }

        private static bool Has(IList<Trait> traits, Trait t)
        {
            return traits != null && traits.Contains(t);
        }

        /// <summary>
        /// True for the four traits ScheduleRules.Day reads to move wake or sleep hours. Lazy and
        /// HardWorker change only free time there and are not included.
        /// </summary>
        internal static bool DayTrait(Trait t)
        {
            return t == Trait.EarlyRiser || t == Trait.NightOwl || t == Trait.LightSleeper || t == Trait.DeepSleeper;
        }

        internal static float Pace(IList<Trait> traits)
        {
            // HardWorker wins over Lazy if both are present, and Neurotic multiplies on top.
            // HardWorker with Neurotic gives 1.10 × 1.10 = 1.21; Lazy with Neurotic gives 0.99.
            float pace = Has(traits, Trait.HardWorker) ? 1.10f : Has(traits, Trait.Lazy) ? 0.90f : 1f;
            if (Has(traits, Trait.Neurotic)) pace *= 1.10f;
            return pace;
        }

        internal static float WalkSpeed(IList<Trait> traits)
        {
            return Has(traits, Trait.Jogger) ? 1.15f : 1f;
        }

        internal static float DamageTaken(IList<Trait> traits)
        {
            return Has(traits, Trait.Tough) ? 0.75f : 1f;
        }

        internal static float BuildPace(IList<Trait> traits)
        {
            // Handy takes precedence over Clumsy.
            return Has(traits, Trait.Handy) ? 1.25f : Has(traits, Trait.Clumsy) ? 0.80f : 1f;
        }

        internal static float MoodSwing(IList<Trait> traits)
        {
            return Has(traits, Trait.IronWilled) ? 0.5f : 1f;
        }

        internal static float MealJoy(IList<Trait> traits)
        {
            return Has(traits, Trait.Glutton) ? 2f : 1f;
        }

        internal static bool SleepsAnywhere(IList<Trait> traits)
        {
            return Has(traits, Trait.Hardy);
        }

        internal static float Warmth(IList<Trait> traits)
        {
            // Additive from 0: Kind adds 0.40 and Abrasive subtracts 0.60. Roll never gives both,
            // since they are opposed.
            float bonus = 0f;
            if (Has(traits, Trait.Kind)) bonus += 0.40f;
            if (Has(traits, Trait.Abrasive)) bonus -= 0.60f;
            return bonus;
        }

        internal static float Tiring(IList<Trait> traits)
        {
            // Factors stack, and lower means tiring more slowly. HardWorker with StrongBack gives
            // 0.90 × 0.85 = 0.765.
            float pace = 1f;
            if (Has(traits, Trait.HardWorker)) pace *= 0.90f;
            if (Has(traits, Trait.StrongBack)) pace *= 0.85f;
            if (Has(traits, Trait.Lazy)) pace *= 1.15f;
            return pace;
        }

        internal static float Appetite(IList<Trait> traits)
        {
            // Glutton takes precedence over Frugal; Roll never gives both.
            return Has(traits, Trait.Glutton) ? 1.25f : Has(traits, Trait.Frugal) ? 0.8f : 1f;
        }

        internal static float TalkRest(IList<Trait> traits)
        {
            // Factors stack: Social with Cheerful gives 0.6 × 0.9 = 0.54, and Loner with Cheerful
            // gives 1.8 × 0.9 = 1.62.
            float pace = 1f;
            if (Has(traits, Trait.Social)) pace *= 0.6f;
            if (Has(traits, Trait.Loner)) pace *= 1.8f;
            if (Has(traits, Trait.Cheerful)) pace *= 0.9f;
            return pace;
        }

        /// <summary>
        /// Four weights that start at 1 and multiply. Loner with Homebody gives gather 0.3, fire
        /// 1.5, seat 1.5 × 1.3 = 1.95 and stroll 1.5 × 0.5 = 0.75.
        /// </summary>
        internal static void Leisure(IList<Trait> traits, out float gather, out float fire, out float seat, out float stroll)
        {
            gather = fire = seat = stroll = 1f;
            if (Has(traits, Trait.Social)) gather *= 2f;
            if (Has(traits, Trait.Loner)) { gather *= 0.3f; seat *= 1.5f; stroll *= 1.5f; }
            if (Has(traits, Trait.Homebody)) { fire *= 1.5f; seat *= 1.3f; stroll *= 0.5f; }
            if (Has(traits, Trait.Wanderer)) stroll *= 2f;
        }

        internal static float SkillAffinity(IList<Trait> traits, int skill)
        {
            // skill is compared as an int against Skill enum values. Curious applies to every
            // skill and stacks with the rest: Handy with Curious on building gives 1.25 × 1.10 =
            // 1.375, and StrongBack with Tidy on hauling gives 1.15 × 1.15 ≈ 1.32.
            float mul = 1f;
            int cultivation = (int)global::Jalnolor.Villagers.Skill.Farming;
            int mining = (int)global::Jalnolor.Villagers.Skill.Mining;
            int hauling = (int)global::Jalnolor.Villagers.Skill.Hauling;
            int building = (int)global::Jalnolor.Villagers.Skill.Building;
            int fighting = (int)global::Jalnolor.Villagers.Skill.Fighting;

            if (Has(traits, Trait.GreenThumb) && (skill == cultivation || skill == (int)global::Jalnolor.Villagers.Skill.Foraging)) mul *= 1.25f;
            if (Has(traits, Trait.StrongBack) && (skill == mining || skill == hauling)) mul *= 1.15f;
            if (Has(traits, Trait.Tidy) && skill == hauling) mul *= 1.15f;
            if (Has(traits, Trait.Brave) && skill == fighting) mul *= 1.15f;
            if (Has(traits, Trait.Curious)) mul *= 1.10f;
            if (Has(traits, Trait.Handy) && skill == building) mul *= 1.25f;
            return mul;
        }

        internal static int MoodBase(IList<Trait> traits)
        {
            // Additive offsets starting at 0; Grumpy with Neurotic gives -18.
            int bonus = 0;
            if (Has(traits, Trait.Cheerful)) bonus += 8;
            if (Has(traits, Trait.Grumpy)) bonus -= 8;
            if (Has(traits, Trait.Neurotic)) bonus -= 10;
            return bonus;
        }

        internal static float HomeCare(IList<Trait> traits)
        {
            // Three independent factors multiply: Tidy (1.5) takes precedence over Wanderer (0.5),
            // Frugal halves, and Hardy scales by 0.7. Tidy, Frugal and Hardy together give 1.5 ×
            // 0.5 × 0.7 = 0.525.
            return (Has(traits, Trait.Tidy) ? 1.5f : Has(traits, Trait.Wanderer) ? 0.5f : 1f) * (Has(traits, Trait.Frugal) ? 0.5f : 1f) * (Has(traits, Trait.Hardy) ? 0.7f : 1f);
        }

        internal static float RaidFeeling(IList<Trait> traits)
        {
            // Brave takes precedence over Timid. Timid returns -1, which flips the sign of the
            // result rather than shrinking it.
            return Has(traits, Trait.Brave) ? 1.5f : Has(traits, Trait.Timid) ? -1f : 1f;
        }
    }
}
