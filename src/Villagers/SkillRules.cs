using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Jalnolor.Villagers
{
    /// <summary>
    /// Pure level maths and text encoding of skill XP. Holds no state.
    /// </summary>
    internal static class SkillRules
    {
        // The version of the encoding; a record of another format reads as every skill at zero.
        internal const int Format = 1;

        // ---- levels ----------------------------------------------------------------------------------

        /// <summary>
        /// What it costs to climb from <paramref name="level"/> to the next: <c>base * (level + 1)^k</c>.
        /// </summary>
        internal static double Cost(int level, double xpBase, double exponent) =>
            Math.Max(1.0, xpBase) * Math.Pow(level + 1, Math.Max(0.1, exponent));

        /// <summary>The level a bank of already-realised XP buys, never above the cap.</summary>
        internal static int Level(double xp, int cap, double xpBase, double exponent)
        {
            // Costs are taken out one level at a time, so XP that does not cover the next cost
            // stays unspent. A cap of 0 or below always gives level 0.
            int level = 0;

            double left = Math.Max(0.0, xp);

            while (level < cap)
            {
                double cost = Cost(level, xpBase, exponent);

                if (left < cost) break;

                left -= cost;

                level++;
            }

            return level;
        }

        /// <summary>
        /// <paramref name="into"/> is XP spent at the current level (stored, not realised); <paramref name="needed"/>
        /// the cost of the next one, zero at the cap.
        /// </summary>
        internal static void Progress(double xp, int cap, double xpBase, double exponent, out double into, out double needed)
        {
            int level = Level(xp, cap, xpBase, exponent);

            double banked = 0;

            // Adds up the same costs that Level took out, so into is the remainder at the current
            // level.
            for (int i = 0; i < level; i++) banked += Cost(i, xpBase, exponent);

            into = Math.Max(0.0, xp - banked);
            needed = level >= cap ? 0.0 : Cost(level, xpBase, exponent);
        }

        // ---- what a level is worth -------------------------------------------------------------------

        /// <summary>
        /// The rate a job at this level runs at, as a multiplier: one at level zero, one plus the
        /// configured bonus at the cap, and rising evenly between the two.
        /// </summary>
        internal static float WorkFactor(int level, int cap, float bonusAtCap)
        {
            if (cap <= 0 || level <= 0) return 1f;

            // Capped at one, so levels above the cap add no more. For example, level 5 of 10 with
            // bonus 0.4 gives 1.2.
            float fraction = Math.Min(1f, (float)level / cap);

            return 1f + fraction * Math.Max(0f, bonusAtCap);
        }

        /// <summary>The sum of realised levels over every skill.</summary>
        internal static int Overall(Dictionary<Skill, double> xp, int cap, double xpBase, double exponent)
        {
            int total = 0;

            if (xp == null) return 0;

            foreach (KeyValuePair<Skill, double> pair in xp) total += Level(pair.Value, cap, xpBase, exponent);

            return total;
        }

        // ---- encoding ----------------------------------------------------------------------------------

        internal static readonly Skill[] All =
        {
            Skill.Woodcutting, Skill.Mining, Skill.Foraging, Skill.Farming, Skill.Hauling,
            Skill.Cooking, Skill.Crafting, Skill.Hunting, Skill.Fighting, Skill.Building,
        };

        /// <summary>The format, the count of skills with XP, then each of those as id:xp.</summary>
        internal static string Encode(Dictionary<Skill, double> xp)
        {
            StringBuilder sb = new StringBuilder();

            // The layout is "1;2;0:12.5;3:7;". The trailing ';' leaves an empty last part, which
            // Decode never reads.
            sb.Append(Format.ToString(CultureInfo.InvariantCulture)).Append(';');

            int written = 0;

            // The count must match the entries written below, so both loops use the same rule:
            // only positive XP is stored.
            if (xp != null) foreach (KeyValuePair<Skill, double> pair in xp) if (pair.Value > 0) written++;

            sb.Append(written.ToString(CultureInfo.InvariantCulture)).Append(';');

            if (xp == null) return sb.ToString();

            foreach (KeyValuePair<Skill, double> pair in xp)
            {
                if (pair.Value <= 0) continue;

                sb.Append(((int)pair.Key).ToString(CultureInfo.InvariantCulture))
                    .Append(':')
                    .Append(pair.Value.ToString("R", CultureInfo.InvariantCulture))
                    .Append(';');
            }

            return sb.ToString();
        }

        internal static Dictionary<Skill, double> Decode(string encoded)
        {
            Dictionary<Skill, double> xp = new Dictionary<Skill, double>();

            if (string.IsNullOrEmpty(encoded)) return xp;

            string[] parts = encoded.Split(new[] { ';' });

            if (parts.Length < 2 ||
                !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int format) ||
                format != Format ||
                !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) ||
                count < 0 || count > 64 || parts.Length < 2 + count)
            {
                // Every skill at zero rather than the bad record.
                return new Dictionary<Skill, double>();
            }

            for (int i = 0; i < count; i++)
            {
                string[] pair = parts[2 + i].Split(new[] { ':' });

                if (pair.Length != 2 ||
                    !int.TryParse(pair[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) ||
                    !double.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ||
                    double.IsNaN(value) || double.IsInfinity(value) || value < 0)
                {
                    // One bad entry throws away every skill, not just that one.
                    return new Dictionary<Skill, double>();
                }

                // The id is cast without checking, so ids unknown to Skill are kept as they are. A
                // repeated id keeps its last value.
                xp[(Skill)id] = value;
            }

            return xp;
        }
    }
}
